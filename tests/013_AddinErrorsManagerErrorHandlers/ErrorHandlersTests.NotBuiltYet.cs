using System.Threading.Tasks;
using AddinErrorsManager.ErrorHandlers;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Refresh;
using Moq;
using Xunit;

namespace Tests.AddinErrorsManager
{
    /// <summary>
    /// Resolutions of handlers that are in 013's not-built-yet list (MissingFunction, ExcelGeneralError).
    /// </summary>
    public partial class ErrorHandlersTests
    {
        [Fact]
        public async Task MissingFunctionResolutionOpensTheUsedFunctionsPanel()
        {
            var panel = new Mock<IMenuHandler>();
            var menus = new Mock<IMenuManager>();
            menus.Setup(m => m.TryGetHandler("used_functions_tables_ribbon")).Returns(panel.Object);
            _ctrl.MenuManager = menus.Object;
            var resolver = _tester.GetByName("MissingFunction");

            Assert.True(await resolver.TryResolve(_context, _ctrl, new DataError(DataErrorType.MissingFunction, _context.FilePath, "7")));

            panel.Verify(h => h.Do(_context), Times.Once);
            Assert.True(resolver.Result.Success);
        }

        [Fact]
        public async Task ExcelGeneralErrorSavesAndRefreshesWithoutAddingMissingFunctions()
        {
            _wp.Setup(w => w.RefreshSchemasAndData(_context, null)).ReturnsAsync(true);
            var resolver = _tester.GetByName("ExcelGeneralError");

            Assert.True(await resolver.TryResolve(_context, _ctrl));

            _wp.Verify(w => w.RefreshSchemasAndData(_context, null), Times.Once);
            Assert.False(((RefreshContextParams)_context.Param).AddMissingFunctions);
            Assert.True(resolver.Result.Success);
        }
    }
}
