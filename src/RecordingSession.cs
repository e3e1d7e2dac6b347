/*
 * Records one game from a stream of Live Client Data packets. Create starts a session from the
 * first packet and writes a header line; Append adds new events and frames, flushing each line;
 * Matches tells the caller whether a packet still belongs to this game. Finish closes the line
 * file, writes the header, frames and events as one gzip JSON file and deletes the line file.
 * Recover rebuilds a session from a line file left behind and reopens it for appending, while
 * Frames, Events and the event id set stay in memory alongside the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace NorvoLia {
    // Live Client Data 스냅샷을 active.jsonl(JSON Lines)에 바로 기록하고, 경기가 끝나면 <id>.wcr.json.gz로 내보냅니다.
    internal sealed class RecordingSession : IDisposable {
        /// <summary>
        /// Append does not check this limit; only AtLimit reports it.
        /// </summary>
        private const int MaxFrames = 7200;
        internal Dictionary<string, object> Header;
        internal readonly List<Dictionary<string, object>> Frames = new List<Dictionary<string, object>>();
        internal readonly List<Dictionary<string, object>> Events = new List<Dictionary<string, object>>();
        internal double LastTime;
        internal bool Ended;
        internal bool AtLimit { get { return Frames.Count >= MaxFrames; } }
        /// <summary>
        /// Each event's EventID text, or the whole encoded event when it has no id, is used to drop
        /// repeats.
        /// </summary>
        private readonly HashSet<string> eventIds = new HashSet<string>();
        /// <summary>
        /// players holds the sorted roster key that Matches compares against.
        /// </summary>
        private string path, players;
        private StreamWriter writer;

        /// <summary>
        /// -1 means the packet has no gameData.gameTime, which IsGame treats as not in a game.
        /// </summary>
        private static double GameTime(Dictionary<string, object> frame) { return Json.Number(Json.Child(frame, "gameData"), "gameTime", -1); }
        private static IEnumerable<Dictionary<string, object>> FrameEvents(Dictionary<string, object> frame) { return Json.Objects(Json.Get(Json.Child(frame, "events"), "Events")); }
        private static List<Dictionary<string, object>> Players(Dictionary<string, object> frame) {
            // name is riotId, falling back to summonerName and then "".
            return Json.Objects(Json.Get(frame, "allPlayers")).Select(player => Json.Map("name", Json.Text(player, "riotId", Json.Text(player, "summonerName")), "championName", Json.Text(player, "championName"), "team", Json.Text(player, "team"))).ToList();
        }
        private static string Key(IEnumerable<Dictionary<string, object>> players) {
            // Example: "Bob/Zed/CHAOS" and "Ann/Ahri/ORDER" join as
            // "Ann/Ahri/ORDER|Bob/Zed/CHAOS", so the order of players within a packet does not
            // change the key.
            return string.Join("|", players.Select(player => Json.Text(player, "name") + "/" + Json.Text(player, "championName") + "/" + Json.Text(player, "team")).OrderBy(value => value, StringComparer.Ordinal));
        }
        internal static bool IsGame(Dictionary<string, object> frame) { return GameTime(frame) >= 0; }
        internal static bool IsEndedPacket(Dictionary<string, object> frame) { return FrameEvents(frame).Any(item => Json.Text(item, "EventName") == "GameEnd"); }

        internal static RecordingSession Create(Dictionary<string, object> packet, string path, DateTime now, GameContext context = null) {
            var capture = context != null ? context.Metadata() : Json.Map();
            capture["mode"] = context != null ? "custom-auto" : "manual";
            var gameData = Json.Child(packet, "gameData");
            var players = Players(packet);
            var session = new RecordingSession { path = path, players = Key(players) };
            // startGameTime is -1 when the first packet has no game time.
            session.Header = Json.Map("id", Guid.NewGuid().ToString(), "startedAt", Json.Iso(now), "startGameTime", GameTime(packet), "gameMode", Json.Text(gameData, "gameMode"), "mapName", Json.Text(gameData, "mapName"), "capture", capture, "players", players);
            // FileMode.Create truncates any existing line file at this path.
            session.Open(FileMode.Create);
            session.Write("header", session.Header);
            return session;
        }
        private void Open(FileMode mode) { writer = new StreamWriter(new FileStream(path, mode, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)); }
        /// <summary>
        /// Flushing after every line keeps each complete record on disk, which Recover depends on.
        /// </summary>
        private void Write(string kind, Dictionary<string, object> data) { writer.WriteLine(Json.Encode(Json.Map("kind", kind, "data", data))); writer.Flush(); }

        internal void Append(Dictionary<string, object> packet, DateTime now) {
            // Events are written even when the frame below is skipped, and Keep drops ones already
            // seen.
            foreach (var item in FrameEvents(packet)) if (Keep(item)) Write("event", item);
            double time = GameTime(packet);
            // A packet with the same game time as the last stored frame, for example two polls at
            // 125.3, adds no frame.
            if (Frames.Count > 0 && time == LastTime) return;
            Frames.Add(packet); LastTime = time;
            Write("frame", packet);
        }
        private bool Keep(Dictionary<string, object> item) {
            var id = Json.Get(item, "EventID");
            // HashSet.Add returns false for a key already seen, so a repeated event is neither
            // stored nor written.
            if (!eventIds.Add(id != null ? Convert.ToString(id, System.Globalization.CultureInfo.InvariantCulture) : Json.Encode(item))) return false;
            Events.Add(item);
            // Ended is only set here; the caller reads it to decide when to finish.
            if (Json.Text(item, "EventName") == "GameEnd") Ended = true;
            return true;
        }
        /// <summary>
        /// A packet is rejected when it is not in a game, its time is earlier than the last frame,
        /// or its roster differs from the header.
        /// </summary>
        internal bool Matches(Dictionary<string, object> packet) { return IsGame(packet) && GameTime(packet) >= LastTime && Key(Players(packet)) == players; }

        internal string Finish(string directory, string reason) {
            // The writer is closed first so the line file can be deleted below.
            Dispose();
            // With no frames there is nothing to export, so the line file is removed and null is
            // returned.
            if (Frames.Count == 0) { File.Delete(path); return null; }
            Header["endReason"] = reason;
            Header["endedAt"] = Json.Iso(DateTime.UtcNow);
            // Writing to a .part file first means a half-written gzip never carries the final
            // name.
            string target = Path.Combine(directory, Json.Text(Header, "id") + ".wcr.json.gz"), temporary = target + ".part";
            using (var file = File.Create(temporary)) using (var zip = new GZipStream(file, CompressionLevel.Optimal)) using (var output = new StreamWriter(zip, new UTF8Encoding(false)))
                output.Write(Json.Encode(Json.Map("header", Header, "frames", Frames, "events", Events)));
            // File.Replace is used when the export already exists, because File.Move fails on an
            // existing target.
            if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
            // The line file is deleted only after the export is in place.
            File.Delete(path);
            return target;
        }

        /// <summary>
        /// Returns null when there is no file; when it has no header or a header id that is not a
        /// Guid, or when that id's export already exists, it also deletes the line file.
        /// </summary>
        internal static RecordingSession Recover(string path) {
            if (!File.Exists(path)) return null;
            string text = File.ReadAllText(path, Encoding.UTF8);
            // 마지막 줄이 끝나지 않았다면 기록 중 종료된 것이므로 그 부분을 버립니다.
            int end = text.LastIndexOf('\n') + 1;
            // players is left unset until the header's roster is read after the loop.
            var session = new RecordingSession { path = path };
            foreach (var line in text.Substring(0, end).Split('\n')) {
                Dictionary<string, object> entry;
                // A line that fails to decode is skipped rather than ending recovery.
                try { entry = Json.Decode(line); } catch (ArgumentException) { continue; }
                var data = Json.Child(entry, "data");
                string kind = Json.Text(entry, "kind");
                // A later header line replaces an earlier one.
                if (kind == "header") session.Header = data;
                else if (session.Header == null) break;
                else if (kind == "event") session.Keep(data);
                else if (kind == "frame") { session.Frames.Add(data); session.LastTime = GameTime(data); }
            }
            Guid id;
            // An export with this id means the game was already finished, so the leftover line
            // file is discarded.
            if (session.Header == null || !Guid.TryParse(Json.Text(session.Header, "id"), out id) || File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Json.Text(session.Header, "id") + ".wcr.json.gz"))) {
                File.Delete(path);
                return null;
            }
            session.players = Key(Json.Objects(Json.Get(session.Header, "players")));
            // The file is cut to the byte length of the complete lines, dropping the unfinished
            // tail before appending.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read)) file.SetLength(Encoding.UTF8.GetByteCount(text.Substring(0, end)));
            session.Open(FileMode.Append);
            return session;
        }

        /// <summary>
        /// Setting writer to null makes a second Dispose, such as the one in Finish, do nothing.
        /// </summary>
        public void Dispose() { if (writer != null) writer.Dispose(); writer = null; }
    }
}
