/*
 * Event data saying whether a refresh is now needed and, optionally, why.
 */
using System;

namespace AddinInterfaces.Models.Refresh
{
    public class ShouldRefreshChangedEventArgs : EventArgs
    {
        public bool ShouldRefresh { get; set; } = false;
        public string RefreshReason { get; set; } = null;
    }   
}
