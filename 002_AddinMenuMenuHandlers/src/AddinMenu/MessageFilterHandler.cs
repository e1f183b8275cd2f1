using DotNetUtils;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace AddinMenu
{
    /// <summary>
    /// The COM message filter kept while an operation runs: when the host answers "busy" to a
    /// call, the call is retried after a short wait, unless the operation was cancelled, in
    /// which case it is given up. Register puts it in place for this thread, Revoke restores
    /// the filter that was there before. Where COM offers no message filter (not Windows), it
    /// stays unregistered.
    /// </summary>
    public class MessageFilterHandler : IOleMessageFilter
    {
        private const int SERVERCALL_ISHANDLED = 0;
        private const int SERVERCALL_RETRYLATER = 2;
        private const int PENDINGMSG_WAITDEFPROCESS = 2;
        private const int RetryAfterMs = 100;

        private readonly CancellationTokenSource _cancellation;
        private IOleMessageFilter _previous;
        private bool _registered;

        public MessageFilterHandler(CancellationTokenSource cancellation)
        {
            _cancellation = cancellation;
        }

        public void Register()
        {
            try
            {
                _registered = CoRegisterMessageFilter(this, out _previous) == 0;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                LogHelper.Debug($"MessageFilterHandler: no COM message filter here ({ex.GetType().Name})");
            }
        }

        public void Revoke()
        {
            if (!_registered)
                return;
            _registered = false;
            CoRegisterMessageFilter(_previous, out _);
        }

        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
            => SERVERCALL_ISHANDLED;

        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // -1 gives the call up; a value from 0 to 99 retries it after that many milliseconds.
            if (dwRejectType != SERVERCALL_RETRYLATER || IsCancelled())
                return -1;
            return RetryAfterMs - 1;
        }

        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
            => PENDINGMSG_WAITDEFPROCESS;

        private bool IsCancelled()
        {
            try
            {
                return _cancellation?.IsCancellationRequested == true;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
        }

        [DllImport("Ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);
    }

    /// <summary>The COM IMessageFilter interface.</summary>
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleMessageFilter
    {
        [PreserveSig] int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
        [PreserveSig] int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
        [PreserveSig] int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }
}
