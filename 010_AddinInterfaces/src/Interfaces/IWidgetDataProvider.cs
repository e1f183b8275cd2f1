using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The add-in's widgets per file and their server data; the add-in manager is the provider.
    /// </summary>
    public interface IWidgetDataProvider
    {
        FileWidgets Widgets { get; }
        IUIContext UiContext { get; set; }
        IFilterStorage GlobalFilterStorage { get; set; }
        IFilterStorage TableFilterStorage { get; set; }
        ManagedFileServerData GetOrCreateServerData(string file);
        void SaveFileWidgetFilters(ICallContext context);
        Task<WidgetSchema> TryReloadSchema(ICallContext context, WidgetBaseInfo widget, bool newFormula, bool newTable);
        Task<bool> RefreshObject(ICallContext context, object o, AnalyticsData analytics = null);
        ManagedFileServerData GetOrCreateActiveFileServerData();
        Task<bool> ConnectToServerFromUI(ICallContext context);
    }
}
