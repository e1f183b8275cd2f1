/*
 * Runs as a Windows service or console app, logs machine details when constructed and, on start,
 * calls the subclass's DoStart one second later from a one-shot timer. StartPipes keeps a fixed
 * array of up to 20 named server pipes filled: setup runs at once and then every 10 seconds,
 * refilling empty slots and then sending PipeReady to every connected pipe. Each pipe passes
 * received strings to AppContext.MessageHandler along with its slot index, and SendMessage uses
 * that index to target a reply. A mutex keeps pipe setup and OnStop's close loop from running
 * together, and OnStop nulls the timer so a setup tick already waiting on the mutex does nothing.
 * Console mode runs OnStart, waits for a line of input and then calls OnStop.
 */
using DotNetUtils;
using DotNetUtils.Pipes;
using DotNetUtils.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using Talvezo.DotNet.Utils.IO;
using Timer = System.Timers.Timer;

namespace LormeVio {
    public abstract class DRBaseService : ServiceBase, INotifyAPI, IServiceControlAPI {

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();
        
        [DllImport("kernel32.dll")]
        private static extern bool SetConsoleTitle(string lpConsoleTitle);

        /// <summary>
        /// Called with a null argument from the start timer's Elapsed handler, so it runs on a
        /// timer thread and not on the thread that called OnStart.
        /// </summary>
        public abstract bool DoStart(ConfigSettings configSettings);

        public abstract bool UpdateConfig(ConfigSettings configSettings);

        /// <summary>
        /// Must be set before OnStart, StartPipes, CleanCache or StartConsoleAppMode, because they
        /// all dereference it without a null check.
        /// </summary>
        public IAppContext AppContext { get; set; }

        public IFileWatcherProvider FileWatcherProvider { get; set; }
        
        public IServiceComponent ServiceComponent { protected get; set; }

        /// <summary>
        /// Used both as the slot array length and as the instance count passed to every ServerPipe.
        /// </summary>
        protected int MaxPipes => 20;

        /// <summary>
        /// After StopStartTimer this is null, so OnStart must not run after that call.
        /// </summary>
        protected Timer _startTimer = new Timer();

        /// <summary>
        /// A null slot means it is free: SetupPipes fills null slots, while the PipeClosed handler
        /// and OnStop set them back to null.
        /// </summary>
        protected ServerPipe[] _serverPipes;

        /// <summary>
        /// A null value means the pipes are not running; OnSetupPipes checks this while it holds
        /// the mutex.
        /// </summary>
        protected Timer _pipesTimer;
        /// <summary>
        /// This is a Mutex and not a lock, so WaitOne and ReleaseMutex must happen on the same
        /// thread; each user pairs them inside one try/finally.
        /// </summary>
        private readonly Mutex _pipesSyncMutex = new Mutex(false);
        
        protected DRBaseService() {
            
            LogHelper.Info("DRBaseService");
            
            _serverPipes = new ServerPipe[MaxPipes];
            
            // The outer try means a failure while logging diagnostics never stops construction;
            // the inner try means a drive failure is logged without hiding the environment values
            // already written.
            try {
                var envVars = Environment.GetEnvironmentVariables();
                LogHelper.Info($"NUMBER_OF_PROCESSORS: {envVars.GetValueOrDefault("NUMBER_OF_PROCESSORS", "n/a")}");
                LogHelper.Info($"PROCESSOR_ARCHITECTURE: {envVars.GetValueOrDefault("PROCESSOR_ARCHITECTURE", "n/a")}");
                LogHelper.Info($"PROCESSOR_IDENTIFIER: {envVars.GetValueOrDefault("PROCESSOR_IDENTIFIER", "n/a")}");
                LogHelper.Info($"PROCESSOR_LEVEL: {envVars.GetValueOrDefault("PROCESSOR_LEVEL", "n/a")}");
                LogHelper.Info($"PROCESSOR_REVISION: {envVars.GetValueOrDefault("PROCESSOR_REVISION", "n/a")}");
                LogHelper.Info($"Is 64-bit -> {Environment.Is64BitProcess}");
                LogHelper.Info($"Is 64-bit OS -> {Environment.Is64BitOperatingSystem}");
                LogHelper.Info("OS version -> " + Environment.OSVersion.VersionString);

                try {
                    LogHelper.Info("Getting drives info...");
                    var allDrives = DriveInfo.GetDrives();
                    foreach (var d in allDrives) {
                        // Drives that are not ready are skipped because reading TotalFreeSpace on
                        // such a drive throws.
                        if (d.IsReady) {
                            LogHelper.Info($"Total {d.Name} available space: {d.TotalFreeSpace} bytes");
                        }
                    }
                }
                catch (Exception e) {
                    e.LogExceptionError("Getting drives info");
                }
            } catch (Exception e) {
                e.LogExceptionWarn("Failed to read environment variables");
            }
        }

