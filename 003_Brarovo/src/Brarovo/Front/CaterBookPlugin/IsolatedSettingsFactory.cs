/*
 * Loads and saves the plugin's PropertyID, Provider and Pass in a machine-scoped isolated storage
 * file, as XML encrypted with StringCipher. The current copy is published in
 * PluginHelpers.IsolatedSettings. Load runs at plugin start, after DebugLevel is set. Save
 * overwrites the file and encrypts afresh each time, because Encrypt draws a new salt and IV.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using Brarovo.Front.Api;

namespace Brarovo.Front.CaterBookPlugin
{
    /// <summary>
    /// Отвечает за загрузку и выгрузку настроек из изолированного хранилища
    /// </summary>
    internal static class IsolatedSettingsFactory
    {
        private static readonly string isolatedFileName = "CaterBook_ClientData.conf";

        /// <summary>
        /// Returns true only when the file exists, decrypts, deserializes and has all three fields
        /// non-empty.
        /// </summary>
        internal static bool Load()
        {
            bool result = false;

            // Reset first, so that after any failure callers see empty strings rather than values
            // from an earlier load.
            PluginHelpers.IsolatedSettings = new PluginIsolatedSettings();

            IsolatedStorageFile file = IsolatedStorageFile.GetMachineStoreForAssembly();
            if (file.GetFileNames(isolatedFileName).Length != 0)
            {
                PluginHelpers.LogDebug($"Isolated file {isolatedFileName} found.");

                // The file is opened outside the try, so an error here propagates out of Load. At
                // startup, the plugin constructor turns it into PluginSettingsException.
                using (var isolatedFile = new IsolatedStorageFileStream(isolatedFileName, FileMode.Open, file))
                {
                    PluginHelpers.LogDebug($"Isolated file {isolatedFileName} opened.");
                    using (var reader = new StreamReader(isolatedFile))
                    {
                        try
                        {
                            string value;
                            PluginHelpers.LogDebug($"Try to read data");
                            var settingsPolicy = new XmlSerializer(typeof(PluginIsolatedSettings));
                            // ReadToEnd also picks up the newline that Save writes after the
                            // Base64 text. Convert.FromBase64String ignores white space, so
                            // decryption is unaffected.
                            value = reader.ReadToEnd().Decrypt("CaterBook");
                            // Assigned only after deserialization succeeds. A decrypt or parse
                            // failure keeps the empty instance set above.
                            PluginHelpers.IsolatedSettings =
                                value.XmlDeserializeFromString<PluginIsolatedSettings>();
                            PluginHelpers.LogDebug($"Configuration read success.");
                            if(string.IsNullOrEmpty(PluginHelpers.IsolatedSettings?.PropertyID ?? string.Empty) ||
                                string.IsNullOrEmpty(PluginHelpers.IsolatedSettings?.Provider ?? string.Empty) ||
                                string.IsNullOrEmpty(PluginHelpers.IsolatedSettings?.Pass ?? string.Empty) )
                            {
                                result = false;
                            }
                            else
                            {
                                result = true;
                            }
                        }
                        catch
                        {
                            // Any exception, including one from a damaged file, just reports
                            // false.
                            result = false;
                        }
                    }
                }
            }
            return result;
        }

        internal static bool Save(PluginIsolatedSettings pluginIsolatedSettings)
        {
            bool result = false;
            if (pluginIsolatedSettings != null)
            {
                try
                {
                    // The in-memory copy is replaced before writing, so it holds the new values
                    // even if the write below fails.
                    PluginHelpers.IsolatedSettings = new PluginIsolatedSettings(pluginIsolatedSettings);
                    using (IsolatedStorageFile file = IsolatedStorageFile.GetMachineStoreForAssembly())
                    {
                        // FileMode.Create truncates an existing file.
                        using (var isolatedFile = new IsolatedStorageFileStream(isolatedFileName, FileMode.Create, file))
                        {
                            PluginHelpers.LogDebug($"Isolated file {isolatedFileName} created.");
                            using (var writer = new StreamWriter(isolatedFile))
                            {
                                var settingsPolicy = new XmlSerializer(typeof(PluginIsolatedSettings));
                                writer.WriteLine($"{pluginIsolatedSettings.XmlSerializeToString().Encrypt("CaterBook")}");
                            }
                        }
                        PluginContext.Log.Info($"Configuration saved.");
                    }
                    result = true;
                }
                catch (Exception)
                {
                    PluginContext.Log.Error($"Configuration not saved.");
                    result = false;
                }
            }
            else
            {
                // A null argument writes nothing and leaves IsolatedSettings unchanged.
                PluginContext.Log.Error($"Configuration not found.");
                result = false;
            }

            return result;
        }
    }
}
