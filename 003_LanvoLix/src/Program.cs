/*
 * Checks a remote update service and, when the version it reports differs from the one in a local
 * .env file, stops running programs and overwrites files in the working directory and its Console
 * subfolder. Main reads the VERSION line from .env, fetches a JSON object through
 * FetchApiDataWithFallback, and uses its "version", "main" and "Console" entries. The two arrays
 * serve twice: as executables to kill and as files to download. Processes are stopped by name,
 * then by the PID in pid.txt, before DownloadAndReplaceFiles writes files. The .env version
 * changes only after that returns true, so a failed run leaves the old version and the next run
 * tries again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanvoLix
{
    class Program
    {
        static async Task Main(string[] args)
        {
            try
            {
                // Path to .env file
                string envFilePath = Path.Combine(Directory.GetCurrentDirectory(), ".env");
                // Any non-empty server version other than "0.0.0" differs from this, so a missing
                // .env or VERSION line makes the program run a full update.
                string localVersion = "0.0.0"; // Default version if missing
                // Keeps every .env line so UpdateEnvVersion can rewrite the file with the other
                // lines unchanged; when no .env exists it stays empty, and the rewritten file then
                // holds only the VERSION line.
                List<string> envLines = new List<string>(); // Store .env contents

                // Read .env file
                if (File.Exists(envFilePath))
                {
                    envLines.AddRange(File.ReadAllLines(envFilePath));
                    foreach (var line in envLines)
                    {
                        // The match is case-sensitive and needs VERSION= at the very start, so "
                        // VERSION=1" or "version=1" is not found; only the first matching line
                        // counts, e.g. "VERSION=1.2 " gives "1.2".
                        if (line.StartsWith("VERSION="))
                        {
                            localVersion = line.Replace("VERSION=", "").Trim();
                            break;
                        }
                    }
                }
                Console.WriteLine("Current version: " + localVersion);

                // API endpoint (HTTPS first, then fallback to HTTP)
                string apiUrlHttps = "https://updates.example/api/v6/?action=checkUpdate";
                string apiUrlHttp = "http://updates.example/api/v6/?action=checkUpdate";

                JObject apiData = await FetchApiDataWithFallback(apiUrlHttps, apiUrlHttp);
                if (apiData == null)
                {
                    Console.WriteLine("Failed to fetch update data from both HTTPS and HTTP.");
                    return;
                }

                // A missing key gives null through the ?. operator, and an empty value gives an
                // empty string; the check below rejects both.
                string apiVersion = apiData["version"]?.ToString();
                if (string.IsNullOrEmpty(apiVersion))
                {
                    Console.WriteLine("Error: API response does not contain a valid version.");
                    return;
                }

                // Check if update is needed
                if (localVersion != apiVersion)
                {
                    Console.WriteLine($"Updating from version {localVersion} to version {apiVersion}...");

                    // Kill processes before update
                    KillProcesses(apiData["main"]);
                    KillProcesses(apiData["Console"]);

                    // Kill process using pid.txt file
                    string pidFile = Path.Combine(Directory.GetCurrentDirectory(), "pid.txt");
                    if (File.Exists(pidFile))
                    {
                        // The file must hold a single decimal integer after trimming; other
                        // content is skipped without a message, and a PID with no live process is
                        // only logged by KillProcessByPid.
                        if (int.TryParse(File.ReadAllText(pidFile).Trim(), out int pid))
                        {
                            KillProcessByPid(pid);
                        }
                    }

                    // Download and replace files; the version is written only when all of them were replaced
                    if (!await DownloadAndReplaceFiles(apiData))
                    {
                        return;
                    }

                    // Update .env file
                    UpdateEnvVersion(envFilePath, envLines, apiVersion);

                    Console.WriteLine($"Update completed. New version: {apiVersion}");
                }
                else
                {
                    Console.WriteLine("Version is up-to-date.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions not handled further down, such as a failure reading or writing .env,
                // end here; the program prints the message and ends without rethrowing.
                Console.WriteLine("Unexpected error: " + ex.Message);
            }
        }

        // Fetch API data with HTTPS first and fallback to HTTP
        static async Task<JObject> FetchApiDataWithFallback(string apiUrlHttps, string apiUrlHttp)
        {
            // One client serves both attempts and is disposed when the block ends, after either
            // return.
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // Try HTTPS first
                    string response = await client.GetStringAsync(apiUrlHttps);
                    Console.WriteLine("Fetched data successfully via HTTPS.");
                    // JObject.Parse throws on text that is not a JSON object, e.g. a top-level
                    // array; that exception, like a non-success status from GetStringAsync, moves
                    // on to the second attempt.
                    return JObject.Parse(response);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to fetch data via HTTPS: {0}", ex.Message);
                }

                try
                {
                    // Fallback to HTTP
                    string response = await client.GetStringAsync(apiUrlHttp);
                    Console.WriteLine("Fetched data successfully via HTTP.");
                    return JObject.Parse(response);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to fetch data via HTTP: {0}", ex.Message);
                }
            }

            // Reached only when both attempts threw; Main treats null as the end of the run.
            return null; // Return null if both HTTPS and HTTP fail
        }

        // Function to update .env file
        static void UpdateEnvVersion(string envFilePath, List<string> envLines, string newVersion)
        {
            // Only the first VERSION= line is replaced, the same one Main read; the caller's list
            // is changed in place before it is written back.
            bool versionFound = false;
            for (int i = 0; i < envLines.Count; i++)
            {
                if (envLines[i].StartsWith("VERSION="))
                {
                    envLines[i] = "VERSION=" + newVersion;
                    versionFound = true;
                    break;
                }
            }

            // With no VERSION line the entry is appended at the end, e.g. an empty list becomes
            // the single line "VERSION=<new>".
            if (!versionFound)
            {
                envLines.Add("VERSION=" + newVersion);
            }

            // Write updated values to .env file
            File.WriteAllLines(envFilePath, envLines);
        }

        // Function to terminate running .exe processes before replacing them
        static void KillProcesses(JToken files)
        {
            // HasValues is false for an empty array and for a plain value such as a string, so
            // both cases end here.
            if (files == null || !files.HasValues)
            {
                Console.WriteLine("No processes to kill.");
                return;
            }

            foreach (var file in files)
            {
                string exeName = file?.ToString();
                // The ".exe" test is case-sensitive, so "App.EXE" is skipped; each entry is just
                // its token's ToString text.
                if (string.IsNullOrEmpty(exeName) || !exeName.EndsWith(".exe"))
                {
                    Console.WriteLine("Skipping invalid file: " + exeName);
                    continue;
                }

                // Drops any folder part and the extension, e.g. "bin/App.exe" becomes "App", the
                // form GetProcessesByName expects.
                string processName = Path.GetFileNameWithoutExtension(exeName);
                Console.WriteLine("Checking for process: " + processName);

                try
                {
                    // Finds every process with that name on the machine, wherever its executable
                    // lives, so same-named programs outside this folder are stopped too.
                    Process[] runningProcesses = Process.GetProcessesByName(processName);

                    if (runningProcesses.Length == 0)
                    {
                        Console.WriteLine("No running processes found for: " + processName);
                        continue;
                    }

                    foreach (Process proc in runningProcesses)
                    {
                        Console.WriteLine($"Found process: {proc.ProcessName} (PID: {proc.Id}) - Attempting to terminate...");
                        try
                        {
                            proc.Kill();
                            // WaitForExit with no timeout blocks until the process has ended, so
                            // the download that follows never runs while it is still alive.
                            proc.WaitForExit(); // Ensure process exits completely before proceeding
                            Console.WriteLine($"Successfully terminated process: {proc.ProcessName} (PID: {proc.Id})");
                        }
                        catch (Exception ex)
                        {
                            // A failure such as denied access is logged and the loop moves to the
                            // next process, so one stubborn process does not stop the update.
                            Console.WriteLine($"Failed to terminate process {proc.ProcessName} (PID: {proc.Id}): {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error checking processes for " + processName + ": " + ex.Message);
                }
            }
        }


        // Function to kill a process by name
        static void KillProcessByName(string processName)
        {
            try
            {
                foreach (Process proc in Process.GetProcessesByName(processName))
                {
                    proc.Kill();
                    proc.WaitForExit(); // Ensure the process is fully terminated
                    Console.WriteLine("Killed process: {0}", processName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error killing process {0}: {1}", processName, ex.Message);
            }
        }

        // Function to kill a process by PID
        static void KillProcessByPid(int pid)
        {
            try
            {
                // GetProcessById throws when no process has this id, e.g. a stale pid.txt; the
                // catch below turns that into a log line so the update goes on.
                Process proc = Process.GetProcessById(pid);
                proc.Kill();
                proc.WaitForExit(); // Ensure process is fully terminated
                Console.WriteLine("Killed process with PID: {0}", pid);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error killing PID {0}: {1}", pid, ex.Message);
            }
        }

        // Download and replace files, including the Console folder
        static async Task<bool> DownloadAndReplaceFiles(JObject apiData)
        {
            Console.WriteLine("Starting file download and replacement...");

            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // Replace files in the main folder
                    Console.WriteLine("Processing files in the main folder...");
                    // DownloadFile rethrows, so the first failed file ends both loops and the
                    // method returns false; files written before it stay replaced. A missing
                    // "main" or "Console" array also throws here and gives false.
                    foreach (var file in apiData["main"])
                    {
                        string fileName = file.ToString();
                        string url = $"https://updates.example/api/v6/setups/{fileName}";
                        string destPath = Path.Combine(Directory.GetCurrentDirectory(), fileName);
                        // Path.Combine lets a name like "../x.exe" or an absolute path land
                        // outside the folder, since an absolute second argument replaces the base;
                        // such names are skipped rather than written.
                        if (!IsWithinDirectory(Directory.GetCurrentDirectory(), destPath))
                        {
                            Console.WriteLine("Skipping invalid file: " + fileName);
                            continue;
                        }
                        Console.WriteLine($"Attempting to download {fileName}...");
                        await DownloadFile(client, url, destPath);
                    }

                    // Replace files in the Console folder
                    Console.WriteLine("Processing files in the Console folder...");
                    string consoleDir = Path.Combine(Directory.GetCurrentDirectory(), "Console");
                    if (!Directory.Exists(consoleDir))
                    {
                        Console.WriteLine("Creating Console directory...");
                        // The folder is created even when the "Console" array is empty, so a later
                        // run finds it in place.
                        Directory.CreateDirectory(consoleDir);
                    }

                    foreach (var file in apiData["Console"])
                    {
                        string fileName = file.ToString();
                        string url = $"https://updates.example/api/v6/setups/Console/{fileName}";
                        string destPath = Path.Combine(consoleDir, fileName);
                        if (!IsWithinDirectory(consoleDir, destPath))
                        {
                            Console.WriteLine("Skipping invalid file: " + fileName);
                            continue;
                        }
                        Console.WriteLine($"Attempting to download {fileName}...");
                        await DownloadFile(client, url, destPath);
                    }

                    Console.WriteLine("File download and replacement completed.");
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error during file replacement: " + ex.Message);
                    return false;
                }
            }
        }

        // Checks that a path resolves to a location inside the given folder
        private static bool IsWithinDirectory(string baseDir, string path)
        {
            // Trimming and then adding one separator makes the prefix test exact at folder
            // boundaries: base "C:\app" becomes "C:\app\", which "C:\app2\x.dll" does not start
            // with. The base path itself also fails, since it lacks the trailing separator.
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // Case is ignored, so "C:\App\x.dll" passes against base "C:\app".
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        // Function to download a file and replace it
        static async Task DownloadFile(HttpClient client, string url, string destPath)
        {
            try
            {
                // The whole file is read into memory before the destination is touched, so a
                // failed or non-success download leaves the existing file as it was.
                var data = await client.GetByteArrayAsync(url);
                if (File.Exists(destPath))
                {
                    Console.WriteLine("Replacing existing file: " + destPath);
                }
                else
                {
                    Console.WriteLine("Creating new file: " + destPath);
                }

                File.WriteAllBytes(destPath, data);
                Console.WriteLine("File downloaded successfully: " + destPath);
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine("Failed to download " + url + ": " + ex.Message);
                // Rethrowing lets DownloadAndReplaceFiles stop at this file and report failure;
                // write errors such as a locked file go to the second handler and are rethrown the
                // same way.
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to replace " + destPath + ": " + ex.Message);
                throw;
            }
        }
    }
}
