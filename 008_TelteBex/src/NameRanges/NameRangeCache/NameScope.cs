/*
 * The two scopes a defined name can have: Workbook is 0 and Worksheet is 1.
 */
using Microsoft.Office.Interop.Excel;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using static System.Windows.Forms.Control;
using OfficeCore = Microsoft.Office.Core;

namespace TelteBex.NameRanges.NameRangeCache
{
    public enum NameScope { Workbook, Worksheet }
}
