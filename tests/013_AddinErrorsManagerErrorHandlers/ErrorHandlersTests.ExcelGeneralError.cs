/*
 * Checks that the ExcelGeneralError resolution saves the workbook and refreshes with
 * AddMissingFunctions left false.
 */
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
    /// The resolution of ExcelGeneralError: save, then refresh without adding missing functions.
    /// </summary>
    public partial class ErrorHandlersTests
    {
        [Fact]
        public async Task ExcelGeneralErrorSavesAndRefreshesWithoutAddingMissingFunctions()
        {
            _wp.Setup(w => w.RefreshSchemasAndData(_context, null)).ReturnsAsync(true);
            var resolver = _tester.GetByName("ExcelGeneralError");
            ((Microsoft.Office.Interop.Excel.Workbook)_host.Document).Saved = false;

            // TryResolve is called without an error. Saved was cleared just above, so the final
            // Saved check can pass only if the resolution saved the workbook.
            Assert.True(await resolver.TryResolve(_context, _ctrl));

            _wp.Verify(w => w.RefreshSchemasAndData(_context, null), Times.Once);
            // Param is read back as RefreshContextParams, the parameters the resolution left on
            // the context for its refresh.
            Assert.False(((RefreshContextParams)_context.Param).AddMissingFunctions);
            Assert.True(resolver.Result.Success);
            Assert.True(((Microsoft.Office.Interop.Excel.Workbook)_host.Document).Saved);
        }
    }
}
