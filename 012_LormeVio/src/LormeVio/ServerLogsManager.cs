/*
 * Buffers ServerLog entries in memory and uploads them as JSON to the AddLogs URL in batches of
 * 50, sending each batch through Retry.DoWithRetry. A one-shot 10-second timer calls Flush and is
 * restarted in its finally block; End stops the timer and flushes once more. Init must be called
 * before Add, because it creates the buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using RestSharp;
using DotNetUtils;
using System.Timers;

namespace LormeVio {
    public class ServerLogsManager : ILogManager
    {
        private IAppContext _appContext;
        private List<ServerLog> _logs;
        private Timer _flushTimer;
        public bool Init(IAppContext appContext)
        {
            _appContext = appContext;
            _logs = new List<ServerLog>();
            _flushTimer = new Timer(DateUtils.MillisecondsIn10Seconds);
            _flushTimer.Elapsed += OnFlushLog;
            _flushTimer.Enabled = true;
            _flushTimer.AutoReset = false;
            _flushTimer.Start();
            return true;
        }

        public bool End() {
            try {
                _flushTimer.Stop();
                _flushTimer = null;
            } catch (Exception e) {
                e.LogExceptionWarn("Error in end");
            }
            Flush();
            return true;
        }

        public void Add(ServerLog log)
        {
            lock(_logs)
                _logs.Add(log);
        }

        /// <summary>
        /// The buffer is cleared only after every batch succeeds; if any batch fails, all entries
        /// are kept, so batches that already went through are sent again on the next flush. For
        /// example, 120 entries go out as 50, 50 and 20, then an empty fourth slice ends the loop
        /// with success still true. The lock is held during the network calls, so Add blocks until
        /// the flush finishes.
        /// </summary>
        public bool Flush()
        {
            int iteration = 0;
            int batchSize = 50;
            bool success = false;
            LogHelper.Debug($"Flush logs");
            try {
                lock (_logs) {
                    // An empty buffer returns false without contacting the server.
                    if (!_logs.Any()) return false;

                    var logsToSend = new ServerLogs
                    {
                        machine_id = _appContext.MachineKey,
                        machine_host = _appContext.HostName,
                        device_type = _appContext.DeviceType
                    };
                    do {
                        logsToSend.logs = _logs.Skip(iteration * batchSize).Take(batchSize).ToList();
                        if (!logsToSend.logs.Any()) {
                            break;
                        }

                        success = Retry.DoWithRetry(() => {
                            var request = new RestRequestEx(_appContext.Urls.AddLogs, Method.POST, false);

                            request.Timeout = DateUtils.MillisecondsIn5Minutes;
                            request.ReadWriteTimeout = DateUtils.MillisecondsIn5Minutes;

                            LogHelper.Debug($"Sending logs to server. Batch={iteration}");
                            request.AddParameter(Utils.APPLICATION_JSON, Utils.SerializeJSON(logsToSend),
                                ParameterType.RequestBody);
                            var r = _appContext.RestClient.Execute(request);
                            if (!r.IsSuccessful()) {
                                LogHelper.Debug($"Error sending logs to server {r.StatusCode}");
                                return false;
                            }
                            LogHelper.Debug("Logs sent ok.");
                            // iteration advances only after a successful send, so a retry sends
                            // the same batch again.
                            ++iteration;
                            return true;
                        }, DateUtils.Seconds1, 5);
                    } while (success);
 
                    if (success) {
                        _logs.Clear();
                    }
                }
            } catch (Exception e)
            {
                e.LogExceptionError($"Error in Flush logs iteration={iteration}");
            }
            return success;
        }

        /// <summary>
        /// Disables the timer during the flush and re-enables and restarts it in finally, so the
        /// next flush happens about 10 seconds after this one ends.
        /// </summary>
        private void OnFlushLog(object source, ElapsedEventArgs e) {
            try {
                if (_flushTimer == null)
                    return;
                _flushTimer.Enabled = false;
                Flush();
            } finally {
                _flushTimer.Enabled = true;
                _flushTimer.Start();
            }
        }
    }
}
