using System;
using System.IO;
using Brarovo.Front.Api;
using Xunit;

// PluginContext is static, as in the host: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Tests
{
    /// <summary>A fresh host stand-in on a temporary data folder, as the host gives each plug-in.</summary>
    internal static class TestHost
    {
        public static HostStandIn Setup(StringWriter output = null)
        {
            var dir = Path.Combine(Path.GetTempPath(), "brarovo-tests", Guid.NewGuid().ToString("N"));
            return HostStandIn.Setup(dir, output ?? new StringWriter());
        }
    }
}
