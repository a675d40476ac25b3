/*
 * Two start-up helpers. One adds a SQL Server Compact 4.0 provider row to the in-memory
 * system.data provider table, so a provider lookup by that invariant name can find it. The other
 * redirects a storage path into SysWOW64 when a 32-bit process runs on 64-bit Windows, creating
 * the directories it needs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.FiskalyService
{
    class SQL40
    {
		public static void Initialize()
		{
			try
            {
                string invariantCode = "Microsoft SQL Server Compact Data Provider 4.0";
                string invariantName = "System.Data.SqlServerCe.3.5";
                string description = ".NET Framework Data Provider for Microsoft SQL Server Compact";
                string type = "System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";

                // The section is changed only when it loads as a DataSet with at least one table;
                // otherwise nothing is added, but success is still logged.
                DataSet cfg = ConfigurationManager.GetSection("system.data") as DataSet;
                if (cfg != null && cfg.Tables.Count > 0)
                {
                    DataTable tDataProviders = cfg.Tables[0];
                    foreach (DataRow row in tDataProviders.Rows)
                    {
                        if (row["InvariantName"] as string == invariantName)
                        {
                            tDataProviders.Rows.Remove(row);
                            // The loop stops right after the removal, since changing the row
                            // collection while enumerating it would break the foreach.
                            break;
                        }
                    }
                    // Values follow the provider table's column order: name, description,
                    // invariant name, assembly-qualified type.
                    tDataProviders.Rows.Add(new object[4]
                    {
            invariantCode,
            description,
            invariantName,
            type
                    });
                }
                PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 connected");
            }
            catch (ConstraintException ex)
            {
                PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 not connected");
            }
        }

        public static string EnsureStoragePath(string storagePath)
        {
            // Only a 32-bit process on 64-bit Windows is rewritten; every other caller gets
            // storagePath back unchanged, and no directories are created.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                string[] directories = storagePath.Split(Path.DirectorySeparatorChar)
                    .Select(s => s.ToLower() == "system32" ? "SysWOW64" : s).ToArray();

                // The check is case-sensitive, so a segment already spelled SysWOW64 also enters
                // this branch.
                if (directories.Contains("SysWOW64"))
                {
                    var result = string.Empty;
                    var isFirst = true;

                    foreach (var directory in directories)
                    {
                        // The first segment needs at least two characters. A separator is inserted
                        // after them so that C: becomes the root C:\ rather than a drive-relative
                        // path. For example, C:\Windows\System32\Data becomes
                        // C:\Windows\SysWOW64\Data, with each missing level created along the way.
                        result = Path.Combine(result, isFirst ? directory.Insert(2, Path.DirectorySeparatorChar.ToString()) : directory);
                        if (isFirst) isFirst = false;

                        if (!Directory.Exists(result))
                        {
                            PluginContext.Log.InfoFormat("Creating '{0}'", result);
                            Directory.CreateDirectory(result);
                        }
                    }

                    return string.Join(Path.DirectorySeparatorChar.ToString(), directories);
                }
            }

            return storagePath;
        }
    }
}
