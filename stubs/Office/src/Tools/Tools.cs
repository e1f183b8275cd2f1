// Stand-in for the VSTO runtime (Microsoft.Office.Tools): the factory a VSTO add-in is handed, with its ribbon factory.
namespace Microsoft.Office.Tools
{
    public interface Factory
    {
        Ribbon.RibbonFactory GetRibbonFactory();
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    /// <summary>Makes the ribbon objects of a VSTO add-in; this add-in builds its ribbon from XML and asks it for nothing.</summary>
    public interface RibbonFactory { }
}
