/*
 * Turns a launch ticket into a verified local replay and starts playback in the game client.
 * Resolve posts the ticket to a fixed web endpoint and parses the reply into a ReplayLaunchInfo,
 * whose Parse checks every field and the storage URL. InstallAndWatch then checks client state,
 * places the file in the client's replay folder through the supplied download delegate (which
 * Download can serve), waits for the client to register the game, and asks the client to play it.
 * Cancellation aborts in-flight web requests through token registrations, and the temporary
 * ".part" file is deleted in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace NorvoLia {
    internal sealed class ReplayLaunchInfo {
        internal string GameId, FileName, Version, Sha256, Url;
        internal long Size;
        internal static ReplayLaunchInfo Parse(Dictionary<string, object> data) {
            var gameId = Json.Text(data, "gameId", "");
            var platform = Json.Text(data, "platformId", "");
            var size = Json.Number(data, "size", 0);
            var info = new ReplayLaunchInfo { GameId = gameId, FileName = Json.Text(data, "filename", ""), Version = Json.Text(data, "version", ""), Sha256 = Json.Text(data, "sha256", ""), Url = Json.Text(data, "url", ""), Size = (long)size };
            // The whole reply is rejected unless the id is 1 to 20 digits without a leading zero,
            // the platform is non-empty and already normalized, the file name is exactly
            // platform-gameId.rofl (e.g. "AB1-42.rofl"), the version has four numeric parts, the
            // hash is 64 lowercase hex characters, and size is whole and between 300 and MaxBytes;
            // size != info.Size rejects fractions such as 300.5.
            if (!Regex.IsMatch(gameId, @"\A[1-9][0-9]{0,19}\z") || GameContext.NormalizePlatform(platform) != platform || platform.Length == 0 || info.FileName != platform + "-" + gameId + ".rofl" || !Regex.IsMatch(info.Version, @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z") || !Regex.IsMatch(info.Sha256, @"\A[a-f0-9]{64}\z") || size != info.Size || info.Size < 300 || info.Size > ReplayLauncher.MaxBytes) throw new InvalidDataException("리플레이 정보를 확인하지 못했습니다. 웹에서 다시 시도해주세요.");
            // Called only for its check: an unacceptable URL throws before the info is returned.
            ReplayLauncher.StorageUri(info.Url);
            return info;
        }
    }
    internal static class ReplayLauncher {
        /// <summary>
        /// 52,428,800 bytes.
        /// </summary>
        internal const long MaxBytes = 50 * 1024 * 1024;
        internal static Uri StorageUri(string value) {
            Uri uri;
            // Allows only an absolute https URL on the default port, with no user info or
            // fragment, on one fixed host and under one signed-object path prefix; the query
            // string is not checked.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0 || uri.Host != "replay-storage.example" || !uri.AbsolutePath.StartsWith("/storage/v1/object/sign/match-replays/", StringComparison.Ordinal)) throw new InvalidDataException("리플레이 다운로드 주소를 확인하지 못했습니다.");
            return uri;
        }
        /// <summary>
        /// Redirects are turned off, so a response cannot send the request to another URL; connect
        /// and read/write timeouts are both 15 seconds.
        /// </summary>
        private static HttpWebRequest Request(Uri uri) { var request = (HttpWebRequest)WebRequest.Create(uri); request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000; return request; }
        internal static ReplayLaunchInfo Resolve(string ticket, CancellationToken token) {
            var request = Request(new Uri("https://replays.example/api/recordings/replay-launch"));
            request.Method = "POST"; request.ContentType = "application/json";
            var body = Encoding.UTF8.GetBytes(Json.Encode(Json.Map("ticket", ticket))); request.ContentLength = body.Length;
            // The registered Abort lets cancellation interrupt blocking writes, GetResponse or
            // Read; the abort surfaces as a WebException, which the catch turns back into
            // cancellation.
            using (token.Register(() => request.Abort())) {
                token.ThrowIfCancellationRequested();
                using (var writer = request.GetRequestStream()) writer.Write(body, 0, body.Length);
                try {
                    using (var response = (HttpWebResponse)request.GetResponse()) {
                        // Any success code other than 200, such as 204, is treated as failure.
                        if (response.StatusCode != HttpStatusCode.OK) throw new IOException("리플레이 연결을 완료하지 못했습니다.");
                        // The reply is read in 4 KB chunks and capped at 64 KB, checked before
                        // each write, so an oversized body fails before parsing.
                        using (var reader = response.GetResponseStream())
                        using (var buffer = new MemoryStream()) { var bytes = new byte[4096]; int count; while ((count = reader.Read(bytes, 0, bytes.Length)) > 0) { if (buffer.Length + count > 64 * 1024) throw new InvalidDataException("리플레이 응답이 너무 큽니다."); buffer.Write(bytes, 0, count); token.ThrowIfCancellationRequested(); } return ReplayLaunchInfo.Parse(Json.Decode(Encoding.UTF8.GetString(buffer.ToArray()))); }
                    }
                } catch (WebException error) {
                    // Cancellation takes precedence over classifying the HTTP error.
                    token.ThrowIfCancellationRequested();
                    using (var response = error.Response as HttpWebResponse) {
                        // Only 410 and 404 get specific messages; every other web failure becomes
                        // a generic connection message.
                        if (response != null && response.StatusCode == HttpStatusCode.Gone) throw new IOException("연결이 만료되었습니다. 웹에서 ‘롤에서 다시보기’를 다시 눌러주세요.");
                        if (response != null && response.StatusCode == HttpStatusCode.NotFound) throw new IOException("리플레이가 삭제되었거나 공개가 해제되었습니다.");
                    }
                    throw new IOException("사이트에 연결하지 못했습니다. 인터넷 연결을 확인하고 다시 시도해주세요.");
                }
            }
        }
        internal static string Hash(string path) {
            // Lowercase hex without dashes, the same form Parse requires for Sha256.
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Each blocking client state throws its own user-facing message, checked in this order.
        /// </summary>
        private static void CheckClient(Dictionary<string, object> config, string version) {
            if (!object.Equals(Json.Get(config, "isLoggedIn"), true)) throw new IOException("롤 클라이언트를 켜고 로그인한 뒤 ‘다시 시도’를 눌러주세요.");
            if (object.Equals(Json.Get(config, "isPlayingGame"), true) || object.Equals(Json.Get(config, "isPlayingReplay"), true)) throw new IOException("진행 중인 게임이나 리플레이를 종료한 뒤 다시 시도해주세요.");
            if (object.Equals(Json.Get(config, "isPatching"), true)) throw new IOException("롤 업데이트가 끝난 뒤 다시 시도해주세요.");
            if (!object.Equals(Json.Get(config, "isReplaysEnabled"), true)) throw new IOException("롤 클라이언트에서 리플레이 기능을 사용할 수 없습니다.");
            var live = Regex.Match(Json.Text(config, "gameVersion", ""), @"\A([0-9]+\.[0-9]+)\.");
            if (!live.Success || !version.StartsWith(live.Groups[1].Value + ".", StringComparison.Ordinal)) throw new IOException("리플레이 패치(" + version + ")와 현재 롤 패치가 다릅니다. 현재 클라이언트로 재생할 수 없습니다.");
        }
        /// <summary>
        /// FileMode.CreateNew makes the download fail instead of overwriting an existing file at
        /// path.
        /// </summary>
        internal static void Download(ReplayLaunchInfo info, string path, Action<string, int> status, CancellationToken token) {
            var request = Request(StorageUri(info.Url));
            using (token.Register(() => request.Abort()))
            using (var response = (HttpWebResponse)request.GetResponse()) {
                // A declared Content-Length must equal the expected size; a missing length (-1) is
                // allowed and checked by counting instead.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength >= 0 && response.ContentLength != info.Size) throw new InvalidDataException("리플레이 파일 크기가 일치하지 않습니다.");
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    var buffer = new byte[65536]; int read, lastPercent = -1; long total = 0;
                    // Bytes are counted before writing, so the file never grows past the expected
                    // size. Status fires only when the integer percent changes, at most 101 times.
                    // For info from Parse, Size is at least 300, so the division is never by zero.
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); total += read; if (total > info.Size || total > MaxBytes) throw new InvalidDataException("리플레이 파일이 예상 크기를 초과했습니다."); output.Write(buffer, 0, read); var percent = (int)(total * 100 / info.Size); if (percent != lastPercent) { status("롤 리플레이 폴더에 저장하고 있어요 · " + percent + "%", percent); lastPercent = percent; } }
                    // A stream that ends early is a failure even though no exception occurred.
                    if (total != info.Size) throw new InvalidDataException("다운로드가 중단되었습니다. 다시 시도해주세요.");
                }
            }
        }
        internal static string InstallAndWatch(ReplayLaunchInfo info, Func<string, string, Dictionary<string, object>, object> request, Action<string> download, Action<string, int> status, Action<string> launching, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            // The client must be usable and on the replay's patch before any file is touched.
            CheckClient(Json.Obj(request("/lol-replays/v1/configuration", "GET", null)), info.Version);
            var directoryValue = request("/lol-replays/v1/rofls/path", "GET", null) as string;
            // The folder must be rooted with a root of at least three characters, as in "C:\", and
            // the file name must have no directory part.
            if (string.IsNullOrWhiteSpace(directoryValue) || !Path.IsPathRooted(directoryValue) || Path.GetPathRoot(directoryValue).Length < 3 || Path.GetFileName(info.FileName) != info.FileName) throw new IOException("롤의 리플레이 저장 폴더를 찾지 못했습니다. 롤 설정에서 저장 경로를 확인해주세요.");
            Directory.CreateDirectory(directoryValue);
            var target = Path.Combine(directoryValue, info.FileName);
            // A random suffix keeps temporary names distinct; the finally block removes the file,
            // including a partial one left by a failed download.
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".part";
            try {
                // An existing file is reused only when size and hash match. Otherwise the delegate
                // downloads to the temporary file, which must match size, version and hash before
                // replacing the target, and File.Replace keeps the old file under a random backup
                // name. A reused file must still report the expected version.
                if (!File.Exists(target) || new FileInfo(target).Length != info.Size || Hash(target) != info.Sha256) { download(temporary); token.ThrowIfCancellationRequested(); var saved = ReplayFile.Inspect(temporary); if (saved.Size != info.Size || saved.Version != info.Version || Hash(temporary) != info.Sha256) throw new InvalidDataException("다운로드한 리플레이가 원본과 일치하지 않습니다. 다시 시도해주세요."); if (File.Exists(target)) File.Replace(temporary, target, target + ".wc-backup-" + Guid.NewGuid().ToString("N")); else File.Move(temporary, target); } else if (ReplayFile.Inspect(target).Version != info.Version) throw new InvalidDataException("저장된 리플레이 버전이 일치하지 않습니다.");
                status("파일 준비 완료 · 롤에서 재생하고 있어요", 100); token.ThrowIfCancellationRequested();
                bool created = false;
                // A 404 means the client has no entry for the game, so it is asked to create one
                // from the replay's version.
                try { request("/lol-replays/v1/metadata/" + info.GameId, "GET", null); }
                catch (WebException error) { var response = error.Response as HttpWebResponse; if (response == null || response.StatusCode != HttpStatusCode.NotFound) throw; response.Dispose(); request("/lol-replays/v2/metadata/" + info.GameId + "/create", "POST", Json.Map("gameVersion", info.Version)); created = true; }
                if (created) {
                    status("롤이 리플레이 파일을 확인하고 있어요", 100);
                    // Polls up to 10 times, 500 ms apart, for "watch", ignoring 404s; if the state
                    // never appears the launch goes ahead anyway.
                    for (int attempt = 0; attempt < 10; attempt++) {
                        // WaitOne returns true only when the token is cancelled.
                        if (token.WaitHandle.WaitOne(500)) token.ThrowIfCancellationRequested();
                        try { var metadata = Json.Obj(request("/lol-replays/v1/metadata/" + info.GameId, "GET", null)); if (Json.Text(metadata, "state", "") == "watch") break; }
                        catch (WebException error) { var response = error.Response as HttpWebResponse; if (response == null || response.StatusCode != HttpStatusCode.NotFound) throw; response.Dispose(); }
                    }
                }
                // Client state is checked again because it can change during download and
                // registration.
                CheckClient(Json.Obj(request("/lol-replays/v1/configuration", "GET", null)), info.Version);
                token.ThrowIfCancellationRequested();
                // The launching callback runs before the watch request; the installed path is
                // returned.
                launching(info.GameId); request("/lol-replays/v1/rofls/" + info.GameId + "/watch", "POST", Json.Map("componentType", "match-history"));
                return target;
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
