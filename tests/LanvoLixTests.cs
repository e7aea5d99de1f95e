/*
 * Each test builds a root folder holding an install folder, with a .env at VERSION 1.0.0, and a
 * release folder that the Python update server under stubs serves. StartServer makes a one-day
 * self-signed certificate and adds it to Mono's user store through cert-sync, using the same
 * environment LanvoLix gets. It then starts the server on a free port and waits until the port
 * accepts connections. LanvoLix runs through Mono in the install folder, and the tests check its
 * output and the files it leaves. Dispose kills the server and any sleeping processes the tests
 * started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    // LanvoLix run as a user runs it, in an install folder, against the update server stand-in
    // in stubs/, which it reaches through the proxy variables and trusts in its own Mono store.
    public class LanvoLixTests : IDisposable
    {
        /// <summary>
        /// Root holds install, release, the config folder for the certificate store, and the
        /// certificate and key files.
        /// </summary>
        private readonly string root = Helpers.NewFolder();
        private readonly string install;
        private readonly string release;
        private readonly Dictionary<string, string> env;
        private readonly int port = Helpers.FreePort();
        private readonly List<Process> started = new List<Process>();

        public LanvoLixTests()
        {
            install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            release = Directory.CreateDirectory(Path.Combine(root, "release")).FullName;
            // An update rewrites only the VERSION line and keeps the other lines and their order,
            // as the first test checks.
            File.WriteAllText(Path.Combine(install, ".env"), "AUTH_TOKEN=abc\nVERSION=1.0.0\nMODE=MSSQL\n");
            // Both proxy variables point at the server's port. XDG_CONFIG_HOME places Mono's user
            // store inside root, so cert-sync and LanvoLix share it when both get this dictionary.
            env = new Dictionary<string, string>
            {
                ["http_proxy"] = "http://127.0.0.1:" + port,
                ["https_proxy"] = "http://127.0.0.1:" + port,
                ["XDG_CONFIG_HOME"] = Path.Combine(root, "config"),
                // Lets a backslash in a file name act as a separator, as on Windows.
                ["MONO_IOMAP"] = "all"
            };
        }

        public void Dispose()
        {
            // Only processes still running are killed; the ones LanvoLix stopped have already
            // exited.
            foreach (Process process in started)
                if (!process.HasExited)
                    process.Kill();
        }

        private Process Start(string file, string args)
        {
            var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
            started.Add(process);
            return process;
        }

        private void StartServer()
        {
            // The stubs folder lies four levels above the binaries folder.
            string stub = Path.Combine(Helpers.Bin, "..", "..", "..", "..", "stubs", "update_server.py");
            string cert = Path.Combine(root, "cert.pem"), key = Path.Combine(root, "key.pem");
            // -nodes leaves the key without a passphrase so the server can load it unattended. The
            // subjectAltName matches the updates.example host name.
            Helpers.Exec("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=updates.example -addext subjectAltName=DNS:updates.example -keyout \"{key}\" -out \"{cert}\"", root);
            Helpers.Exec("cert-sync", $"--user \"{cert}\"", root, env);
            Start("python3", $"\"{stub}\" \"{release}\" \"{cert}\" \"{key}\" {port}");
            // Tries to connect every 50 ms. After 100 failed tries the when filter no longer
            // holds, the SocketException escapes, and the test fails.
            for (int tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) when (tries < 100) { System.Threading.Thread.Sleep(50); }
            }
        }

        /// <summary>
        /// Only the combined output is used; the exit code is not checked.
        /// </summary>
        private string RunLanvoLix() => Helpers.Run("LanvoLix.exe", "", install, env).output;

        [Fact]
        public void UpdateStopsTheProgramsDownloadsTheFilesAndWritesTheVersion()
        {
            File.WriteAllText(Path.Combine(release, "VERSION"), "2.0.0\n");
            File.WriteAllText(Path.Combine(release, "sleeper.exe"), "new sleeper");
            // The test process sets no MONO_IOMAP, so this is a single file in release whose name
            // contains a backslash. Under LanvoLix's mapping the name points above the install
            // folder, and the asserts expect it to be skipped, never downloaded.
            File.WriteAllText(Path.Combine(release, "..\\evil.exe"), "outside");
            Directory.CreateDirectory(Path.Combine(release, "Console"));
            File.WriteAllText(Path.Combine(release, "Console", "tool.exe"), "new tool");
            // A native program named as a file in the reply, and the task whose PID BelbeTra wrote.
            string sleeper = Path.Combine(root, "sleeper");
            // A copy of sleep named sleeper runs under the same name as the released sleeper.exe,
            // so the test can check that a program named in the reply is stopped.
            File.Copy("/bin/sleep", sleeper);
            Process.Start("chmod", "+x " + sleeper).WaitForExit();
            Process named = Start(sleeper, "30");
            Process task = Start("sleep", "30");
            // This PID stands for BelbeTra's task, which the update must also stop.
            File.WriteAllText(Path.Combine(install, "pid.txt"), task.Id.ToString());
            StartServer();

            string output = RunLanvoLix();

            Assert.Contains("Fetched data successfully via HTTPS.", output);
            Assert.Contains("Update completed. New version: 2.0.0", output);
            // Each process must be gone within 5000 ms, which shows LanvoLix stopped it.
            Assert.True(named.WaitForExit(5000));
            Assert.True(task.WaitForExit(5000));
            Assert.Equal("new sleeper", File.ReadAllText(Path.Combine(install, "sleeper.exe")));
            Assert.Equal("new tool", File.ReadAllText(Path.Combine(install, "Console", "tool.exe")));
            Assert.Contains("Skipping invalid file: ..\\evil.exe", output);
            Assert.DoesNotContain("Attempting to download ..\\evil.exe", output);
            Assert.Equal(new[] { "AUTH_TOKEN=abc", "VERSION=2.0.0", "MODE=MSSQL" }, File.ReadAllLines(Path.Combine(install, ".env")));

            // A second run against the same release sees 2.0.0 already recorded and changes
            // nothing.
            Assert.Contains("Version is up-to-date.", RunLanvoLix());
        }

        [Fact]
        public void FileThatCannotBeReplacedFailsTheUpdateAndKeepsTheVersion()
        {
            File.WriteAllText(Path.Combine(release, "VERSION"), "2.0.0\n");
            File.WriteAllText(Path.Combine(release, "tool.exe"), "new tool");
            // A directory named tool.exe sits where the download must go, so the replace fails and
            // VERSION stays 1.0.0.
            Directory.CreateDirectory(Path.Combine(install, "tool.exe"));
            StartServer();

            string output = RunLanvoLix();

            Assert.Contains("Failed to replace " + Path.Combine(install, "tool.exe"), output);
            Assert.DoesNotContain("Update completed", output);
            Assert.Contains("VERSION=1.0.0", File.ReadAllLines(Path.Combine(install, ".env")));
        }

        [Fact]
        public void WithoutServerItSaysSo()
        {
            // No server is started, so nothing answers on the proxy port and both HTTPS and HTTP
            // fail.
            Assert.Contains("Failed to fetch update data from both HTTPS and HTTP.", RunLanvoLix());
        }

        [Fact]
        public void ReplyWithoutVersionIsAnErrorAndChangesNothing()
        {
            // The release folder has a file but no VERSION, so the reply lacks a version and
            // nothing is downloaded.
            File.WriteAllText(Path.Combine(release, "BelbeTra.exe"), "new");
            StartServer();

            Assert.Contains("Error: API response does not contain a valid version.", RunLanvoLix());
            Assert.False(File.Exists(Path.Combine(install, "BelbeTra.exe")));
            Assert.Contains("VERSION=1.0.0", File.ReadAllLines(Path.Combine(install, ".env")));
        }
    }
}
