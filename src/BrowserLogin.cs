/*
 * Runs a browser-based login against a fixed login service, and later checks or revokes the
 * account code it produces. Start creates two random secrets, sends only their SHA-256 hashes, and
 * validates the returned id, verification link, expiry and six-digit confirmation. Complete then
 * polls with the raw poll secret until the service reports ready. It joins the returned device id
 * with the credential, which this class never sends in raw form, to build the account code.
 * Cancel, Check and Logout use the same Request helper, which accepts only two service roots and
 * turns HTTP failures into RecorderLoginException carrying the status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NorvoLia
{
    sealed class BrowserLogin
    {
        internal string Id;
        internal string VerificationUrl;
        internal string Confirmation;
        internal DateTime Expires;
        /// <summary>
        /// Sent in raw form in poll and cancel requests, while Start sent only its hash.
        /// </summary>
        string pollSecret;
        /// <summary>
        /// Only its hash leaves this class, at Start; the raw value becomes the last segment of the
        /// account code built in Complete.
        /// </summary>
        string credential;
        string api;

        internal static string Secret()
        {
            byte[] data = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            // 32 random bytes give 44 Base64 characters ending in one '='; trimming it and
            // swapping '+' and '/' leaves a 43-character URL-safe string.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static string Hash(string value)
        {
            // Lowercase hex of the SHA-256 digest, always 64 characters.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        internal static async Task<BrowserLogin> Start(CancellationToken token, string testApi = null)
        {
            string resolvedApi = testApi ?? "https://replay-service.example";
            // Only the public service and the local development service are accepted; anything
            // else fails before any secret is generated.
            if (resolvedApi != "https://replay-service.example" && resolvedApi != "http://localhost:4000") throw new ArgumentException("Unsupported login service");
            BrowserLogin login = new BrowserLogin();
            login.pollSecret = Secret();
            login.credential = Secret();
            login.api = resolvedApi;
            var response = await Request(resolvedApi, "/start", "POST", Json.Map("pollHash", Hash(login.pollSecret), "credentialHash", Hash(login.credential)), null, token);
            Guid id; Uri url;
            // An invalid id, a verification link outside the expected HTTPS host and connect path,
            // or an unparsable expiry rejects the whole response. The expiry is normalised to UTC
            // so Complete can compare it with DateTime.UtcNow.
            if (!Guid.TryParse(Json.Text(response, "id", ""), out id) ||
                !Uri.TryCreate(Json.Text(response, "verificationUrl", ""), UriKind.Absolute, out url) ||
                url.GetLeftPart(UriPartial.Authority) != "https://replay-service.example" || url.AbsolutePath != "/recorder/connect" ||
                !DateTime.TryParse(Json.Text(response, "expiresAt", ""), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out login.Expires)) throw new IOException("로그인 응답을 확인하지 못했습니다.");
            login.Id = id.ToString();
            login.VerificationUrl = url.AbsoluteUri;
            // A missing confirmation becomes empty and then fails the six-digit check below.
            login.Confirmation = Json.Text(response, "confirmation", "");
            if (!Regex.IsMatch(login.Confirmation, "^[0-9]{6}$")) throw new IOException("로그인 확인 번호가 올바르지 않습니다.");
            return login;
        }

        internal async Task<AccountConnection> Complete(CancellationToken token)
        {
            // Polls about every three seconds until the expiry from Start passes, then gives up
            // with status 410.
            while (DateTime.UtcNow < Expires)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var response = await Request(api, "/poll", "POST", Json.Map("id", Id, "secret", pollSecret), null, token);
                    string state = Json.Text(response, "state", "");
                    if (state == "expired") throw new RecorderLoginException("로그인 요청이 만료되거나 취소됐습니다. 다시 로그인해주세요.", 410);
                    if (state == "ready")
                    {
                        AccountConnection result = AccountConnection.From(response);
                        // The code has the form "wcr1.<deviceId>.<credential>"; a missing device
                        // id leaves an empty middle segment for Upload.ValidCode to judge.
                        result.Code = "wcr1." + Json.Text(response, "deviceId", "") + "." + credential;
                        if (!Upload.ValidCode(result.Code)) throw new IOException("로그인 정보를 확인하지 못했습니다.");
                        return result;
                    }
                    // Any state other than expired, ready or pending raises an IOException, which
                    // the catch below does not handle, so it ends the loop.
                    if (state != "pending") throw new IOException("로그인 상태를 확인하지 못했습니다.");
                }
                catch (RecorderLoginException e) { if (e.Status != 0 && e.Status < 500 && e.Status != 429) throw; }
                // If the token is cancelled during the wait, this throws out of the loop instead
                // of polling again.
                await Task.Delay(3000, token);
            }
            throw new RecorderLoginException("로그인 대기 시간이 끝났습니다. 다시 로그인해주세요.", 410);
        }

        internal async Task Cancel()
        {
            // Uses no cancellation token, so the DELETE still goes out while the caller is
            // cancelling; an IOException is ignored.
            try { await Request(api, "/poll", "DELETE", Json.Map("id", Id, "secret", pollSecret), null, CancellationToken.None); }
            catch (IOException) { }
        }

        internal static async Task<AccountConnection> Check(string code, string testApi = null)
        {
            // The account code itself is the bearer credential, and the returned connection keeps
            // that same code.
            var response = await Request(testApi ?? "https://replay-service.example", "/account", "GET", null, code, CancellationToken.None);
            AccountConnection result = AccountConnection.From(response);
            result.Code = code;
            return result;
        }

        internal static async Task Logout(string code, string testApi = null)
        {
            try { await Request(testApi ?? "https://replay-service.example", "/account", "DELETE", null, code, CancellationToken.None); }
            catch (RecorderLoginException e) { if (e.Status != 401) throw; }
        }

        static Task<Dictionary<string, object>> Request(string api, string path, string method, Dictionary<string, object> body, string code, CancellationToken token)
        {
            // 민감한 쓰기 요청은 저장된 선택에 관계없이 항상 공개 HTTPS 또는 기기 로컬 개발 서비스에만 허용합니다.
            if (api != "https://replay-service.example" && api != "http://localhost:4000") throw new ArgumentException("Unsupported login service");
            return Task.Run(delegate
            {
                // Local development is reached through the loopback IP rather than the host name.
                string root = api == "http://localhost:4000" ? "http://127.0.0.1:4000" : api;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(root + "/api/recordings/login" + path);
                request.Method = method;
                // Redirects are not followed, so the request and its bearer code stay on the
                // checked root.
                request.AllowAutoRedirect = false;
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                if (code != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + code;
                // Cancelling the token aborts the in-flight request; the registration is disposed
                // in finally so it cannot fire later.
                var registration = token.Register(request.Abort);
                try
                {
                    token.ThrowIfCancellationRequested();
                    if (body != null)
                    {
                        byte[] data = Encoding.UTF8.GetBytes(Json.Encode(body));
                        request.ContentType = "application/json"; request.ContentLength = data.Length;
                        using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                    }
                    else if (method == "DELETE") request.ContentLength = 0;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) return Read(response);
                }
                catch (WebException e)
                {
                    // A failure caused by the abort surfaces as cancellation rather than as a
                    // login error.
                    token.ThrowIfCancellationRequested();
                    // 서버가 의도한 상태 코드를 보낸 경우에만 메시지와 상태를 호출자에게 전달합니다.
                    using (HttpWebResponse response = e.Response as HttpWebResponse)
                        if (response != null) { var details = Read(response); throw new RecorderLoginException(Json.Text(details, "error", "로그인을 완료하지 못했습니다."), (int)response.StatusCode); }
                    // A failure with no HTTP response at all, such as a timeout, gets status 0,
                    // which Complete treats as retryable.
                    throw new RecorderLoginException("인터넷 연결을 확인하고 다시 시도해주세요.", 0);
                }
                finally { registration.Dispose(); }
            }, token);
        }

        static Dictionary<string, object> Read(HttpWebResponse response)
        {
            using (Stream body = response.GetResponseStream()) using (MemoryStream buffer = new MemoryStream())
            {
                byte[] chunk = new byte[4096]; int count;
                while ((count = body.Read(chunk, 0, chunk.Length)) > 0)
                {
                    // Bodies are capped at 64 KiB: after sixteen full 4096-byte chunks, any
                    // further byte throws.
                    if (buffer.Length + count > 65536) throw new IOException("로그인 응답이 너무 큽니다.");
                    buffer.Write(chunk, 0, count);
                }
                // Any decode failure, including invalid JSON, becomes one IOException with a fixed
                // message.
                try { return Json.Decode(Encoding.UTF8.GetString(buffer.ToArray())); }
                catch { throw new IOException("로그인 서버 응답을 읽지 못했습니다."); }
            }
        }
    }
}
