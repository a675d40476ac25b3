/*
 * Hosts the configurator as a front plugin. On construction it hooks assembly probing, hands the
 * lazily loaded module-id-to-package-name map to PluginManagementService, registers four external
 * operations that read that map or switch plugins, and starts two background tasks: a settings
 * check and remote plugin configuration. Remote configuration feeds each plugin's resulting state
 * into HandleSettingsUpdateChange, which schedules restarts and, when enabled, shows UI notices,
 * while user login changes cancel or start a delayed scheduled restart. Every registration and the
 * validation token source go onto one stack, and Dispose cancels both tasks, waits briefly, then
 * disposes that stack in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.Configurator.Extensions;
using Brarovo.Front.Api.Configurator.Support;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement;
using Trace = System.Diagnostics.Trace;
using Resources = Brarovo.Front.Api.Configurator.Properties.Resources;

namespace Brarovo.Front.Api.Configurator
{
    public sealed class PluginsConfigurator : IFrontPlugin
    {
        /// <summary>
        /// Upper bound for the single wait in Dispose on both background tasks together; after 9
        /// seconds disposal continues even if they are still running.
        /// </summary>
        private static readonly TimeSpan PluginGracefulShutdownPeriod = TimeSpan.FromSeconds(9);
        /// <summary>
        /// The only module id the two legacy name operations ever return.
        /// </summary>
        private const int UpdaterAssistantPluginModuleId = 21035101;

        private static class ExternalOperationsNames
        {
            public static class PluginsConfigurator
            {
                public const string Namespace = "PluginsConfigurator.v1";

                public static class Operations
                {
                    public const string GetPluginNamesDictionary = "GetPluginNamesDictionary";
                    public const string GetPluginRegisteredNamesCatalog = "GetPluginRegisteredNamesCatalog";
                    public const string SwitchPluginWithCallback = "SwitchPluginWithCallback";
                    public const string GetPluginsCatalog = "GetPluginsCatalog";
                }
            }
        }

        /// <summary>
        /// Filled by the constructor in registration order; being a stack, Dispose releases the
        /// last registration first.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        /// <summary>
        /// Loaded once, on first access to Value; Lazy's default mode also makes concurrent first
        /// accesses share one load.
        /// </summary>
        private readonly Lazy<Dictionary<int, string>> pluginNamesMap = new Lazy<Dictionary<int, string>>(LoadPluginMap);

        private readonly Task worker;
        private readonly CancellationTokenSource workerTaskCancellation = new CancellationTokenSource();

        private readonly Task validatorWorker;
        private readonly CancellationTokenSource ctsValidation = new CancellationTokenSource();

        public PluginsConfigurator()
        {
            // To make project DLLs resolvable:
            EnableAssemblyResolution(Path.GetDirectoryName(GetType().Assembly.Location));

            // Passes the Lazy itself rather than its Value, so this line alone does not read the
            // manifest.
            PluginManagementService.Initialize(pluginNamesMap);

            subscriptions.Push(
                PluginContext.Operations.RegisterExternalOperation<int[], Dictionary<int, string>>(
                    ExternalOperationsNames.PluginsConfigurator.Namespace,
                    ExternalOperationsNames.PluginsConfigurator.Operations.GetPluginNamesDictionary,
                    (r) => GetPluginNamesByModuleIdLegacyStub(r.request)));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<int[], Dictionary<int, string>>(
                ExternalOperationsNames.PluginsConfigurator.Namespace,
                ExternalOperationsNames.PluginsConfigurator.Operations.GetPluginRegisteredNamesCatalog,
                (r) => GetPluginNamesByModuleIdLegacyStub(r.request)));

            // The endpoint string is split by ParseEndpoint into host and call before switching; a
            // malformed endpoint throws ArgumentException inside this handler.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<(string arg, string endpoint), bool>(
                ExternalOperationsNames.PluginsConfigurator.Namespace,
                ExternalOperationsNames.PluginsConfigurator.Operations.SwitchPluginWithCallback,
                (arg) => ManagementHelper.SwitchPluginWithCallback(pluginNamesMap.Value, arg.request.arg, ParseEndpoint(arg.request.endpoint))));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<int[], Dictionary<int, string>>(
                ExternalOperationsNames.PluginsConfigurator.Namespace,
                ExternalOperationsNames.PluginsConfigurator.Operations.GetPluginsCatalog,
                (r) => GetPluginNamesByModuleId(r.request)));

            // Pushed so the validation token source is disposed together with the registrations.
            subscriptions.Push(ctsValidation);
            validatorWorker =
                TerminalSupervisor.CheckSettingsAsync(
                        ManagementHelper.GetBackupPath(PluginContext.Integration),
                        () => PluginContext.Operations.AddWarningMessage(Resources.RestartRequiedOnSettingsChangeMessage),
                        ctsValidation.Token)
                    .WithExceptionsHandler();

            // NotSupportedException is reported as a warning saying remote configuration is
            // disabled; anything else is logged as an error.
            worker = RemoteConfigurePluginsAsync(workerTaskCancellation.Token)
                .WithExceptionsHandler(e => e switch
                {
                    NotSupportedException _ => () => PluginContext.Log.Warn($"Remote plugin configuration is disabled ({e.Message})."),
                    _ => () => PluginContext.Log.Error("Remote configuration unexpected error:", e)
                });
        }

        public void Dispose()
        {
            // Both tasks are cancelled before the one bounded wait so they can wind down in
            // parallel.
            workerTaskCancellation.Cancel();
            ctsValidation.Cancel();
            Task.WaitAll(new[] { validatorWorker, worker }, PluginGracefulShutdownPeriod);

            while (subscriptions.Any())
            {
                var disposable = subscriptions.Pop();
                try
                {
                    disposable.Dispose();
                }
                // Client has disconnected.
                catch (RemotingException) { }
            }

            PluginContext.Log.Info("Shutdown.");
        }

        /// <summary>
        /// Null or empty input returns the cached map instance itself, not a copy. Otherwise
        /// Intersect drops ids missing from the map and repeats, so requesting [5, 5, 9] when only
        /// 5 is known yields a single entry for 5.
        /// </summary>
        private Dictionary<int, string> GetPluginNamesByModuleId(int[] modules)
        {
            var isAllModulesRequested = modules == null || modules.Length == 0;

            var pluginMap = pluginNamesMap.Value;
            return isAllModulesRequested
                ? pluginMap
                : modules.Intersect(pluginMap.Keys).ToDictionary(id => id, id => pluginMap[id]);
        }

        /// <summary>
        /// Keeps only the updater assistant's entry and cleans its comma-separated value: empty
        /// pieces are dropped, each piece is trimmed, only those starting with a letter are kept,
        /// and the rest are rejoined with bare commas, so "Alpha, Beta, 2Gamma" becomes
        /// "Alpha,Beta".
        /// </summary>
        private Dictionary<int, string> GetPluginNamesByModuleIdLegacyStub(int[] modules)
        {
            return GetPluginNamesByModuleId(modules)
                .Where(kvp => kvp.Key == UpdaterAssistantPluginModuleId)
                .ToDictionary(kvp => kvp.Key, kvp =>
                {
                    IEnumerable<string> pluginNames =
                        kvp.Value
                            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim())
                            .Where(s => char.IsLetter(s[0]));

                    return String.Join(','.ToString(), pluginNames);
                });
        }

        /// <summary>
        /// Separators at either end are trimmed first, then the string is cut at its last
        /// separator: "/Ns.v1.Op/" becomes host "Ns.v1" and call "Op". A string with no inner
        /// separator throws ArgumentException.
        /// </summary>
        private static (string host, string call) ParseEndpoint(string endpoint)
        {
            var splitters = new[] { '.', '/', '|', ',' };

            endpoint = endpoint.Trim(splitters);
            var i = endpoint.LastIndexOfAny(splitters);
            return i < 0
                ? throw new ArgumentException("Invalid external operation endpoint: " + endpoint)
                : (host: endpoint.Remove(i), call: endpoint.Substring(i + 1));
        }

        /// <summary>
        /// Reads the embedded plugins.json resource, looked up in the namespace of
        /// PluginsConfigurator, as a module id to package name map; a JSON null gives an empty map.
        /// The pairs are logged as a tab-separated table before returning.
        /// </summary>
        internal static Dictionary<int, string> LoadPluginMap()
        {
            PluginContext.Log.Info("Loading plugin metadata from internal manifest...");

            var settings = new JsonSerializerSettings();
            using (var stream = typeof(PluginsConfigurator).Assembly.GetManifestResourceStream(typeof(PluginsConfigurator), "plugins.json"))
            using (var reader = new StreamReader(stream))
            {
                var result = JsonConvert.DeserializeObject<Dictionary<int, string>>(reader.ReadToEnd(), settings)
                             ?? new Dictionary<int, string>();

                var s = new StringBuilder();
                s.AppendLine("\tModule Id\tPlugin package name");
                s.AppendLine("\t==========\t===================");
                result.Aggregate(s, (builder, pair) => builder.AppendLine($"\t{pair.Key}\t{pair.Value}"));
                PluginContext.Log.Info($"Loaded plugin metadata for:{Environment.NewLine}{s}");

                return result;
            }
        }

        /// <summary>
        /// Adds assembly resolution to <paramref name="probePath"/> folder path on AppDomain.AssemblyResolve event raised.
        /// </summary>
        private static void EnableAssemblyResolution(string probePath)
        {
            // Seeded with the assemblies already loaded, keyed by full name, so those requests
            // never touch the disk. Generated assemblies can share a full name; the first one is kept.
            var asmCache = AppDomain.CurrentDomain.GetAssemblies().GroupBy(assembly => assembly.FullName).ToDictionary(group => group.Key, group => group.First());

            // Lookup order is the cache by requested full name, then a <Name>.dll probe in the
            // requesting assembly's folder (or this assembly's folder when the requester is null
            // or dynamic), then probePath. A found file is loaded only if
            // ReferenceMatchesDefinition accepts it against the request, and is cached under the
            // requested name; otherwise null leaves resolution to other handlers or failure.
            AppDomain.CurrentDomain.AssemblyResolve += (b, args) =>
            {
                if (asmCache.TryGetValue(args.Name, out var found))
                    return found;

                var asmName = new AssemblyName(args.Name);
                IEnumerable<string> GetDirs()
                {
                    var path = args.RequestingAssembly != null && !args.RequestingAssembly.IsDynamic
                        ? args.RequestingAssembly.Location
                        : Assembly.GetExecutingAssembly().Location;

                    // An assembly loaded from memory can report an empty Location, in which case
                    // only probePath is probed.
                    if (!string.IsNullOrEmpty(path))
                        yield return Path.GetDirectoryName(path);

                    yield return probePath; // module's folder
                }
                string GetModuleFilename(string dir) => Path.Combine(dir, asmName.Name + ".dll");

                var expectedFile = GetDirs().Select(GetModuleFilename).FirstOrDefault(File.Exists);
                if (expectedFile != null)
                {
                    var asmRef = AssemblyName.GetAssemblyName(expectedFile);
                    if (AssemblyName.ReferenceMatchesDefinition(asmRef, asmName))
                    {
                        Assembly asm = Assembly.Load(asmRef);
                        asmCache.Add(args.Name, asm);
                        return asm;
                    }
                }

                return null;
            };
        }

        /// <summary>
        /// License feature that must be enabled for remote configuration to run at all.
        /// </summary>
        internal const int ModuleLicenseKey = 21058501;
        /// <summary>
        /// True while a user is logged in; set by the login subscription and read when deciding
        /// whether restart notices are shown.
        /// </summary>
        private static bool isUnlocked = false;

        private static async Task RemoteConfigurePluginsAsync(CancellationToken token)
        {
            if (!PluginContext.Licensing.IsEnabled(ModuleLicenseKey))
                return;

            // Development builds keep config beside the plugin file; production uses the shared
            // data storage directory.
            var configDir = PluginManagementService.ThisPlugin.IsDevelopment
                ? PluginManagementService.ThisPlugin.FileInfo.DirectoryName : // Local for development
                PluginContext.Integration.GetDataStorageDirectoryPath(); // Shared for production

            // The manager lives until ConfigurePluginsAsync finishes or is cancelled, then is
            // disposed.
            using (var mgr = new ConfigManager(configDir))
            {
                var cts = new CancellationTokenSource();

                // A login swaps in a fresh token source and cancels the old one, aborting any
                // pending delayed restart. A logout starts a task that waits 10 seconds and then
                // runs the scheduled restarts, unless a later login cancels it first.
                PluginContext.Notifications.CurrentUserChanged.Subscribe(user =>
                {
                    isUnlocked = user != null;
                    if (isUnlocked)
                    {
                        var previous = Interlocked.Exchange(ref cts, new CancellationTokenSource());
                        previous.Cancel();
                        previous.Dispose();
                    }
                    else
                    {
                        Task.Run(async () =>
                        {
                            await Task.Delay(TimeSpan.FromSeconds(10), cts.Token).ConfigureAwait(false);
                            await PluginManagementService.RestartScheduledAsync(cts.Token).ConfigureAwait(false);
                        }, cts.Token).WithExceptionsHandler();
                    }
                }, token);
                // Progress<T> posts each reported plugin state to the synchronization context
                // captured here, or to the thread pool if there is none, where
                // HandleSettingsUpdateChange acts on it.
                await mgr.ConfigurePluginsAsync(
                    new Progress<(PluginConfigurationState state, PluginDeploymentInfo)>(
                        args => HandleSettingsUpdateChange(args.state, args.Item2)),
                    token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// NeedRestart schedules a normal restart and NeedForcedRestartOnNextLogin a forced one,
        /// each with a notice only while a user is logged in. Both postponed states always prepare
        /// a warning with the pending reason appended, NoChange only traces, and an unknown state
        /// throws.
        /// </summary>
        private static void HandleSettingsUpdateChange(PluginConfigurationState state, PluginDeploymentInfo plugin)
        {
            // UI notices appear only when this variable is exactly "1"; otherwise states are just
            // traced.
            var traceUiEnabled = Environment.GetEnvironmentVariable("_CONFIGURATOR_ENABLE_NOTIFICATIONS") == "1";
            var operations = PluginContext.Operations;
            string message = string.Empty;
            Action<string, string, TimeSpan?> displayUINotification = null;

            switch (state)
            {
                case PluginConfigurationState.NoChange:
                    Trace.TraceInformation($"Configuration data for plugin '{plugin.DisplayName}' is not changed. Restart not required.");
                    break;
                case PluginConfigurationState.NeedRestart:
                    displayUINotification = isUnlocked ? operations.AddNotificationMessage : null;
                    message = string.Format(Resources.PluginReconfiguredWithDefferedRestartMessage, plugin.DisplayName);
                    PluginManagementService.ScheduleAsync(plugin, false); // assuming that plugin is already updated
                    break;
                case PluginConfigurationState.NeedForcedRestartOnNextLogin:
                    displayUINotification = isUnlocked ? operations.AddWarningMessage : null;
                    message = string.Format(Resources.PluginReconfiguredWithForcedRestartMessage, plugin.DisplayName);
                    PluginManagementService.ScheduleAsync(plugin, true); // assuming that plugin is already updated
                    break;
                case PluginConfigurationState.PostponedAwaitingConfigEngineUpdate:
                case PluginConfigurationState.PostponedAwaitingPluginUpdate:
                    displayUINotification = operations.AddWarningMessage;
                    message = string.Format(Resources.PluginConfigurationPostponedMessage, plugin.DisplayName);
                    // The inner default cannot be reached here, since only the two postponed
                    // states enter this case.
                    message += state switch
                    {
                        PluginConfigurationState.PostponedAwaitingConfigEngineUpdate =>
                            Resources.PendingConfigEngineUpdateMessage,
                        PluginConfigurationState.PostponedAwaitingPluginUpdate =>
                            Resources.PendingPluginUpdateMessage,
                        _ => String.Empty
                    };
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(state), state, null);
            }

            if (displayUINotification is object && traceUiEnabled)
                displayUINotification(message, "Configurator", TimeSpan.FromSeconds(15));

            Trace.TraceInformation($"Plugin '{plugin.DisplayName}' configuration state: {state}");
        }
    }
}
