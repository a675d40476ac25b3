using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Configurator;
using Brarovo.Front.Api.Configurator.Extensions;
using Brarovo.Front.Api.Configurator.Properties;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement;
using Newtonsoft.Json;
using StandInServers;
using Xunit;

namespace Brarovo.Tests
{
    public class ConfiguratorTests
    {
        private const string Namespace = "PluginsConfigurator.v1";

        /// <summary>
        /// Calls the operations the same way another plug-in would, through the host's external
        /// operation namespace.
        /// </summary>
        private static Dictionary<int, string> Catalogue(HostStandIn host, string operation, int[] modules)
            => host.CallExternalOperation<int[], Dictionary<int, string>>(Namespace, operation, modules);

        private static bool Switch(HostStandIn host, string arg, string endpoint)
            => host.CallExternalOperation<(string, string), bool>(Namespace, "SwitchPluginWithCallback", (arg, endpoint));

        [Fact]
        public void CatalogueAnswersTheGivenModulesOrAll()
        {
            var host = TestHost.Setup();
            using (new PluginsConfigurator())
            {
                // Four operations are registered while the plug-in lives; disposing it removes
                // every one.
                Assert.Equal(4, host.Registered.Count);
                // A duplicate id gives one entry, and an unknown id such as 999 is dropped without
                // error.
                Assert.Equal(new Dictionary<int, string> { [21041318] = "Brarovo.Front.Api.Dalsanor" },
                    Catalogue(host, "GetPluginsCatalog", new[] { 21041318, 21041318, 999 }));
                var all = Catalogue(host, "GetPluginsCatalog", new int[0]);
                Assert.Equal(7, all.Count);
                // A null list and an empty list both return the full catalogue, as the very same
                // dictionary instance.
                Assert.Same(all, Catalogue(host, "GetPluginsCatalog", null));
            }
            Assert.Empty(host.Registered);
        }

        [Fact]
        public void LegacyListsGiveOnlyTheUpdaterAssistantsNamesStartingWithALetter()
        {
            var host = TestHost.Setup();
            using (var plugin = new PluginsConfigurator())
            {
                // The legacy lists answer only for the updater assistants module, 21035101.
                var expected = new Dictionary<int, string> { [21035101] = "Brarovo.Front.Api.Configurator,Brarovo.Front.Api.Updater" };
                Assert.Equal(expected, Catalogue(host, "GetPluginNamesDictionary", null));
                Assert.Equal(expected, Catalogue(host, "GetPluginRegisteredNamesCatalog", new[] { 21035101, 21041318 }));
                // Asked only about another module, the legacy list is empty.
                Assert.Empty(Catalogue(host, "GetPluginNamesDictionary", new[] { 21041318 }));

                // The name map is replaced by reflection to feed malformed names in.
                typeof(PluginsConfigurator).GetField("pluginNamesMap", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin,
                    new Lazy<Dictionary<int, string>>(() => new Dictionary<int, string> { [21035101] = " A, 2B ,,C", [1] = "D" }));
                // Names are trimmed, empty ones and ones starting with a non-letter ("2B") are
                // dropped, and module 1 is left out.
                Assert.Equal("A,C", Catalogue(host, "GetPluginNamesDictionary", null)[21035101]);
            }
        }

        [Fact]
        public void SwitchPluginSwitchesItsPackagesAndCallsTheEndpointBack()
        {
            var host = TestHost.Setup();
            var callbacks = new List<(string, string)>();
            using (new PluginsConfigurator())
            using (host.RegisterExternalOperation<string, bool>("Watcher.v1", "Switched", r => { callbacks.Add((r.request, r.caller)); return true; }))
            {
                // The endpoint may be given as "/namespace/operation/" or as
                // "namespace|operation"; the callback sees the caller as "Updater".
                Assert.True(Switch(host, "21041318=off", "/Watcher.v1/Switched/"));
                Assert.Equal(new[] { "Brarovo.Front.Api.Dalsanor" }, host.DisabledPlugins);
                Assert.True(Switch(host, "21041318=on", "Watcher.v1|Switched"));
                Assert.Empty(host.DisabledPlugins);
                Assert.Equal(new[] { ("21041318=off", "Updater"), ("21041318=on", "Updater") }, callbacks);

                // An endpoint without a namespace throws before any package is switched.
                var error = Assert.Throws<ArgumentException>(() => Switch(host, "21041318=off", "/Switched/"));
                Assert.Equal("Invalid external operation endpoint: Switched", error.Message);
                Assert.Empty(host.DisabledPlugins);
            }
        }