        /// <summary>
        /// Deletes only the files directly inside CacheDir, because Directory.GetFiles does not
        /// search subfolders; an exception such as a missing directory ends the whole pass and is
        /// logged.
        /// </summary>
        protected void CleanCache() {
            LogHelper.Info($"Trying to delete cache files from {AppContext.CacheDir}");

            try {
                var files = Directory.GetFiles(AppContext.CacheDir);
                LogHelper.Info($"Files number is {files.Length}");
                
                foreach (var f in files) {
                    FilesUtils.SafeDeleteFile(f);
                }

                LogHelper.Info("Done deleting");
            } catch (Exception exc) {
                exc.LogExceptionError("Clean Cache");
            }
        }

        /// <summary>
        /// A repeat call stops the current timer before creating a new one; the first setup runs at
        /// once on the caller's thread, so pipes are ready without the 10-second wait.
        /// </summary>
        protected void StartPipes() {
            if (_pipesTimer!=null) {
                _pipesTimer.Stop();
                _pipesTimer = null;                
            }
            // 10000 ms gives a 10-second period, and AutoReset keeps its default of true, so the
            // timer repeats.
            _pipesTimer = new Timer(10000);
            _pipesTimer.Elapsed += OnSetupPipes;
            _pipesTimer.Enabled = true;
            _pipesTimer.Start();
            OnSetupPipes(null, null);            
        }
        

        /// <summary>
        /// Only null slots are filled, so connected pipes are left alone; if creating a pipe
        /// throws, the method returns false, the remaining slots stay empty and the next tick tries
        /// them again.
        /// </summary>
        private bool SetupPipes() {
            try {
                for (var i = 0; i < MaxPipes; i++) {
                    if (_serverPipes[i] != null) continue;
                    
                        LogHelper.Info($"Creating Pipe at index {i} {AppContext.PipeName}");
                        var serverPipe = new ServerPipe(AppContext.PipeName, MaxPipes, p => {
                            p.StartStringReaderAsync();
                        }) {
                            Idx = i
                        };
                        // The pipe is stored in its slot before its handlers are attached.
                        _serverPipes[i] = serverPipe;
                        serverPipe.DataReceived += (s, args) => {
                            // The lambda captures this pipe, so each message carries this slot's
                            // index, which replies later pass as pipeId.
                            AppContext.MessageHandler.OnMessage(args.String, serverPipe.Idx);
                        };
                        serverPipe.Connected += (s, args) => {
                            LogHelper.Info($"Client connected to our pipe. {serverPipe.Idx}");
                        };
                        // Frees the slot even when Close throws, so the next 10-second tick builds
                        // a replacement at the same index.
                        serverPipe.PipeClosed += (s, args) => {
                            try {
                                LogHelper.Info($"PipeClosed handler: Pipe is closed {serverPipe.Idx}");
                                serverPipe.Close();
                            } catch {
                                // isClosed - ignore
                            } finally {
                                _serverPipes[serverPipe.Idx] = null;
                            }
                        };
                }

                return true;
            } catch (Exception exc) {
                exc.LogExceptionError("Failed to create pipe");
            }

            return false;
        }
        
        /// <summary>
        /// Returns right away; the timer runs DoStart once, 1000 ms later, because AutoReset is
        /// false.
        /// </summary>
        protected override void OnStart(string[] args) {
            base.OnStart(args);
            LogHelper.Info($"{AppContext.ServiceName} OnStart Version={AppContext.Version}");
            
            _startTimer.Interval = 1000;
            _startTimer.AutoReset = false;
            _startTimer.Elapsed += (t, ar) => {
                DoStart(null);
            };
            _startTimer.Start();
        }

        protected void StopStartTimer() {
            if (_startTimer != null) {
                _startTimer.Stop();
                _startTimer = null;
            }
        }

        /// <summary>
        /// Holds the pipes mutex while it disables the timer and closes the pipes, so a setup tick
        /// cannot create pipes again partway through.
        /// </summary>
        protected override void OnStop() {
            LogHelper.Info($"{AppContext.ApplicationName} OnStop");

            try {
                _pipesSyncMutex.WaitOne();

                if (_pipesTimer != null) {
                    _pipesTimer.Enabled = false;
                    _pipesTimer.Stop();
                    _pipesTimer = null;
                }
                
                // i counts passes: the loop repeats while a pass found at least one pipe and stops
                // before i reaches 15. For example, pass 1 closes 3 pipes and sets i to 2, then
                // pass 2 finds none and breaks.
                var i = 1;
                // closing the pipe may take some time. We want to make sure we closed all of them
                do {
                    LogHelper.Info($"Pipe close attempt {i}");
                    var didClose = false;
                    for (var idx = 0; idx < MaxPipes; idx++) {
                        if (_serverPipes[idx] == null) continue;
                        
                        try {
                            LogHelper.Info($"Closing pipe {idx}");
                            didClose = true;
                            _serverPipes[idx].Close();
                        } catch(Exception e) {
                            LogHelper.Debug("OnStop->Close pipes exception " + e.Message);
                        } finally {
                            // The slot is cleared even if Close threw, so a failing pipe is not
                            // retried on the next pass.
                            _serverPipes[idx] = null;
                        }
                    }
                    
                    if (!didClose) break;
                    i++;
                } while (i < 15);
            } catch (Exception e) {
                e.LogExceptionError("OnStop -> Pipes exceptions");
            } finally {
                _pipesSyncMutex.ReleaseMutex();
            }
            
            try {
                // Runs after the mutex is released; a null ServiceComponent is skipped.
                ServiceComponent?.Stop();
            }
            catch (Exception exc) {
                exc.LogExceptionError("OnStop -> ServiceComponent Exception ->");
            }
        }
        
