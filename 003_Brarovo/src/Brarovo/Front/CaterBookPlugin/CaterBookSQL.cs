/*
 * Registers the SQL Server Compact ADO.NET provider at run time by editing the in-memory
 * DbProviderFactories table from the system.data configuration section. After this, the provider
 * can be resolved by its invariant name without a config entry.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using Brarovo.Front.Api;

namespace Brarovo.Front.CaterBookPlugin
{
    // SQL CE
    internal sealed class CaterBookSQL
    {
        public static void AddSQLCE40()
        {
            try
            {
                string name = "Microsoft SQL Server Compact Data Provider 4.0";
                string invariant = "System.Data.SqlServerCe.3.5";
                string description = ".NET Framework Data Provider for Microsoft SQL Server Compact";
                string type = "System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";
                var factory = ConfigurationManager.GetSection("system.data") as DataSet;
                if (factory != null && factory.Tables.Count > 0)
                {
                    var table = factory.Tables[0];
                    foreach (DataRow dr in table.Rows)
                    {
                        if (dr["InvariantName"] as string == invariant)
                        {
                            // Removing the existing row first keeps the Add below from clashing
                            // with a row for the same invariant name. The break must follow Remove
                            // at once, because changing Rows invalidates the foreach enumerator.
                            table.Rows.Remove(dr);
                            break;
                        }
                    }
                    // The values are positional and follow the table's columns: name, description,
                    // invariant name and assembly-qualified type.
                    table.Rows.Add(new object[] { name, description, invariant, type });
                }
                PluginContext.Log.Info($"Microsoft SQL Server Compact Data Provider 4.0 connected");
            }
            catch (ConstraintException)
            {
                PluginContext.Log.Info($"Microsoft SQL Server Compact Data Provider 4.0 not connected");
            }
        }

    }

}
