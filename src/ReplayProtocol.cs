/*
 * Validates custom-scheme launch URIs and passes them from a second process to an already running
 * one. Register writes the scheme under the current user's registry classes so that the executable
 * is started with the URI as its argument. Forward connects to a named pipe whose name is scoped
 * to the user SID and session and writes the URI as ASCII. An instance of the class runs Listen on
 * a background task, creating one pipe server per connection. Listen reads until the client
 * closes, validates the text with Ticket and then invokes the callback, and it repeats until
 * Dispose sets stopped under the shared lock.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace NorvoLia {
    internal sealed class ReplayProtocol : IDisposable {
        private static string PipeName { get {
            // The SID and session id give each user session its own pipe name. Callers append an
            // optional suffix to it.
            return "OBVATOR-LOL-Replay-" + WindowsIdentity.GetCurrent().User.Value + "-" + System.Diagnostics.Process.GetCurrentProcess().SessionId;
        } }

        internal static string Ticket(string uri) {
            // The 1024-character limit matches the listener, whose 1025-byte buffer can never fill
            // up with a valid message.
            if (uri == null || uri.Length > 1024) {
                throw new ArgumentException("다시보기 연결이 올바르지 않습니다.");
            }
            // \A and \z anchor the whole string, and a trailing newline is also refused. The
            // pattern allows one optional slash after "replay". The ticket is 40 to 600 characters
            // from A-Z, a-z, 0-9, '_' and '-', then a dot, then exactly 43 such characters.
            Match match = Regex.Match(uri, @"\Adrarorix-recorder://replay/?\?ticket=([A-Za-z0-9_-]{40,600}\.[A-Za-z0-9_-]{43})\z");
            if (!match.Success) {
                throw new ArgumentException("다시보기 연결이 올바르지 않습니다. 웹에서 다시 눌러주세요.");
            }
            return match.Groups[1].Value;
        }

        // 현재 Windows 사용자에게 다시보기 연결 Protocol을 등록합니다.
        internal static void Register() {
            string executable = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            using (RegistryKey protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\drarorix-recorder")) {
                protocol.SetValue("", "URL:OBVATOR LOL Replay");
                protocol.SetValue("URL Protocol", "");
                using (RegistryKey icon = protocol.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + executable + "\",0");
                // Quoting %1 passes the whole URI to the executable as a single argument.
                using (RegistryKey command = protocol.CreateSubKey(@"shell\open\command")) command.SetValue("", "\"" + executable + "\" \"%1\"");
            }
        }

        internal static bool Forward(string uri, string testSuffix = null) {
            // Validation happens outside the try, so an invalid URI throws ArgumentException
            // instead of returning false.
            Ticket(uri);
            try {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName + testSuffix, PipeDirection.Out, PipeOptions.Asynchronous)) {
                    client.Connect(2000);
                    byte[] bytes = Encoding.ASCII.GetBytes(uri);
                    // Wait returns false if the write does not finish within two seconds. A
                    // faulted write surfaces as AggregateException. Disposing the client closes
                    // the pipe, and the server reads that as end of message.
                    return client.WriteAsync(bytes, 0, bytes.Length).Wait(2000);
                }
            } catch (System.IO.IOException) {
                return false;
            } catch (TimeoutException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            } catch (AggregateException) {
                return false;
            }
        }

        /// <summary>
        /// Guards stopped and server, which Listen and Dispose both use from different threads.
        /// </summary>
        private readonly object gate = new object();
        private NamedPipeServerStream server;
        private readonly string name;
        private bool stopped;
        internal ReplayProtocol(Action<string> receive, string testSuffix = null) {
            name = PipeName + testSuffix;
            // Returns at once. The server pipe is created later on the thread pool.
            Task.Run(() => Listen(receive));
        }
        private async Task Listen(Action<string> receive) {
            while (true) {
                lock (gate) {
                    if (stopped) return;
                    PipeSecurity acl = new PipeSecurity();
                    // Drops inherited rules, so only the explicit rule for the current user's SID
                    // grants access.
                    acl.SetAccessRuleProtection(true, false);
                    acl.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                    try {
                        // A limit of one instance means creation can fail when the name is already
                        // in use. Listen then returns and this object stops listening.
                        server = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, acl);
                    } catch (System.IO.IOException) {
                        return;
                    } catch (UnauthorizedAccessException) {
                        return;
                    }
                }
                try {
                    // The server is disposed after every connection, and the loop creates a fresh
                    // one for the next client.
                    using (NamedPipeServerStream pipe = server) {
                        await pipe.WaitForConnectionAsync();
                        byte[] buffer = new byte[1025];
                        int used = 0;
                        // A single three-second deadline covers the whole message, not each read.
                        Task timeout = Task.Delay(3000);
                        while (used < buffer.Length) {
                            Task<int> read = pipe.ReadAsync(buffer, used, buffer.Length - used);
                            // 연결했지만 데이터를 보내지 않는 로컬 프로세스가 수신 Thread를 붙잡지 못하게 합니다.
                            if (await Task.WhenAny(read, timeout) != read) break;
                            int count = await read;
                            // Zero bytes means the client closed the pipe. Only then is the text
                            // validated and passed to the callback.
                            if (count == 0) {
                                string uri = Encoding.ASCII.GetString(buffer, 0, used);
                                Ticket(uri);
                                receive(uri);
                                break;
                            }
                            // If 1025 bytes arrive, the loop ends without calling receive.
                            used += count;
                        }
                    }
                } catch (System.IO.IOException) {
                } catch (ObjectDisposedException) {
                } catch (ArgumentException) {
                }
            }
        }
        /// <summary>
        /// Disposing the waiting server makes WaitForConnectionAsync fail. The loop then sees
        /// stopped and returns.
        /// </summary>
        public void Dispose() { lock (gate) { stopped = true; if (server != null) server.Dispose(); } }
    }
}
