using Brarovo.Front.Api.Updater;

namespace Brarovo.Front.ConfigManagement
{
    /// <summary>
    /// A plug-in package named in the terminal settings; the updater schedules its restart.
    /// </summary>
    internal sealed class PluginDeploymentInfo : IPluginPackage
    {
        public PluginDeploymentInfo(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }
}
