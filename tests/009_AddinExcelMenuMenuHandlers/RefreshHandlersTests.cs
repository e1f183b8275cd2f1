/*
 * Builds the Excel menu once per test around mocked UI, storage, alerts, widget and server-data
 * providers. Refresh handlers are then driven by ribbon id, and the tests check which providers
 * they call and whether the work is wrapped in BeginOperation and EndOperation. ExcelMenuRun keeps
 * every mock public, so tests add setups after construction and before clicking. The last test
 * calls a handler directly with an agent context and reads the result the handler leaves on that
 * context.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AddinExcelMenu.MenuHandlers;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinManagers.Managers;
using Moq;
using AddinAPI.RunningAppContexts;
using Microsoft.Office.Interop.Excel;
using Tests.AddinAPI;
using Tests.AddinMenu;
using Xunit;

namespace Tests.AddinExcelMenu
{
    /// <summary>
    /// The Excel menu as the add-in builds it (008's menu manager), a ribbon click on a stand-in workbook.
    /// </summary>
    internal class ExcelMenuRun
    {
        static ExcelMenuRun() => global::DotNetUtils.LogHelper.InitLogger("AddinExcelMenuTests", System.IO.Path.GetTempPath());

        public readonly ExcelAppContextArgs Host = BackendRun.Excel("a.xlsx");
        public readonly Mock<IUIContext> UI = new Mock<IUIContext>();
        public readonly Mock<IWidgetDataProvider> WP = new Mock<IWidgetDataProvider>();
        public readonly Mock<IDataStorage> Storage = new Mock<IDataStorage>();
        public readonly Mock<IAlertsManager> Alerts = new Mock<IAlertsManager>();
        public readonly Mock<IServerDataProvider> Tables = new Mock<IServerDataProvider>();
        public readonly Mock<IServerDataProvider> Functions = new Mock<IServerDataProvider>();
        /// <summary>
        /// Assigned in the constructor from the mock behind Menu.AddinManager, so setups on it
        /// reach the menu that Build created.
        /// </summary>
        public readonly Mock<IAddinManager> Addin;
        public readonly ControlObjects Ctrl;
        public readonly global::TelteBex.ExcelMenuManager Menu;
        /// <summary>
        /// Gets its FilePath only when the widget provider's GetOrCreateActiveFileServerData is
        /// called.
        /// </summary>
        public readonly ManagedFileServerData File = new ManagedFileServerData(null);

        public Worksheet Sheet => (Worksheet)Host.Sh;

        public ExcelMenuRun()
        {
            // SetupProperty makes the property keep whatever is assigned to it, starting from a
            // plain SynchronizationContext.
            UI.SetupProperty(u => u.SynchronizationContext, new SynchronizationContext());
            var rm = new Mock<IResourceManager>();
            // Returns each resource key unchanged, which is why the alerts below are checked
            // against keys such as TablesRefreshDisabled.
            rm.Setup(r => r.GetString(It.IsAny<string>())).Returns<string>(s => s);
            // One EventsManager serves as both subscriber and publisher, so events the menu raises
            // reach its own listeners.
            var events = new EventsManager();
            Ctrl = new ControlObjects
            {
                UI = UI.Object, WP = WP.Object, DataStorage = Storage.Object, Alerts = Alerts.Object, RM = rm.Object,
                TablesData = Tables.Object, FunctionsData = Functions.Object, API = new Mock<IDRApi>().Object,
                DynamicRangeEventsSubscriber = new Mock<IDynamicRangeEventsSubscriber>().Object, GlobalEvents = events, GlobalEventsPublisher = events, FilterEvents = new Mock<IFilterEventsSubscriber>().Object
            };
            // Build receives the control objects, a call context on the workbook and the assembly
            // that holds RefreshTables.
            Menu = MenuHandlerTests.Build(Ctrl, new CallContext(File, UI.Object) { RunningApp = Host }, typeof(RefreshTables).Assembly);
            Addin = Mock.Get(Menu.AddinManager);
            Addin.Setup(a => a.WidgetDataProvider).Returns(WP.Object);
            WP.Setup(w => w.UiContext).Returns(UI.Object);
            // The lambda runs on each call: it sets the path to the workbook's file and then
            // returns the same ManagedFileServerData.
            WP.Setup(w => w.GetOrCreateActiveFileServerData()).Returns(() => { File.FilePath = Host.File; return File; });
        }

        /// <summary>
        /// Returns the handler's task, so tests await the whole click rather than just its start.
        /// </summary>
        public Task Click(string id, string tag = null) => Menu.OnRibbonClick(new Hosts.Control { Id = id, Tag = tag });
    }

    public class RefreshHandlersTests
    {
        [Fact]
        public async Task RefreshTablesRefreshesTheTablesInsideAnOperationUnlessTheWorkbookDisablesIt()
        {
            var run = new ExcelMenuRun();
            // The setup matches only calls with both flags true, which is also what the
            // verification below requires.
            run.Tables.Setup(t => t.RefreshData(It.IsAny<ICallContext>(), true, true, It.IsAny<AnalyticsData>())).ReturnsAsync(true);

            await run.Click("refresh_tables_ribbon");

            run.Tables.Verify(t => t.RefreshData(It.Is<ICallContext>(c => c.RunningApp == run.Host), true, true, It.IsAny<AnalyticsData>()), Times.Once);
            // The RefreshTables operation name and the two true flags identify this handler's
            // operation.
            run.UI.Verify(u => u.BeginOperation(true, true, It.IsAny<CancellationTokenSource>(), "RefreshTables", false, It.IsAny<ICallContext>()), Times.Once);
            run.UI.Verify(u => u.EndOperation(), Times.Once);

            // Once the workbook reports table refresh as disabled, the table-menu entry must stop
            // before calling the provider.
            run.Storage.Setup(s => s.IsDrTablesRefreshDisabled(run.Host.Document)).Returns(true);
            await run.Click("refresh_tables_table_menu");
            // The count stays at one, so the second click raised the info alert instead of
            // refreshing.
            run.Tables.Verify(t => t.RefreshData(It.IsAny<ICallContext>(), true, true, It.IsAny<AnalyticsData>()), Times.Once);
            run.Alerts.Verify(a => a.InfoMessage("TablesRefreshDisabled", false, null, null, null), Times.Once);
        }

        [Fact]
        public async Task RefreshFunctionsDataIsIgnoredWhileAnotherOperationRuns()
        {
            var run = new ExcelMenuRun();
            // With an operation already running, the click must neither refresh functions nor open
            // a new operation.
            run.UI.Setup(u => u.IsRunningOperation).Returns(true);

            await run.Click("refresh_functions_data_ribbon");

            run.Functions.Verify(f => f.RefreshData(It.IsAny<ICallContext>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<AnalyticsData>()), Times.Never);
            run.UI.Verify(u => u.BeginOperation(It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<CancellationTokenSource>(), It.IsAny<string>(), It.IsAny<bool>(), It.IsAny<ICallContext>()), Times.Never);
        }

        [Fact]
        public async Task RefreshRibbonRebuildsSchemasThenRefreshesTablesAndFunctionsInsideOneOperation()
        {
            var run = new ExcelMenuRun();
            // All three mode checks return true, so the handler rebuilds schemas and then
            // refreshes tables and functions together.
            run.WP.Setup(w => w.IsAutoCalculateMode(It.IsAny<ICallContext>())).Returns(true);
            run.WP.Setup(w => w.IsFullRefreshNeeded(It.IsAny<ICallContext>())).Returns(true);
            run.WP.Setup(w => w.IsNewFunctionsMode(It.IsAny<ICallContext>())).Returns(true);
            // Captures the context passed to RefreshTablesAndFunctions so its event source and
            // parameters can be checked.
            ICallContext seen = null;
            run.WP.Setup(w => w.RefreshTablesAndFunctions(It.IsAny<ICallContext>(), It.IsAny<AnalyticsData>()))
                  .Callback<ICallContext, AnalyticsData>((c, a) => seen = c).ReturnsAsync(true);

            await run.Click("refresh_ribbon");

            run.WP.Verify(w => w.RefreshSchemas(It.IsAny<ICallContext>(), It.IsAny<AnalyticsData>()), Times.Once);
            Assert.Equal(ApplicationEvents.Refresh, seen.AppEventSource);
            // Data-error management is off in the context used for the combined refresh.
            Assert.False(seen.CallParams.ManageDataErrors);
            // Unlike the tables refresh, this one runs under the RefreshData operation name.
            run.UI.Verify(u => u.BeginOperation(true, true, It.IsAny<CancellationTokenSource>(), "RefreshData", false, It.IsAny<ICallContext>()), Times.Once);
            run.UI.Verify(u => u.EndOperation(), Times.Once);
        }

        [Fact]
        public async Task AnAgentRefreshLeftIncompleteReportsTheFailedFunctions()
        {
            var run = new ExcelMenuRun();
            run.WP.Setup(w => w.IsNewFunctionsMode(It.IsAny<ICallContext>())).Returns(true);
            // A false result marks the refresh as incomplete, which makes the handler report the
            // failure to the agent.
            run.WP.Setup(w => w.RefreshTablesAndFunctions(It.IsAny<ICallContext>(), It.IsAny<AnalyticsData>())).ReturnsAsync(false);
            var widgets = new FileWidgets();
            run.WP.Setup(w => w.Widgets).Returns(widgets);
            var context = run.Menu.CurrentCallingContext(null);
            // The expected error text joins the widget name and its FetchErrorReason, as in
            // "Sales: the server answered 503".
            widgets.For(context)["7_1"] = new Widget(context.FilePath, "7_1", true)
            { Config = new WidgetConfig { WidgetName = "Sales" }, LastFetchFailed = true, FetchErrorReason = "the server answered 503" };
            context.Agent = new AgentInvocationContext("r1", "test", "agent", new Dictionary<string, string>(), null);

            // Calls the handler directly, so the handler uses the context that carries the agent.
            await run.Menu.TryGetHandler("refresh_ribbon").Do(context);

            // The result's type is not known here, so the Error property is read by reflection.
            var error = (string)context.Agent.Result.GetType().GetProperty("Error").GetValue(context.Agent.Result);
            // The message starts with the handler's shared IncompleteError text and then names
            // each failed widget.
            Assert.StartsWith(Refresh.IncompleteError, error);
            Assert.Contains("Sales: the server answered 503", error);
        }
    }
}
