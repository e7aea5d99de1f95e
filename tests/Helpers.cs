/*
 * Shared test utilities. They locate the binaries folder, make unique temporary folders and read
 * private fields of forms. They also poll a condition while pumping the Windows Forms loop, pick a
 * free loopback port, and run a process that returns its exit code and its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Tests
{
    static class Helpers
    {
        /// <summary>
        /// The folder holding the test assembly and the programs under test, where BelbeTra reads
        /// .env and writes its logs.
        /// </summary>
        public static string Bin => AppDomain.CurrentDomain.BaseDirectory;

        public static string NewFolder()
        {
            // A GUID in "N" format (32 hex digits, no hyphens) makes each folder name unique. The
            // folders are not deleted here.
            string dir = Path.Combine(Path.GetTempPath(), "suite-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Reads a control or timer that a form keeps in a private field.
        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        // Lets the form's message loop run until the condition holds, for at most ten seconds.
        public static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // DoEvents lets timers, Invoke calls and message boxes run while waiting. The
            // condition is checked every 20 ms for up to 10,000 ms.
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            // A final check means a condition that turns true right at the deadline still counts.
            return condition();
        }

        public static int FreePort()
        {
            // Port 0 asks the system for any free port, and stopping the listener releases it for
            // the caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Runs a program of the suite as a user runs it: through Mono, in the given folder.
        public static (int exitCode, string output) Run(string exe, string args, string workDir, IDictionary<string, string> env = null) =>
            Exec("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args, workDir, env);

        public static (int exitCode, string output) Exec(string file, string args, string workDir, IDictionary<string, string> env = null)
        {
            var info = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Given variables are added on top of the inherited environment; null adds none.
            foreach (var pair in env ?? new Dictionary<string, string>())
                info.EnvironmentVariables[pair.Key] = pair.Value;
            using (var process = Process.Start(info))
            {
                // Stderr is read asynchronously while stdout is read to the end, so a child that
                // fills one pipe cannot stall while the other is being drained. The result is
                // stdout followed by stderr.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }
    }
}
