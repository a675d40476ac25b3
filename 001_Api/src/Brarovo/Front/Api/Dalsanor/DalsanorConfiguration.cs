/*
 * Copies three application configuration sections, each read as a Hashtable, into static
 * string-to-string dictionaries that other code reads: quantity-type mappings, tax mappings and
 * cash register driver parameters. LoadConfiguration must run before any of these fields is used;
 * until then they are null.
 */
namespace Brarovo.Front.Api.Dalsanor
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;

    /// <summary>
    /// Конфигурация драйвера.
    /// </summary>
    internal static class DalsanorConfiguration
    {
        /// <summary>
        /// Список соответствий типов единиц измерения
        /// </summary>
        public static Dictionary<string, string> QuantityTypeCompatibility;

        /// <summary>
        /// Список соответствий налоговых ставок
        /// </summary>
        public static Dictionary<string, string> FiscalRegisterTaxes;

        /// <summary>
        /// Параметры драйвера кассового аппарата
        /// </summary>
        public static Dictionary<string, string> CashRegisterDriverParameters;

        /// <summary>
        /// Загружает отдельный конфиг.
        /// </summary>
        public static void LoadConfiguration()
        {
            // A section that is absent or is not a Hashtable gives null here, and Cast then
            // throws; fields assigned before the failure keep their new values, and the log line
            // is not written.
            QuantityTypeCompatibility = (ConfigurationManager.GetSection("QuantityTypeCompatibility") as Hashtable)
                .Cast<DictionaryEntry>()
                .ToDictionary(n => n.Key.ToString(), n => n.Value.ToString());
            FiscalRegisterTaxes = (ConfigurationManager.GetSection("FiscalRegisterTaxes") as Hashtable)
                .Cast<DictionaryEntry>()
                .ToDictionary(n => n.Key.ToString(), n => n.Value.ToString());
            CashRegisterDriverParameters = (ConfigurationManager.GetSection("CashRegisterDriverParameters") as Hashtable)
                .Cast<DictionaryEntry>()
                .ToDictionary(n => n.Key.ToString(), n => n.Value.ToString());

            PluginContext.Log.Info("Plugin configuration loaded");
        }
    }
}
