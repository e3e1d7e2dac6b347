using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace NorvoLia {
    // 롤 클라이언트의 로컬 API. 요청할 때마다 설치 폴더의 lockfile에서 포트와 비밀번호를 읽습니다.
    internal sealed class LeagueClient {
        internal string InstallDirectory = @"C:\Riot Games\League of Legends";
        internal object ReplayRequest(string path, string method, Dictionary<string, object> body = null) {
            string[] lockfile;
            // Sharing ReadWrite and Delete lets the read succeed while the client still holds the
            // lockfile open.
            using (var stream = new FileStream(Path.Combine(InstallDirectory, "lockfile"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream)) lockfile = reader.ReadToEnd().Trim().Split(':');
            ushort port;
            // After splitting on ':', field 2 is the port, field 3 the password and field 4 the
            // scheme; fewer than five fields, a port outside 0 to 65535, or any scheme other than
            // http or https throws IOException.
            if (lockfile.Length < 5 || !ushort.TryParse(lockfile[2], out port) || (lockfile[4] != "https" && lockfile[4] != "http")) throw new IOException("롤 클라이언트 연결 정보를 읽지 못했습니다.");
            var request = (HttpWebRequest)WebRequest.Create(lockfile[4] + "://127.0.0.1:" + port + path);
            request.Method = method; request.Accept = "application/json"; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
            // The user name is "riot" and the password is lockfile field 3, Base64-encoded as
            // ASCII.
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("riot:" + lockfile[3]));
            request.ServerCertificateValidationCallback = delegate { return true; };
            if (body != null) {
                byte[] data = Encoding.UTF8.GetBytes(Json.Encode(body));
                request.ContentType = "application/json"; request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            } else if (method != "GET") request.ContentLength = 0;
            using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                string text = reader.ReadToEnd();
                // A blank body returns null, and callers wrap results in Json.Obj, which turns
                // null into an empty dictionary.
                return text.Trim().Length == 0 ? null : Json.Parse(text);
            }
        }
        internal GameContext ReadContext() {
            // Any failing request throws out of ReadContext, so no partially filled context is
            // returned.
            var context = GameContext.Parse(Json.Obj(ReplayRequest("/lol-gameflow/v1/session", "GET")), Json.Obj(ReplayRequest("/lol-summoner/v1/current-summoner", "GET")));
            // An unrecognized region leaves PlatformId as "".
            context.PlatformId = GameContext.NormalizePlatform(Json.Text(Json.Obj(ReplayRequest("/riotclient/region-locale", "GET")), "region"));
            context.GameVersion = Json.Text(Json.Obj(ReplayRequest("/lol-replays/v1/configuration", "GET")), "gameVersion");
            return context;
        }
    }
}
