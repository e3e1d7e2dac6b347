/*
 * Tests RecordingSession's active file, recovery after a crash and gzip export, and how
 * GameContext reads custom games, roles and platform names. Custom builds a custom game in
 * progress with game id 123, player-one on team one and player-two on team two, as seen by the
 * puuid it is given.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace NorvoLia {
    public class RecordingTests {
        private static GameContext Custom(string puuid) {
            return GameContext.Parse(Json.Decode("{\"phase\":\"InProgress\",\"gameData\":{\"isCustomGame\":true,\"gameId\":123,\"teamOne\":[{\"puuid\":\"player-one\"}],\"teamTwo\":[{\"puuid\":\"player-two\"}]}}"), Json.Map("puuid", puuid));
        }

        [Fact]
        public void RecordsAGameThroughACrashToItsExport() {
            var packets = TestFiles.Packets();
            string directory = TestFiles.Folder(), file = Path.Combine(directory, "active.jsonl");
            var context = Custom("player-one");
            context.PlatformId = "KR";
            var session = RecordingSession.Create(packets[0], file, DateTime.UtcNow, context);
            session.Append(packets[0], DateTime.UtcNow);
            session.Append(packets[0], DateTime.UtcNow);
            // Create with packets[0] followed by two appends of that same packet leaves a single
            // frame, so an identical repeat is not stored again.
            Assert.Single(session.Frames);
            session.Dispose();
            // A broken partial line at the end stands for a crash during a write, and Recover must
            // skip it.
            File.AppendAllText(file, "{incomplete crash tail");
            var resumed = RecordingSession.Recover(file);
            foreach (var packet in packets.Skip(1)) {
                // Every later packet of the same game must match the resumed session before it is
                // appended.
                Assert.True(resumed.Matches(packet));
                resumed.Append(packet, DateTime.UtcNow);
            }
            Assert.True(resumed.Ended);
            Assert.Equal(packets.Count, resumed.Frames.Count);
            // The frame count and the event count both come from data/game.json.
            Assert.Equal(4, resumed.Events.Count);
            // Finish writes the export as the header id plus ".wcr.json.gz" and deletes the active
            // file.
            string path = resumed.Finish(directory, "game_end");
            Assert.Equal(Path.Combine(directory, Json.Text(resumed.Header, "id") + ".wcr.json.gz"), path);
            Assert.False(File.Exists(file));
            using (var reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress))) {
                var export = Json.Decode(reader.ReadToEnd());
                var capture = Json.Child(Json.Child(export, "header"), "capture");
                Assert.Equal("custom-auto", Json.Text(capture, "mode"));
                Assert.Equal("123", Json.Text(capture, "riotGameId"));
                Assert.Equal("participant", Json.Text(capture, "role"));
                Assert.Equal("game_end", Json.Text(Json.Child(export, "header"), "endReason"));
                Assert.Equal(packets.Count, Json.Objects(Json.Get(export, "frames")).Count());
            }
            // 내보낸 뒤 active 파일이 남은 채 종료됐다면 같은 경기를 다시 이어 쓰지 않습니다.
            File.WriteAllText(file, Json.Encode(Json.Map("kind", "header", "data", resumed.Header)) + Environment.NewLine);
            Assert.Null(RecordingSession.Recover(file));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SessionKeepsFramesAsGivenAndOnlyMatchesTheSameGameGoingForward() {
            var packets = TestFiles.Packets();
            // Copying through encode and decode lets activePlayer be removed without changing
            // packets[0].
            var spectator = Json.Decode(Json.Encode(packets[0]));
            spectator.Remove("activePlayer");
            string file = Path.Combine(TestFiles.Folder(), "active.jsonl");
            using (var session = RecordingSession.Create(spectator, file, DateTime.UtcNow)) {
                // Without a GameContext, the capture mode is "manual".
                Assert.Equal("manual", Json.Text(Json.Child(session.Header, "capture"), "mode"));
                session.Append(spectator, DateTime.UtcNow);
                // Frames are stored as given; the missing activePlayer is not filled in.
                Assert.False(session.Frames[0].ContainsKey("activePlayer"));
                var other = Json.Decode(Json.Encode(packets[1]));
                // A different champion name turns this packet into another game.
                Json.Objects(Json.Get(other, "allPlayers")).First()["championName"] = "Zed";
                Assert.False(session.Matches(other));
                session.Append(packets[packets.Count - 1], DateTime.UtcNow);
                // After the last packet, even packets[1] from the same game no longer matches, so
                // matching only moves forward.
                Assert.False(session.Matches(packets[1]));
                Assert.False(RecordingSession.IsGame(Json.Map("gameData", Json.Map())));
            }
        }

        [Fact]
        public void GameContextTellsCustomGamesRolesAndPlatforms() {
            var participant = Custom("player-one");
            Assert.True(participant.IsCustom && participant.InProgress);
            // IsSpectator is a nullable bool, so the test compares it to false, true or null.
            Assert.Equal(false, participant.IsSpectator);
            Assert.Equal("123", participant.GameId);
            Assert.Equal(true, Custom("observer").IsSpectator);
            Assert.Equal("spectator", Json.Text(Custom("observer").Metadata(), "role"));
            // Without team lists the role cannot be told, and IsSpectator stays null.
            Assert.Null(GameContext.Parse(Json.Decode("{\"phase\":\"InProgress\",\"gameData\":{\"isCustomGame\":true,\"gameId\":5}}")).IsSpectator);
            Assert.False(GameContext.Parse(Json.Decode("{\"phase\":\"InProgress\",\"gameData\":{\"isCustomGame\":false,\"queue\":{\"id\":420}}}")).IsCustom);
            // A queue id alone, even 0, does not mark a game as custom.
            Assert.False(GameContext.Parse(Json.Decode("{\"phase\":\"InProgress\",\"gameData\":{\"queue\":{\"id\":0}}}")).IsCustom);
            Assert.False(GameContext.Parse(Json.Decode("{\"phase\":\"ChampSelect\",\"gameData\":{\"isCustomGame\":true}}")).InProgress);
            Assert.Equal("KR", GameContext.NormalizePlatform("KR"));
            // Examples: "NA" and "NA1" both become "NA1", and "euw" is upper-cased to "EUW1". "KR"
            // stays the same, and "PBE" gives an empty string.
            Assert.Equal("NA1", GameContext.NormalizePlatform("NA"));
            Assert.Equal("NA1", GameContext.NormalizePlatform("NA1"));
            Assert.Equal("EUW1", GameContext.NormalizePlatform("euw"));
            Assert.Equal("", GameContext.NormalizePlatform("PBE"));
        }
    }
}
