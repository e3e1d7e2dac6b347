/*
 * Keeps the account's upload code encrypted for the current Windows user and sends one finished
 * recording to the upload service with that code as a bearer token. Send turns the service's
 * answers into different exception types, so callers can tell an expired login, a rejected file
 * and a lost connection apart.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NorvoLia {
    internal static class Upload {
        /// <summary>
        /// Accepts only the whole string "wcr1." followed by a hyphenated GUID in hex, a dot and
        /// exactly 43 URL-safe base64 characters. Because of \A and \z, nothing may come before or
        /// after it, not even a trailing newline.
        /// </summary>
        internal static bool ValidCode(string code) { return code != null && Regex.IsMatch(code, @"\Awcr1\.[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\.[A-Za-z0-9_-]{43}\z"); }
        /// <summary>
        /// The CurrentUser scope means only the same Windows account can decrypt the file again.
        /// LoadCode reverses it with the same null entropy.
        /// </summary>
        internal static void SaveCode(string path, string code) { File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(code), null, DataProtectionScope.CurrentUser)); }
        internal static string LoadCode(string path) { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)); }

        // 완료된 기록 하나를 로그인한 계정으로 올리고 사이트의 응답을 돌려줍니다.
        internal static string Send(string file, string code, string testApi = null) {
            string api = testApi ?? "https://replay-service.example";
            // Any base address other than these two is refused before a request is built.
            if (api != "https://replay-service.example" && api != "http://localhost:4000") throw new System.ArgumentException("Unsupported upload service");
            var request = (HttpWebRequest)WebRequest.Create((api == "http://localhost:4000" ? "http://127.0.0.1:4000" : api) + "/api/recordings/upload");
            // Redirects are not followed, so the bearer code goes only to the chosen host. Both
            // timeouts are 60 seconds.
            request.Method = "POST"; request.ContentType = "application/gzip"; request.AllowAutoRedirect = false; request.Timeout = 60000; request.ReadWriteTimeout = 60000;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + code;
            byte[] data = File.ReadAllBytes(file); request.ContentLength = data.Length;
            try {
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
            } catch (WebException error) {
                // Response is null when no HTTP answer arrived at all. A 401 means the code is no
                // longer accepted. Any other status becomes InvalidDataException, which is not an
                // IOException, so only that one file counts as rejected.
                using (var response = error.Response as HttpWebResponse) {
                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized) throw new IOException("로그인이 만료되거나 연결이 해제되었습니다. 다시 로그인해주세요.");
                    if (response != null) throw new InvalidDataException("사이트가 기록을 받지 않았습니다: " + Path.GetFileName(file));
                }
                throw new IOException("인터넷에 연결하지 못했습니다. 다음에 다시 업로드합니다.");
            }
        }
    }
}
