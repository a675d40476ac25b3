// FrontHost driver for part 005 (Configurator): calls the plug-in's external operations as another plug-in would,
// changes the host's settings backup, and, behind the licence (remote configuration needs module 21058501), runs
// configuration rounds against the settings cloud stand-in (started by the README command).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Configurator;
using Brarovo.Front.Api.Configurator.Extensions;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FrontHost
{
    public static class ConfiguratorDriver
    {
        private const string Namespace = "PluginsConfigurator.v1";

        public static void Run(JObject input, HostStandIn host, TextReader answers)
        {
            // The plug-in traces the configuration states.
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
            host.Terminal = input["terminal"]?.ToObject<Terminal>() ?? host.Terminal;
            host.TerminalsGroup = input["terminalsGroup"]?.ToObject<TerminalsGroup>() ?? host.TerminalsGroup;
            host.OrganizationFingerprint = input["fingerprint"]?.ToObject<byte[]>() ?? host.OrganizationFingerprint;

            foreach (var modules in input["catalogue"] ?? new JArray())
                Print("GetPluginsCatalog", modules, host.CallExternalOperation<int[], Dictionary<int, string>>(Namespace, "GetPluginsCatalog", modules.ToObject<int[]>()));
            foreach (var modules in input["legacy"] ?? new JArray())
                foreach (var operation in new[] { "GetPluginNamesDictionary", "GetPluginRegisteredNamesCatalog" })
                    Print(operation, modules, host.CallExternalOperation<int[], Dictionary<int, string>>(Namespace, operation, modules.ToObject<int[]>()));

            // The callback endpoint, registered as another plug-in would.
            using (host.RegisterExternalOperation<string, bool>((string)input["callback"]?["namespace"], (string)input["callback"]?["name"],
                       r => { Console.WriteLine($"== callback from {r.caller}: {r.request}"); return true; }))
                foreach (var item in input["switch"] ?? new JArray())
                    try
                    {
                        Print("SwitchPluginWithCallback", item, host.CallExternalOperation<(string, string), bool>(Namespace, "SwitchPluginWithCallback", ((string)item["arg"], (string)item["endpoint"])));
                    }
                    catch (Exception e)
                    {
                        Print("SwitchPluginWithCallback", item, $"{e.GetType().Name}: {e.Message}");
                    }

            var backup = ManagementHelper.GetBackupPath(host);
            foreach (var content in input["backup"] ?? new JArray())
            {
                File.WriteAllText(backup, (string)content);
                Console.WriteLine($"== settings backup {backup} written: {content}");
                Thread.Sleep(1500);
            }

            RemoteConfiguration(input, host);
        }

        /// <summary>
        /// Behind the licence: the rounds of the worker's engine, each report handled by the plug-in's own handler, and
        /// the worker's log-out handling (scheduled restarts 10 s after a log-out, unless a log-in comes first).
        /// </summary>
        private static void RemoteConfiguration(JObject input, HostStandIn host)
        {
            var configDir = PluginManagementService.ThisPlugin.IsDevelopment
                ? PluginManagementService.ThisPlugin.FileInfo.DirectoryName
                : host.GetDataStorageDirectoryPath();
            Console.WriteLine($"== remote configuration into {configDir}");
            var handle = typeof(PluginsConfigurator).GetMethod("HandleSettingsUpdateChange", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (JObject settings in input["settingsRounds"] ?? new JArray())
            {
                var body = JsonConvert.SerializeObject(new { Fingerprints = Fingerprint(host), TerminalId = host.Terminal.Id, Settings = settings });
                using (var client = new HttpClient())
                    client.PutAsync("http://127.0.0.1:18084/api/front/terminal_settings", new StringContent(body)).Result.EnsureSuccessStatusCode();
                Console.WriteLine($"== settings cloud holds: {settings.ToString(Formatting.None)}");

                var reports = new Reports(report => handle.Invoke(null, new object[] { report.Item1, report.Item2 }));
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (var manager = new ConfigManager(configDir))
                {
                    reports.Reported = count => { if (count == settings.Count) cts.Cancel(); };
                    manager.ConfigurePluginsAsync(reports, cts.Token).WithExceptionsHandler().Wait();
                }
            }

            // The log-out/log-in deferred restart is subscribed inside the licence-gated worker (module 21058501), which
            // the licence stand-in never lets run: it is followed through the code, not run.
        }

        /// <summary>The fingerprint as the plug-in sends it: lowercase hex, ';', the terminal group id.</summary>
        private static string Fingerprint(HostStandIn host)
            => string.Concat(host.OrganizationFingerprint.Select(b => b.ToString("x2"))) + ";" + host.TerminalsGroup.Id;

        private static void Print(string operation, JToken request, object answer)
            => Console.WriteLine($"== {operation} {request.ToString(Formatting.None)} -> {JsonConvert.SerializeObject(answer)}");

        private sealed class Reports : IProgress<(PluginConfigurationState, PluginDeploymentInfo)>
        {
            private readonly Action<(PluginConfigurationState, PluginDeploymentInfo)> handle;
            private int count;
            public Reports(Action<(PluginConfigurationState, PluginDeploymentInfo)> handle) { this.handle = handle; }
            public Action<int> Reported;

            public void Report((PluginConfigurationState, PluginDeploymentInfo) value)
            {
                Console.WriteLine($"== {value.Item2.DisplayName}: {value.Item1}");
                handle(value);
                Reported(++count);
            }
        }
    }
}
