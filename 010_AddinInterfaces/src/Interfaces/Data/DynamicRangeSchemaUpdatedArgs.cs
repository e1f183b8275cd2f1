/*
 * Event arguments that carry a single string, OldName, for handlers.
 */
using System;

namespace AddinInterfaces.Interfaces.Data
{
   
    public class DynamicRangeSchemaUpdatedArgs : EventArgs
    {
        public string OldName { get; set; }
    }
}