        /// <summary>
        /// Timer callback and first setup call; a tick arriving after OnStop finds the timer null
        /// and returns. The timer is disabled during setup and re-enabled afterwards, which starts
        /// the 10-second count again. PipeReady is broadcast on every run, whatever SetupPipes
        /// returned.
        /// </summary>
        private void OnSetupPipes(object source, ElapsedEventArgs e) {
            try {
                _pipesSyncMutex.WaitOne();
                if (_pipesTimer == null)
                    return;
                _pipesTimer.Enabled = false;
                SetupPipes();
                SendMessage(new NotifyMessage() {
                    MessageType = NotifyMessageType.PipeReady
                });
                _pipesTimer.Enabled = true;
            } finally {
                _pipesSyncMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// A pipeId from 0 to 19 writes only to that slot; any other value, such as the default -1
        /// or 25, writes to every connected pipe. Empty or unconnected slots are skipped, write
        /// errors are logged, and the method returns true in every case.
        /// </summary>
        public bool SendMessage(NotifyMessage nm, int pipeId = -1) {
            if (pipeId > -1 && pipeId < MaxPipes) {
                try {
                    var pp = _serverPipes[pipeId];

                    if (pp != null && pp.IsConnected()) {
                        pp.WriteString(Utils.SerializeJSON(nm));
                    }
                } catch (Exception e) {
                    LogHelper.Warn($"Can not send notification {e.Message} to pipe {pipeId}");
                }
            } else {
                for (var i = 0; i < MaxPipes; i++) {
                    var pp = _serverPipes[i];
                    if (pp != null && pp.IsConnected()) {
                        try {
                            pp.WriteString(Utils.SerializeJSON(nm));
                        } catch (Exception e) {
                            e.LogExceptionWarn("Can not send notification");
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same OnStart override, so DoStart still runs after one second; Console.ReadLine
        /// blocks this thread until a line is entered.
        /// </summary>
        public void StartConsoleAppMode(string[] args) {
            LogHelper.Info($"{AppContext.ApplicationName}, version {AppContext.Version}");
            if (args.Length > 0) {
                LogHelper.Info(string.Join(",", args));
            }

            OnStart(args);

            // Wait until user input and call stop
            Console.ReadLine();

            LogHelper.Info("Before OnStop");
            OnStop();
            LogHelper.Info("After OnStop");
        }

        private const int VK_RETURN = 0x0D;
        private const int WM_KEYDOWN = 0x100;

        /// <summary>
        /// Finds a window handle in turn from the main window, then the console window, then by
        /// giving the console a fresh GUID title and looking it up with FindWindow. It then posts
        /// an Enter key-down message to that window and returns without waiting; it exits the
        /// process only if no handle was found.
        /// </summary>
        public void CloseApp()
        {
            LogHelper.Info("Trying to close the app.");
            var process = System.Diagnostics.Process.GetCurrentProcess();
            var ptr = process.MainWindowHandle;

            LogHelper.Info("Process Main window handle is {0}, name is {1}", ptr, process.ProcessName);

            if (ptr == IntPtr.Zero)
            {
                ptr = GetConsoleWindow();
                LogHelper.Info("No main window, try console is {0}, name is {1}", ptr, process.ProcessName);
            }

            // no console, try setting one
            if (ptr == IntPtr.Zero)
            {
                var title = Guid.NewGuid().ToString();
                LogHelper.Info("Try setting Console to " + title);

                SetConsoleTitle(title);
                // This short sleep gives the new title time to take effect before FindWindow looks
                // it up.
                Thread.Sleep(40);

                ptr = User32.FindWindow(null, title);
                LogHelper.Info($"Window found from title={ptr}");
            }

            if (ptr != IntPtr.Zero)
            {
                User32.PostMessage(ptr, WM_KEYDOWN, VK_RETURN, 0);
                return;
            }
            
            // fall back to exit
            Environment.Exit(0);
        }
    }
}
