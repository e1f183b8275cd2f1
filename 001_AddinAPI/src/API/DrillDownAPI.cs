/*
 * Supplies the fixed name prefixes for drill-down sheets, pivot drill-down sheets, drill-down
 * tables and table templates.
 */
using AddinInterfaces.Interfaces;
using DotNetUtils;
using AddinInterfaces.Models;

namespace AddinAPI.API;

public class DrillDownAPI : IDrillDownAPI
{
    public string SheetPrefix => "Drill Down";
    public string PivotSheetPrefix => "Pivot Drill Down";
    public string TablePrefix => "Drill Down Table";
    public string TableTemplatePrefix => "Dr_Pivot_Template";
}
