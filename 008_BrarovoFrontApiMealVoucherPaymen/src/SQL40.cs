/*
 * Registers the SQL Server Compact 4.0 provider factory in the process's system.data provider
 * table under the 3.5 invariant name, so a lookup by that name gets the 4.0 factory. It also maps
 * System32 storage paths to SysWOW64 for 32-bit processes on 64-bit Windows, creating the folders
 * along the way.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin {
    internal static class SQL40 {
        public static void Initialize() {
            try {
                string name = "Microsoft SQL Server Compact Data Provider 4.0";
                string fakeInvariantName = "System.Data.SqlServerCe.3.5";
                string description = ".NET Framework Data Provider for Microsoft SQL Server Compact";
                string type =
                    "System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";
                // The first table of the section is the provider list; if the section is missing
                // or has no tables, nothing is registered.
                if (ConfigurationManager.GetSection("system.data") is DataSet systemData && systemData.Tables.Count > 0) {
                    DataTable providers = systemData.Tables[0];
                    foreach (DataRow provider in providers.Rows) {
                        // An existing row for the same invariant name is removed first, and break
                        // leaves the loop at once because the row collection has just changed.
                        if (provider["InvariantName"] as string == fakeInvariantName) {
                            providers.Rows.Remove(provider);
                            break;
                        }
                    }
                    providers.Rows.Add(name, description, fakeInvariantName, type);
                }
                PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 connected");
            }
            catch (ConstraintException) {
                PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 not connected");
            }
        }
        public static string EnsureStoragePath(this string storagePath) {
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess) {
                string[] storagePathParts = storagePath.Split(Path.DirectorySeparatorChar).Select(s =>
                    s.ToLower() == "system32" ? "SysWOW64" : s).ToArray();
                if (storagePathParts.Contains("SysWOW64")) {
                    string processedPath = string.Empty;
                    bool isFirstPart = true;
                    foreach (string storagePathPart in storagePathParts) {
                        processedPath = Path.Combine(processedPath,
                            isFirstPart ? storagePathPart.Insert(2, Path.DirectorySeparatorChar.ToString()) : storagePathPart);
                        if (isFirstPart) {
                            isFirstPart = false;
                        }
                        if (!Directory.Exists(processedPath)) {
                            PluginContext.Log.InfoFormat("Creating '{0}'", processedPath);
                            Directory.CreateDirectory(processedPath);
                        }
                    }
                    return string.Join(Path.DirectorySeparatorChar.ToString(), storagePathParts);
                }
            }
            return storagePath;
        }

    }
}
