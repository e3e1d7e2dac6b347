/*
 * Fetches one full snapshot of the running game from the local Live Client Data API as a
 * dictionary.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace NorvoLia {
    // 게임이 켜져 있는 동안 로컬 2999 포트로 제공되는 Live Client Data API.
    internal static class LiveClient {
        internal static Dictionary<string, object> Read() {
            var request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:2999/liveclientdata/allgamedata");
            // The short three-second timeouts make the call fail quickly when no game is running.
            request.Timeout = 3000; request.ReadWriteTimeout = 3000;
            request.ServerCertificateValidationCallback = delegate { return true; };
            // A body that is not a JSON object throws through Json.Decode.
            using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return Json.Decode(reader.ReadToEnd());
        }
    }
}
