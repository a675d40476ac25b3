/*
 * Registers a SQL Server Compact 4.0 provider factory in the in-memory copy of the system.data
 * configuration section, whose first table lists provider factories, so that later lookups by
 * invariant name can find it. Any row already using the same invariant name is removed before the
 * new row is added. A ConstraintException from the table is caught and logged instead of
 * propagating.
 */
namespace Brarovo.Front.Api.Dalsanor
{
    using System.Configuration;
    using System.Data;

    /// <summary>
    /// SQL провайдер
    /// </summary>
    internal static class DalsanorAddSQLCE40Factory
    {
        /// <summary>
        /// Связка с SQL
        /// </summary>
        public static void AddSQL40()
        {
            try
            {
                string name = "Microsoft SQL Server Compact Data Provider 4.0";
                string invariantName = "System.Data.SqlServerCe.3.5";
                string description = ".NET Framework Data Provider for Microsoft SQL Server Compact";
                string type = "System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";
                DataSet systemData = ConfigurationManager.GetSection("system.data") as DataSet;
                if (systemData != null && systemData.Tables.Count > 0)
                {
                    DataTable factories = systemData.Tables[0];
                    foreach (DataRow row in factories.Rows)
                    {
                        if (row["InvariantName"] as string == invariantName)
                        {
                            // Break right after the removal: continuing a foreach over a
                            // collection that has just changed would throw, and only the first
                            // match is removed.
                            factories.Rows.Remove(row);
                            break;
                        }
                    }

                    factories.Rows.Add(name, description, invariantName, type);
                }

                PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 connected");
            }
            catch (ConstraintException)
            {
                PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 not connected");
            }
        }
    }
}
