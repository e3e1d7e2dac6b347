/*
 * Checks that the embedded view "recorder-window.xaml" names each control that RecorderWindow.cs
 * looks up, with the element type the source expects. It finds those controls by scanning the
 * source text with regular expressions, and it also checks that both activity lists bind Time and
 * Text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace NorvoLia {
    public class ViewTests {
        /// <summary>
        /// Namespace of the x:Name attribute.
        /// </summary>
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        [Fact]
        public void ViewDefinesEveryControlTheWindowLooksUp() {
            XDocument view;
            using (Stream stream = typeof(ActivityEntry).Assembly.GetManifestResourceStream("recorder-window.xaml")) {
                Assert.NotNull(stream);
                view = XDocument.Load(stream);
            }
            Assert.Equal("Grid", view.Root.Name.LocalName);

            string source = File.ReadAllText(Path.Combine(TestFiles.Root, "src", "RecorderWindow.cs"));

            List<KeyValuePair<string, string>> required = new List<KeyValuePair<string, string>>();
            // Find<Type>("Name") gives a pair of name and required type.
            foreach (Match match in Regex.Matches(source, @"Find<(\w+)>\(""(\w+)""\)")) {
                required.Add(new KeyValuePair<string, string>(match.Groups[2].Value, match.Groups[1].Value));
            }
            foreach (Match match in Regex.Matches(source, @"\b(Label|Click)\(""(\w+)""")) {
                // Label needs a TextBlock, and Click needs a Button.
                required.Add(new KeyValuePair<string, string>(match.Groups[2].Value, match.Groups[1].Value == "Label" ? "TextBlock" : "Button"));
            }
            // Fails if the patterns matched nothing, since the checks below would then pass
            // without testing anything.
            Assert.NotEmpty(required);

            // A lookup keeps every element with the same x:Name, so duplicates can be counted.
            ILookup<string, XElement> named = view.Descendants().Where(e => e.Attribute(Xaml + "Name") != null).ToLookup(e => (string)e.Attribute(Xaml + "Name"));
            foreach (KeyValuePair<string, string> control in required.Distinct()) {
                XElement[] found = named[control.Key].ToArray();
                Assert.True(found.Length == 1, control.Key + " must be named exactly once, found " + found.Length);
                // FrameworkElement accepts any element type.
                Assert.True(control.Value == "FrameworkElement" || found[0].Name.LocalName == control.Value, control.Key + " must be a " + control.Value + ", not " + found[0].Name.LocalName);
            }

            foreach (string list in new[] { "AllActivity", "RecentActivity" }) {
                // Single fails if the list is missing or named more than once. The template is
                // checked as serialized XML text.
                string template = named[list].Single().ToString();
                Assert.Contains("{Binding Time}", template);
                Assert.Contains("{Binding Text}", template);
            }
        }
    }
}
