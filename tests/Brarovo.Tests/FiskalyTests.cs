using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.FiskalyService;
using Xunit;

namespace Brarovo.Tests
{
    public class FiskalyTests
    {
        /// <summary>
        /// The plug-in's start: it loads its settings, sets up SQL CE and builds its cash register factory, whose
        /// registration the licence refuses; the plug-in then stays loaded with nothing registered.
        /// </summary>
        [Fact]
        public void PluginStartBuildsTheFactoryAndIsRefusedByTheLicence()
        {
            var output = new StringWriter();
            var host = TestHost.Setup(output);
            using (new FiskalyPlugin())
            {
                Assert.Empty(host.Registered);
                Assert.Contains("is not licensed", output.ToString());
                Assert.DoesNotContain("was successfully registered", output.ToString());
                Assert.Equal(new[] { "Brarovo Restaurant" }, FiskalyPlugin.pluginSettings.Header1Report);
            }

            var defaults = new FiskalyFactory().DefaultDeviceSettings;
            Assert.Equal("Fiskaly Service (V2Sign)", defaults.Code);
            Assert.Equal(11, defaults.Settings.Count);
            Assert.Equal("Master", defaults.Settings.OfType<DeviceCustomEnumSetting>().Single().Values.Single(v => v.IsDefault).Label);
        }
    }
}
