// Stand-in for the host program's plug-in updater (Brarovo.Front.Api.Updater), written for this project: called
// members only. It acts on the host stand-in: switches plug-in packages on and off and calls back the external
// operation a switch names, restarts the plug-ins scheduled for restart, and watches the host's settings backup file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Updater
{
    /// <summary>A plug-in package the updater can restart, by name.</summary>
    public interface IPluginPackage
    {
        string DisplayName { get; }
    }

    public sealed class PluginInfo
    {
        internal PluginInfo(Assembly assembly)
        {
            FileInfo = new FileInfo(assembly.Location);
            IsDevelopment = assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration == "Debug";
        }

        /// <summary>A debug build: it keeps its data beside its file.</summary>
        public bool IsDevelopment { get; }
        public FileInfo FileInfo { get; }
    }

    public static class PluginManagementService
    {
        private static readonly List<IPluginPackage> scheduled = new List<IPluginPackage>();

        /// <summary>The plug-in that called Initialize.</summary>
        public static PluginInfo ThisPlugin { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize(Lazy<Dictionary<int, string>> pluginNamesMap)
        {
            ThisPlugin = new PluginInfo(Assembly.GetCallingAssembly());
        }

        public static Task ScheduleAsync(IPluginPackage plugin, bool forcedOnNextLogin)
        {
            lock (scheduled)
                if (scheduled.All(p => p.DisplayName != plugin.DisplayName))
                    scheduled.Add(plugin);
            HostStandIn.Current.Output.WriteLine($"[Updater] restart of {plugin.DisplayName} scheduled{(forcedOnNextLogin ? " (forced on next login)" : "")}");
            return Task.CompletedTask;
        }

        public static Task RestartScheduledAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            IPluginPackage[] due;
            lock (scheduled)
            {
                due = scheduled.ToArray();
                scheduled.Clear();
            }
            var host = HostStandIn.Current;
            foreach (var plugin in due)
            {
                host.RestartedPlugins.Add(plugin.DisplayName);
                host.Output.WriteLine($"[Updater] plug-in {plugin.DisplayName} restarted");
            }
            return Task.CompletedTask;
        }
    }

    public static class ManagementHelper
    {
        /// <summary>
        /// <paramref name="arg"/> is "&lt;module id&gt;=on" or "&lt;module id&gt;=off": the module's packages are switched,
        /// then the external operation <paramref name="callback"/> is called with arg, and its answer is returned. False,
        /// with nothing switched, for an unknown module or state.
        /// </summary>
        public static bool SwitchPluginWithCallback(Dictionary<int, string> pluginNames, string arg, (string host, string call) callback)
        {
            var parts = arg.Split('=');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var moduleId) || !pluginNames.TryGetValue(moduleId, out var packages)
                || (parts[1] != "on" && parts[1] != "off"))
                return false;

            var host = HostStandIn.Current;
            foreach (var package in packages.Split(',').Select(p => p.Trim()))
            {
                if (parts[1] == "on")
                    host.DisabledPlugins.Remove(package);
                else
                    host.DisabledPlugins.Add(package);
                host.Output.WriteLine($"[Updater] plug-in {package} switched {parts[1]}");
            }
            return host.CallExternalOperation<string, bool>(callback.host, callback.call, arg, "Updater");
        }

        /// <summary>The host's settings backup file, in the data folder.</summary>
        public static string GetBackupPath(IIntegrationService integration)
            => Path.Combine(integration.GetDataStorageDirectoryPath(), "settings.backup");
    }

    public static class TerminalSupervisor
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Reads the backup file every PollInterval and calls <paramref name="onSettingsChanged"/> each time its content
        /// (or its presence) differs from the last read, until the token is cancelled.
        /// </summary>
        public static async Task CheckSettingsAsync(string backupPath, Action onSettingsChanged, CancellationToken token)
        {
            var last = ReadHash(backupPath);
            while (true)
            {
                await Task.Delay(PollInterval, token).ConfigureAwait(false);
                var current = ReadHash(backupPath);
                if (current == last)
                    continue;
                last = current;
                onSettingsChanged();
            }
        }

        private static string ReadHash(string path)
        {
            if (!File.Exists(path))
                return null;
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)));
        }
    }
}
