using System;
using System.Threading.Tasks;
using AddinAPI.API;
using AddinAPI.Urls;
using Xunit;

namespace Tests.AddinAPI
{
    public class DrApiTests : IDisposable
    {
        readonly BackendRun _b = new BackendRun();

        public void Dispose() => _b.Dispose();

        [Fact]
        public async Task GetServerVersion_ReadsTheBackendsVersion()
        {
            var version = await new DrAPI(_b.App.Object, _b.Ctrl, new TableUrls("m")).GetServerVersion(_b.Call());

            Assert.Equal("1.0.0-standin", version?.Version);
        }
    }
}
