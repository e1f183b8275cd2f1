/*
 * Keeps a named-pipe client connected on a background thread and raises events for connecting,
 * data and closing. Run starts the thread, and RunPipe loops until Stop sets _stopPipesThread.
 * When no ClientPipe exists, the loop creates and connects one; otherwise it polls every 3
 * seconds. A failed connect or a PipeClosed event closes and clears _clientPipe, and the loop then
 * sees the empty field and reconnects.
 */
using System;
using System.Threading;
using DotNetUtils;
using DotNetUtils.Pipes;

namespace LormeVio
{
    public class PipeClient
    {
        private bool _stopPipesThread;
        public bool CloseOnThreadExit { get; set; }
        public delegate void PipeClientEvent(string json);

        /// <summary>
        /// Only OnData carries a payload; the other three events are raised with an empty string.
        /// </summary>
        public event PipeClientEvent OnData;
        public event PipeClientEvent OnBeforeConnect;
        public event PipeClientEvent OnAfterConnect;
        public event PipeClientEvent OnPipeClose;
        private Thread _pipeThread;
        private ClientPipe _clientPipe;

        public bool IsConnected => _clientPipe?.IsConnected() == true;

        public void Stop()
        {
            _stopPipesThread = true;

            try
            {
                // The loop checks the stop flag only between iterations, after sleeps of up to 3
                // seconds, so the thread gets 5 seconds to finish before it is aborted.
                if (_pipeThread?.IsAlive == true)
                {
                    // Wait for the thread to terminate.
                    if (!_pipeThread.Join(5000))
                        _pipeThread.Abort();
                }
            }
            catch
            {
            }
        }

        public void WriteString(string str)
        {
            try
            {
                _clientPipe?.WriteString(str);
            }
            catch (Exception e)
            {
                LogHelper.Error("Error writing to client pipe " + e.Message);
            }
        }

        /// <summary>
        /// Returns false when Run was never called; otherwise returns whether the thread ended
        /// within the timeout.
        /// </summary>
        public bool Wait(int timeoutMilli)
        {
            if (_pipeThread == null)
                return false;

            return _pipeThread.Join(timeoutMilli);
        }

        public bool Run(string pipeName)
        {
            _pipeThread = new Thread(() => RunPipe(pipeName));
            _pipeThread.Start();

            return true;
        }

        private void RunPipe(string pipeName)
        {
            while (!_stopPipesThread)
            {
                if (_clientPipe != null)
                {
                    Thread.Sleep(3000);
                    continue;
                }
                LogHelper.Info("Before trying to connect to ClientPipe");

                OnBeforeConnect?.Invoke("");

                _clientPipe = new ClientPipe(".", pipeName,
                    p => { p.StartStringReaderAsync(); });

                _clientPipe.PipeConnected += (sndr, args) =>
                {
                    LogHelper.Info("After connect.");
                    OnAfterConnect?.Invoke("");
                };

                _clientPipe.DataReceived += (sndr, args) => { OnData?.Invoke(args.String); };

                _clientPipe.PipeClosed += (sndr, args) =>
                {
                    LogHelper.Info("Pipe has been closed.");

                    try
                    {
                        OnPipeClose?.Invoke("");
                    }
                    catch (Exception e)
                    {
                        LogHelper.Warn("Failed to invoke OnPipeClose " + e.Message);
                    }

                    // Clearing the field lets the loop create a fresh pipe on its next pass.
                    _clientPipe.Close();
                    _clientPipe = null;
                };

                LogHelper.Info("Before pipe connect");
                try
                {
                    _clientPipe.Connect();
                }
                catch (Exception e)
                {
                    LogHelper.Error("Error connecting client pipe " + e.Message);
                    // The failed pipe is discarded, and the retry waits 3 seconds.
                    _clientPipe.Close();
                    _clientPipe = null;
                    Thread.Sleep(3000);
                    continue;
                }
                LogHelper.Info("After pipe connect");
            }

            try
            {
                // Without CloseOnThreadExit, a pipe that is still connected when the loop stops is
                // left open.
                if (CloseOnThreadExit)
                    _clientPipe?.Close();
            }
            catch
            {
            }
        }
    }
}
