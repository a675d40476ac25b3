/*
 * Startup helpers for SQL Server Compact 4.0 and for storage paths of a 32-bit process on 64-bit
 * Windows. Initialize edits the provider table of the system.data configuration section so that
 * the listed invariant name maps to the 4.0 factory type. EnsureStoragePath swaps a system32
 * segment for SysWOW64 and creates each directory along the new path.
 */
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.FiskalyService
{
    class SQL40
    {

        public static void Initialize()
        {
            // ref: http://stackoverflow.com/questions/370156/change-sqlce-native-bitness
            try
            {
                const string vendor = @"Microsoft SQL Server Compact Data Provider 4.0";
                const string invariantname = @"System.Data.SqlServerCe.3.5";
                const string description = @".NET Framework Data Provider for Microsoft SQL Server Compact";
                const string type = @"System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";

                // When the section or its table is missing, nothing is changed, yet the
                // "connected" message is still logged.
                var parentConfig = ConfigurationManager.GetSection(@"system.data") as DataSet;
                if (parentConfig != null && parentConfig.Tables.Count > 0)
                {
                    var dt = parentConfig.Tables[0];
                    foreach (DataRow row in dt.Rows)
                    {
                        var invName = row[@"InvariantName"] as string;
                        if (invName == invariantname)
                        {
                            // The loop ends right after the removal, so enumeration does not
                            // continue over the changed rows.
                            dt.Rows.Remove(row);
                            break;
                        }
                    }
                    // Values follow the table's column order: name, description, invariant name,
                    // assembly-qualified factory type. A ConstraintException from this add is
                    // caught below and logged as not connected.
                    dt.Rows.Add(vendor, description, invariantname, type);
                }
                PluginContext.Log.Info($@"Microsoft SQL Server Compact Data Provider 4.0 connected");
            }
            catch (ConstraintException)
            {
                PluginContext.Log.Info($@"Microsoft SQL Server Compact Data Provider 4.0 not connected");
            }
        }

        public static string EnsureStoragePath(string storagePath)
        {
            // The path is rewritten only for a 32-bit process on a 64-bit OS; otherwise it is
            // returned as given.
            if (!Environment.Is64BitOperatingSystem || Environment.Is64BitProcess)
            {
                return storagePath;
            }

            // Matching is case-insensitive, so "C:\Windows\System32\data" becomes the segments
            // "C:", "Windows", "SysWOW64", "data".
            var segments = storagePath.Split(Path.DirectorySeparatorChar)
                .Select(s => s.ToLower() == "system32" ? "SysWOW64" : s).ToArray();

            // Without a system32 segment the input is returned unchanged.
            if (!segments.Contains("SysWOW64")) return storagePath;


            var path = string.Empty;
            var append = true;
            foreach (var seg in segments)
            {
                // The first segment gets a separator inserted at index 2, turning "C:" into "C:\"
                // so Combine builds a rooted path. A first segment shorter than two characters
                // makes Insert throw. For the example this creates, as needed, "C:\Windows", then
                // "C:\Windows\SysWOW64", then "C:\Windows\SysWOW64\data".
                path = Path.Combine(path, append ? seg.Insert(2, Path.DirectorySeparatorChar.ToString()) : seg);
                if (append)
                {
                    append = false;
                }

                if (!Directory.Exists(path))
                {
                    PluginContext.Log.InfoFormat("Creating '{0}'", path);
                    Directory.CreateDirectory(path);
                }
            }

            // Joined from the segments rather than from path, giving "C:\Windows\SysWOW64\data"
            // for the example.
            return string.Join(Path.DirectorySeparatorChar.ToString(), segments);
        }
    }
}
