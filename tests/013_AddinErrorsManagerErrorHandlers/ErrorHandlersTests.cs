/*
 * Runs the handlers the errors manager loads against the workbook BackendRun.Excel returns,
 * checking what each validation reports and what its resolution changes. The constructor wires one
 * ControlObjects, DataErrorsAPI and DataErrorsTester together and loads the handlers. Because
 * xUnit builds a new instance per test, each test starts with its own workbook, context and error
 * list. A test sets up a workbook condition, runs one validator by name and reads the reported
 * error through Errors. Where a resolution exists, the test runs it and checks that the workbook
 * changed and the list emptied.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AddinAPI.API;
using AddinAPI.Password;
using AddinErrorsManager;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using Microsoft.Office.Interop.Excel;
using Moq;
using Tests.AddinAPI;
using Xunit;

namespace Tests.AddinErrorsManager
{
    /// <summary>
    /// The error handlers as the errors manager loads them (DataErrorsTester.Load, by ErrorHandlerAtt),
    /// run on the Office stand-in's workbook.
    /// </summary>
    public partial class ErrorHandlersTests
    {
        /// <summary>
        /// The storage mock reports this as its container name, so a sheet with this name is the
        /// one found as the control sheet.
        /// </summary>
        private const string ControlSheet = "dr_control";

        /// <summary>
        /// Runs once before the first instance, so the logger exists before any handler logs.
        /// </summary>
        static ErrorHandlersTests() => global::DotNetUtils.LogHelper.InitLogger("AddinErrorsManagerTests", System.IO.Path.GetTempPath());

        private readonly global::AddinAPI.RunningAppContexts.ExcelAppContextArgs _host = BackendRun.Excel("a.xlsx");
        private Worksheet Sheet => (Worksheet)_host.Sh;
        private readonly ICallContext _context;
        private readonly Mock<IWidgetDataProvider> _wp = new Mock<IWidgetDataProvider>();
        private readonly ControlObjects _ctrl;
        private readonly DataErrorsTester _tester;

        public ErrorHandlersTests()
        {
            var ui = new Mock<IUIContext>();
            // Given a plain SynchronizationContext so code that reads it from the mock gets one
            // instead of null.
            ui.SetupProperty(u => u.SynchronizationContext, new SynchronizationContext());
            _context = new CallContext(new ManagedFileServerData(null) { FilePath = _host.File }, ui.Object) { RunningApp = _host, Cts = new CancellationTokenSource() };
            var storage = new Mock<IDataStorage>();
            storage.SetupGet(s => s.StorageContainerName).Returns(ControlSheet);
            var errors = new DataErrorsAPI();
            _ctrl = new ControlObjects { UI = ui.Object, DataStorage = storage.Object, WP = _wp.Object, DataErrorsAPI = errors };
            // The API and ControlObjects refer to each other, and the tester is put back into
            // ControlObjects, so handlers reach both through the one object they receive.
            errors.ControlObjects = _ctrl;
            _tester = new DataErrorsTester(_ctrl);
            _ctrl.DataErrorsTester = _tester;
            // If Load fails, every test in the class fails here.
            Assert.True(_tester.Load());
        }

        /// <summary>
        /// Returns only the errors recorded under the test workbook's path.
        /// </summary>
        private DataErrors Errors() => _ctrl.DataErrorsAPI.Get(_context.FilePath);

        [Fact]
        public async Task CircularReferenceIsReportedWithItsSheet()
        {
            // A1 and B1 refer to each other, the smallest circular reference.
            Sheet.Range["A1"].Formula = "=B1+1";
            Sheet.Range["B1"].Formula = "=A1+1";

            await _tester.ValidateByName(_context, "CircularReference");

            var error = Errors().Values.Single();
            Assert.Equal(DataErrorType.CircularReferences, error.DataErrorType);
            Assert.Equal(Sheet.Name, error.Sheet);
            // The error keeps the very handler instance that found it, which is why later tests
            // can resolve through error.Resolver.
            Assert.Same(_tester.GetByName("CircularReference"), error.Resolver);
        }

        [Fact]
        public async Task ProtectedWorkbookIsReportedAndUnprotectedWithThePasswordTheUserGives()
        {
            ((Workbook)_host.Document).Protect("pw");

            await _tester.ValidateByName(_context, "ProtectedWorkbook");
            var error = Errors().Values.Single();
            Assert.Equal(DataErrorType.ProtectedWorkbook, error.DataErrorType);

            // Set up before TryResolve so the password dialog the resolution opens is answered
            // with the password set above.
            Answer<PasswordInput>(dialog =>
            {
                Descendants(dialog).OfType<System.Windows.Forms.TextBox>().Single().Text = "pw";
                ((System.Windows.Forms.Button)dialog.AcceptButton).PerformClick();
            });
            Assert.True(await error.Resolver.TryResolve(_context, _ctrl, error));

            Assert.False(((Workbook)_host.Document).ProtectStructure);
            Assert.Empty(Errors());
        }

        [Fact]
        public async Task SheetWithLotusFormulaEntryIsReported()
        {
            Sheet.TransitionFormEntry = true;

            await _tester.ValidateByName(_context, "LotusCompatibility");

            var error = Errors().Values.Single();
            Assert.Equal(DataErrorType.LotusCompatibility, error.DataErrorType);
            Assert.Equal(Sheet.Name, error.Sheet);
        }

        [Fact]
        public async Task WorkbookWithoutTheErrorReportsNothing()
        {
            // A1 depends on an empty B1, which is not circular, so none of the four validators
            // should report anything.
            Sheet.Range["A1"].Formula = "=B1+1";

            await _tester.ValidateByName(_context, "CircularReference");
            await _tester.ValidateByName(_context, "ProtectedSheet");
            await _tester.ValidateByName(_context, "ProtectedWorkbook");
            await _tester.ValidateByName(_context, "LotusCompatibility");

            Assert.Empty(Errors());
        }

        [Fact]
        public async Task ProtectedControlSheetIsUnprotectedByItsResolution()
        {
            // The added sheet takes the name the storage mock reports and is protected with no
            // password.
            Worksheet control = _host.Document is Workbook wb ? (Worksheet)wb.Worksheets.Add() : null;
            control.Name = ControlSheet;
            control.Protect();

            await _tester.ValidateByName(_context, "ProtectedSheet");
            var error = Errors().Values.Single();
            Assert.Equal(DataErrorType.ProtectedControlSheet, error.DataErrorType);

            Assert.True(await error.Resolver.TryResolve(_context, _ctrl, error));

            Assert.False(control.ProtectContents);
            Assert.Empty(Errors());
        }

        [Fact]
        public async Task SheetCopyOfAControlNameIsReportedAsDuplicateAndMovedToTheWorkbookByItsResolution()
        {
            _wp.SetupGet(w => w.Widgets).Returns(new global::AddinInterfaces.Models.Widgets.FileWidgets());
            var names = new Mock<INameRangesManager>();
            _ctrl.NameRangesManager = names.Object;
            // A sheet-level copy of DR_TAG_DATE that refers to A1 of the sheet.
            var copy = Sheet.Names.Add("DR_TAG_DATE", "=" + Sheet.Name + "!$A$1");

            await _tester.ValidateByName(_context, "DuplicateNamedRanges");

            var error = Errors().Values.Single();
            Assert.Equal(DataErrorType.DuplicateNamedRanges, error.DataErrorType);
            Assert.Equal("DR_TAG_DATE", error.Address);

            Assert.True(await error.Resolver.TryResolve(_context, _ctrl, error));

            // The resolution writes the copy's value as a workbook name through the manager and
            // deletes the sheet copy. The delete is matched by Name because the Name passed need
            // not be the same object.
            names.Verify(n => n.AddOrUpdateNamedValue((Workbook)_host.Document, "DR_TAG_DATE", copy.Value));
            names.Verify(n => n.SafeDelete((Workbook)_host.Document, It.Is<Name>(x => x.Name == copy.Name)));
            Assert.Empty(Errors());
        }

        [Fact]
        public async Task MissingFunctionResolutionOpensTheUsedFunctionsPanel()
        {
            var panel = new Mock<IMenuHandler>();
            var menus = new Mock<IMenuManager>();
            // The mock handler is returned only for used_functions_tables_ribbon, so Do runs once
            // only if the resolution asks for that name.
            menus.Setup(m => m.TryGetHandler("used_functions_tables_ribbon")).Returns(panel.Object);
            _ctrl.MenuManager = menus.Object;
            var resolver = _tester.GetByName("MissingFunction");

            Assert.True(await resolver.TryResolve(_context, _ctrl, new DataError(DataErrorType.MissingFunction, _context.FilePath, "7")));

            panel.Verify(h => h.Do(_context), Times.Once);
            Assert.True(resolver.Result.Success);
        }
    }
}
