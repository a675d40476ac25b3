/*
 * Runs the DSFinV-K calls through one FiskalyHttpClient: health check, keeping the remote cash
 * register record in line with the settings, triggering exports, sending cash point closings and
 * reading their state. Every reply body is decoded as UTF-8 and passed through GetResponse.
 * GetResponse throws DeviceException on an error status before it deserializes to the wanted type.
 * The constructor must run first, because it builds the client and applies the shared
 * FiskalyService.fiskalyConfiguration. A closing that is accepted is then handed to
 * PluginHelpers.DBQueue.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.Fiskaly;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using Brarovo.Front.Api.FiskalyService.ShiftControl;

namespace Brarovo.Front.Api.FiskalyService
{
    class CommandExecuterDSFinVk
    {
        /// <summary>
        /// Built once from the settings' keys and debug flag and shared by every request of this
        /// instance.
        /// </summary>
        readonly FiskalyHttpClient client;
        readonly FiskalySettings config;
        const string FiskalyBaseUrl = "https://dsfinvk.fiskaly.com/api/v1";

        public CommandExecuterDSFinVk(FiskalySettings _config)
        {
            config = _config;
            client = new FiskalyHttpClient(config.PublicKey.Value, config.PrivateKey.Value, FiskalyBaseUrl, config.DebugMode.Value);
            client.ConfigureClient(FiskalyService.fiskalyConfiguration);
        }

        public HealthStatus HealthCheck()
        {
            PluginHelpers.Debug(PluginContext.Log, "HealthCheck", config.DebugMode.Value);

            return client.HealthCheck();
        }

        /// <summary>
        /// Returns true on every path that does not throw, so the result does not show whether the
        /// record was rewritten. A FiskalyError other than an HTTP 404 is swallowed, and the
        /// comparison then runs on default values.
        /// </summary>
        public bool InitCashRegiser()
        {
            PluginContext.Log.Info($"InitCashRegiser() RetrieveCashRegister {config.TssId.Value}, {config.ClientId.Value}");
            PluginHelpers.Debug(PluginContext.Log, "RetrieveClient", config.DebugMode.Value);

            // Starts empty so the comparison below still has an object when the GET throws. After
            // a 404-triggered create it keeps its defaults, so the comparison fails and the PUT
            // below is sent a second time.
            var responceCR = new CashRegisterResponse();

            var urlRetrieveCashRegister = Fiskaly.GetCommandsSetDSFinVK.RetrieveCashRegister(config.ClientId.Value.TryGuid());
            try
            {
                var response = client.Request("GET", urlRetrieveCashRegister, null, null, null);

                var content = Encoding.UTF8.GetString(response.Body);
                PluginHelpers.Debug(PluginContext.Log, $@"RetrieveCashRegister content: {content}", config.DebugMode.Value);

                responceCR = GetResponse<CashRegisterResponse>(content);
            }
            catch (FiskalyError ex)
            {
                FiskalyHttpError httpEx = ex as FiskalyHttpError;
                if (httpEx != null && httpEx.StatusCode == 404)
                {
                    CreateCashRegisterDSFinVK();
                }
            }

            // All seven checks must hold to skip the update. The ids are compared case-sensitively
            // against Guid.ToString(), which is lowercase and hyphenated, so a configured id in
            // another format always counts as different. Brand and Model embed the application and
            // plugin versions, so a version change leads to a rewrite.
            if (responceCR.SignApiVersion == 2
                && (config.CashRegisterType.Values?.FirstOrDefault(x => x.IsDefault)?.Name ?? string.Empty).Equals(responceCR.CashRegisterType, StringComparison.InvariantCultureIgnoreCase)
                && config.ClientId.Value.Trim().Equals(responceCR.ClientId.ToString())
                && config.MasterClientId.Value.Trim().Equals(responceCR.MasterClientId.ToString())
                && ("braratro v." + PluginContext.Integration.GetApplicationVersion()).Equals(responceCR.Brand, StringComparison.InvariantCultureIgnoreCase)
                && "EUR".Equals(responceCR.BaseCurrencyCode, StringComparison.InvariantCultureIgnoreCase)
                && ("Brarovo.Front.Api.FiskalyService v." + VersionInformation.Version).Equals(responceCR.Model, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            // Written only in debug mode; each line pairs the expected value with the received
            // one.
            PluginHelpers.Debug(PluginContext.Log, $"{config.CashRegisterType} = {responceCR.CashRegisterType}\r\n" +
                $"{config.ClientId.Value.Trim()} = {responceCR.ClientId}\r\n" +
                $"{config.MasterClientId.Value.Trim()} = {responceCR.MasterClientId}\r\n" +
                $"braratro v.{PluginContext.Integration.GetApplicationVersion()} = {responceCR.Brand}\r\n" +
                $"EUR = {responceCR.BaseCurrencyCode}\r\n" +
                $"{"Brarovo.Front.Api.FiskalyService"} v.{VersionInformation.Version} = {responceCR.Model}\r\n", config.DebugMode.Value);

            // Any mismatch rewrites the record from the current settings; exceptions from the PUT
            // reach the caller.
            CreateCashRegisterDSFinVK();

            return true;
        }

        /// <summary>
        /// Builds the create/update PUT from settings. The type falls back to MASTER when no
        /// configured type is marked default. The reply goes through GetResponse only for its error
        /// check, and the parsed object is discarded.
        /// </summary>
        private void CreateCashRegisterDSFinVK()
        {
            var clientIdGuid = config.ClientId.Value.TryGuid();
            var tssGuid = config.TssId.Value.TryGuid();
            var crType = config.CashRegisterType.Values?.FirstOrDefault(x => x.IsDefault)?.Name ?? EnumCashRegisterTypes.MASTER.ToString();
            var masterIdGuid =  config.MasterClientId.Value.TryGuid();

            var command = PutCommandsSetDSFinVK.CreateUpdateCashRegister(clientIdGuid, crType, tssGuid, masterIdGuid);

            PluginHelpers.Debug(PluginContext.Log, $@"CashRegister is different. Changing data content: {command.Payload}", config.DebugMode.Value);
            var response = client.PutRequest(command.Url, command.Payload);
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, $@"CashRegister request content: {content}", config.DebugMode.Value);

            GetResponse<CashRegisterResponse>(content);
        }

        /// <summary>
        /// The reply is only logged, not parsed. Failures are logged with the export id and
        /// rethrown unchanged.
        /// </summary>
        public void SendExportsRequest(Guid exportsId, ExportsRequest reqExp)
        {
            var command =
                Fiskaly.PutCommandsSetDSFinVK.TriggerAnExport(exportsId, reqExp);

            PluginHelpers.Debug(PluginContext.Log,
                $@"SendExportsRequest {command.Url} : {command.Payload}", config.DebugMode.Value);

            try
            {
                var response = client.PutRequest(command.Url, command.Payload);
                var content = Encoding.UTF8.GetString(response.Body);

                PluginHelpers.Debug(PluginContext.Log, $@"SendExportsRequest response content: {content}",
                    config.DebugMode.Value);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"SendExportsRequest {exportsId} failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// An error status in the reply surfaces as a DeviceException from GetResponse.
        /// </summary>
        public DCashPointClosingResponse GetCashPointClosingState(Guid closingId)
        {
            var response = client.GetRequest(Fiskaly.GetCommandsSetDSFinVK.RetrieveCashPointClosings(closingId));
            var msg = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, $"GetCashPointClosingState request content:\n{msg}", config.DebugMode.Value);

            return GetResponse<DCashPointClosingResponse>(msg);
        }

        /// <summary>
        /// Mutates the passed request before sending it. Returns true or throws, with
        /// DeviceException for an error reported by the API.
        /// </summary>
        public bool SendCashPointClosingRequest(Guid closingId, DCashPointClosingsRequest dCashPointClosings)
        {
            // workaround for not filled in Number name per check
            dCashPointClosings.Transactions
                .Select(a => a.Data)
                .Where(b => b.Lines.Any())
                .Select(c => c.Lines)
                .ToList().ForEach(s1 =>
                {
                    // Each line item of a transaction that has lines gets the fixed number shown
                    // when its Number is null or empty.
                    s1.ForEach(s2 =>
                    {
                        if (string.IsNullOrEmpty(s2.Item.Number))
                        {
                            s2.Item.Number = "1978";
                        }
                    });
                });

            // workaround for not filled in Buyer name per check
            dCashPointClosings.Transactions
                .Select(a => a.Head)
                .ToList().ForEach(s1 =>
                {
                    // A missing buyer is created so that a name can be assigned below.
                    if (s1.Buyer == null)
                    {
                        s1.Buyer = new TransactionHeadBuyer();
                    }

                    if (String.IsNullOrEmpty(s1.Buyer?.Name ?? string.Empty))
                    {
                        s1.Buyer.Name = "Guest";
                    }

                    if (s1.Buyer.Name.Length < 0)
                    {
                        s1.Buyer.Name = "Guest";
                    }
                });

            // Built after the defaults are filled in, so the serialized payload carries them.
            var command = Fiskaly.PutCommandsSetDSFinVK.InsertCashPointClosings(closingId, dCashPointClosings);

            PluginHelpers.Debug(PluginContext.Log,
                $@"CashPointClosing {command.Url} : {command.Payload}", config.DebugMode.Value);

            string content;

            // Any PUT failure is replaced by a GET of the closing's current state, serialized back
            // to JSON so both cases take the same parse path. If the GET also fails, its exception
            // propagates.
            try
            {
                var response = client.PutRequest(command.Url, command.Payload);
                content = Encoding.UTF8.GetString(response.Body);
            }
            catch
            {
                content = JsonConvert.SerializeObject(GetCashPointClosingState(closingId));
            }

            PluginHelpers.Debug(PluginContext.Log, $@"CashPointClosing response content: {content}",
                config.DebugMode.Value);

            var res = GetResponse<DCashPointClosingResponse>(content);
            // No error object means success. The original request is then queued under the closing
            // id with state UNKNOWN.
            if (res.Error == null)
            {
                PluginContext.Log.Info($"Message {closingId} to CashPointClosings has been send successful. Last state: {res.State}");
                PluginHelpers.DBQueue.AddInQueue(closingId, dCashPointClosings, EnumCashPointClosingState.UNKNOWN);
            }
            else
            {
                // A missing or non-numeric code leaves errCode at 0.
                int.TryParse(res.Error.Code, out var errCode);

                PluginContext.Log.Error($"Message {closingId}. Error code: {errCode}. {res.Error.Message}");

                throw new DeviceException(errCode, res.Error.Message);
            }

            return true;
        }

        /// <summary>
        /// First reads the message as Transaction.ErrorResult. A StatusCode of 0 is not checked,
        /// and for example 404 throws DeviceException(404, message). If that parse itself throws,
        /// the message is re-read as ErrorResponseCashPointClosingState only to log its error, and
        /// the method still returns the message deserialized as T.
        /// </summary>
        T GetResponse<T>(string message) where T: class
        {
            PluginHelpers.Debug(PluginContext.Log, $@"GetResponse parsing message", config.DebugMode.Value);
            try
            {
                var err = JsonConvert.DeserializeObject<Transaction.ErrorResult>(message);
                if (err.StatusCode != 0)
                {

                    if (err.StatusCode < 200 || err.StatusCode > 299)
                    {

                        PluginContext.Log.ErrorFormat($@"Message: {err.Message}, StatusCode: {err.StatusCode}, Error: {err.Error}, res: {err}");

                        throw new DeviceException(err.StatusCode, err.Message);
                    }
                }
            }
            catch (DeviceException)
            {
                // Rethrown here so the general catch below does not swallow the status error.
                throw;
            }
            catch
            {
                var err2 = JsonConvert.DeserializeObject<ErrorResponseCashPointClosingState>(message);
                PluginContext.Log.ErrorFormat($@"Message: {err2.Error.Message}, StatusCode: {err2.Error.Code},  res: {err2}");
            }

            return JsonConvert.DeserializeObject<T>(message);
        }
    }
}