        [Fact]
        public void ChangedSettingsBackupWarnsThatARestartIsRequired()
        {
            var host = TestHost.Setup();
            var backup = ManagementHelper.GetBackupPath(host);
            File.WriteAllText(backup, "<settings a=\"1\" />");
            using (new PluginsConfigurator())
            {
                // The unchanged backup raises no message, even after a wait.
                Thread.Sleep(700);
                Assert.Empty(host.Messages);
                File.WriteAllText(backup, "<settings a=\"2\" />");
                Assert.True(SpinWait.SpinUntil(() => host.Messages.Contains(Resources.RestartRequiedOnSettingsChangeMessage), 5000));
            }
        }

        private sealed class Reports : List<(PluginConfigurationState State, PluginDeploymentInfo Plugin)>, IProgress<(PluginConfigurationState, PluginDeploymentInfo)>
        {
            public Action Reported;
            public void Report((PluginConfigurationState, PluginDeploymentInfo) value) { Add(value); Reported(); }
        }

        /// <summary>One round of the engine, cancelled once it has reported <paramref name="count"/> plug-ins.</summary>
        private static Reports Round(string configDir, int count)
        {
            var reports = new Reports();
            using (var cts = new CancellationTokenSource())
            using (var manager = new ConfigManager(configDir))
            {
                // The round is cancelled once it has reported count plug-ins, so it ends canceled
                // rather than faulted.
                reports.Reported = () => { if (reports.Count == count) cts.Cancel(); };
                var round = manager.ConfigurePluginsAsync(reports, cts.Token);
                // The handler lets Wait return for the canceled task instead of throwing.
                Assert.True(round.WithExceptionsHandler().Wait(10000));
                Assert.True(round.IsCanceled);
            }
            return reports;
        }

        private static void PutSettings(HostStandIn host, object settings)
        {
            // "0aff" is the hex of the fingerprint bytes set in the test; the terminal group id
            // follows after ";".
            var body = JsonConvert.SerializeObject(new { Fingerprints = "0aff;" + host.TerminalsGroup.Id, TerminalId = host.Terminal.Id, Settings = settings });
            using (var client = new HttpClient())
                client.PutAsync("http://127.0.0.1:18084/api/front/terminal_settings", new StringContent(body)).Result.EnsureSuccessStatusCode();
        }

        [Fact]
        public async Task ConfigurationRoundWritesChangedSettingsAndSchedulesOnlyTheirPluginForRestart()
        {
            var host = TestHost.Setup();
            host.OrganizationFingerprint = new byte[] { 0x0A, 0xFF };
            var dir = host.GetDataStorageDirectoryPath();
            using (new TerminalSettingsServer().Start())
            {
                PutSettings(host, new { A = new { x = "1" }, B = new { y = "2" } });
                // In the first round both plug-ins' settings are new, so both need a restart.
                Assert.Equal(new[] { "NeedRestart A", "NeedRestart B" }, Round(dir, 2).Select(r => $"{r.State} {r.Plugin.DisplayName}"));

                PutSettings(host, new { A = new { x = "3" }, B = new { y = "2" } });
                var second = Round(dir, 2);
                // Only A's value changed, so B reports NoChange.
                Assert.Equal(new[] { "NeedRestart A", "NoChange B" }, second.Select(r => $"{r.State} {r.Plugin.DisplayName}"));
                Assert.Equal("3", JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dir, "A.settings.json")))["x"]);

                // The private handler is called directly with each report; only A, which needs a
                // restart, gets scheduled.
                var handle = typeof(PluginsConfigurator).GetMethod("HandleSettingsUpdateChange", BindingFlags.NonPublic | BindingFlags.Static);
                foreach (var report in second)
                    handle.Invoke(null, new object[] { report.State, report.Plugin });
                await PluginManagementService.RestartScheduledAsync(CancellationToken.None);
                Assert.Equal(new[] { "A" }, host.RestartedPlugins);
            }
        }

        [Fact]
        public async Task ExceptionsHandlerPicksAnActionPerExceptionAndNeverFaultsNorCancels()
        {
            var seen = new ConcurrentQueue<string>();
            // An action is picked for each exception and run once.
            Func<Exception, Action> pick = e => e switch
            {
                NotSupportedException _ => () => seen.Enqueue("warn"),
                _ => () => seen.Enqueue("error")
            };
            var tasks = new[]
            {
                Task.FromException(new NotSupportedException()).WithExceptionsHandler(pick),
                Task.FromException(new InvalidOperationException()).WithExceptionsHandler(pick),
                Task.FromCanceled(new CancellationToken(true)).WithExceptionsHandler(pick),
                Task.FromException(new InvalidOperationException()).WithExceptionsHandler(e => throw e),
                Task.FromException(new InvalidOperationException()).WithExceptionsHandler(),
            };
            // Every task below completes, including the canceled one and the one whose handler
            // throws.
            await Task.WhenAll(tasks);
            Assert.All(tasks, t => Assert.Equal(TaskStatus.RanToCompletion, t.Status));
            // The cancellation and the throwing handler run no action, so only two entries are
            // recorded.
            Assert.Equal(new[] { "error", "warn" }, seen.OrderBy(s => s));
        }
    }
}
