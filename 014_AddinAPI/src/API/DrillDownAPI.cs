/*
 * Holds fixed prefix strings for drill-down sheets, pivot sheets, tables and the pivot table
 * template.
 */
using AddinInterfaces.Interfaces;

namespace AddinAPI.API;

public class DrillDownAPI : IDrillDownAPI
{
	public string SheetPrefix => "Drill Down";
	public string PivotSheetPrefix => $"Pivot {SheetPrefix}";
	public string TablePrefix => $"{SheetPrefix} Table";
	public string TableTemplatePrefix => $"Dr_Pivot_Template";
}
