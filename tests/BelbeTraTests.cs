/*
 * Tests BelbeTra's tray window end to end on the shared Ui thread. The constructor clears the .env
 * keys and the leftover .env and app.log beside the test binaries. It makes a temporary folder the
 * current directory and writes two shell scripts into an app data folder. Each test writes a .env
 * pointing at those scripts, opens the form, and waits for pid.txt to appear in the current
 * folder. Message boxes are captured by MessageBoxCloser and compared as text. Dispose kills every
 * recorded PID, hides the form, stops the closer and restores the starting directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using MainForm = BelbeTra.MainForm;

namespace Tests
{
    public class BelbeTraTests : IDisposable
    {
        /// <summary>
        /// These are the five keys WriteEnv sets, cleared first so that a test without a .env
        /// cannot pick up values an earlier test loaded into the process.
        /// </summary>
        private static readonly string[] Keys = { "APP_DATA_PATH", "EXE_NAME", "SERVICE_EXE_NAME", "TIME_DIVISION_MINUTES", "SERVICE_INTERVAL_MINUTES" };
        /// <summary>
        /// The constructor changes the process-wide current directory, so the old one is kept here
        /// and restored in Dispose.
        /// </summary>
        private readonly string startDir = Environment.CurrentDirectory;
        /// <summary>
        /// This folder becomes the current directory, so pid.txt lands in it and can be checked by
        /// its bare name.
        /// </summary>
        private readonly string folder = Helpers.NewFolder();
        private readonly string appData = Helpers.NewFolder();
        private MessageBoxCloser boxes;
        /// <summary>
        /// Holds PIDs read from pid.txt and the DotEnvManager instances started by btnConfig, so
        /// Dispose can kill anything still sleeping.
        /// </summary>
        private readonly List<int> startedPids = new List<int>();
        private MainForm form;

        public BelbeTraTests()
        {
            // BelbeTra reads .env and writes app.log and Logs/ beside its exe, and pid.txt in the
            // folder that it is started from. Env.Load leaves the keys in the process environment.
            foreach (string key in Keys)
                Environment.SetEnvironmentVariable(key, null);
            // Both files sit in the shared binaries folder, so each test deletes them and then
            // reads only what it wrote itself.
            foreach (string file in new[] { ".env", "app.log" })
                File.Delete(Path.Combine(Helpers.Bin, file));
            Environment.CurrentDirectory = folder;
            // The task prints one line and then execs sleep 20 under the same PID, so the PID in
            // pid.txt stays alive for the running and stop checks.
            File.WriteAllText(Path.Combine(appData, "task.exe"), "#!/bin/sh\necho task ran\nexec sleep 20\n");
            // Each output line is appended to the day log from its own reader thread, and a write
            // that meets another at once fails (the program reports that in the log box), so the
            // service answers a second after the task.
            File.WriteAllText(Path.Combine(appData, "service.exe"), "#!/bin/sh\nsleep 1\necho service ran\n");
            // The scripts are started directly and need the execute bit; waiting for chmod ensures
            // it is set before any form starts them.
            Process.Start("chmod", $"+x {appData}/task.exe {appData}/service.exe").WaitForExit();
            // The closer's Windows Forms timer must belong to the Ui thread, whose message loops
            // run the message boxes.
            Ui.Run(() => boxes = new MessageBoxCloser());
        }

        public void Dispose()
        {
            // Kill may throw when the process already ended, for example after btnStop, so errors
            // are ignored.
            foreach (int pid in startedPids)
                try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            // The form stays alive, only hidden, so the output of a killed task still has a
            // window to log into; its timers tick only after half an hour.
            Ui.Run(() =>
            {
                form?.Hide();
                boxes.Dispose();
            });
            Environment.CurrentDirectory = startDir;
        }

        /// <summary>
        /// Thirty and forty minutes give timer intervals of 1,800,000 and 2,400,000 ms, which no
        /// test outlasts. exeName lets a test name a program that does not exist.
        /// </summary>
        private void WriteEnv(string exeName = "task.exe") =>
            File.WriteAllText(Path.Combine(Helpers.Bin, ".env"),
                $"APP_DATA_PATH={appData}\nEXE_NAME={exeName}\nSERVICE_EXE_NAME=service.exe\nTIME_DIVISION_MINUTES=30\nSERVICE_INTERVAL_MINUTES=40\n");

        private string LogBox => Helpers.Field<RichTextBox>(form, "richTextBoxLogs").Text;

        private void Open()
        {
            // As BelbeTra's Main does: the window is created before it is shown.
            form = new MainForm();
            // Reading Handle is what creates the window at this point.
            _ = form.Handle;
            form.Show();
        }

        private int RunningTask()
        {
            // Fails the test if pid.txt does not appear within ten seconds; otherwise it records
            // the PID for Dispose.
            Assert.True(Helpers.WaitFor(() => File.Exists("pid.txt")));
            int pid = int.Parse(File.ReadAllText("pid.txt"));
            startedPids.Add(pid);
            return pid;
        }

        private void Click(string button) => Helpers.Field<Button>(form, button).PerformClick();

        [Fact]
        public void StartLoadsEnvAndRunsTheTaskAndTheService() => Ui.Run(() =>
        {
            WriteEnv();
            Open();

            int pid = RunningTask();
            Assert.False(Process.GetProcessById(pid).HasExited);
            // Output arrives from reader threads through the message loop, so the log box is
            // polled until both lines show up.
            Assert.True(Helpers.WaitFor(() => LogBox.Contains(": task ran") && LogBox.Contains(": Service Output: service ran")));
            Assert.Contains("Environment variables loaded successfully. ExecPath: " + Path.Combine(appData, "task.exe"), File.ReadAllText(Path.Combine(Helpers.Bin, "app.log")));
            // The day log is named from today's date in yyyy-MM-dd form, inside Logs beside the
            // binaries.
            string dayLog = File.ReadAllText(Path.Combine(Helpers.Bin, "Logs", $"logs_{DateTime.Now:yyyy-MM-dd}.log"));
            Assert.Contains(": task ran", dayLog);
            Assert.Contains(": Service Output: service ran", dayLog);
            // 30 minutes × 60 s × 1000 ms = 1,800,000, taken from TIME_DIVISION_MINUTES.
            Assert.Equal(30 * 60 * 1000, Helpers.Field<Timer>(form, "taskTimer").Interval);
            Assert.Equal(40 * 60 * 1000, Helpers.Field<Timer>(form, "serviceTimer").Interval);
            Assert.Empty(boxes.Texts);
        });

        [Fact]
        public void StartButtonRunsTheTaskAgainAndStopKillsIt() => Ui.Run(() =>
        {
            WriteEnv();
            Open();
            int first = RunningTask();
            // Removing the first pid.txt makes RunningTask wait for the file written by the
            // restart instead of rereading the old one.
            File.Delete("pid.txt");

            Click("btnStart");
            int second = RunningTask();
            Assert.NotEqual(first, second);

            Click("btnStop");
            // Waits until the PID disappears from the process list; Stop also removes pid.txt.
            Assert.True(Helpers.WaitFor(() => !Process.GetProcesses().Any(p => p.Id == second)));
            Assert.False(File.Exists("pid.txt"));

            // With nothing left running, a second Stop must show exactly one message box.
            Click("btnStop");
            Assert.Equal(new[] { "No running process found." }, boxes.Texts);
        });

        [Fact]
        public void MissingEnvFileOrProgramIsLoggedAndShown() => Ui.Run(() =>
        {
            // No .env is written here, so loading fails and the log box reports the missing
            // executable path.
            Open();
            string expected = "The .env file was not found at: " + Path.Combine(Helpers.Bin, ".env");
            Assert.Equal(new[] { "Error loading environment variables: " + expected }, boxes.Texts);
            Assert.Contains("Invalid or missing executable path.", LogBox);
            form.Hide();

            // The first form's box is cleared so the next assert sees only what the second form
            // showed.
            boxes.Texts.Clear();
            WriteEnv("missing.exe");
            Open();
            Assert.Equal(new[] { "Error loading environment variables: The executable was not found at: " + Path.Combine(appData, "missing.exe") }, boxes.Texts);
            Assert.Contains("The executable was not found", File.ReadAllText(Path.Combine(Helpers.Bin, "app.log")));
        });

        [Fact]
        public void ConfigStartsDotEnvManagerFromItsOwnFolder() => Ui.Run(() =>
        {
            WriteEnv();
            Open();
            RunningTask();
            string exe = Path.Combine(Helpers.Bin, "DotEnvManager.exe");
            // Lists PIDs under /proc whose command line contains the DotEnvManager exe path. A
            // process that ends mid-read throws IOException and counts as no match.
            Func<int[]> managers = () => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit))
                .Where(d => { try { return File.ReadAllText($"/proc/{d}/cmdline").Contains(exe); } catch (IOException) { return false; } })
                .Select(int.Parse).ToArray();
            // The snapshot taken before the click leaves only the newly started manager, which is
            // then handed to Dispose to kill.
            int[] before = managers();

            Click("btnConfig");

            Assert.True(Helpers.WaitFor(() => managers().Except(before).Any()));
            startedPids.AddRange(managers().Except(before));
            Assert.Empty(boxes.Texts);
        });

        [Fact]
        public void AddToStartupWritesTheShortcut() => Ui.Run(() =>
        {
            WriteEnv();
            Open();
            RunningTask();

            Click("btnAddToStartup");

            // The shortcut must hold exactly these four lines, with the IconFile path using
            // forward slashes.
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "QuarovanSchedulerApp.url");
            Assert.Equal(new[] { "[InternetShortcut]", "URL=file:///" + Application.ExecutablePath, "IconIndex=0", "IconFile=" + Application.ExecutablePath.Replace('\\', '/') },
                File.ReadAllLines(shortcut));
        });

        [Fact]
        public void MinimisingHidesToTheTrayAndDoubleClickBringsItBack() => Ui.Run(() =>
        {
            WriteEnv();
            Open();
            RunningTask();
            var tray = Helpers.Field<NotifyIcon>(form, "notifyIcon");

            form.WindowState = FormWindowState.Minimized;
            // Hiding from the taskbar happens while the loop runs, so WaitFor pumps messages until
            // it does.
            Assert.True(Helpers.WaitFor(() => !form.ShowInTaskbar));
            Assert.True(tray.Visible);

            // NotifyIcon has no public way to raise DoubleClick, so its protected OnDoubleClick is
            // invoked by reflection.
            typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, new object[] { EventArgs.Empty });
            Assert.Equal(FormWindowState.Normal, form.WindowState);
            Assert.True(form.ShowInTaskbar);
            Assert.False(tray.Visible);
        });
    }
}
