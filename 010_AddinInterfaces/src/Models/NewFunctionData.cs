/*
 * Maps names to FlatDataCaseSensitive entries, with keys compared case-insensitively under the
 * invariant culture.
 */
using AddinInterfaces.Models.Widgets;
using System;
using System.Collections.Generic;

namespace AddinInterfaces.Models
{
    public class NewFunctionData : Dictionary<string, FlatDataCaseSensitive>
    {
        public NewFunctionData() : base(StringComparer.InvariantCultureIgnoreCase)
        { }
    }
}
