using System;
using System.Threading;
using DotNetUtils.Pipes;
using Xunit;

namespace Tests.DotNetUtils
{
    public class PipesTests
    {
        [Fact]
        public void ClientMessageReachesServer()
        {
            var name = "p2test-" + Guid.NewGuid().ToString("N");
            var received = new ManualResetEventSlim();
            string got = null;
            var server = new ServerPipe(name, 1, p => p.StartStringReaderAsync());
            server.DataReceived += (s, a) => { got = a.String; received.Set(); };

            var client = new ClientPipe(".", name, p => p.StartStringReaderAsync());
            client.Connect();
            client.WriteString("hello pipe");

            Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("hello pipe", got);
        }
    }
}
