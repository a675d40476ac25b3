/*
 * Loads stored settings into the static pluginSettings, enables TLS 1.0 through 1.2 for the whole
 * process, calls SQL40.Initialize, and then registers a FiskalyFactory as a cash register factory.
 * The handle returned by registration is kept in subscriptions and released in Dispose. If
 * registration fails with a license or payment-system error, the constructor logs a warning and
 * returns without that handle.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.Properties;
using Brarovo.Front.Api.FiskalyService.Settings;

namespace Brarovo.Front.Api.FiskalyService
{
    [PluginLicenseModuleId(21038901)]
    public sealed class FiskalyPlugin : IFrontPlugin
    {
        readonly List<IDisposable> subscriptions = new List<IDisposable>();

        /// <summary>
        /// Static, so every plugin instance overwrites it, and other code reads whichever settings
        /// were loaded last.
        /// </summary>
        public static PluginSettings pluginSettings;

        public FiskalyPlugin()
        {
            PluginContext.Log.Info("Load configuration...");
            pluginSettings = new PluginSettings()
            {
                FiskalyAdminPin = Properties.Settings.Default.FiskalyAdminPin,
                LastCafeSession = Properties.Settings.Default.LastCafeSession,
                LastCheque = Properties.Settings.Default.LastCheque,
                Header1Report = new List<string>(),
                Header2Report = new List<string>()
            };

            // The header lists are new lists filled line by line, so adding to or removing from
            // them leaves the stored settings collections unchanged.
            foreach (string header1ReportLine in Properties.Settings.Default.Header1Report)
            {
                pluginSettings.Header1Report.Add(header1ReportLine);
            }

            foreach (string header2ReportLine in Properties.Settings.Default.Header2Report)
            {
                pluginSettings.Header2Report.Add(header2ReportLine);
            }
            PluginContext.Log.Info("Configuration loaded");

            // ServicePointManager is process-wide, so this setting also applies to connections
            // made by other code in the same process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            PluginContext.Log.Info("Old SecurityProtocol enabled.");

            // Runs before registration, so it happens even when registration later fails.
            SQL40.Initialize();

            var factory = new FiskalyFactory();
            try
            {
                this.subscriptions.Add(PluginContext.Operations.RegisterCashRegisterFactory((Brarovo.Front.Api.Devices.ICashRegisterFactory)factory));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                // Returning here leaves subscriptions empty, so Dispose has nothing to release.
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat("Fiskaly factory: '{0}' wasn't registered. Reason: {1}", factory.FactoryCode, ex.Message);
                return;
            }
            PluginContext.Log.InfoFormat("Fiskaly factory: '{0}' was successfully registered on server.", factory.FactoryCode);
        }

        public void Dispose()
        {
            if (subscriptions != null)
            {
                foreach (var disposable in subscriptions)
                {
                    disposable?.Dispose();
                }
            }
        }
    }
}
