using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace NorvoLia {
    public class LeagueClientTests {
        private const string Version = "16.19.823.0722";

        // 롤 클라이언트 대역을 폴더 하나에서 띄우고, 그 lockfile을 읽는 LeagueClient를 돌려줍니다.
        private static StandIn Start(string folder, out LeagueClient client, string state = null, string replay = null) {
            if (state != null) File.WriteAllText(Path.Combine(folder, "state.json"), state);
            var standIn = replay == null ? new StandIn("league_client.py", folder) : new StandIn("league_client.py", folder, replay);
            // Until gives up after about ten seconds without throwing. A lockfile that never
            // appears therefore shows up later as a failing client call.
            StandIn.Until(() => File.Exists(Path.Combine(folder, "lockfile")));
            client = new LeagueClient { InstallDirectory = folder };
            return standIn;
        }

        [Fact]
        public void ReplayIsSavedFromTheClientAfterACustomGame() {
            string folder = TestFiles.Folder(), directory = TestFiles.Folder(), source = Path.Combine(folder, "source.rofl");
            File.WriteAllBytes(source, TestFiles.Replay(400));
            LeagueClient client;
            using (Start(folder, out client, null, source)) {
                var header = Json.Map("id", Guid.NewGuid().ToString(), "capture", Json.Map("mode", "custom-auto", "riotGameId", "98765001234", "gameVersion", Version));
                var job = ReplayDownload.Queue(directory, header);
                var now = DateTime.UtcNow;
                // Runs at most five steps and stops early once the job leaves "pending". Each step
                // moves the simulated clock one minute ahead, and the job is saved after every
                // step so that List reads the stored state.
                for (int step = 0; step < 5 && job.Status == "pending"; step++, now = now.AddMinutes(1)) {
                    job.Advance(directory, (path, method, body) => client.ReplayRequest(path, method, body), now);
                    job.Save(directory);
                }
                Assert.Equal("saved", ReplayDownload.List(directory).Single().Status);
                // The saved copy is named from the platform and the game id, and it must match the
                // source byte for byte.
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(ReplayDownload.Folder(directory), "KR-98765001234.rofl")));
            }
        }

        [Fact]
        public void ReadContextDetectsACustomGameInProgress() {
            string folder = TestFiles.Folder();
            LeagueClient client;
            // The summoner's puuid "me" is in teamOne, so the role is participant. The region KR
            // becomes platformId.
            using (Start(folder, out client, "{\"session\":{\"phase\":\"InProgress\",\"gameData\":{\"gameId\":7001,\"isCustomGame\":true,\"teamOne\":[{\"puuid\":\"me\"}],\"teamTwo\":[{\"puuid\":\"you\"}]}},\"summoner\":{\"puuid\":\"me\"},\"region\":{\"region\":\"KR\"}}")) {
                var context = client.ReadContext();
                Assert.True(context.IsCustom && context.InProgress);
                Assert.Equal("7001", context.GameId);
                var capture = context.Metadata();
                Assert.Equal("KR", Json.Text(capture, "platformId"));
                Assert.Equal("participant", Json.Text(capture, "role"));
                Assert.Equal(Version, Json.Text(capture, "gameVersion"));
                // An unknown game id comes back as a WebException whose response carries 404, so
                // ReplayRequest passes HTTP errors through unchanged.
                var missing = Assert.Throws<WebException>(() => client.ReplayRequest("/lol-replays/v1/metadata/1", "GET"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            }
        }

        [Fact]
        public void MissingClientIsAnIOException() {
            // A new empty folder has no lockfile. ThrowsAny accepts any IOException subtype.
            Assert.ThrowsAny<IOException>(() => new LeagueClient { InstallDirectory = TestFiles.Folder() }.ReadContext());
        }

        [Fact]
        public void WebReplayIsRefusedBeforeDownloadWhileTheClientIsNotReady() {
            string ticket = new string('a', 40) + "." + new string('b', 43);
            Assert.Equal(ticket, ReplayProtocol.Ticket("drarorix-recorder://replay?ticket=" + ticket));
            var info = ReplayLaunchInfo.Parse(Json.Map("gameId", "98765001234", "platformId", "KR", "filename", "KR-98765001234.rofl", "version", Version, "size", 758, "sha256", new string('c', 64), "url", "https://replay-storage.example/storage/v1/object/sign/match-replays/x/replay.rofl?token=t"));
            string folder = TestFiles.Folder();
            LeagueClient client;
            using (Start(folder, out client)) {
                int downloads = 0;
                // In order, the states are: logged out, playing a game, watching a replay,
                // patching, replays disabled, and a second gameVersion that differs from Version.
                // Each one must throw IOException.
                foreach (var configuration in new[] { "\"isLoggedIn\":false", "\"isLoggedIn\":true,\"isPlayingGame\":true", "\"isLoggedIn\":true,\"isPlayingReplay\":true", "\"isLoggedIn\":true,\"isPatching\":true", "\"isLoggedIn\":true,\"isReplaysEnabled\":false", "\"isLoggedIn\":true,\"isReplaysEnabled\":true,\"gameVersion\":\"16.20.1.1\"" }) {
                    File.WriteAllText(Path.Combine(folder, "state.json"), "{\"configuration\":{\"gameVersion\":\"" + Version + "\"," + configuration + "}}");
                    Assert.Throws<IOException>(() => ReplayLauncher.InstallAndWatch(info, (path, method, body) => client.ReplayRequest(path, method, body), path => downloads++, (message, percent) => { }, game => { }, CancellationToken.None));
                }
                // No download callback ran, so every refusal came before any download started.
                Assert.Equal(0, downloads);
            }
        }
    }
}
