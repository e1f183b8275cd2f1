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
    /// The resolution of ExcelGeneralError, which is in 013's not-built-yet list.
    /// </summary>
    public partial class ErrorHandlersTests
    {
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
