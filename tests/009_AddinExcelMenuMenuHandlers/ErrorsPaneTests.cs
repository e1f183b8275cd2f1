/*
 * Runs ErrorsHandler.DoMissingFunctionsOperation on an Excel workbook from BackendRun. A
 * FunctionSyntax error is tied to cell C3 and to the resolver that DataErrorsTester loaded, then
 * added to a DataErrorsAPI. The operation must fix the formula, remove the error and close exactly
 * one UI operation. The control objects and the errors API refer to each other, so the handler and
 * the tester work on the same error list.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AddinAPI.API;
using AddinErrorsManager;
using AddinExcelMenu.MenuHandlers.Errors.Services;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using Moq;
using Microsoft.Office.Interop.Excel;
using Tests.AddinAPI;
using Xunit;

namespace Tests.AddinExcelMenu
{
    /// <summary>
    /// The errors pane's operation on an error: the resolver the errors manager loaded runs inside a UI operation.
    /// </summary>
    public class ErrorsPaneTests
    {
        static ErrorsPaneTests() => global::DotNetUtils.LogHelper.InitLogger("AddinExcelMenuTests", System.IO.Path.GetTempPath());

        [Fact]
        public async Task PaneOperationRunsTheErrorsResolutionInsideAnOperation()
        {
            var host = BackendRun.Excel("a.xlsx");
            var sheet = (Worksheet)host.Sh;
            var ui = new Mock<IUIContext>();
            ui.SetupProperty(u => u.SynchronizationContext, new SynchronizationContext());
            var context = new CallContext(new ManagedFileServerData(null) { FilePath = host.File }, ui.Object) { RunningApp = host, Cts = new CancellationTokenSource() };
            var errors = new DataErrorsAPI();
            var ctrl = new ControlObjects { UI = ui.Object, DataErrorsAPI = errors, Alerts = new Mock<IAlertsManager>().Object };
            // Links the errors API back to the same control objects that the handler and the
            // tester receive.
            errors.ControlObjects = ctrl;
            var tester = new DataErrorsTester(ctrl);
            Assert.True(tester.Load());
            // The formula uses the separator Excel reports, not a literal comma. With a comma,
            // =DR.GET(4,,5) must become =DR.GET(4,5), dropping the empty argument.
            var sep = global::ExcelExtensions.ExcelExtensions.GetFunctionsSeparator();
            sheet.Range["C3"].Formula = $"=DR.GET(4{sep}{sep}5)";
            var error = new DataError(DataErrorType.FunctionSyntax, context.FilePath, "4", sheet.Name, "C3") { Resolver = tester.GetByName("FunctionSyntax") };
            errors.Add(error);

            var result = await new ErrorsHandler(ctrl).DoMissingFunctionsOperation(context, error, useCacheForValidate: true);

            Assert.True(result.Success);
            Assert.Equal($"=DR.GET(4{sep}5)", (string)sheet.Range["C3"].Formula);
            Assert.Empty(errors.Get(context.FilePath));
            // The call passes true for the cache, yet the resolver's flag reads false afterwards,
            // so the operation does not leave it set.
            Assert.False(error.Resolver.UseCacheForValidate);
            // A single EndOperation shows the resolution ran inside one UI operation.
            ui.Verify(u => u.EndOperation(), Times.Once);
        }
    }
}
