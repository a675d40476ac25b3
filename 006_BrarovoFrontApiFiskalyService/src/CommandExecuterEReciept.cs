/*
 * Sends requests to the Fiskaly e-receipt API through a FiskalyHttpClient bound to a fixed base
 * URL. Each command path built by the GetCommandsEReciept, PostCommandsEReciept and
 * PutCommandsEReciept helpers is relative to that URL. InitEReciept runs first: it reads the
 * remote configuration and creates it only when Fiskaly reports it missing. After that,
 * CreateEReciept uploads single receipts. Response bodies are only decoded for debug logging.
 */
using Brarovo.Front.Api.FiskalyService.Dto;
using Brarovo.Front.Api.FiskalyService.Fiskaly;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System;
using System.Data.Linq.SqlClient;
using System.Text;

namespace Brarovo.Front.Api.FiskalyService
{
    internal class CommandExecuterEReciept
    {
        private readonly FiskalyHttpClient client;
        private readonly FiskalySettings config;

        private const string FiskalyBaseUrl = "https://receipt.fiskaly.com/api/v1";

        public CommandExecuterEReciept(FiskalySettings _config)
        {
            config = _config;
            // Keys and the debug flag are read from the settings' `Value` members. The client is
            // created once per executer and reused by every call below.
            client = new FiskalyHttpClient(config.PublicKey.Value, config.PrivateKey.Value, CommandExecuterEReciept.FiskalyBaseUrl, config.DebugMode.Value);
            // Applies the configuration object held statically by FiskalyService before any
            // request is sent.
            client.ConfigureClient(FiskalyService.fiskalyConfiguration);
        }

        /// <summary>
        /// Инициализация счётчиков e-Receipt
        /// </summary>
        public bool InitEReciept()
        {
            PluginContext.Log.Info($"CommandExecuterEReciept.InitEReciept :: started");
            PluginHelpers.Debug(PluginContext.Log, $"GetConfiguration", config.DebugMode.Value);
            var configuration = GetCommandsEReciept.GetConfiguration();

            try
            {
                //GET
                var response = client.Request("GET", configuration, null, null, null);
                var content = Encoding.UTF8.GetString(response.Body);
                PluginHelpers.Debug(PluginContext.Log, $"CommandExecuterEReciept.InitEReciept  content: {content}", config.DebugMode.Value);
            }
            catch (FiskalyError fiskalyError)
            {
                if (fiskalyError is FiskalyHttpError httpError)
                {
                    // Only a 404 with code E_CONFIGURATION_NOT_FOUND leads to creating the
                    // configuration. Every other Fiskaly error is swallowed here, and the method
                    // still returns true.
                    if (httpError.StatusCode == 404 && httpError.Code.Equals("E_CONFIGURATION_NOT_FOUND"))
                    {
                        try
                        {
                            CreateERecieptConfiguration();
                        }
                        catch (Exception ex)
                        {
                            // Reached when the POST fails. PostRequest has already turned any
                            // FiskalyError into a DeviceException, and CreateERecieptConfiguration
                            // logs it and rethrows it to this point.
                            PluginContext.Log.Error($"CommandExecuterEReciept.InitEReciept :: failed. {ex.Message}", ex);
                            return false;
                        }
                    } 
                }
            }
            PluginContext.Log.Info($"CommandExecuterEReciept.InitEReciept :: finished");
            return true;
        }

        public void CreateERecieptConfiguration()
        {
            var commandPair = PostCommandsEReciept.ConfigurationLanguage();
            PluginHelpers.Debug(PluginContext.Log, $"CommandExecuterEReciept.CreateERecieptConfiguration {commandPair.Url} : {commandPair.Payload}", config.DebugMode.Value);

            try
            {

                // Goes through the PostRequest extension, so a Fiskaly failure arrives here as a
                // DeviceException carrying the HTTP status code or -1/-2.
                var response = client.PostRequest(commandPair.Url, commandPair.Payload, null, null);
                var content = Encoding.UTF8.GetString(response.Body);
                PluginHelpers.Debug(PluginContext.Log, $"CommandExecuterEReciept.CreateERecieptConfiguration (Response) : {content}", config.DebugMode.Value);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"CommandExecuterEReciept.CreateERecieptConfiguration :: {ex.Message}", ex);
                throw;
            }
        }

        public void CreateEReciept(ERequest request)
        {
            var commandPair = PutCommandsEReciept.CreateReceipt(request);
            PluginHelpers.Debug(PluginContext.Log, $"CommandExecuterEReciept.CreateEReciept {commandPair.Url} : {commandPair.Payload}", config.DebugMode.Value);

            try
            {
                // The PUT goes to `receipt/{head id}`, so the receipt id comes from the request
                // itself. Errors are logged and rethrown, leaving handling to the caller.
                var response = client.PutRequest(commandPair.Url, commandPair.Payload, null, null);
                var content = Encoding.UTF8.GetString(response.Body);
                PluginHelpers.Debug(PluginContext.Log, $"CommandExecuterEReciept.CreateEReciept (Response) : {content}", config.DebugMode.Value);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"CommandExecuterEReciept.CreateEReciept :: {ex.Message}", ex);
                throw;
            }
        }
    }
}
