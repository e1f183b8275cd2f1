/*
 * Runs a background thread that keeps one ClientPipe connected to a named pipe on the local
 * machine and forwards its events as string callbacks. While a pipe exists, the thread loop polls
 * every three seconds. When the pipe closes, the PipeClosed handler clears _clientPipe, so the
 * next pass builds and connects a new one. A failed connect is handled the same way after a pause.
 * Stop sets a flag that the loop checks, then waits for the thread. WriteString and IsConnected
 * act on whichever pipe is current, and do nothing or return false when there is none.
 */
using DotNetUtils;
using System;
using System.Threading;
using DotNetUtils.Pipes;

namespace Talvezo.DotNet.WinUtils.Pipes
{
    public class PipeClient
    {
        public bool CloseOnThreadExit { get; set; } = false;


        private Thread _pipeThread;
        /// <summary>
        /// The worker loop checks this at the top of each pass. Only Stop sets it.
        /// </summary>
        private bool _stopPipesThread = false;

        public delegate void PipeClientEvent(String json);
        public event PipeClientEvent OnData;
        public event PipeClientEvent OnBeforeConnect;
        public event PipeClientEvent OnAfterConnect;
        public event PipeClientEvent OnPipeClose;

        public bool IsConnected => _clientPipe != null && _clientPipe.IsConnected();
        // ===============================================
        public void Stop()
        {
            _stopPipesThread = true;
            try
            {
                if (_pipeThread != null && _pipeThread.IsAlive)
                {
                    // The loop sleeps 3000 ms between checks, so a 5000 ms join gives an idling
                    // thread time to see the flag before it is aborted.
                    if (!_pipeThread.Join(5000))
                    {
                        _pipeThread.Abort();
                    }
                }
            }
            catch
            {
            }
        }// end 

        public void WriteString(string str)
        {
            try
            {
                _clientPipe?.WriteString(str);
            }
            catch (Exception exp)
            {
                ExceptionUtils.LogExceptionError(exp, "Error writing to client pipe.", null, true);
            }
        }

        /// <summary>
        /// Returns true if the worker thread ended within timeoutMilli. Returns false on timeout,
        /// or when Run was never called.
        /// </summary>
        public bool Wait(int timeoutMilli)
        {
            if (_pipeThread == null)
                return false;

            return _pipeThread.Join(timeoutMilli);
        }

        public bool Run(string pipeName)
        {
            _pipeThread = new Thread(() =>
            {
                // ===========================================
                while (!_stopPipesThread)
                {
                    // A pipe already exists, so the loop only waits and then rechecks the stop
                    // flag.
                    if (_clientPipe != null)
                    {
                        Thread.Sleep(3000);
                        continue;
                    }

                    LogHelper.Info("Before trying to connect to ClientPipe");
                    OnBeforeConnect?.Invoke("");

                    // "." names the local machine. The callback starts string reading on the pipe
                    // once Connect succeeds.
                    _clientPipe = new ClientPipe(".", pipeName, p => p.StartStringReaderAsync());

                    // what to do when the pipe is connected
                    _clientPipe.PipeConnected += (_, _) => // client
                    {
                        LogHelper.Info("After connect.");
                        OnAfterConnect?.Invoke("");
                    };
                    // what to do when data is received
                    _clientPipe.DataReceived += (_, args) => // client
                    {
                        OnData?.Invoke(args.String);
                    };
                    // what to do when pipe closed
                    _clientPipe.PipeClosed += (_, _) => // client
                    {
                        LogHelper.Info("Pipe has been closed.");
                        try
                        {
                            OnPipeClose?.Invoke("");
                        }
                        catch (Exception e)
                        {
                            ExceptionUtils.LogExceptionWarn(e, "Failed to invoke OnPipeClose.", null, true);
                        }
                        // Setting the field to null here lets the loop create a fresh pipe on its
                        // next pass.
                        _clientPipe.Close();
                        _clientPipe = null;
                    };
                    LogHelper.Info("Before pipe connect");
                    try
                    {
                        _clientPipe.Connect();
                    }
                    catch (Exception exp)
                    {
                        ExceptionUtils.LogExceptionError(exp, "Error connecting client pipe.", null, true);
                        // The field is cleared before the close attempt, so after the three-second
                        // pause the loop retries with a new pipe.
                        var failedPipe = _clientPipe;
                        _clientPipe = null;
                        try
                        {
                            failedPipe?.Close();
                        }
                        catch
                        {
                        }
                        Thread.Sleep(3000);
                        continue;
                    }
                    LogHelper.Info("After pipe connect");

                }

                try
                {
                    // The current pipe is closed as the thread ends only when CloseOnThreadExit is
                    // set; otherwise it stays open.
                    if (CloseOnThreadExit)
                    {
                        _clientPipe?.Close();
                    }
                }
                catch
                {
                }

            });
            _pipeThread.Start();
            return true;
        }// end 

        public PipeClient()
        {

        }

        private ClientPipe _clientPipe;


    }// end class
}
