using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NorvoLia {
    // 사이트 대역 서버는 BrowserLogin이 정한 127.0.0.1:4000에서만 돌 수 있으므로 한 클래스에서 함께 씁니다.
    public sealed class SiteFixture : IDisposable {
        /// <summary>
        /// Upload.Send accepts this address and sends it to 127.0.0.1.
        /// </summary>
        internal const string Api = "http://localhost:4000";
        private readonly StandIn site = new StandIn("site.py", "4000", TestFiles.Folder());
        public SiteFixture() { Assert.StartsWith("listening", site.ReadLine()); }
        public void Dispose() { site.Dispose(); }
    }

    public class SiteTests : IClassFixture<SiteFixture> {

        [Fact]
        public void SignInIsKeptCheckedAndRevokedAsVerifyLoginRunsIt() {
            string directory = TestFiles.Folder();
            // VerifyLogin signs in, checks and revokes a login, then writes result.json and
            // request.json into the directory. The URL it requested must open the service's
            // recorder connect page.
            var result = TestFiles.Verify("VerifyLogin", directory, directory, SiteFixture.Api);
            Assert.True(object.Equals(Json.Get(result, "ok"), true), Json.Text(result, "error"));
            Assert.True(Guid.TryParse(Json.Text(result, "ownerId"), out _));
            Assert.Matches("^https://replay-service.example/recorder/connect", Json.Text(Json.Decode(File.ReadAllText(Path.Combine(directory, "request.json"))), "url"));
        }

        [Fact]
        public async Task CancelledLoginEndsWaitingWithALoginError() {
            var login = await BrowserLogin.Start(CancellationToken.None, SiteFixture.Api);
            // Cancelling before Complete makes Complete throw RecorderLoginException with status
            // 410.
            await login.Cancel();
            var error = await Assert.ThrowsAsync<RecorderLoginException>(() => login.Complete(CancellationToken.None));
            Assert.Equal(410, error.Status);
        }

        [Fact]
        public async Task FinishedRecordingIsUploadedUntilLogout() {
            // Start followed by Complete gives a connection with a code and an owner id.
            var connection = await (await BrowserLogin.Start(CancellationToken.None, SiteFixture.Api)).Complete(CancellationToken.None);
            var packets = TestFiles.Packets();
            string directory = TestFiles.Folder();
            var session = RecordingSession.Create(packets[0], Path.Combine(directory, "active.jsonl"), DateTime.UtcNow);
            foreach (var packet in packets) session.Append(packet, DateTime.UtcNow);
            string file = session.Finish(directory, "game_end");
            // The site answers with the recording's id, the owner and the frame count.
            var answer = Json.Decode(Upload.Send(file, connection.Code, SiteFixture.Api));
            Assert.Equal(Json.Text(session.Header, "id"), Json.Text(answer, "id"));
            Assert.Equal(connection.OwnerId, Json.Text(answer, "ownerId"));
            Assert.Equal(packets.Count, (int)Json.Number(answer, "frames", 0));
            // 사이트가 거절한 파일은 파일 하나의 문제로 알려서 업로드 반복이 다음 파일로 넘어가게 합니다.
            string corrupt = Path.Combine(directory, "corrupt.wcr.json.gz");
            File.WriteAllText(corrupt, "not a recording");
            Assert.Throws<InvalidDataException>(() => Upload.Send(corrupt, connection.Code, SiteFixture.Api));
            await BrowserLogin.Logout(connection.Code, SiteFixture.Api);
            // After Logout the same code gets 401, which Send turns into IOException.
            Assert.Throws<IOException>(() => Upload.Send(file, connection.Code, SiteFixture.Api));
        }
    }

    public class StoredLoginTests {
        [Fact]
        public void LoginFileIsProtectedAndOlderFilesStillLoad() {
            string directory = TestFiles.Folder(), path = Path.Combine(directory, "connection.bin");
            // A missing login file loads as an empty code and does not throw.
            Assert.Equal("", AccountConnection.Load(path).Code);
            string code = "wcr1." + Guid.NewGuid() + "." + new string('a', 43);
            Upload.SaveCode(path, code);
            Assert.Equal(code, Upload.LoadCode(path));
            // The saved file must not contain the code as plain text.
            Assert.DoesNotContain(code, File.ReadAllText(path));
            var legacy = AccountConnection.Load(path);
            // A file written by SaveCode holds only the code, so it loads as legacy with an empty
            // owner id.
            Assert.True(legacy.IsLegacy && legacy.Code == code && legacy.OwnerId == "");
            new AccountConnection { Code = code, OwnerId = Guid.NewGuid().ToString(), Name = "검증 계정" }.Save(path);
            Assert.DoesNotContain(code, File.ReadAllText(path));
            Assert.False(AccountConnection.Load(path).IsLegacy);
            Assert.False(Upload.ValidCode("wcr1.not-a-guid." + new string('a', 43)));
            // A map without a code cannot become a connection.
            Assert.Throws<IOException>(() => AccountConnection.From(Json.Map("name", "이름만")));
        }
    }
}
