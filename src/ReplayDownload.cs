/*
 * Tracks automatic replay saves as small JSON job files in a directory and moves each job forward
 * through the game client's replay endpoints. Queue turns a capture header into a pending job, and
 * List reloads every readable job file, newest first. Advance is one polling step: it reads client
 * state through the injected request delegate and changes Status, Message, NextAttempt and
 * Attempts in memory only, so keeping the result needs a separate Save call. A job leaves
 * "pending" as "saved" once the finished replay has been copied into the replays folder, or as
 * "failed".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace NorvoLia {
    internal sealed class ReplayDownload {
        internal string Id, GameId, GameVersion, Status, Message, FileName; internal DateTime Created, NextAttempt; internal int Attempts;
        /// <summary>
        /// Accepts only text that parses as a ulong above zero; "0" and values too large for 64
        /// bits are rejected.
        /// </summary>
        private static bool ValidGameId(string value) { ulong number; return ulong.TryParse(value, out number) && number > 0; }
        internal static string Folder(string directory) { return Path.Combine(directory, "replays"); }
        internal static ReplayDownload Queue(string directory, Dictionary<string, object> header) {
            var capture = Json.Child(header, "capture");
            var gameId = Json.Text(capture, "riotGameId", "");
            var id = Json.Text(header, "id", "");
            Guid guid;
            // Only custom-auto captures with a usable game id and a GUID header id become jobs;
            // anything else returns null and writes nothing.
            if (Json.Text(capture, "mode", "") != "custom-auto" || !ValidGameId(gameId) || !Guid.TryParse(id, out guid)) return null;
            // Id is rebuilt from the parsed GUID so the file name uses its canonical form, and
            // NextAttempt at MinValue makes the first Advance due at once.
            var job = new ReplayDownload { Id = guid.ToString(), GameId = gameId, GameVersion = Json.Text(capture, "gameVersion", ""), Status = "pending", Message = "경기 종료 후 리플레이를 자동 저장합니다.", FileName = "", Created = DateTime.UtcNow, NextAttempt = DateTime.MinValue };
            // An existing job file for the same id is left as is, so queuing the same header again
            // does not reset stored progress, although the returned object is a fresh pending job.
            if (!File.Exists(job.PathFor(directory))) job.Save(directory);
            return job;
        }
        internal static List<ReplayDownload> List(string directory) {
            var jobs = new List<ReplayDownload>();
            foreach (var path in Directory.GetFiles(directory, "*.replay.json")) {
                // A read or parse failure on one file skips only that file.
                try {
                    // Files over 8 KB are skipped without being read.
                    if (new FileInfo(path).Length > 8192) continue;
                    var data = Json.Decode(File.ReadAllText(path));
                    Guid id;
                    DateTime created, next;
                    // Entries lacking a valid id, game id or creation time are dropped; a missing
                    // or bad nextAttempt leaves next at DateTime.MinValue, which Advance treats as
                    // due.
                    if (!Guid.TryParse(Json.Text(data, "id", ""), out id) || !ValidGameId(Json.Text(data, "gameId", "")) || !DateTime.TryParse(Json.Text(data, "created", ""), out created)) continue;
                    DateTime.TryParse(Json.Text(data, "nextAttempt", ""), out next);
                    jobs.Add(new ReplayDownload { Id = id.ToString(), GameId = Json.Text(data, "gameId", ""), GameVersion = Json.Text(data, "gameVersion", ""), Status = Json.Text(data, "status", ""), Message = Json.Text(data, "message", ""), FileName = Json.Text(data, "fileName", ""), Created = created.ToUniversalTime(), NextAttempt = next.ToUniversalTime(), Attempts = (int)Json.Number(data, "attempts", 0) });
                } catch (IOException) {} catch (UnauthorizedAccessException) {} catch (ArgumentException) {}
            }
            return jobs.OrderByDescending(job => job.Created).ToList();
        }
        private string PathFor(string directory) { return Path.Combine(directory, Id + ".replay.json"); }
        internal void Save(string directory) {
            // The job is written to a ".new" sibling first and then swapped in, so the job file is
            // replaced in one step; File.Replace handles an existing target, which File.Move would
            // reject.
            string path = PathFor(directory), temporary = path + ".new";
            File.WriteAllText(temporary, Json.Encode(Json.Map("id", Id, "gameId", GameId, "gameVersion", GameVersion, "status", Status, "message", Message, "fileName", FileName, "created", Json.Iso(Created), "nextAttempt", Json.Iso(NextAttempt), "attempts", Attempts)), Encoding.UTF8);
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
        internal void Advance(string directory, Func<string, string, Dictionary<string, object>, object> request, DateTime now) {
            // Only pending jobs that are due are polled, and NextAttempt moves 10 seconds ahead
            // before any client call, so a later exception still delays the next try.
            if (Status != "pending" || NextAttempt > now) return;
            NextAttempt = now.AddSeconds(10);
            // Jobs older than 24 hours fail without contacting the client.
            if (now - Created > TimeSpan.FromHours(24)) { Status = "failed"; Message = "자동 저장 대기가 끝났습니다. 롤 대전 기록에서 다운로드 가능 여부를 확인해주세요."; return; }
            var config = Json.Obj(request("/lol-replays/v1/configuration", "GET", null));
            // Login, a running game or replay, and patching only reschedule the job; a disabled
            // replay feature ends it.
            if (!object.Equals(Json.Get(config, "isLoggedIn"), true)) { Message = "롤에 로그인하면 리플레이 저장을 이어갑니다."; return; }
            if (object.Equals(Json.Get(config, "isPlayingGame"), true) || object.Equals(Json.Get(config, "isPlayingReplay"), true)) { Message = "게임이 끝나면 리플레이 다운로드를 시작합니다."; return; }
            if (object.Equals(Json.Get(config, "isPatching"), true)) { Message = "롤 업데이트가 끝나기를 기다리고 있습니다."; return; }
            if (!object.Equals(Json.Get(config, "isReplaysEnabled"), true)) { Status = "failed"; Message = "롤 클라이언트에서 리플레이 기능을 사용할 수 없습니다."; return; }
            Dictionary<string, object> metadata;
            try { metadata = Json.Obj(request("/lol-replays/v1/metadata/" + GameId, "GET", null)); }
            catch (WebException error) {
                var response = error.Response as HttpWebResponse;
                // A 404 means the client has no metadata for the game yet; with a four-part
                // version the client is asked to create it and the next poll checks again. Other
                // errors, or a missing or malformed version, go to the caller.
                if (response == null || response.StatusCode != HttpStatusCode.NotFound || !Regex.IsMatch(GameVersion, @"^\d+\.\d+\.\d+\.\d+$")) throw;
                response.Dispose();
                request("/lol-replays/v2/metadata/" + GameId + "/create", "POST", Json.Map("gameVersion", GameVersion));
                Message = "롤 클라이언트가 리플레이를 준비하고 있습니다.";
                return;
            }
            var state = Json.Text(metadata, "state", "");
            // "watch" means the client holds the replay locally, so it is copied from the client's
            // folder.
            if (state == "watch") {
                var directoryValue = request("/lol-replays/v1/rofls/path", "GET", null) as string;
                if (String.IsNullOrEmpty(directoryValue) || !Directory.Exists(directoryValue)) throw new IOException("롤 리플레이 저장 폴더를 확인하지 못했습니다.");
                // The glob narrows by suffix and the regex then requires an uppercase alphanumeric
                // prefix, e.g. "AB1-123.rofl" for GameId 123. Zero or several matches throw,
                // leaving the job pending for a later poll.
                var files = Directory.GetFiles(directoryValue, "*-" + GameId + ".rofl").Where(path => Regex.IsMatch(Path.GetFileName(path), "^[A-Z0-9]+-" + GameId + "\\.rofl$")).ToArray();
                if (files.Length != 1) throw new IOException("완성된 리플레이 파일을 기다리고 있습니다.");
                var source = ReplayFile.Inspect(files[0]);
                // An empty recorded version accepts whatever version the file reports.
                if (GameVersion.Length > 0 && source.Version != GameVersion) throw new IOException("기록과 리플레이의 게임 버전이 다릅니다.");
                Directory.CreateDirectory(Folder(directory));
                var target = Path.Combine(Folder(directory), Path.GetFileName(files[0]));
                // A new copy goes to a ".part" file and is renamed only after Inspect returns; an
                // existing copy is kept only if its version and size match the source.
                if (!File.Exists(target)) {
                    var part = target + ".part"; File.Copy(files[0], part, true); ReplayFile.Inspect(part); File.Move(part, target);
                } else { var saved = ReplayFile.Inspect(target); if (saved.Version != source.Version || saved.Size != source.Size) throw new IOException("보관한 리플레이 파일을 확인해주세요. 원본은 롤 폴더에 남아 있습니다."); }
                // GameVersion is replaced with the version read from the file.
                FileName = Path.GetFileName(target); GameVersion = source.Version; Status = "saved"; Message = "리플레이 저장 완료 · " + FileName; return;
            }
            // These states are final for the job.
            if (state == "incompatible" || state == "expired" || state == "unavailable" || state == "lost") { Status = "failed"; Message = "롤에서 이 경기의 리플레이를 제공하지 않거나 패치가 달라졌습니다."; return; }
            // Progress is shown as a truncated integer percent.
            if (state == "downloading" || state == "checking" || state == "saving") { Message = "리플레이 다운로드 중 · " + ((int)Json.Number(metadata, "downloadProgress", 0)) + "%"; return; }
            // Attempts rises before the check, so the download request is sent on attempts 1
            // through 10 and the 11th fails the job; after a request the next poll waits 30
            // seconds. Any other state waits a minute.
            if (state == "download" || state == "failed" || state == "retry") {
                if (++Attempts > 10) { Status = "failed"; Message = "리플레이 다운로드를 완료하지 못했습니다. 롤 대전 기록에서 확인해주세요."; return; }
                request("/lol-replays/v1/rofls/" + GameId + "/download", "POST", Json.Map("componentType", "match-history"));
                NextAttempt = now.AddSeconds(30); Message = "롤에 리플레이 다운로드를 요청했습니다.";
            } else { NextAttempt = now.AddMinutes(1); Message = "롤이 리플레이를 준비하기를 기다리고 있습니다."; }
        }
    }
}
