/*
 * Wraps JavaScriptSerializer so the program handles JSON as Dictionary<string, object> trees, with
 * readers that return a fallback instead of throwing when a key is missing or holds the wrong
 * type. Child and Obj turn anything that is not an object into an empty dictionary, so chained
 * reads such as Text(Child(x, "a"), "b") never meet null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace NorvoLia {
    // JavaScriptSerializer 위의 얇은 JSON 도우미. 기록 전체를 인코딩하므로 길이 제한을 두지 않습니다.
    internal static class Json {
        /// <summary>
        /// A new serializer is built on every call, so no state is shared between calls.
        /// </summary>
        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        internal static object Parse(string text) { return Serializer().DeserializeObject(text); }
        internal static Dictionary<string, object> Decode(string text) {
            var data = Parse(text) as Dictionary<string, object>;
            // A top-level array, string or number is rejected with ArgumentException, which
            // RecordingSession.Recover catches to skip a bad line.
            if (data == null) throw new ArgumentException("JSON 객체가 아닙니다.");
            return data;
        }
        internal static string Encode(object value) { return Serializer().Serialize(value); }
        internal static Dictionary<string, object> Map(params object[] keysAndValues) {
            var data = new Dictionary<string, object>();
            // Values are read in key/value pairs: Map("a", 1, "b") gives {a: 1} and drops the
            // unpaired key, a repeated key keeps its last value, and a non-string key throws
            // InvalidCastException.
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2) data[(string)keysAndValues[i]] = keysAndValues[i + 1];
            return data;
        }
        internal static object Get(Dictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) ? value : null; }
        /// <summary>
        /// A value that is not a string, such as the number 5, gives the fallback rather than "5".
        /// </summary>
        internal static string Text(Dictionary<string, object> data, string key, string fallback = "") { return Get(data, key) as string ?? fallback; }
        internal static double Number(Dictionary<string, object> data, string key, double fallback) {
            var value = Get(data, key);
            // Only these numeric types count, so a numeric string such as "12" gives the fallback.
            return value is int || value is long || value is decimal || value is double ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : fallback;
        }
        internal static Dictionary<string, object> Child(Dictionary<string, object> data, string key) { return Obj(Get(data, key)); }
        internal static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        internal static IEnumerable<Dictionary<string, object>> Objects(object value) {
            var items = value as System.Collections.IEnumerable;
            // A string is excluded because it would otherwise enumerate as characters; items that
            // are not objects are dropped silently.
            return value is string || items == null ? Enumerable.Empty<Dictionary<string, object>>() : items.OfType<Dictionary<string, object>>();
        }
        /// <summary>
        /// Only Local times are converted to UTC; Utc and Unspecified values are formatted
        /// unchanged with a Z appended, with seven fractional digits.
        /// </summary>
        internal static string Iso(DateTime value) { return (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture); }
    }
}
