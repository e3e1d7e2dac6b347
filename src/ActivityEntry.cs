/*
 * Holds one time string and one text string as a data pair.
 */
namespace NorvoLia {
    internal sealed class ActivityEntry {
        public string Time { get; set; }
        public string Text { get; set; }
    }
}
