/*
 * Exposes read-only prefix strings for drill-down sheets, pivot sheets, tables and table
 * templates.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;

namespace AddinInterfaces.Interfaces
{
    public interface IDrillDownAPI
    {
        string SheetPrefix { get;  }

        string PivotSheetPrefix { get;  }

        string TablePrefix { get;  }
        string TableTemplatePrefix { get;  }
    }
}
