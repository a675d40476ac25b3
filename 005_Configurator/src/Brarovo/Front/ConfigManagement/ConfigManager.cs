using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Configurator.Support;

namespace Brarovo.Front.ConfigManagement
{
    /// <summary>
    /// Remote configuration engine: each round fetches the terminal settings and writes each plug-in's
    /// settings to "&lt;plug-in&gt;.settings.json" in the configuration folder.
    /// </summary>
    internal sealed class ConfigManager : IDisposable
    {
        private static readonly TimeSpan RoundInterval = TimeSpan.FromMinutes(5);

        private readonly string configDir;
        private readonly HttpClient client = new HttpClient();
        private readonly ISettingsProvider settingsProvider;

        public ConfigManager(string configDir)
        {
            this.configDir = configDir;
            settingsProvider = new CloudBasedSettingsProvider(client, PluginContext.Operations);
        }

        /// <summary>
        /// Runs a round at once and then every RoundInterval until the token is cancelled. A round
        /// without settings reports nothing.
        /// </summary>
        public async Task ConfigurePluginsAsync(IProgress<(PluginConfigurationState, PluginDeploymentInfo)> progress, CancellationToken token)
        {
            while (true)
            {
                var update = await settingsProvider.GetSettingsAsync(token).ConfigureAwait(false);
                foreach (var plugin in update ?? new SettingsUpdateInfo())
                    progress.Report((WriteSettings(plugin.Key, plugin.Value), new PluginDeploymentInfo(plugin.Key)));

                await Task.Delay(RoundInterval, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The file is rewritten only when its settings differ, and then the plug-in needs a restart.
        /// </summary>
        private PluginConfigurationState WriteSettings(string plugin, Dictionary<string, string> settings)
        {
            var path = Path.Combine(configDir, plugin + ".settings.json");
            var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            if (File.Exists(path) && File.ReadAllText(path) == json)
                return PluginConfigurationState.NoChange;

            Directory.CreateDirectory(configDir);
            File.WriteAllText(path, json);
            return PluginConfigurationState.NeedRestart;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
