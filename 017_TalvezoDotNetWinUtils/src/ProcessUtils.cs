/*
 * Finds and kills processes by name, optionally only in the caller's Windows session, and launches
 * programs or cmd.exe command lines, mapping their exit codes to success. It also controls Windows
 * services by running sc under cmd.exe. Names pass through TrimExeExt, so "Excel.EXE" and "excel"
 * match the same process. Service calls are layered: ControlService builds the sc command and
 * RunProcess checks its exit code against an accepted list. Start/StopService add
 * Retry.DoWithRetry and logging, RestartService chains stop then start, and the Async variants run
 * these on the thread pool.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DotNetUtils;

namespace Talvezo.DotNet.WinUtils
{
    public static class ProcessUtils
    {
        /// <summary>
        /// Callback run when WaitForProcessExitInCurrentSession's time limit passes before polling
        /// ends.
        /// </summary>
        public delegate void OnProcessExitTimeout();

        public static string EXCEL_EXE = "excel.exe";//Do not internationlalize
        public static string EXPLORER_EXE = "explorer.exe";//Do not internationlalize
        public static string CMD_EXE = "cmd.exe";//Do not internationlalize
        /// <summary>
        /// Exit codes from sc. A stop also accepts SERVICE_NOT_RUNNING, so stopping an already
        /// stopped service counts as success. A start accepts only PROCESS_SUCCESS, so starting a
        /// service that is already running is reported as a failure.
        /// </summary>
        static public int SERVICE_ALREADY_RUNNING = 1056;
        static public int SERVICE_NOT_RUNNING = 1062;
        static public int PROCESS_SUCCESS = 0;
        static public int[] STOP_SERVICE_EXIT_CODES = { PROCESS_SUCCESS, SERVICE_NOT_RUNNING };
        static public int[] START_SERVICE_EXIT_CODES = { PROCESS_SUCCESS };



        /// <summary>
        /// Polls once a second on a thread-pool task, for at most 15 polls, while the process runs
        /// in this session, and races that task against a delay of timeToWait milliseconds;
        /// onTimeOut runs only if the delay wins. Example: timeToWait 5000 with the process still
        /// running calls onTimeOut after about 5 s while polling continues in the background. With
        /// timeToWait 20000 the 15 polls end first, so no callback runs even if the process is
        /// still alive.
        /// </summary>
        public static async Task WaitForProcessExitInCurrentSession(string name, int timeToWait, OnProcessExitTimeout onTimeOut)
        {
            var tsk = Task.Run(() =>
            {
                try
                {
                    var i = 0;
                    while (IsProcessRunningForCurrentSession(name) && i < 15)
                    {
                        LogHelper.Info($"Waiting for {name} {i}");
                        System.Threading.Thread.Sleep(1000);
                        i++;
                    }
                }
                catch (Exception e)
                {
                    // A failure is logged and completes the task, so onTimeOut is skipped unless
                    // the delay already finished.
                    ExceptionUtils.LogExceptionError(e, $"Error writing {name}", null, true);
                }
            });
            if ((await Task.WhenAny(tsk, Task.Delay(timeToWait))) != tsk)
            {
                onTimeOut();
            }
        }

        /// <summary>
        /// Keeps only processes whose SessionId equals this process's, so the same program in
        /// another user's session is ignored.
        /// </summary>
        public static bool IsProcessRunningForCurrentSession(string name)
        {
            var ourSessionId = Process.GetCurrentProcess().SessionId;
            var processes = Process.GetProcesses().Where(b => b.SessionId == ourSessionId).ToArray();
            return IsProcessRunning(name, processes);

        }
        /// <summary>
        /// ProcessName carries no extension, so only name is trimmed; CmpNoCase compares them and
        /// the first match returns true.
        /// </summary>
        private static bool IsProcessRunning(string name, Process[] processes)
        {
            var ourName = TrimExeExt(name);
            foreach (var process in processes)
            {
                if (process.ProcessName.CmpNoCase(ourName)) return true;
            }
            return false;
        }

        public static bool IsProcessRunning(string name)
        {
            return IsProcessRunning(name, Process.GetProcesses());
        }
        /// <summary>
        /// Kill only processes with formatted exact name - insensitive - no wild-card support
        /// </summary>
        /// <param name="name"></param>
        /// <param name="processes"></param>
        /// <returns>true if success or no processes found</returns>
        public static bool KillProcessesByName(string? name, Process[] processes)
        {
            if (name == null) return false;
            // Any failed Kill clears the result, but the loop goes on with the remaining
            // processes. When nothing matches, the result stays true.
            var ret = true;
            foreach (var process in processes)
            {
                try
                {
                    // The name is compared as given, without TrimExeExt, so callers pass an
                    // already trimmed name, as both overloads here do.
                    if (process.ProcessName.CmpNoCase(name)) process.Kill();
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionWarn(e, "Error in kill process " + process.ProcessName, null, true);
                    ret = false;
                }
            }
            return ret;
        }

        public static bool KillProcessesByNameForCurrentSession(string name)
        {
            var ourName = TrimExeExt(name);
            var ourSessionId = Process.GetCurrentProcess().SessionId;
            var processes = Process.GetProcesses().Where(b => b.SessionId == ourSessionId && ourName.CmpNoCase(b.ProcessName)).ToArray();
            return KillProcessesByName(ourName, processes);
        }

        /// <summary>
        /// Kill only processes with formatted exact name - insensitive - no wild-card support
        /// </summary>
        /// <param name="name">name mask "*.exe"</param>
        public static bool KillProcessesByName(string name)
        {
            var ourName = TrimExeExt(name);
            // GetProcessesByName expects the name without ".exe", which TrimExeExt has removed.
            var processes = Process.GetProcessesByName(ourName);
            // Returns false when no process has that name; otherwise returns the kill loop's
            // result.
            return processes.Length == 0 ? false : KillProcessesByName(ourName, processes);
        }
        private static string? TrimExeExt(string? processName)
        {
            // Lowercases and drops a trailing ".exe": "Excel.EXE" gives "excel", "notepad" stays
            // "notepad", and null stays null.
            var lowerName = processName?.ToLower();
            return lowerName != null && lowerName.EndsWith(".exe") ? lowerName.Substring(0, lowerName.Length - 4) : lowerName;
        }

        /// <summary>
        /// Runs cmdLine unchanged as cmd.exe's arguments, so it needs a switch such as /C for cmd
        /// to run the command and exit. The window is hidden and all streams are redirected, with
        /// each line echoed to the console. Returns -1 if the start fails, 0 when wait is false,
        /// and otherwise the exit code.
        /// </summary>
        public static int RunCmdLineGetExitCode(string cmdLine, bool showWnd, bool wait, string workingDir = null, bool shellExec = false, bool createNoWindow = false)
        {
            var startInfo = new ProcessStartInfo()
            {
                FileName = CMD_EXE,
                Arguments = cmdLine,
                WorkingDirectory = workingDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var paths = startInfo.Environment["PATH"];
            LogHelper.Debug($"RunProcessAndGetExitCode {startInfo.FileName}, Arguments={startInfo.Arguments}, UseShellExecute={startInfo.UseShellExecute}, CreateNoWindow={startInfo.CreateNoWindow}");
            var p = new Process() { StartInfo = startInfo };
            if (!p.Start())
            {
                LogHelper.Error("RunProcessAndGetExitCode -> Error running process " + startInfo.FileName + ", " + startInfo.Arguments);
                return -1;
            }
            // Handlers are attached before the Begin...ReadLine calls so no line is read without
            // one; the null e.Data at end of stream prints as a bare prefix.
            p.OutputDataReceived += (sender, e) =>
            {
                Console.WriteLine("output>>" + e.Data);
            };
            p.BeginOutputReadLine();

            p.ErrorDataReceived += (sender, e) =>
            {
                Console.WriteLine("error>>" + e.Data);
            };
            p.BeginErrorReadLine();
            if (!wait) return 0;

            p.WaitForExit();

            Console.WriteLine("ExitCode: {0}", p.ExitCode);

            LogHelper.Debug($"RunProcessAndGetExitCode -> After run: exit code={p.ExitCode}");

            // ExitCode is read before Close, because after Close the process information is no
            // longer available.
            var exitCode = p.ExitCode;
            p.Close();
            return exitCode;
        }
        /// <summary>
        /// Returns -1 when Start reports that no process was started and 0 at once when wait is
        /// false. Otherwise it waits and returns the exit code, so a 0 without waiting looks like
        /// success to callers.
        /// </summary>
        public static int RunProcessAndGetExitCode(string path, string cmdLine, bool showWnd, bool wait, string workingDir = null, bool shellExec = false, bool createNoWindow = false)
        {
            var startInfo = new ProcessStartInfo()
            {
                WindowStyle = showWnd ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                FileName = path,
                Arguments = cmdLine,
                WorkingDirectory = workingDir,
                UseShellExecute = shellExec,
                CreateNoWindow = createNoWindow
            };
            LogHelper.Debug($"RunProcessAndGetExitCode {startInfo.FileName}, Arguments={startInfo.Arguments}, UseShellExecute={startInfo.UseShellExecute}, CreateNoWindow={startInfo.CreateNoWindow}");
            var p = new Process() { StartInfo = startInfo };
            if (!p.Start())
            {
                LogHelper.Error("RunProcessAndGetExitCode -> Error running process " + startInfo.FileName + ", " + startInfo.Arguments);
                return -1;
            }
            if (!wait) return 0;
            p.WaitForExit();

            LogHelper.Debug($"RunProcessAndGetExitCode -> After run: exit code={p.ExitCode}");

            return p.ExitCode;
        }
        /// <summary>
        /// With validReturnCodes null, only exit code 0 succeeds; otherwise the code must be in the
        /// list. For example, 1062 checked against STOP_SERVICE_EXIT_CODES gives true, and a failed
        /// start (-1) fails unless -1 is listed.
        /// </summary>
        public static bool RunProcess(string path, string cmdLine, bool showWnd = true, bool wait = false, string workingDir = null, int[] validReturnCodes = null, bool createNoWindow = false)
        {
            var retCode = ProcessUtils.RunProcessAndGetExitCode(path, cmdLine, showWnd, wait, workingDir, shellExec: createNoWindow);
            if (validReturnCodes == null) return retCode == 0;
            return validReturnCodes.Contains(retCode);
        }
        /// <summary>
        /// Launches through the shell, so path may also be a document or folder opened by its
        /// associated program.
        /// </summary>
        public static bool ShellRun(string path, string cmdLine = "", bool showWnd = true, bool wait = false, string workingDir = null)
        {
            var retCode = ProcessUtils.RunProcessAndGetExitCode(path, cmdLine, showWnd, wait, workingDir, shellExec: true);
            return retCode == 0;
        }

        public static bool OpenFileExplorer(string directory)
        {
            return ProcessUtils.RunProcess(EXPLORER_EXE, directory, true, false);
        }
        /// <summary>
        /// Builds a line such as /C sc stop "My Svc" from the name My "Svc": embedded quotes are
        /// removed so the name stays one quoted argument. It runs hidden and waits, so the sc exit
        /// code can be checked.
        /// </summary>
        private static bool ControlService(string serviceName, string operation, int[] validReturnCodes)
        {
            return ProcessUtils.RunProcess(CMD_EXE, "/C sc " + operation + " \"" + serviceName?.Replace("\"", "") + "\"", false, true, null, validReturnCodes, false);
        }
        /// <summary>
        /// Runs cmd's copy command with both paths quoted and waits for it; attempts and
        /// DateUtils.Seconds2 go to Retry.DoWithRetry.
        /// </summary>
        public static bool CopyFile(string source, string target, int attempts = 1)
        {
            return Retry.DoWithRetry(() => ProcessUtils.RunProcess(ProcessUtils.CMD_EXE, "/C copy \"" + source + "\" \"" + target + "\"", false, true, null, createNoWindow: true), DateUtils.Seconds2, attempts);
        }
        /// <summary>
        /// Exceptions are logged and turned into false.
        /// </summary>
        public static bool StartService(string serviceName, int attempts = 1)
        {
            try
            {
                return Retry.DoWithRetry(() => ProcessUtils.ControlService(serviceName, "start", START_SERVICE_EXIT_CODES), DateUtils.Seconds1, attempts);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "Exception in start service " + serviceName, null, true);
            }
            return false;
        }

        public static async Task<bool> StartServiceAsync(string serviceName, int attempts = 1)
        {
            return await Task.Run(() => StartService(serviceName, attempts));
        }
        /// <summary>
        /// Sends sc stop through Retry.DoWithRetry. When exeName is given, it then waits up to
        /// DateUtils.Seconds10 for the Stopped state. If that wait throws, for example on timeout
        /// or an unknown service, every process named exeName in any session is killed and the
        /// result becomes true. If the wait succeeds, the result stays that of sc stop.
        /// </summary>
        public static bool StopService(string serviceName, int attempts = 1, string exeName = null)
        {
            try
            {
                var ret = Retry.DoWithRetry(() =>
                {
                    return ProcessUtils.ControlService(serviceName, "stop", STOP_SERVICE_EXIT_CODES);
                }, DateUtils.Seconds1, attempts);
                if (!string.IsNullOrWhiteSpace(exeName))
                {
                    {
                        var kill = false;
                        try
                        {
                            var service = new System.ServiceProcess.ServiceController(serviceName);
                            service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, DateUtils.Seconds10);
                        }
                        catch (Exception e)
                        {
                            LogHelper.Warn($"Failed to wait for Stopped State. {serviceName}. Kill {exeName}. err={e.Message}");
                            kill = true;
                        }

                        if (kill)
                        {
                            LogHelper.Info($"Failed to StopService {serviceName}. Kill {exeName}");
                            ProcessUtils.KillProcessesByName(exeName);
                            ret = true;
                        }
                    }
                }

                return ret;
            }
            catch (Exception e)
            {
                LogHelper.Error($"Exception in stop service {serviceName}, err={e.Message}");
            }
            return false;
        }

        public static async Task<bool> StopServiceAsync(string serviceName, int attempts = 1, string exeName = null)
        {
            return await Task.Run(() => StopService(serviceName, attempts, exeName));
        }

        public static async Task<bool> RestartServiceAsync(string serviceName, int attempts = 1, string exeName = null)
        {
            return await Task.Run(() => RestartService(serviceName, attempts, exeName));
        }
        /// <summary>
        /// Stop and start each get one inner attempt, while the outer Retry.DoWithRetry calls
        /// receive attempts. Start is tried only after the stop phase returns true.
        /// </summary>
        public static bool RestartService(string serviceName, int attempts = 1, string exeName = null)
        {
            try
            {
                if (Retry.DoWithRetry(() =>
                {
                    return StopService(serviceName, 1, exeName);
                }, DateUtils.Seconds1, attempts))
                {
                    return Retry.DoWithRetry(() =>
                    {
                        return StartService(serviceName, 1);
                    }, DateUtils.Seconds1, attempts);
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "Exception in restart service " + serviceName, null, true);
            }
            return false;

        }

    }

}
