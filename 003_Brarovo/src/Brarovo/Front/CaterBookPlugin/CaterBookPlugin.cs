/*
 * Plugin entry point. The constructor reads the "Connections" configuration section into static
 * settings on CaterBookExternalPaymentProcessor (Url, Timeout, DebugLevel and MaxStoredDaysToDB),
 * loads the encrypted isolated settings and registers the SQL CE provider. It then creates the
 * payment processor with the configured pin and registers it with the host. The processor and the
 * registration handle share one CompositeDisposable, so Dispose releases both. A configuration
 * failure surfaces as PluginSettingsException, while a license or registration refusal is only
 * logged and leaves the plugin loaded but unregistered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Configuration;
using System.Collections;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.CaterBookPlugin
{
    [PluginLicenseModuleId(21039818)]
    public sealed class CaterBookPlugin : IFrontPlugin
    {
        /// <summary>
        /// Holds the processor and, after a successful registration, the host's registration
        /// handle. It is assigned only once configuration has been read without error.
        /// </summary>
        private readonly CompositeDisposable subscriptions;

        public void Dispose()
        {
            if (subscriptions != null)
            {
                subscriptions.Dispose();
            }
        }

        [Obsolete]
        public CaterBookPlugin()
        {
            // Defaults used when the matching key is absent. They are strings so that they pass
            // through the same int.TryParse as the configured values.
            string timeout = "600";
            string MaxStoredDays = "3";
            string debug = "1";
            string pin = string.Empty;

            bool enableWaiterRegistration = true;


            CaterBookExternalPaymentProcessor.DebugLevel = 1; // Изначально отключаем логирование, состояние логирования выставим при чтении конфига.
            CaterBookExternalPaymentProcessor.MaxStoredDaysToDB = 3;

            CaterBookExternalPaymentProcessor CaterBookPaymentProcessor;
            try
            {
                // A missing section, or one that is not a Hashtable, leaves this null. The
                // TryGetValue below then throws, and the catch reports PluginSettingsException.
                Dictionary<string, string> l_dictConfigSection = (ConfigurationManager.GetSection("Connections") as Hashtable)?.Cast<DictionaryEntry>()
                .ToDictionary(n => n.Key.ToString(), n => n.Value.ToString());

                // можно указать таймаут соединения с сервером в секундах, в конфиге, если не успевает отвечать.
                if ((!l_dictConfigSection.TryGetValue("Url", out CaterBookExternalPaymentProcessor.Url)) || (!l_dictConfigSection.TryGetValue("CredentialPin", out pin)))
                {
                    // This is caught by the catch below and rethrown as PluginSettingsException
                    // with the same message.
                    throw new PaymentSystemRegistrationException(Properties.Language.ErrorIncorrectConfigFile);
                }
                timeout = l_dictConfigSection.TryGetValue("Timeout", out string timeoutValue) ? timeoutValue : timeout; // a missing key keeps the default
                // int.TryParse sets Timeout to 0 when the text is not an integer, such as "abc".
                int.TryParse(timeout, out CaterBookExternalPaymentProcessor.Timeout);

                debug = l_dictConfigSection.TryGetValue("DebugLevel", out string debugValue) ? debugValue : debug; // a missing key keeps the default
                // Set before IsolatedSettingsFactory.Load so that its LogDebug lines follow the
                // configured level. LogDebug writes only above 3, so "4" turns them on and the
                // default "1" keeps them off.
                int.TryParse(debug, out CaterBookExternalPaymentProcessor.DebugLevel);
                if (IsolatedSettingsFactory.Load())
                {
                    PluginContext.Log.Info(Properties.Language.ConfigurationLoaded);
                }
                else
                {
                    PluginContext.Log.Info( Properties.Language.ConfigurationNotLoaded );
                    // Missing isolated settings only produce a warning. Startup continues with
                    // empty PropertyID, Provider and Pass.
                    PluginContext.Operations.AddWarningMessage("PropertyId or Pass or Provider not configured.", "CaterBook" );
                }
                MaxStoredDays = l_dictConfigSection.TryGetValue("MaxStoredDaysToDB", out string MaxStoredDaysValue) ? MaxStoredDaysValue : MaxStoredDays; // a missing key keeps the default
                int.TryParse(MaxStoredDays, out CaterBookExternalPaymentProcessor.MaxStoredDaysToDB);
            }
            catch (Exception)
            {
                throw new PluginSettingsException(Properties.Language.ErrorIncorrectConfigFile);
            }

            // Called outside the try. Only ConstraintException is handled inside AddSQLCE40, so
            // any other failure aborts the constructor.
            CaterBookSQL.AddSQLCE40();


            subscriptions = new CompositeDisposable();
            // register processor on server
            CaterBookPaymentProcessor = new CaterBookExternalPaymentProcessor(pin);
            // Added before registering, so the processor is disposed with the plugin even when
            // registration is refused below.
            subscriptions.Add(CaterBookPaymentProcessor);

            try
            {
                subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(CaterBookPaymentProcessor, enableWaiterRegistration));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                // Returning here leaves the plugin loaded but with no registered payment system.
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.Warn($"Payment system '{ CaterBookPaymentProcessor.PaymentSystemKey}': '{ CaterBookPaymentProcessor.PaymentSystemName}' wasn't registered. Reason: {ex.Message}");

                return;
            }

            PluginContext.Log.InfoFormat($"Payment system '{ CaterBookPaymentProcessor.PaymentSystemKey}': '{ CaterBookPaymentProcessor.PaymentSystemName}' was successfully registered on server.");
        }

    }
}
