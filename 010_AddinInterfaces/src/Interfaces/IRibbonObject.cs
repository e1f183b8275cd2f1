using AddinInterfaces.Models;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// A filter or selector shown on the ribbon, keyed by GetKey in the file's ribbon filters.
    /// </summary>
    public interface IRibbonObject : IDisplayNameResolver
    {
        new RibbonObjectType RibbonObjectType { get; set; }
        int Id { get; set; }
        string Name { get; set; }
        string CustomName { get; set; }
        int? IndexOnRibbon { get; set; }
        int? CustomOrderOnRibbon { get; set; }
        int OrderKey { get; }
        string WidgetKey { get; }
        bool IsNewList { get; }
        string GetKey();
        string GetValuesOrDefaultTooltip(ICallContext context, IAddinManager addinManager);
        bool IsApplied(ICallContext context, IAddinManager addinManager);
        FilterBaseInfo ToFilterBaseInfo(string file);
        void SetUnderlyingObject(object o);
        bool IsValid();
    }
}
