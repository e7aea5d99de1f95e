namespace BelbeTra
{
    using DotNetEnv;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm();
            // Mono raises Load while it creates the window, before the form records the thread
            // that owns it, and the task output's Invoke would then run on the output thread.
            // The window is created here, before Load, so that those calls are marshalled.
            _ = form.Handle;
            Application.Run(form);
        }
    }

    public class MainForm : Form
    {
        private NotifyIcon notifyIcon;
        private string execPath;
        private string appPath;
        private string exeName;
        private Timer taskTimer;
        private int intervalMinutes = 20;

        // Variables for the service
        private Timer serviceTimer;
        private string serviceExecPath;
        /// <summary>
        /// This default is overwritten by LoadEnvFile. It stays 1 if SERVICE_INTERVAL_MINUTES is
        /// missing or invalid.
        /// </summary>
        private int serviceIntervalMinutes = 1; // Interval for the service

        // Import Windows API functions
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();

        [DllImport("kernel32.dll")]
        private static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate HandlerRoutine, bool Add);

        private delegate bool ConsoleCtrlDelegate(CtrlTypes CtrlType);
        /// <summary>
        /// These values are the Windows console control event codes passed to a handler registered
        /// with SetConsoleCtrlHandler.
        /// </summary>
        private enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        /// <summary>
        /// This file holds the PID of the last started task so that Stop can find it later.
        /// </summary>
        private string pidFilePath = "pid.txt";

        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnStop;
        private System.Windows.Forms.Button btnConfig;
        private System.Windows.Forms.Button btnAddToStartup;
        private System.Windows.Forms.RichTextBox richTextBoxLogs;
        private System.ComponentModel.IContainer components = null;

        public MainForm()
        {
            InitializeComponent();

            // Configure the notification icon
            notifyIcon = new NotifyIcon
            {
                Icon = Properties.Resources.tray_logo, // Use the embedded icon
                Visible = true,
                Text = "BusyNotify Scheduler"
            };
            notifyIcon.DoubleClick += NotifyIcon_DoubleClick;

            // Load environment variables at the form's startup
            this.Load += MainForm_Load;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Load environment variables from .env file
            LoadEnvFile();

            // Configure the timer with the interval loaded from the environment variables
            InitializeTaskTimer();

            // Configure the service timer
            InitializeServiceTimer();

            // Execute the task immediately at startup
            ExecuteTask();

            // Execute the service task immediately at startup
            ExecuteServiceTask();
        }

        private void LoadEnvFile()
        {
            try
            {
                // Force loading .env from the output directory
                var envFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".env");
                // This runs before any path is resolved, so the log records where the .env file
                // was looked for even when loading fails.
                AppendLogToFile($"Loading .env file from: {envFilePath}");

                if (!File.Exists(envFilePath))
                {
                    throw new FileNotFoundException($"The .env file was not found at: {envFilePath}");
                }

                // Env.Load puts the .env entries into this process's environment, which is why the
                // lookups below use Environment.GetEnvironmentVariable. A variable already set in
                // the environment also satisfies these lookups.
                Env.Load(envFilePath);

                // Load environment variables
                appPath = Environment.GetEnvironmentVariable("APP_DATA_PATH")
                    ?? throw new Exception("APP_DATA_PATH is not defined in .env");
                exeName = Environment.GetEnvironmentVariable("EXE_NAME")
                    ?? throw new Exception("EXE_NAME is not defined in .env");

                execPath = Path.Combine(appPath, exeName);
                if (!File.Exists(execPath))
                {
                    throw new FileNotFoundException($"The executable was not found at: {execPath}");
                }

                // Load the task interval from the environment variables
                intervalMinutes = int.TryParse(Environment.GetEnvironmentVariable("TIME_DIVISION_MINUTES"), out var taskInterval) ? taskInterval : 20;

                // Load the service executable name and validate its existence
                var serviceExeName = Environment.GetEnvironmentVariable("SERVICE_EXE_NAME");
                if (string.IsNullOrEmpty(serviceExeName))
                {
                    // Only the service executable name has a default. APP_DATA_PATH and EXE_NAME
                    // are required.
                    serviceExeName = "BusyNotifyService.exe"; // Default value if not defined in .env
                    AppendLogToFile($"SERVICE_EXE_NAME not defined in .env, using default: {serviceExeName}");
                }

                serviceExecPath = Path.Combine(appPath, serviceExeName);
                if (!File.Exists(serviceExecPath))
                {
                    throw new FileNotFoundException($"The service executable was not found at: {serviceExecPath}");
                }

                // Load the service interval from the environment variables
                if (!int.TryParse(Environment.GetEnvironmentVariable("SERVICE_INTERVAL_MINUTES"), out serviceIntervalMinutes))
                {
                    serviceIntervalMinutes = 1; // Default value if not defined or invalid
                    AppendLogToFile("SERVICE_INTERVAL_MINUTES not defined in .env, using default: 1 minute");
                }

                AppendLogToFile($"Environment variables loaded successfully. ExecPath: {execPath}, ServiceExecPath: {serviceExecPath}");
            }
            catch (Exception ex)
            {
                AppendLogToFile($"Error loading environment variables: {ex.Message}");
                MessageBox.Show($"Error loading environment variables: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void AppendLogToFile(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            // Write to the app.log file
            var logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.log");
            File.AppendAllText(logFilePath, $"{DateTime.Now}: {message}{Environment.NewLine}");

            // Write to the log box on the main thread
            Invoke(new MethodInvoker(() =>
            {
                richTextBoxLogs.AppendText($"{DateTime.Now}: {message}{Environment.NewLine}");
                richTextBoxLogs.ScrollToCaret();
            }));
        }

        // Method to initialize the timer with the interval loaded from the environment variables
        private void InitializeTaskTimer()
        {
            // The interval is in milliseconds, so the default of 20 minutes gives 20 * 60 * 1000 =
            // 1,200,000.
            taskTimer = new Timer
            {
                Interval = intervalMinutes * 60 * 1000 // Convert minutes to milliseconds
            };
            taskTimer.Tick += (sender, e) => ExecuteTask(); // Execute the task at the configured interval
            taskTimer.Start(); // Start the timer
        }

        // Method to configure the service timer
        private void InitializeServiceTimer()
        {
            serviceTimer = new Timer
            {
                Interval = serviceIntervalMinutes * 60 * 1000 // Convert minutes to milliseconds
            };
            // An exception escaping a Tick handler would reach the UI thread unhandled, so it is
            // caught and logged here.
            serviceTimer.Tick += (sender, e) =>
            {
                try
                {
                    ExecuteServiceTask();
                }
                catch (Exception ex)
                {
                    AppendLog($"Error in service timer: {ex.Message}");
                }
            };
            serviceTimer.Start();
        }

        // Method to execute the main task
        private void ExecuteTask()
        {

            if (string.IsNullOrEmpty(execPath) || !File.Exists(execPath))
            {
                AppendLog("Invalid or missing executable path.");
                return;
            }

            try
            {
                // Output is redirected and read asynchronously, and nothing here waits for the
                // process. Runs can overlap if one outlasts the interval.
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = execPath,
                        CreateNoWindow = true, // Do not create a new window because it's a console app
                        UseShellExecute = false, // Necessary for RedirectStandardOutput
                        RedirectStandardOutput = true, // Redirect the process output.
                        RedirectStandardError = true
                    }
                };

                // Capture output
                process.OutputDataReceived += (sender, args) => AppendLog(args.Data);
                // Data is null when the stream closes. That null is dropped for stdout by
                // AppendLog's whitespace check. Here the "Error: " prefix would keep the message
                // from being blank, so the null and empty lines are skipped as for the service.
                process.ErrorDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                        AppendLog("Error: " + args.Data);
                };

                // Start the process
                process.Start();

                // Start reading the outputs
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Save the PID in a file
                File.WriteAllText(pidFilePath, process.Id.ToString());
            }
            catch (Exception ex)
            {
                AppendLog($"Error executing task: {ex.Message}");

            }
        }

        // Method to execute the service task
        private void ExecuteServiceTask()
        {
            // The existence check is repeated on every run, so a service executable removed after
            // loading is logged, not launched.
            if (string.IsNullOrEmpty(serviceExecPath) || !File.Exists(serviceExecPath))
            {
                AppendLog("Invalid or missing service executable path.");
                return;
            }

            try
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = serviceExecPath,
                        CreateNoWindow = true, // Do not create a new window because it's a console app
                        UseShellExecute = false, // Necessary for RedirectStandardOutput
                        RedirectStandardOutput = true, // Redirect the process output
                        RedirectStandardError = true
                    }
                };

                // Capture output
                process.OutputDataReceived += (sender, args) =>
                {
                    // Empty lines and the null that marks end of stream are skipped for the
                    // service output.
                    if (!string.IsNullOrEmpty(args.Data))
                        AppendLog("Service Output: " + args.Data);
                };
                process.ErrorDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                        AppendLog("Service Error: " + args.Data);
                };

                // Start the process
                process.Start();

                // Start reading the outputs
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                AppendLog($"Error executing service task: {ex.Message}");
            }
        }

        private void AppendLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            // Create the "Logs" folder if it doesn't exist
            var logsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            if (!Directory.Exists(logsDirectory))
            {
                Directory.CreateDirectory(logsDirectory);
            }

            // Create an file with the date as name
            var logFileName = $"logs_{DateTime.Now:yyyy-MM-dd}.log";
            var logFilePath = Path.Combine(logsDirectory, logFileName);

            // Write the log in the file
            try
            {
                // A failed file write is reported in the log box, and the message is still shown
                // there below.
                File.AppendAllText(logFilePath, $"{DateTime.Now}: {message}{Environment.NewLine}");
            }
            catch (Exception ex)
            {
                // Handle errors when writing to the file
                Invoke(new MethodInvoker(() =>
                {
                    richTextBoxLogs.AppendText($"{DateTime.Now}: Error writing log to file: {ex.Message}{Environment.NewLine}");
                }));
            }

            // Invoke is needed here because AppendLog is called from process output callbacks that
            // run off the UI thread.
            Invoke(new MethodInvoker(() =>
            {
                richTextBoxLogs.AppendText($"{DateTime.Now}: {message}{Environment.NewLine}");
                richTextBoxLogs.ScrollToCaret();
            }));
        }

        // Event for the "Start" button
        private void BtnStart_Click(object sender, EventArgs e)
        {
            ExecuteTask(); // Execute the task immediately
        }

        // Event for the "Stop" button
        private void BtnStop_Click(object sender, EventArgs e)
        {
            if (File.Exists(pidFilePath))
            {
                var pid = File.ReadAllText(pidFilePath);
                // Unparseable PID file content is ignored silently and gives no message.
                if (int.TryParse(pid, out var processId))
                {
                    try
                    {
                        // This throws if the recorded process has already exited. The catch then
                        // shows the error and the PID file stays in place.
                        var process = Process.GetProcessById(processId);
                        process.Kill(); // Kill immediately without waiting for exit
                        File.Delete(pidFilePath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error stopping process: {ex.Message}");
                    }
                }
            }
            else
            {
                MessageBox.Show("No running process found.");
            }
        }

        // Event for the "Config" button
        private void BtnConfig_Click(object sender, EventArgs e)
        {
            try
            {
                // Path to the executable
                var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DotEnvManager.exe");

                // Check if the file exists
                if (!File.Exists(exePath))
                {
                    MessageBox.Show($"The executable 'DotEnvManager.exe' was not found at: {exePath}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Use Process.Start to launch the executable
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true // Allows launching the executable as a separate process
                    }
                };
                process.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error launching 'DotEnvManager.exe': {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Event for the "Add to Startup" button
        private void BtnAddToStartup_Click(object sender, EventArgs e)
        {
            // Get the startup folder
            var startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            var shortcutPath = Path.Combine(startupFolder, "QuarovanSchedulerApp.url");

            // StreamWriter overwrites any existing shortcut, so pressing the button again
            // refreshes the path.
            using (var writer = new StreamWriter(shortcutPath))
            {
                var targetPath = Application.ExecutablePath; // Current path of the executable
                writer.WriteLine("[InternetShortcut]");
                writer.WriteLine("URL=file:///" + targetPath);
                writer.WriteLine("IconIndex=0");
                // IconFile is given the executable path with forward slashes, matching the URL
                // form above.
                writer.WriteLine("IconFile=" + targetPath.Replace('\\', '/'));
            }

        }

        // Minimize the window
        private void MainForm_Resize(object sender, EventArgs e)
        {
            // When minimized, the form leaves the taskbar and is reached only through the tray
            // icon.
            if (WindowState == FormWindowState.Minimized)
            {
                ShowInTaskbar = false; // Set ShowInTaskbar to false
                notifyIcon.Visible = true;
                // The balloon tip is requested for 1000 ms.
                notifyIcon.ShowBalloonTip(1000, "Quarovan Scheduler", "App minimized to tray", ToolTipIcon.Info);
            }
            else if (WindowState == FormWindowState.Normal)
            {
                ShowInTaskbar = true; // Set ShowInTaskbar to true
                // The tray icon is hidden while the window is shown normally. It is set visible
                // again when the form is minimized.
                notifyIcon.Visible = false;
            }
        }

        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowInTaskbar = true; // Set ShowInTaskbar to true
            // This restores the window. The Resize handler then runs the Normal branch as well.
            WindowState = FormWindowState.Normal;
            notifyIcon.Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // The tray icon is not in components, and would stay in the tray after exit.
                notifyIcon?.Dispose();
            }
            base.Dispose(disposing);
        }

        // Initialize user interface components
        private void InitializeComponent()
        {
            this.btnStart = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.btnConfig = new System.Windows.Forms.Button();
            this.btnAddToStartup = new System.Windows.Forms.Button();
            this.richTextBoxLogs = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();

            // btnStart
            this.btnStart.Location = new System.Drawing.Point(50, 20);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(100, 30);
            this.btnStart.Text = "Start";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.BtnStart_Click);

            // btnStop
            this.btnStop.Location = new System.Drawing.Point(160, 20);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(100, 30);
            this.btnStop.Text = "Stop";
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new System.EventHandler(this.BtnStop_Click);

            // richTextBoxLogs
            this.richTextBoxLogs.Location = new System.Drawing.Point(20, 70);
            this.richTextBoxLogs.Name = "richTextBoxLogs";
            this.richTextBoxLogs.Size = new System.Drawing.Size(350, 200);
            this.richTextBoxLogs.ReadOnly = true;
            this.richTextBoxLogs.ScrollBars = RichTextBoxScrollBars.Vertical;
            this.richTextBoxLogs.Text = "Logs will appear here...";

            // btnConfig
            this.btnConfig.Location = new System.Drawing.Point(270, 20);
            this.btnConfig.Name = "btnConfig";
            this.btnConfig.Size = new System.Drawing.Size(100, 30);
            this.btnConfig.Text = "Config";
            this.btnConfig.UseVisualStyleBackColor = true;
            this.btnConfig.Click += new System.EventHandler(this.BtnConfig_Click);

            // btnAddToStartup
            this.btnAddToStartup.Location = new System.Drawing.Point(50, 280);
            this.btnAddToStartup.Name = "btnAddToStartup";
            this.btnAddToStartup.Size = new System.Drawing.Size(100, 30);
            this.btnAddToStartup.Text = "Add to Startup";
            this.btnAddToStartup.UseVisualStyleBackColor = true;
            this.btnAddToStartup.Click += new System.EventHandler(this.BtnAddToStartup_Click);

            // MainForm
            this.ClientSize = new System.Drawing.Size(400, 350);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.btnConfig);
            this.Controls.Add(this.btnAddToStartup);
            this.Controls.Add(this.richTextBoxLogs);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.Name = "MainForm";
            this.Text = "BusyNotify Scheduler";
            this.Icon = Properties.Resources.tray_logo;
            this.ResumeLayout(false);

        }
    }
}
