/*
 * Shared test helpers: fresh temporary folders, sample packets from data/game.json, a replay file
 * of a chosen size, calls into Program's verify methods, and StandIn. StandIn runs a Python script
 * from stubs as a child process and kills it on dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace NorvoLia {
    // 테스트가 쓰는 폴더, 자료, Program의 검증 명령과 stubs/의 대역 서버.
    internal static class TestFiles {
        /// <summary>
        /// Walks up from the test output folder to the first folder that contains stubs.
        /// </summary>
        internal static string Root {
            get {
                var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
                return folder.FullName;
            }
        }
        /// <summary>
        /// The GUID in "N" form is 32 hex digits, so tests never share a folder.
        /// </summary>
        internal static string Folder() { var path = Path.Combine(Path.GetTempPath(), "recorder-tests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
        internal static List<Dictionary<string, object>> Packets() { return Json.Objects(Json.Get(Json.Decode(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "game.json"))), "packets")).ToList(); }
        // ReplayLaunchTests의 ROFL 예제에 데이터 블록을 extra 바이트만큼 늘립니다.
        internal static byte[] Replay(int extra = 0) {
            // Calls the private static Fixture method on ReplayLaunchTests through reflection.
            var bytes = ((byte[])typeof(ReplayLaunchTests).GetMethod("Fixture", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null)).ToList();
            bytes.InsertRange(78, new byte[extra]);
            // Replaces the four bytes at offset 38 with 32 plus extra, in the machine's byte
            // order. For example, Replay(400) writes 432.
            bytes.RemoveRange(38, 4); bytes.InsertRange(38, BitConverter.GetBytes(32u + (uint)extra));
            return bytes.ToArray();
        }
        // Program.Main의 --verify-… 명령을 실행하고 result.json을 돌려줍니다. WPF를 쓰지 않는 명령만 Mono에서 실행됩니다.
        internal static Dictionary<string, object> Verify(string method, string directory, params object[] args) {
            // Finds Program and the method by name, then passes the arguments through unchanged.
            var program = typeof(Json).Assembly.GetType("NorvoLia.Program");
            program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            return Json.Decode(File.ReadAllText(Path.Combine(directory, "result.json")));
        }
    }

    internal sealed class StandIn : IDisposable {
        private readonly Process process;
        internal StandIn(string script, params string[] args) {
            // Joins the script path and each argument in double quotes, and redirects standard
            // output so ReadLine can read it.
            var start = new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(TestFiles.Root, "stubs", script) }.Concat(args).Select(arg => "\"" + arg + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            process = Process.Start(start);
        }
        internal string ReadLine() { return process.StandardOutput.ReadLine(); }
        /// <summary>
        /// Tries up to 100 times, 100 ms apart, and returns without error even if the condition
        /// never holds.
        /// </summary>
        internal static void Until(Func<bool> ready) { for (int i = 0; i < 100 && !ready(); i++) Thread.Sleep(100); }
        /// <summary>
        /// Kills the process only if it is still running, then waits up to five seconds for it to
        /// exit.
        /// </summary>
        public void Dispose() { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); process.Dispose(); }
    }
}
