/*
 * Entry point for the recorder. It either runs a command-line self-check that writes result.json
 * and returns 0 or 1, renders the window to a PNG for preview, or starts the normal
 * single-instance WPF app. Self-checks are chosen by exact argument count and first argument; any
 * other arguments must be exactly one replay link accepted by ReplayProtocol.Ticket. Only the
 * first process to own the named mutex runs the window, and later launches hand their link to it
 * through ReplayProtocol.Forward. Each verify method calls session, login or download code in a
 * fixed order and throws on the first failed expectation, which its catch turns into an ok:false
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Security.Cryptography;

namespace NorvoLia;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Set before any branch so the self-checks and the app use the same TLS 1.2 setting for
        // ServicePointManager-based connections.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Matching is on exact length, so "--verify-login dir" without an api argument falls
        // through to link parsing and is rejected there.
        if (args.Length == 2 && args[0] == "--verify-replay-launch") return ReplayLaunchTests.Run(args[1]);
        if (args.Length == 3 && args[0] == "--verify-fixture") return VerifyFixture(args[1], args[2]);
        if (args.Length == 3 && args[0] == "--verify-login") return VerifyLogin(args[1], args[2]);
        if (args.Length == 3 && args[0] == "--verify-replay") return VerifyReplay(args[1], args[2], false);
        if (args.Length == 3 && args[0] == "--verify-replay-download") return VerifyReplay(args[1], args[2], true);
        if (args.Length >= 2 && (args[0] == "--preview" || args[0] == "--verify-ui"))
        {
            // OnExplicitShutdown keeps the Application alive until the Shutdown calls below,
            // whatever happens to the window.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            try
            {
                // Constructed with true, unlike the normal launch, which passes false.
                var previewWindow = new RecorderWindow(true);
                previewWindow.Show();
                if (args[0] == "--verify-ui") previewWindow.VerifyUi(args[1]);
                else
                {
                    // The optional third argument is applied with ShowPreview before the capture.
                    if (args.Length > 2) previewWindow.ShowPreview(args[2]);
                    SavePreview(previewWindow, args[1]);
                }
                previewWindow.Close();
                app.Shutdown();
                return 0;
            }
            catch (Exception ex)
            {
                // The error goes next to the requested output, so out.png fails into
                // out.png.error.txt.
                File.WriteAllText(args[1] + ".error.txt", ex.ToString());
                app.Shutdown();
                return 1;
            }
        }

        string? replayUri = null;
        if (args.Length > 0)
        {
            try
            {
                // A wrong argument count raises the same exception as a malformed link, so both
                // show the same message and exit with 1.
                if (args.Length != 1) throw new ArgumentException();
                // Ticket's result is discarded; it is called only so that an ArgumentException
                // marks the link invalid.
                ReplayProtocol.Ticket(args[0]);
                replayUri = args[0];
            }
            catch (ArgumentException)
            {
                MessageBox.Show("다시보기 연결이 올바르지 않습니다. 웹에서 다시 눌러주세요.", "OBVATOR LOL");
                return 1;
            }
        }
        // The Local\ prefix scopes the mutex to the current session, and the using declaration
        // holds it until Main returns.
        using var mutex = new Mutex(true, @"Local\OBVATOR-LOL-Recorder", out bool created);
        if (!created)
        {
            // Exits 0 both after a successful forward and after the message, so a second launch
            // never opens another window.
            if (replayUri is not null && ReplayProtocol.Forward(replayUri)) return 0;
            MessageBox.Show(replayUri is null
                ? "수집기가 이미 실행 중입니다."
                : "실행 중인 수집기에 연결하지 못했습니다. 기존 수집기를 종료하고 1.3 이상 버전을 실행해주세요.", "OBVATOR LOL");
            return 0;
        }
        var application = new Application();
        var window = new RecorderWindow(false);
        // Links from later launches may arrive off the UI thread, so BeginInvoke moves OpenReplay
        // onto the dispatcher; the listener is disposed once Run returns.
        using var replaySignal = new ReplayProtocol(uri => window.Dispatcher.BeginInvoke(new Action(() => window.OpenReplay(uri))));
        // This launch's own link is opened only after Loaded fires, so OpenReplay runs on a window
        // that has been laid out.
        if (replayUri is not null) window.Loaded += (_, _) => window.OpenReplay(replayUri);
        application.Run(window);
        return 0;
    }

    /// <summary>
    /// Renders the window's root element to a PNG at its current layout size.
    /// </summary>
    internal static void SavePreview(RecorderWindow window, string path)
    {
        window.UpdateLayout();
        // An empty Invoke at ApplicationIdle returns only after queued layout and render work has
        // run, so ActualWidth and ActualHeight are final.
        window.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));
        var root = (FrameworkElement)window.Content;
        // Ceiling keeps fractional sizes from being cut, so 800.4 becomes 801 pixels; 96 DPI maps
        // one device-independent unit to one pixel.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth), (int)Math.Ceiling(root.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var file = File.Create(path)) encoder.Save(file);
    }

    /// <summary>
    /// Runs a full browser login against the given API, then checks persistence, check-in and
    /// logout, writing request.json and result.json into the directory.
    /// </summary>
    static int VerifyLogin(string directory, string api)
    {
        Directory.CreateDirectory(directory);
        try
        {
            var login = BrowserLogin.Start(CancellationToken.None, api).GetAwaiter().GetResult();
            // request.json is written before Complete blocks, so an outside party can read the
            // verification URL and confirmation while the login waits.
            File.WriteAllText(Path.Combine(directory, "request.json"), Json.Encode(Json.Map(
                "id", login.Id, "url", login.VerificationUrl, "confirmation", login.Confirmation)));
            var connection = login.Complete(CancellationToken.None).GetAwaiter().GetResult();
            var connectionPath = Path.Combine(directory, "connection.bin");
            connection.Save(connectionPath);
            var loaded = AccountConnection.Load(connectionPath);
            // A Save/Load round trip must keep both Code and OwnerId.
            if (loaded.Code != connection.Code || loaded.OwnerId != connection.OwnerId)
                throw new Exception("Login persistence failed");

            var checkedIn = BrowserLogin.Check(loaded.Code, api).GetAwaiter().GetResult();
            if (checkedIn.OwnerId != connection.OwnerId) throw new Exception("Credential belongs to a different account");
            BrowserLogin.Logout(loaded.Code, api).GetAwaiter().GetResult();
            // Only a RecorderLoginException with status 401 counts as revoked; a successful check
            // or another status fails, and other exception types reach the outer catch.
            bool rejected = false;
            try { BrowserLogin.Check(loaded.Code, api).GetAwaiter().GetResult(); }
            catch (RecorderLoginException ex) { rejected = ex.Status == 401; }
            if (!rejected) throw new Exception("Logout did not revoke the credential");
            File.Delete(connectionPath);
            File.WriteAllText(Path.Combine(directory, "result.json"), Json.Encode(Json.Map(
                "ok", true, "checks", 5, "ownerId", connection.OwnerId)));
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(directory, "result.json"), Json.Encode(Json.Map("ok", false, "error", ex.Message)));
            return 1;
        }
    }

    /// <summary>
    /// Replays the recorded packets from the source JSON through RecordingSession, GameContext,
    /// credential storage and file ownership, stopping at the first failed expectation.
    /// </summary>
    static int VerifyFixture(string source, string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var data = Json.Decode(File.ReadAllText(source, Encoding.UTF8));
            // An empty packets array makes packets[0] throw, which the catch reports as a failure.
            var packets = Json.Objects(Json.Get(data, "packets")).ToList();
            string file = Path.Combine(directory, "fixture.jsonl");
            // The fixture file must not already exist, so old output cannot leak into the recovery
            // checks.
            if (File.Exists(file)) throw new InvalidOperationException("Use an empty output directory.");
            var session = RecordingSession.Create(packets[0], file, DateTime.UtcNow);
            // Appending the first packet twice must leave one frame, so an unchanged snapshot is
            // not recorded again.
            session.Append(packets[0], DateTime.UtcNow);
            session.Append(packets[0], DateTime.UtcNow);
            if (session.Frames.Count != 1) throw new Exception("Paused snapshot was duplicated");
            session.Dispose();
            // A half-written JSON line stands in for a crash tail, which Recover must get past.
            File.AppendAllText(file, "{incomplete crash tail");
            // The ! assumes Recover returns a session; a null one throws on first use and is
            // reported as a failure.
            var resumed = RecordingSession.Recover(file);
            foreach (var packet in packets.Skip(1))
            {
                if (!resumed!.Matches(packet)) throw new Exception("Same game not recognized");
                resumed.Append(packet, DateTime.UtcNow);
            }
            // With 4 packets the resumed session must hold exactly 4 frames and have detected the
            // game end.
            if (!resumed!.Ended || resumed.Frames.Count != packets.Count) throw new Exception("Resume/end detection failed");
            string path = resumed.Finish(directory, "game_end");
            // Leaves only a header line for the finished game; Recover must then return null and
            // the file must be gone.
            File.WriteAllText(file, Json.Encode(Json.Map("kind", "header", "data", resumed.Header)) + Environment.NewLine);
            if (RecordingSession.Recover(file) is not null || File.Exists(file)) throw new Exception("Completed export was resumed after a crash");
            // Works on a map decoded from packets[0]'s text, so activePlayer is removed only
            // there.
            var missing = Json.Decode(Json.Encode(packets[0]));
            missing.Remove("activePlayer");
            var replay = RecordingSession.Create(missing, file, DateTime.UtcNow);
            replay.Append(missing, DateTime.UtcNow);
            if (replay.Frames[0].ContainsKey("activePlayer")) throw new Exception("Invented spectator active player");
            // Appending the last packet and then asking about the first must report no match, as
            // for a backwards seek.
            replay.Append(packets[packets.Count - 1], DateTime.UtcNow);
            if (replay.Matches(packets[0])) throw new Exception("Backwards replay seek not detected");
            replay.Dispose();
            File.Delete(file);
            // player-one is in teamOne, so the context must be a custom, in-progress game with
            // IsSpectator false.
            var custom = GameContext.Parse(Json.Decode("{\"phase\":\"InProgress\",\"gameData\":{\"isCustomGame\":true,\"gameId\":123,\"teamOne\":[{\"puuid\":\"player-one\"}],\"teamTwo\":[{\"puuid\":\"player-two\"}]}}"),
                Json.Map("puuid", "player-one"));
            if (!custom.IsCustom || !custom.InProgress || custom.IsSpectator != false) throw new Exception("Custom participant detection failed");
            custom.PlatformId = GameContext.NormalizePlatform("KR");
            var platformMeta = custom.Metadata();
            // NormalizePlatform must keep KR, turn NA into NA1 and give an empty string for PBE.
            if (Json.Text(platformMeta, "platformId") != "KR" || GameContext.NormalizePlatform("NA") != "NA1"
                || GameContext.NormalizePlatform("PBE") != "") throw new Exception("Recording platform identity failed");
            var observed = GameContext.Parse(Json.Decode("{\"phase\":\"InProgress\",\"gameData\":{\"isCustomGame\":true,\"gameId\":123,\"teamOne\":[{\"puuid\":\"player-one\"}],\"teamTwo\":[{\"puuid\":\"player-two\"}]}}"),
                Json.Map("puuid", "observer"));
            if (observed.IsSpectator != true) throw new Exception("Custom spectator detection failed");
            // Queue 420 with isCustomGame false, and queue 0 with no flag at all, must both be
            // non-custom.
            var ranked = GameContext.Parse(Json.Decode("{\"phase\":\"InProgress\",\"gameData\":{\"isCustomGame\":false,\"queue\":{\"id\":420}}}"));
            var unknown = GameContext.Parse(Json.Decode("{\"phase\":\"InProgress\",\"gameData\":{\"queue\":{\"id\":0}}}"));
            if (ranked.IsCustom || unknown.IsCustom) throw new Exception("Ranked/unknown game was treated as custom");
            string credentialPath = Path.Combine(directory, "test-credential.bin");
            // Built with a fresh GUID, so each run stores a different value.
            string code = "wcr1." + Guid.NewGuid() + "." + new string('a', 43);
            Upload.SaveCode(credentialPath, code);
            // The stored bytes must not contain the code as UTF-8 text, yet LoadCode must return
            // it unchanged.
            if (Upload.LoadCode(credentialPath) != code || Encoding.UTF8.GetString(File.ReadAllBytes(credentialPath)).Contains(code))
                throw new Exception("Credential protection failed");
            // A file written by Upload.SaveCode must load through AccountConnection as legacy.
            if (!AccountConnection.Load(credentialPath).IsLegacy) throw new Exception("Legacy credential migration failed");
            var connection = new AccountConnection { Code = code, OwnerId = Guid.NewGuid().ToString(), Name = "검증 계정",
                ExpiresAt = DateTime.UtcNow.AddDays(30).ToString("o") };
            connection.Save(credentialPath);
            if (AccountConnection.Load(credentialPath).OwnerId != connection.OwnerId || AccountConnection.Load(credentialPath).Name != connection.Name)
                throw new Exception("Account persistence failed");
            // Without an .owner file next to the export, BelongsToAccount must say no; with one,
            // it must match only that owner id.
            if (RecorderWindow.BelongsToAccount(path, connection.OwnerId)) throw new Exception("Unclaimed file can auto-upload");
            File.WriteAllText(path + ".owner", connection.OwnerId);
            if (!RecorderWindow.BelongsToAccount(path, connection.OwnerId) || RecorderWindow.BelongsToAccount(path, Guid.NewGuid().ToString()))
                throw new Exception("Account file isolation failed");
            File.Delete(credentialPath);
            File.WriteAllText(Path.Combine(directory, "result.json"), Json.Encode(Json.Map(
                "ok", true, "file", path, "frames", resumed.Frames.Count, "events", resumed.Events.Count)), Encoding.UTF8);
            return 0;
        }
        catch (Exception ex)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "result.json"), Json.Encode(Json.Map("ok", false, "error", ex.Message)), Encoding.UTF8);
            return 1;
        }
    }

    /// <summary>
    /// Checks the replay download job either against the live client or against a simulated client
    /// that serves a local .rofl file, and counts the passed stages.
    /// </summary>
    static int VerifyReplay(string source, string directory, bool live)
    {
        int checks = 0;
        Directory.CreateDirectory(directory);
        try
        {
            string riotGameId, version;
            LeagueClient? client = null;
            if (live)
            {
                riotGameId = source;
                client = new LeagueClient();
                // In live mode the game version comes from the client's replay configuration.
                version = Json.Text(Json.Obj(client.ReplayRequest("/lol-replays/v1/configuration", "GET")), "gameVersion");
            }
            else
            {
                // A name such as KR1-123.rofl gives the game id 123.
                var match = Regex.Match(Path.GetFileName(source), @"^[A-Z0-9]+-(\d+)\.rofl$");
                if (!match.Success) throw new Exception("Use a client-named replay file");
                riotGameId = match.Groups[1].Value;
                version = ReplayFile.Inspect(source).Version;
            }
            var request = Json.Map("id", Guid.NewGuid().ToString(),
                "capture", Json.Map("mode", "custom-auto", "riotGameId", riotGameId, "gameVersion", version));
            // The ! assumes a custom-auto request always yields a job.
            var download = ReplayDownload.Queue(directory, request)!;
            var now = DateTime.UtcNow;
            if (live)
            {
                download.Advance(directory, (path, method, body) => client!.ReplayRequest(path, method, body), now);
                download.Save(directory);
                if (download.Status != "saved") throw new Exception(download.Message);
                checks = 1;
            }
            else
            {
                int downloads = 0;
                string state = "download";
                bool playing = true;
                // A simulated client whose answers depend on the captured playing and state
                // values; downloads counts POST requests.
                object remote(string path, string method, Dictionary<string, object> body)
                {
                    if (path.EndsWith("/configuration")) return Json.Map("isLoggedIn", true, "isReplaysEnabled", true, "isPlayingGame", playing);
                    if (path.EndsWith("/rofls/path")) return Path.GetDirectoryName(source);
                    if (method == "POST") { downloads++; return null!; }
                    return Json.Map("state", state, "downloadProgress", 55);
                }
                // While playing is true, no POST may be sent and the job must stay pending.
                download.Advance(directory, remote, now);
                if (downloads != 0 || download.Status != "pending") throw new Exception("Download started during a game");
                checks++; playing = false;
                // Eleven seconds later, with no game running, exactly one download request is
                // expected.
                download.Advance(directory, remote, now.AddSeconds(11));
                if (downloads != 1 || download.Status != "pending") throw new Exception("Download not requested");
                checks++;
                // One second after that, a second request must not be sent.
                download.Advance(directory, remote, now.AddSeconds(12));
                if (downloads != 1) throw new Exception("Download was spammed");
                checks++;
                state = "downloading";
                // A downloading state at 55% must show the percentage in the message and not count
                // as saved.
                download.Advance(directory, remote, now.AddSeconds(42));
                if (download.Status == "saved" || !download.Message.Contains("55%")) throw new Exception("Partial download treated as complete");
                checks++; state = "watch";
                // Once the state is watch, the job must be saved, listed as saved, and its file
                // present in the download folder.
                download.Advance(directory, remote, now.AddSeconds(53));
                download.Save(directory);
                if (download.Status != "saved" || ReplayDownload.List(directory)[0].Status != "saved"
                    || !File.Exists(Path.Combine(ReplayDownload.Folder(directory), download.FileName!))) throw new Exception("Replay was not saved atomically");
                checks++;
                string truncated = Path.Combine(directory, "truncated.rofl");
                // The first 512 bytes of a real replay must be rejected by Inspect.
                File.WriteAllBytes(truncated, File.ReadAllBytes(source).Take(512).ToArray());
                bool rejected = false;
                try { ReplayFile.Inspect(truncated); } catch (Exception) { rejected = true; }
                if (!rejected) throw new Exception("Truncated replay accepted");
                checks++;
                // request is changed in place, so the mode is set back to custom-auto before the
                // stale-job check.
                Json.Child(request, "capture")["mode"] = "manual";
                if (ReplayDownload.Queue(directory, request) is not null) throw new Exception("Manual capture triggered automatic download");
                checks++;
                Json.Child(request, "capture")["mode"] = "custom-auto";
                var stale = ReplayDownload.Queue(directory, request)!;
                // A job created two days earlier must fail after one Advance instead of being
                // retried.
                stale.Created = now.AddDays(-2);
                stale.Advance(directory, remote, now);
                if (stale.Status != "failed") throw new Exception("Stale job retried indefinitely");
                checks++;
            }
            // In live mode checks is 1; the simulated path reaches 8.
            File.WriteAllText(Path.Combine(directory, "result.json"), Json.Encode(Json.Map("ok", true, "checks", checks,
                "state", download.Status, "file", download.FileName, "version", download.GameVersion)));
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(directory, "result.json"), Json.Encode(Json.Map("ok", false, "error", ex.Message)));
            return 1;
        }
    }
}
