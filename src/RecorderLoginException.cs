using System.IO;

namespace NorvoLia {
    // 로그인 서비스가 거절하거나 연결하지 못한 경우. BrowserLogin.Cancel이 IOException만 잡으므로 IOException에서 파생합니다.
    internal sealed class RecorderLoginException : IOException {
        internal readonly int Status;
        internal RecorderLoginException(string message, int status) : base(message) { Status = status; }
    }
}
