using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using Xunit;

namespace Tests.AddinInterfaces
{
    public class DataErrorTests
    {
        private class Resolver : IDataErrorResolver
        {
            public Task<bool> Validate(ICallContext context, ControlObjects controlObjects) => Task.FromResult(true);
            public Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err = null, ConfirmOperation confirmOperation = null) => Task.FromResult(false);
            public ErrorTestResult Result { get; set; }
            public void ClearResult() => Result = new ErrorTestResult();
            public bool UseCacheForValidate { get; set; }
            public bool NeedPostRefresh => false;
            public bool RunOnFileOpen => false;
            public string HelpString(DataError err) => $"Fix the cycle at {err.Location}";
        }

        [Fact]
        public void KnownErrorResolvesToItsHelpArticleAndResolverText()
        {
            var err = new DataError(DataErrorType.circularReference, "a.xlsx", "7", "Sheet1", "B2") { Resolver = new Resolver() };

            Assert.EndsWith("#circular-reference", err.ErrorHelpUrl);
            Assert.Equal(DataErrorSource.structureError, err.ErrorSource);
            Assert.Contains("Fix the cycle at Sheet1!B2", err.ToString());
        }

        [Fact]
        public void UnmappedErrorGetsTheBareSupportSiteAndIsKeptOncePerKey()
        {
            var first = new DataError(DataErrorType.WidgetError, "a.xlsx", "7", address: "[Book1]A1");
            var again = new DataError(DataErrorType.WidgetError, "a.xlsx", "7", address: "[Book1]A1");

            Assert.DoesNotContain("#", first.ErrorHelpUrl);
            Assert.Equal(DataErrorSource.dataError, first.ErrorSource);
            Assert.Equal("A1", first.Location);

            var errors = new DataErrors(new[] { first, again });
            Assert.Single(errors);
            Assert.Same(first, errors[first.Key]);
            Assert.Throws<System.ArgumentException>(() => errors.Add(again));
        }
    }
}
