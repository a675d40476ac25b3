using Brarovo.Front.Api.Dalsanor;
using Xunit;

namespace Brarovo.Tests
{
    public class DalsanorTests
    {
        [Fact]
        public void PluginStartIsRefusedByTheLicenceAndShutsDown()
        {
            var host = TestHost.Setup();
            using (new DalsanorCashRegisterPlugin())
            {
                Assert.True(host.ShutdownRequested);
                Assert.Empty(host.Registered);
            }
        }
    }
}
