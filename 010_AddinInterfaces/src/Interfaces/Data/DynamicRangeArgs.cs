/*
 * Event arguments for dynamic range events, with a settable Cancel flag for handlers.
 */
using System;
using AddinInterfaces.Models.DynamicRanges;

namespace AddinInterfaces.Interfaces.Data
{
    public class DynamicRangeArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }
}
