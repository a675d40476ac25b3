/*
 * Plugin entry point. Its constructor copies the admin PIN, last session, last cheque and two
 * report header lists from application settings into the static pluginSettings. It then forces TLS
 * 1.2, initializes SQL40 and registers a FiskalyFactory as a cash-register factory. The
 * registration handle goes into subscriptions so Dispose can release it. A license or registration
 * failure is logged as a warning and the constructor returns normally, leaving the plugin loaded
 * with no factory registered.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.Properties;
using System.Net;
using Brarovo.Front.Api.FiskalyService.Settings;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.FiskalyService
{
    [PluginLicenseModuleId(21038901)]
    public sealed class FiskalyPlugin : IFrontPlugin
    {        
        /// <summary>
        /// Static, so each new FiskalyPlugin instance overwrites the values for all code that reads
        /// this field.
        /// </summary>
        public static PluginSettings pluginSettings;

        public void Dispose()
        {
            if (subscriptions != null)
            {
                foreach (var s in subscriptions)
                {
                    s?.Dispose();
                }
            }
        }

        private readonly List<IDisposable> subscriptions = new List<IDisposable>();

        public FiskalyPlugin()
        {
            PluginContext.Log.Info("Load configuration...");

            pluginSettings = new PluginSettings
            {
                FiskalyAdminPin = Properties.Settings.Default.FiskalyAdminPin,
                LastCafeSession = Properties.Settings.Default.LastCafeSession,
                LastCheque = Properties.Settings.Default.LastCheque
            };


            pluginSettings.Header1Report = new List<string>();
            pluginSettings.Header2Report = new List<string>();

            // Lines are copied one by one into new lists, so changes to pluginSettings leave the
            // settings collections untouched.
            foreach (var line in Properties.Settings.Default.Header1Report)
            {
                pluginSettings.Header1Report.Add(line);
            }
            foreach (var line in Properties.Settings.Default.Header2Report)
            {
                pluginSettings.Header2Report.Add(line);
            }

            PluginContext.Log.Info("Configuration loaded");

            // Assignment replaces the process-wide protocol set instead of adding to it, so
            // ServicePointManager connections offer only TLS 1.2 afterwards.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            PluginContext.Log.Info("TLS 1.2 SecurityProtocol enabled.");

            SQL40.Initialize();
            var factory = new FiskalyFactory();
            try
            {
                subscriptions.Add(PluginContext.Operations.RegisterCashRegisterFactory(factory));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat(
                    "Fiskaly factory: '{0}' wasn't registered. Reason: {1}", factory.CodeName, ex.Message);
                return;
            }

            PluginContext.Log.InfoFormat(
                "Fiskaly factory: '{0}' was successfully registered on server.", factory.CodeName);
        }             
    }
}
