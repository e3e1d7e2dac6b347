/*
 * Runs an end-to-end self-check of the replay launch path and reports the outcome as result.json
 * in the output folder. It writes a small fixture file, parses launch data from it, and tests
 * ticket parsing and the named-pipe handoff on a unique pipe name. It then drives
 * ReplayLauncher.InstallAndWatch through lambdas that stand in for the client's local requests,
 * the download and progress. One config dictionary and several counters are shared by these
 * lambdas and changed between calls, so the order of the steps matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace NorvoLia {
    internal static class ReplayLaunchTests {
        /// <summary>
        /// Turns a failed condition into an exception, which the catch in Run writes into
        /// result.json.
        /// </summary>
        private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
        /// <summary>
        /// Passes only when the action throws one of these three exception types. A normal return
        /// fails the run, and any other exception type propagates unchanged.
        /// </summary>
        private static void Reject(Action action) {
            try { action(); }
            catch (InvalidDataException) { return; }
            catch (IOException) { return; }
            catch (ArgumentException) { return; }
            throw new Exception("Unsafe replay operation was accepted");
        }
        /// <summary>
        /// Builds a 358-byte file: a four-byte ASCII tag, fixed fields, a one-byte length before
        /// the 14-byte version, zero blocks, the 20-byte JSON metadata and a trailing uint holding
        /// that length (20).
        /// </summary>
        private static byte[] Fixture() {
            byte[] version = Encoding.ASCII.GetBytes("16.19.823.0722");
            byte[] metadata = Encoding.UTF8.GetBytes("{\"gameLength\":21006}");
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory)) {
                writer.Write(Encoding.ASCII.GetBytes("RIOT"));
                writer.Write((ushort)2);
                writer.Write(new byte[8]);
                writer.Write((byte)version.Length);
                writer.Write(version);
                writer.Write(new byte[9]);
                writer.Write((uint)32);
                writer.Write((uint)0);
                writer.Write(new byte[32]);
                writer.Write(new byte[256]);
                writer.Write(metadata);
                writer.Write((uint)metadata.Length);
                return memory.ToArray();
            }
        }
        internal static int Run(string output) {
            // This runs before the try, so a failure here escapes Run without writing result.json.
            Directory.CreateDirectory(output);
            try {
                // Test는 비어 있는 새 Folder에서만 시작합니다.
                if (Directory.EnumerateFileSystemEntries(output).Any()) throw new IOException("Use an empty output directory.");
                string source = Path.Combine(output, "fixture.rofl");
                string folder = Path.Combine(output, "client-replays");
                byte[] bytes = Fixture();
                File.WriteAllBytes(source, bytes);
                // The size and sha256 come from the fixture just written, so the checks below can
                // compare installed files against them.
                var data = Json.Map("gameId", "98765001234", "platformId", "KR", "filename", "KR-98765001234.rofl", "version", "16.19.823.0722", "size", bytes.Length, "sha256", ReplayLauncher.Hash(source), "url", "https://replay-storage.example/storage/v1/object/sign/match-replays/fixture/replay.rofl?token=fixture");
                ReplayLaunchInfo info = ReplayLaunchInfo.Parse(data);
                // Starts at 1, counting the successful Parse above as the first check.
                int passed = 1;
                // 40 characters, a dot, then 43 characters: the shortest first part and the exact
                // second part that Ticket's pattern accepts.
                string ticket = new string('a', 40) + "." + new string('b', 43);
                string good = "drarorix-recorder://replay?ticket=" + ticket;
                Check(ReplayProtocol.Ticket(good) == ticket, "Protocol parsing failed");
                passed++;
                // A fresh suffix keeps this test's pipe apart from the pipe of any running
                // instance.
                string pipe = "-test-" + Guid.NewGuid().ToString("N");
                string received = null;
                using (ManualResetEventSlim signal = new ManualResetEventSlim())
                using (ReplayProtocol protocol = new ReplayProtocol(value => { received = value; signal.Set(); }, pipe)) {
                    // Forward's two-second connect timeout covers the listener task that may not
                    // have created its pipe yet.
                    Check(ReplayProtocol.Forward(good, pipe) && signal.Wait(5000) && received == good, "Existing-instance handoff failed");
                    passed++;
                }
                // The cases are a trailing newline (the \z anchor rejects it), an extra query
                // parameter, a quote with an extra argument, the wrong scheme and the wrong host.
                // Each must throw.
                string[] invalidUris = { good + "\n", good + "&url=https://example.com", good + "\" --preview", "https://replay?ticket=" + ticket, "drarorix-recorder://file?ticket=" + ticket };
                for (int i = 0; i < invalidUris.Length; i++) {
                    string invalid = invalidUris[i];
                    Reject(() => ReplayProtocol.Ticket(invalid)); passed++;
                }
                // Each URL differs from an accepted form in one way: the scheme, the host, a
                // longer host, or "public" in place of "sign" in the path.
                string[] badUrls = { "http://replay-storage.example/storage/v1/object/sign/match-replays/a", "https://example.com/storage/v1/object/sign/match-replays/a", "https://replay-storage.example.evil.example/storage/v1/object/sign/match-replays/a", "https://replay-storage.example/storage/v1/object/public/match-replays/a" };
                for (int i = 0; i < badUrls.Length; i++) {
                    string invalid = badUrls[i];
                    Reject(() => ReplayLauncher.StorageUri(invalid)); passed++;
                }
                data["filename"] = "../KR-98765001234.rofl"; Reject(() => ReplayLaunchInfo.Parse(data)); passed++;
                // Restores the filename first, so only the size can cause this rejection.
                data["filename"] = info.FileName; data["size"] = 52428801L; Reject(() => ReplayLaunchInfo.Parse(data)); passed++;
                data["size"] = info.Size;
                var config = Json.Map("isLoggedIn", true, "isPlayingGame", false, "isPlayingReplay", false, "isPatching", false, "isReplaysEnabled", true, "gameVersion", info.Version);
                int downloads = 0, watches = 0, configs = 0;
                bool startGameDuringDownload = false;
                string target = Path.Combine(folder, info.FileName);
                // Serves the configuration, the replay folder and the metadata state. Any other
                // call must be the watch POST, and that POST fails the run unless the target
                // already exists with the expected hash.
                Func<string, string, System.Collections.Generic.Dictionary<string, object>, object> request = (path, method, body) => {
                    if (path == "/lol-replays/v1/configuration") {
                        configs++;
                        // The first configuration read in a run passes. Later reads report a
                        // running game, which checks that the launcher reads the state again after
                        // downloading.
                        if (startGameDuringDownload && configs > 1) config["isPlayingGame"] = true;
                        return config;
                    }
                    if (path == "/lol-replays/v1/rofls/path") return folder;
                    if (path == "/lol-replays/v1/metadata/" + info.GameId) return Json.Map("state", "watch");
                    Check(path == "/lol-replays/v1/rofls/" + info.GameId + "/watch" && method == "POST" && Json.Text(body, "componentType", "") == "match-history", "Unexpected client mutation");
                    Check(File.Exists(target) && ReplayLauncher.Hash(target) == info.Sha256, "Watch requested before valid file installed");
                    watches++;
                    return null;
                };
                // File.Copy does not overwrite, so the launcher must hand over a path that does
                // not exist yet.
                Action<string> transfer = path => { downloads++; File.Copy(source, path); };
                Action<string, int> status = (message, percent) => { };
                string marked = null;
                Action<string> mark = game => marked = game;
                Func<string> run = () => ReplayLauncher.InstallAndWatch(info, request, transfer, status, mark, CancellationToken.None);
                // Expected counts after the first run: one download, one watch, and the game id
                // recorded.
                Check(run() == target && watches == 1 && downloads == 1 && marked == info.GameId, "Download/install/watch sequence failed"); passed++;
                // The file is already installed with a matching hash, so the check expects a watch
                // without a new download.
                run(); Check(downloads == 1 && watches == 2, "Identical file was downloaded again"); passed++;
                // Different content at the target forces a new download. The check then expects
                // the old content to survive as a *.wc-backup-* file.
                File.WriteAllText(target, "existing local file"); run();
                Check(Directory.GetFiles(folder, "*.wc-backup-*").Any(path => File.ReadAllText(path) == "existing local file"), "Previous local file was destroyed"); passed++;
                File.WriteAllText(target, "preserve on bad download");
                // A 100-byte truncated download must be rejected before it replaces the target.
                Reject(() => ReplayLauncher.InstallAndWatch(info, request, path => File.WriteAllBytes(path, bytes.Take(100).ToArray()), status, mark, CancellationToken.None));
                // watches is 3 here from the three successful runs above. No .part file may remain
                // after the failure.
                Check(File.ReadAllText(target) == "preserve on bad download" && Directory.GetFiles(folder, "*.part").Length == 0 && watches == 3, "Bad download overwrote the original or started playback"); passed++;
                // Offset 358-270 = 88 falls inside the 256-byte zero block, so the size stays the
                // same and only the hash changes.
                byte[] changed = (byte[])bytes.Clone(); changed[changed.Length - 270] ^= 1;
                Reject(() => ReplayLauncher.InstallAndWatch(info, request, path => File.WriteAllBytes(path, changed), status, mark, CancellationToken.None));
                Check(File.ReadAllText(target) == "preserve on bad download" && watches == 3, "Hash mismatch was accepted"); passed++;
                config["gameVersion"] = "16.20.1.1"; Reject(() => run()); passed++; config["gameVersion"] = info.Version;
                foreach (string key in new[] { "isPlayingGame", "isPlayingReplay", "isPatching" }) {
                    config[key] = true; Reject(() => run()); config[key] = false; passed++;
                }
                config["isLoggedIn"] = false; Reject(() => run()); config["isLoggedIn"] = true; passed++;
                config["isReplaysEnabled"] = false; Reject(() => run()); config["isReplaysEnabled"] = true; passed++;
                // Resetting configs makes this run's first read count as 1, so the busy state
                // starts from the second read.
                startGameDuringDownload = true; configs = 0; Reject(() => run()); Check(watches == 3, "A game starting during download was interrupted"); passed++;
                startGameDuringDownload = false; config["isPlayingGame"] = false;
                File.WriteAllText(target, "preserve on cancel");
                using (CancellationTokenSource cancel = new CancellationTokenSource()) {
                    bool canceled = false;
                    try {
                        // Cancels after the copy completes, so the launcher sees cancellation
                        // between download and install. The expected exception is caught directly,
                        // because Reject does not catch it.
                        ReplayLauncher.InstallAndWatch(info, request, path => { File.Copy(source, path); cancel.Cancel(); }, status, mark, cancel.Token);
                    } catch (OperationCanceledException) {
                        canceled = true;
                    }
                    Check(canceled && File.ReadAllText(target) == "preserve on cancel" && Directory.GetFiles(folder, "*.part").Length == 0 && watches == 3, "Cancellation failed"); passed++;
                }
                // Records that playback itself is not exercised. Only the requests the launcher
                // makes are checked.
                File.WriteAllText(Path.Combine(output, "result.json"), Json.Encode(Json.Map("ok", true, "checks", passed, "realPlaybackTested", false)), Encoding.UTF8);
                return 0;
            } catch (Exception ex) {
                // Any failed check or unexpected exception ends here with its full text and exit
                // code 1.
                File.WriteAllText(Path.Combine(output, "result.json"), Json.Encode(Json.Map("ok", false, "error", ex.ToString())), Encoding.UTF8);
                return 1;
            }
        }
    }
}
