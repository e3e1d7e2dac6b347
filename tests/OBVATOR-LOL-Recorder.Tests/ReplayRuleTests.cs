/*
 * Tests the rules for replay links, storage URLs and replay descriptions, then runs Program's
 * VerifyReplay check on a replay file built by TestFiles.
 */
using System;
using System.IO;
using Xunit;

namespace NorvoLia {
    public class ReplayRuleTests {
        /// <summary>
        /// 40 'a' characters, a dot, then 43 'b' characters.
        /// </summary>
        private static readonly string Ticket = new string('a', 40) + "." + new string('b', 43);

        [Fact]
        public void LinksAndReplayAnswersFollowTheSiteRules() {
            string good = "drarorix-recorder://replay?ticket=" + Ticket;
            Assert.Equal(Ticket, ReplayProtocol.Ticket(good));
            // Rejected in turn: a trailing newline, an extra query parameter, an injected quote
            // with an option, a different scheme, the "file" host, another custom scheme and null.
            // ThrowsAny also accepts ArgumentNullException.
            foreach (var link in new[] { good + "\n", good + "&url=https://example.com", good + "\" --preview", "https://replay?ticket=" + Ticket, "drarorix-recorder://file?ticket=" + Ticket, "wclol-recorder://replay?ticket=" + Ticket, null })
                Assert.ThrowsAny<ArgumentException>(() => ReplayProtocol.Ticket(link));
            Assert.Equal("replay-storage.example", ReplayLauncher.StorageUri("https://replay-storage.example/storage/v1/object/sign/match-replays/a?token=t").Host);
            // Rejected in turn: plain http, another host, a longer host that only begins with the
            // storage host, the public path instead of sign, and an explicit port.
            foreach (var url in new[] { "http://replay-storage.example/storage/v1/object/sign/match-replays/a", "https://example.com/storage/v1/object/sign/match-replays/a", "https://replay-storage.example.evil.example/storage/v1/object/sign/match-replays/a", "https://replay-storage.example/storage/v1/object/public/match-replays/a", "https://replay-storage.example:8443/storage/v1/object/sign/match-replays/a" })
                Assert.Throws<InvalidDataException>(() => ReplayLauncher.StorageUri(url));
            var answer = Json.Map("gameId", "98765001234", "platformId", "KR", "filename", "KR-98765001234.rofl", "version", "16.19.823.0722", "size", 4000, "sha256", new string('c', 64), "url", "https://replay-storage.example/storage/v1/object/sign/match-replays/x/replay.rofl?token=t");
            Assert.Equal(4000, ReplayLaunchInfo.Parse(answer).Size);
            // Each change is applied alone: a path in filename, a size one byte over 50 MiB
            // (52428801), a size of 299, platform PBE, a two-part version, and a url on another
            // host.
            foreach (var change in new[] { Json.Map("filename", "../KR-98765001234.rofl"), Json.Map("size", 52428801L), Json.Map("size", 299), Json.Map("platformId", "PBE", "filename", "PBE-98765001234.rofl"), Json.Map("version", "16.19"), Json.Map("url", "https://example.com/storage/v1/object/sign/match-replays/x") }) {
                // A fresh copy for each change means every case starts from the valid answer.
                var bad = Json.Decode(Json.Encode(answer));
                foreach (var pair in change) bad[pair.Key] = pair.Value;
                Assert.Throws<InvalidDataException>(() => ReplayLaunchInfo.Parse(bad));
            }
        }

        [Fact]
        public void ReplayAutoSaveRulesWithASimulatedClient() {
            string folder = TestFiles.Folder(), source = Path.Combine(folder, "KR-98765001234.rofl"), output = Path.Combine(folder, "out");
            File.WriteAllBytes(source, TestFiles.Replay(400));
            // VerifyReplay takes the source file, the output folder and false, and writes
            // result.json into output. The ok flag, eight checks and the file name are then read
            // from it.
            var result = TestFiles.Verify("VerifyReplay", output, source, output, false);
            Assert.True(object.Equals(Json.Get(result, "ok"), true), Json.Text(result, "error"));
            Assert.Equal(8, (int)Json.Number(result, "checks", 0));
            Assert.Equal("KR-98765001234.rofl", Json.Text(result, "file"));
        }
    }
}
