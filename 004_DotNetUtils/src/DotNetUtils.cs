/*
 * Wraps Windows process, service, registry and reflection chores in static helpers, plus small
 * REST context settings. Process lookups strip a trailing .exe and match by process name,
 * optionally limited to the caller's session. Command launches go through
 * RunProcessAndGetExitCode, and RunProcess turns its exit code into a bool against a list of
 * accepted codes. The service helpers build sc.exe command lines on top of RunProcess and repeat
 * each call through Retry.DoWithRetry. Registry reads try the 64-bit view first and fall back to
 * the 32-bit view only when the first yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DotNetUtils
{
    public static class ProcessUtils
    {
        public static string EXPLORER_EXE = "explorer.exe";
        public static string CMD_EXE = "cmd.exe";

        public static int SERVICE_ALREADY_RUNNING = 1056;
        public static int SERVICE_NOT_RUNNING = 1062;
        public static int PROCESS_SUCCESS = 0;

        /// <summary>
        /// Stopping accepts 0 or SERVICE_NOT_RUNNING, so stopping a service that is already stopped
        /// counts as success.
        /// </summary>
        public static int[] STOP_SERVICE_EXIT_CODES = { PROCESS_SUCCESS, SERVICE_NOT_RUNNING };
        /// <summary>
        /// Starting accepts only 0, so any other exit code from sc.exe counts as a failed attempt
        /// and is retried.
        /// </summary>
        public static int[] START_SERVICE_EXIT_CODES = { PROCESS_SUCCESS };

        public delegate void OnProcessExitTimeout();

        /// <summary>
        /// Polls once a second, at most 15 times, for a process with this name in the caller's
        /// session, and races that polling against a delay of timeToWait milliseconds. onTimeOut
        /// runs only when the delay finishes first, and the polling task is not cancelled. Example:
        /// with timeToWait 5000 and the process still running, onTimeOut runs after about 5 s; with
        /// timeToWait 20000, polling ends after about 15 s and the method returns without the
        /// callback.
        /// </summary>
        public static async Task WaitForProcessExitInCurrentSession(string name, int timeToWait, OnProcessExitTimeout onTimeOut)
        {
            var t = Task.Run(() =>
            {
                try
                {
                    int i = 0;
                    while (IsProcessRunningForCurrentSession(name) && i < 15)
                    {
                        LogHelper.Info($@"Waiting for {name} {i}");
                        Thread.Sleep(1000);
                        i++;
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("Error writing " + name);
                }
            });

            // Task.WhenAny returns whichever task finished first, and comparing it with t tells
            // whether polling ended before the delay.
            if (await Task.WhenAny(t, Task.Delay(timeToWait)) != t)
            {
                onTimeOut();
            }
        }

        /// <param name="name">Exe name without extension</param>
        public static bool IsProcessRunningForCurrentSession(string name)
        {
            // Only processes with this process's session id are considered, so instances in other
            // sessions are ignored.
            int ourSessionId = Process.GetCurrentProcess().SessionId;
            var processes = Process.GetProcesses()
                .Where(p => p.SessionId == ourSessionId).ToArray();
            return IsProcessRunning(name, processes);
        }

        /// <summary>
        /// Returns at the first process whose name matches name with any trailing .exe removed,
        /// compared through StringUtils.CmpNoCase.
        /// </summary>
        private static bool IsProcessRunning(string name, Process[] processes)
        {
            string nameOnly = TrimExeExt(name);
            foreach (var p in processes)
            {
                if (StringUtils.CmpNoCase(p.ProcessName, nameOnly))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsProcessRunning(string name)
        {
            var processes = Process.GetProcesses();
            return IsProcessRunning(name, processes);
        }

        /// <summary>
        /// Kills each process in the array whose name matches. A failure on one process is logged
        /// and the loop goes on with the rest. The result is false if any comparison or kill threw,
        /// and true otherwise, including for an empty array.
        /// </summary>
        public static bool KillProcessesByName(string name, Process[] processes)
        {
            bool res = true;
            string nameOnly = TrimExeExt(name);
            foreach (var p in processes)
            {
                try
                {
                    if (StringUtils.CmpNoCase(p.ProcessName, nameOnly))
                    {
                        p.Kill();
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionWarn("Error in kill process " + p.ProcessName);
                    res = false;
                }
            }

            return res;
        }

        /// <summary>
        /// The array is already narrowed to matching names in this session before the general
        /// overload matches them again, so when nothing matches, the empty array makes the result
        /// true.
        /// </summary>
        public static bool KillProcessesByNameForCurrentSession(string name)
        {
            var ourName = TrimExeExt(name);
            int ourSessionId = Process.GetCurrentProcess().SessionId;
            var processes = Process.GetProcesses().Where(p => p.SessionId == ourSessionId && StringUtils.CmpNoCase (ourName, p.ProcessName)).ToArray();
            return KillProcessesByName(name, processes);
        }

        /// <summary>
        /// Unlike the session overload, this returns false when no process by that name exists.
        /// False can therefore mean either nothing to kill or a kill that failed.
        /// </summary>
        public static bool KillProcessesByName(string name)
        {
            var processes = Process.GetProcessesByName(TrimExeExt(name));
            if (processes.Length == 0)
            {
                return false;
            }
            return KillProcessesByName(name, processes);
        }

        /// <summary>
        /// Strips a trailing .exe in any letter case: "notepad.exe" gives "notepad" and
        /// "NOTEPAD.EXE" gives "NOTEPAD". Other names and null pass through unchanged.
        /// </summary>
        private static string TrimExeExt(string proccessName)
        {
            if (proccessName != null && proccessName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return proccessName.Substring(0, proccessName.Length - 4);
            }
            return proccessName;
        }

        /// <summary>
        /// Runs cmd.exe with cmdLine as its arguments, so the caller supplies switches such as /C.
        /// All three standard streams are redirected and no window is created. Returns -1 when
        /// Start reports failure, 0 at once when wait is false, and otherwise the real exit code.
        /// </summary>
        public static int RunCmdLineGetExitCode(string cmdLine, bool showWnd, bool wait,
            string workingDir = null, bool shellExec = false, bool createNoWindow = false)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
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
            var path = startInfo.Environment["PATH"];
            LogHelper.Debug(
                $"RunProcessAndGetExitCode {startInfo.FileName}, Arguments={startInfo.Arguments}, UseShellExecute={startInfo.UseShellExecute}, CreateNoWindow={startInfo.CreateNoWindow}");
            Process proc = new Process { StartInfo = startInfo };
            bool success = proc.Start();
            if (!success)
            {
                LogHelper.Error($"RunProcessAndGetExitCode -> Error running process " + startInfo.FileName + ", " + startInfo.Arguments);
                return -1;
            }

            // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine start
            // the asynchronous reads, which need the redirection set above. The last event of each
            // stream carries null Data and prints as a bare prefix.
            proc.OutputDataReceived += (sender, e) => { Console.WriteLine($"output>>{e.Data}"); };
            proc.BeginOutputReadLine();

            proc.ErrorDataReceived += (sender, e) => { Console.WriteLine($"error>>{e.Data}"); };
            proc.BeginErrorReadLine();

            if (!wait)
            {
                return 0;
            }

            // The parameterless WaitForExit also waits for the asynchronous reads to drain, so
            // every echoed line appears before the exit code is printed.
            proc.WaitForExit();
            int exitCode = proc.ExitCode;
            Console.WriteLine("ExitCode: {0}", exitCode);
            LogHelper.Debug($"RunProcessAndGetExitCode -> After run: exit code={exitCode}");
            // ExitCode is read before Close because it cannot be read once the process handle is
            // released.
            proc.Close();
            return exitCode;
        }

        /// <summary>
        /// Starts path directly with the window style and shell setting given. Returns -1 when
        /// Start reports failure, 0 at once when wait is false, and the process exit code
        /// otherwise, so a launched process that is not waited on also yields 0.
        /// </summary>
        public static int RunProcessAndGetExitCode(string path, string cmdLine, bool showWnd, bool wait,
            string workingDir = null, bool shellExec = false, bool createNoWindow = false)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                WindowStyle = showWnd ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                FileName = path,
                Arguments = cmdLine,
                WorkingDirectory = workingDir,
                UseShellExecute = shellExec,
                CreateNoWindow = createNoWindow
            };

            LogHelper.Debug(
                $"RunProcessAndGetExitCode {startInfo.FileName}, Arguments={startInfo.Arguments}, UseShellExecute={startInfo.UseShellExecute}, CreateNoWindow={startInfo.CreateNoWindow}");
            Process proc = new Process { StartInfo = startInfo };
            bool success = proc.Start();
            if (!success)
            {
                LogHelper.Error($"RunProcessAndGetExitCode -> Error running process " + startInfo.FileName + ", " + startInfo.Arguments);
                return -1;
            }

            if (!wait)
            {
                return 0;
            }

            proc.WaitForExit();
            LogHelper.Debug($"RunProcessAndGetExitCode -> After run: exit code={proc.ExitCode}");
            return proc.ExitCode;
        }

        /// <summary>
        /// Success means an exit code of 0 when validReturnCodes is null, or any listed code
        /// otherwise. Example: with { 0, 1062 }, exit code 1062 returns true, and a start failure
        /// (-1) returns false unless -1 is listed. With wait false, the result is true whenever the
        /// launch succeeded.
        /// </summary>
        public static bool RunProcess(string path, string cmdLine, bool showWnd, bool wait, string workingDir = null, int[] validReturnCodes = null, bool createNoWindow = false)
        {
            int exitCode = RunProcessAndGetExitCode(path, cmdLine, showWnd, wait, workingDir, createNoWindow);
            if (validReturnCodes == null)
            {
                return exitCode == 0;
            }
            return validReturnCodes.Contains(exitCode);
        }

        /// <summary>
        /// Launches through the shell (UseShellExecute true) and reports true only for a 0 result.
        /// </summary>
        public static bool ShellRun(string path, string cmdLine, bool showWnd, bool wait, string workingDir = null)
        {
            return RunProcessAndGetExitCode(path, cmdLine, showWnd, wait, workingDir, true) == 0;
        }

        /// <summary>
        /// Does not wait, so true only means explorer.exe was started with the directory as its
        /// argument.
        /// </summary>
        public static bool OpenFileExplorer(string directory)
        {
            return RunProcess(EXPLORER_EXE, directory, true, false);
        }

        /// <summary>
        /// Runs sc.exe hidden and waits for it. Double quotes are stripped from the service name
        /// before it is quoted as one argument, so operation stop with name My"Svc gives stop
        /// "MySvc".
        /// </summary>
        private static bool ControlService(string serviceName, string operation, int[] validReturnCodes)
        {
            return RunProcess("sc.exe", $"{operation} \"{serviceName?.Replace("\"", "")}\"", false, true, validReturnCodes: validReturnCodes);
        }

        /// <summary>
        /// Copies through cmd /C copy with both paths quoted, trying up to attempts times with a
        /// DateUtils.Seconds2 pause between tries. Success is a 0 exit code.
        /// </summary>
        public static bool CopyFile(string source, string target, int attempts = 1)
        {
            return Retry.DoWithRetry(() =>
                RunProcess(CMD_EXE, "/C copy \"" + source + "\" \"" + target + "\"", false, true, createNoWindow: true),
                DateUtils.Seconds2, attempts
            );
        }

        /// <summary>
        /// Retry.DoWithRetry swallows exceptions thrown inside each attempt. This catch covers
        /// anything thrown outside them, logs it and returns false.
        /// </summary>
        public static bool StartService(string serviceName, int attempts = 1)
        {
            try
            {
                return Retry.DoWithRetry(() => 
                    ControlService(serviceName, "start", START_SERVICE_EXIT_CODES),
                    DateUtils.Seconds1, attempts
                );
            }
            catch (Exception err)
            {
                err.LogExceptionError("Exception in start service " + serviceName);
            }

            return false;
        }

        /// <summary>
        /// Runs the blocking StartService on a thread-pool thread so callers can await it. The stop
        /// and restart wrappers below work the same way.
        /// </summary>
        public static async Task<bool> StartServiceAsync(string serviceName, int attempts = 1)
        {
            return await Task.Run(() => { return StartService(serviceName, attempts); });
        }

        /// <summary>
        /// After sc stop, a non-empty exeName adds a fallback: wait up to DateUtils.Seconds10 for
        /// the Stopped status. If that wait throws, for example on timeout or an unknown service,
        /// kill the processes named exeName. The kill path sets success to true whatever the kill
        /// returns, while a wait that succeeds leaves success as the sc result.
        /// </summary>
        public static bool StopService(string serviceName, int attempts = 1, string exeName = null)
        {
            try
            {
                bool success = Retry.DoWithRetry(() => 
                    ControlService(serviceName, "stop", STOP_SERVICE_EXIT_CODES),
                    DateUtils.Seconds1, attempts
                );
                  
                if (!string.IsNullOrWhiteSpace(exeName))
                {
                    bool kill = false;
                    try
                    {
                        var sc = new System.ServiceProcess.ServiceController(serviceName);
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, DateUtils.Seconds10);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn($"Failed to wait for Stopped State. {serviceName}. Kill {exeName}. err=" + ex.Message);
                        kill = true;
                    }

                    if (kill)
                    {
                        LogHelper.Info($"Failed to StopService {serviceName}. Kill {exeName}");
                        KillProcessesByName(exeName);
                        success = true;
                    }
                }
                return success;
            }
            catch (Exception err)
            {
                LogHelper.Error("Exception in stop service " + serviceName + ", err=" + err.Message);
            }

            return false;
        }

        public static async Task<bool> StopServiceAsync(string serviceName, int attempts = 1, string exeName = null)
        {
            return await Task.Run(() => { return StopService(serviceName, attempts, exeName); });
        }

        public static async Task<bool> RestartServiceAsync(string serviceName, int attempts = 1, string exeName = null)
        {
            return await Task.Run(() => { return RestartService(serviceName, attempts, exeName); });
        }

        /// <summary>
        /// StopService and StartService each make one attempt of their own, and the outer
        /// DoWithRetry repeats them up to attempts times. Example: attempts 3 allows up to three
        /// stop calls and, once one succeeds, up to three start calls. If every stop fails, start
        /// is never tried and the result is false.
        /// </summary>
        public static bool RestartService(string serviceName, int attempts = 1, string exeName = null)
        {
            try
            {
                var stopped = Retry.DoWithRetry(() => StopService(serviceName, 1, exeName), DateUtils.Seconds1, attempts);
                if (stopped)
                {
                    return Retry.DoWithRetry(() => StartService(serviceName, 1), DateUtils.Seconds1, attempts);
                }
            }
            catch (Exception err)
            {
                err.LogExceptionError("Exception in restart service " + serviceName);
            }

            return false;
        }
    }

    public static class ReflectionUtils
    {
        /// <summary>
        /// Reads a public property by name through reflection, and a missing property yields
        /// default(T). For value types the cast must match the stored type exactly: an int property
        /// read as long throws InvalidCastException. A null obj throws before the lookup.
        /// </summary>
        public static T GetPropertyValue<T>(this object obj, string propName)
        {
            var field = obj.GetType().GetProperty(propName);
            if (field == null)
            {
                return default(T);
            }

            return (T) field.GetValue(obj, null);
        }
    }

    public static class RegistryUtils
    {
        public static string Read3264ValueAsString(RegistryHive hive, string subKeyPath, string valueName)
        {
            return Read3264Value(hive, subKeyPath, valueName)?.ToString();
        }

        /// <summary>
        /// The 32-bit view is read only when the 64-bit read yields null because the key or value
        /// is absent there. A value present in both views comes from the 64-bit one.
        /// </summary>
        public static object Read3264Value(RegistryHive hive, string subKeyPath, string valueName)
        {
            var value = Read3264Value(hive, subKeyPath, valueName, RegistryView.Registry64);
            if (value == null)
            {
                value = Read3264Value(hive, subKeyPath, valueName, RegistryView.Registry32);
            }
            return value;
        }

        /// <summary>
        /// Falls back to the 32-bit view only when the key is missing from the 64-bit view. A
        /// 64-bit key with no subkeys returns an empty list without checking the 32-bit view, and
        /// null means the key exists in neither view.
        /// </summary>
        public static List<string> Enum3264Keys(RegistryHive hive, string subKeyPath)
        {
            var keys = Enum3264Keys(hive, subKeyPath, RegistryView.Registry64);
            if (keys == null)
            {
                keys = Enum3264Keys(hive, subKeyPath, RegistryView.Registry32);
            }
            return keys;
        }

        private static void DeleteKey(RegistryHive hive, string subKeyPath, RegistryView view)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            {
                baseKey.DeleteSubKeyTree(subKeyPath, false);
            }
        }

        /// <summary>
        /// Removes the subtree from both views. DeleteSubKeyTree is told not to throw for a missing
        /// key, so absence in either view is not an error.
        /// </summary>
        public static void Delete3264Key(RegistryHive hive, string subKeyPath)
        {
            DeleteKey(hive, subKeyPath, RegistryView.Registry64);
            DeleteKey(hive, subKeyPath, RegistryView.Registry32);
        }

        /// <summary>
        /// Writes through the default registry view, creating the subkey path if needed, and stores
        /// the number as a DWORD. Returns false only when CreateSubKey yields null.
        /// </summary>
        public static bool WriteRegistryValue(RegistryHive hive, string subKeyPath, string valueName, ulong val)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            {
                using (var key = baseKey.CreateSubKey(subKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName, val, RegistryValueKind.DWord);
                        return true;
                    }
                }
            }
            return false;
        }

        private static List<string> Enum3264Keys(RegistryHive hive, string subKeyPath, RegistryView registryView)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, registryView))
            {
                using (var key = baseKey.OpenSubKey(subKeyPath))
                {
                    if (key != null)
                    {
                        var keys = new List<string>();
                        keys.AddRange(key.GetSubKeyNames());
                        return keys;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A missing key leaves value null, which the public overload takes as its cue to try the
        /// other view.
        /// </summary>
        private static object Read3264Value(RegistryHive hive, string subKeyPath, string valueName, RegistryView registryView)
        {
            object value = null;
            using (var baseKey = RegistryKey.OpenBaseKey(hive, registryView))
            {
                using (var key = baseKey.OpenSubKey(subKeyPath))
                {
                    if (key != null)
                    {
                        value = key.GetValue(valueName);
                    }
                }
            }
            return value;
        }
    }

    /// <summary>
    /// RetryOnBadGateWay defaults to true, and the other two flags default to false.
    /// </summary>
    public class RestClientContextInfo : IRestClientContextInfo
    {
        public bool OverrideLogCalls { get; set; }
        public bool RetryOn404 { get; set; }
        public bool RetryOnBadGateWay { get; set; } = true;
    }

    public static class RestClientContextInfoHelpers
    {
        /// <summary>
        /// Returns true unless the flag is false.
        /// </summary>
        public static bool IsOverrideLogs(this IRestClientContextInfo context)
        {
            return context == null || context.OverrideLogCalls;
        }

        /// <summary>
        /// A null context means no retry on 404, whereas IsOverrideLogs treats a null context as
        /// true.
        /// </summary>
        public static bool IsRetryOn404(this IRestClientContextInfo context)
        {
            return context != null && context.RetryOn404;
        }
    }
}
