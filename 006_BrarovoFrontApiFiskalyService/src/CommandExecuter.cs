/*
 * Wraps the TSS middleware REST API (v2) for a point-of-sale plugin. One HTTP client, built from
 * the configured key pair and debug flag, carries every call. Each method builds a URL and payload
 * through the command-set helpers, sends it, decodes the UTF-8 body and logs it in debug mode. The
 * public InitTss reads the configured device, moves it from Created or Uninitialized to
 * Initialized, and throws for disabled, defective, deleted or mismatched devices; InitClient then
 * fetches or creates the configured client. Typed results pass through GetResponse, which turns an
 * error status in the body into a DeviceException, while the list, export, login and logout calls
 * only log or return the raw text.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.Fiskaly;
using Brarovo.Front.Api.FiskalyService.RestClientV2;

namespace Brarovo.Front.Api.FiskalyService
{
    internal class CommandExecuter
    {
        /// <summary>
        /// Shared by every request; it is created and configured once in the constructor and never
        /// replaced.
        /// </summary>
        private readonly FiskalyHttpClient client;
        private const string FiskalyBaseUrl = "https://kassensichv-middleware.fiskaly.com/api/v2";
        /// <summary>
        /// Source of the TSS id, client id, admin PUK, key pair and debug flag; the ids are read as
        /// strings and converted with TryGuid at each use.
        /// </summary>
        private readonly FiskalySettings config;

        public CommandExecuter(FiskalySettings _config)
        {
            config = _config;
            client = new FiskalyHttpClient(config.PublicKey.Value, config.PrivateKey.Value, FiskalyBaseUrl,
                config.DebugMode.Value);
            // Applies the shared static configuration held by FiskalyService before any request is
            // sent.
            client.ConfigureClient(FiskalyService.fiskalyConfiguration);
        }

        /// <summary>
        /// Returns false without any request when the configured TSS id converts to Guid.Empty,
        /// true when the device is usable, and throws otherwise. Example: a TSS in state Created is
        /// patched to Uninitialized, gets its admin PIN set from the PUK, then is patched to
        /// Initialized under an admin login; one already Initialized goes straight to the id check.
        /// </summary>
        public bool InitTss()
        {
            bool result = false;
            if (config.TssId.Value.TryGuid() != Guid.Empty)
            {
                try
                {
                    PluginContext.Log.Info($@"InitTss() RetrieveTss {config.TssId.Value}");
                    var retrievedTss = RetrieveTss();
                    PluginContext.Log.Info($@"InitTss() TssState : {retrievedTss.State}");
                    if (retrievedTss.State == Transaction.TssState.Uninitialized ||
                        retrievedTss.State == Transaction.TssState.Created)
                    {
                        // Created must first move to Uninitialized; that patch runs without an
                        // admin login, because the private InitTss logs in only for other target
                        // states.
                        if (retrievedTss.State == Transaction.TssState.Created)
                            InitTss(retrievedTss.Id, Transaction.TssState.Uninitialized);
                        // The PIN change runs before the Initialized patch, which is the step that
                        // opens an admin session.
                        ChangeAdminPinTss();
                        PluginContext.Operations.AddWarningMessage(
                            $"TSS {config.TssId.Value} is Uninitialized.", "Fiskaly Service (V2Sign)");
                        InitTss(retrievedTss.Id, Transaction.TssState.Initialized);
                        PluginContext.Operations.AddNotificationMessage(
                            $"TSS {config.TssId.Value} is Inizialized.", "Fiskaly Service (V2Sign)");
                    }
                    else
                    {
                        // States other than the three checked below, such as Initialized, fall
                        // through unchanged to the id check.
                        if (retrievedTss.State == Transaction.TssState.Disabled)
                        {
                            PluginContext.Operations.AddErrorMessage(
                                $"TSS {config.TssId.Value} is Disabled.", "Fiskaly Service (V2Sign)");
                            throw new DeviceException((int)Extensions.FiskalyDeviceError.FiskalyCustomTssDisabled, "Selected Tss state is Disabled.");
                        }

                        if (retrievedTss.State == Transaction.TssState.Defective)
                        {
                            PluginContext.Operations.AddErrorMessage(
                                $"TSS {config.TssId.Value} is Defective.", "Fiskaly Service (V2Sign)");
                            throw new DeviceException((int)Extensions.FiskalyDeviceError.FiskalyCustomTssDefective, "Selected Tss state is Defective.");
                        }

                        if (retrievedTss.State == Transaction.TssState.Deleted)
                        {
                            PluginContext.Operations.AddErrorMessage(
                                $"TSS {config.TssId.Value} is Deleted.", "Fiskaly Service (V2Sign)");
                            throw new DeviceException((int)Extensions.FiskalyDeviceError.FiskalyCustomTssDeleted, "Selected Tss state is Deleted.");
                        }
                    }

                    // Guards against the server returning a different device than the configured
                    // id; this DeviceException has no custom code and is caught below like the
                    // others.
                    if (retrievedTss.Id != config.TssId.Value.TryGuid())
                    {
                        // It should never happen, but we MUST check that retrievedTss.Id == config.TssId.Value
                        throw new DeviceException($"TssId in config ({config.TssId.Value}) != Retried TssId ({retrievedTss.Id})");
                    }

                    PluginHelpers.Debug(PluginContext.Log, $"InitTss() Changing Tss {config.TssId.Value} Admin Pin",
                        config.DebugMode.Value);
                    result = true;
                }
                catch (DeviceException e)
                {
                    // Only the not-found, deleted and defective codes get an extra log line; every
                    // DeviceException, including Disabled and the id mismatch, is then rethrown as
                    // a plain Exception whose message is just the numeric code, so callers can no
                    // longer catch it as DeviceException. Exceptions of other types bypass this
                    // handler entirely.
                    switch ((Extensions.FiskalyDeviceError)(int)e.InternalErrorCode)
                    {
                        case Extensions.FiskalyDeviceError.HttpNotFoundError:
                            PluginContext.Log.Error($"No TSS with ID {config.TssId.Value} found. Creating new TSS");
                            break;

                        case Extensions.FiskalyDeviceError.FiskalyCustomTssDeleted:
                        case Extensions.FiskalyDeviceError.FiskalyCustomTssDefective:
                            PluginContext.Log.Error($"No TSS with ID {config.TssId.Value} was deleted/defective. Creating new TSS");
                            break;
                    }

                    // If exception occured we 100% need interrupt plugin load, cause of StateMachine can't work
                    throw new Exception($"{e.InternalErrorCode}");
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the admin PUK to set the admin PIN of the configured TSS; the reply body is logged
        /// but not parsed through GetResponse, so no status check happens here.
        /// </summary>
        private void ChangeAdminPinTss()
        {
            PluginHelpers.Debug(PluginContext.Log, "ChangeAdminPinTss", config.DebugMode.Value);
            var request = PatchCommandSet.ChangeAdminPinTss(config.TssId.Value.TryGuid(), config.TssIdAdminPuk.Value);
            PluginHelpers.Debug(PluginContext.Log, $"Create ChangeAdminPinTss : {request.Url}",
                config.DebugMode.Value);
            var response = client.PatchRequest(request.Url, request.Payload);
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "CreateTss content: " + content, config.DebugMode.Value);
        }

        /// <summary>
        /// Returns null when the configured client id is Guid.Empty or when both retrieval and
        /// creation fail. Any exception from RetrieveClient, not only not-found, leads to a
        /// CreateClient attempt with the same id; both failures are logged at Info level, the
        /// creation failure first.
        /// </summary>
        public Transaction.ClientData InitClient()
        {
            Transaction.ClientData result = null;
            if (config.ClientId.Value.TryGuid() != Guid.Empty)
            {
                try
                {
                    PluginContext.Log.Info(
                        $"InitClient() RetrieveClient {config.TssId.Value}, {config.ClientId.Value}");
                    result = RetrieveClient(config.ClientId.Value.TryGuid());
                }
                catch (Exception ex)
                {
                    try
                    {
                        result = CreateClient(config.ClientId.Value.TryGuid());
                    }
                    catch (Exception ex2)
                    {
                        PluginContext.Log.Info(
                            $"Uploader.InitClient() executer.CreateClient failed with exception: {ex2}");
                    }
                    PluginContext.Log.Info(
                        $"Uploader.InitClient() RetrieveClient failed with exception: {ex}");
                }
            }

            return result;
        }

        /// <summary>
        /// Patches the TSS to tssState and parses the reply. An admin session wraps the patch for
        /// any target other than Uninitialized, and the reply is checked only after logout, so an
        /// error status still raises a DeviceException once the session is closed.
        /// </summary>
        private Transaction.TssData InitTss(Guid tssId,
            Transaction.TssState tssState = Transaction.TssState.Uninitialized)
        {
            if (tssState != Transaction.TssState.Uninitialized)
                LoginAdmin(tssId);
            PluginHelpers.Debug(PluginContext.Log, $"InitTss() Change status of Tss {tssId} to {tssState}",
                config.DebugMode.Value);
            var request = PatchCommandSet.UpdateTss(tssId, tssState, tssId.ToString("D"));
            PluginHelpers.Debug(PluginContext.Log, "InitTss url: " + request.Url, config.DebugMode.Value);
            PluginHelpers.Debug(PluginContext.Log, "InitTss data: " + request.Payload, config.DebugMode.Value);
            var response = client.PatchRequest(request.Url, request.Payload);
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "InitTss content: " + content, config.DebugMode.Value);
            if (tssState != Transaction.TssState.Uninitialized)
                LogoutAdmin(tssId);
            return GetResponse<Transaction.TssData>(content);
        }

        /// <summary>
        /// Opens an admin session for tssId with the payload from PostCommandsSet; the reply is
        /// logged but not parsed.
        /// </summary>
        private void LoginAdmin(Guid tssId)
        {
            PluginHelpers.Debug(PluginContext.Log, "Logging by admin pin...", config.DebugMode.Value);
            var request = PostCommandsSet.LoginAdmin(tssId);
            PluginHelpers.Debug(PluginContext.Log, "LoginAdmin url: " + request.Url, config.DebugMode.Value);
            var response = client.PostRequest(request.Url, request.Payload);
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "CreateClient content: " + content, config.DebugMode.Value);
            PluginHelpers.Debug(PluginContext.Log, "Logged by admin pin.", config.DebugMode.Value);
        }

        /// <summary>
        /// Closes the admin session; the command set yields only a URL, so the POST body is empty.
        /// </summary>
        private void LogoutAdmin(Guid tssId)
        {
            PluginHelpers.Debug(PluginContext.Log, "Logout by admin pin...", config.DebugMode.Value);
            var url = PostCommandsSet.LogoutAdmin(tssId);
            PluginHelpers.Debug(PluginContext.Log, "LogoutAdmin url: " + url, config.DebugMode.Value);
            var response = client.PostRequest(url, "");
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "CreateClient content: " + content, config.DebugMode.Value);
            PluginHelpers.Debug(PluginContext.Log, "Logouted by admin pin.", config.DebugMode.Value);
        }


        /// <summary>
        /// Creates or updates a client under the configured TSS inside an admin session, passing
        /// clientGuid both as the id and, in hyphenated "D" form such as
        /// 3f2504e0-4f89-11d3-9a0c-0305e82c3301, as the third argument. The reply is checked by
        /// GetResponse only after logout.
        /// </summary>
        private Transaction.ClientData CreateClient(Guid clientGuid)
        {

            LoginAdmin(config.TssId.Value.TryGuid());
            PluginHelpers.Debug(PluginContext.Log, "CreateClient", config.DebugMode.Value);
            var request = PutCommandsSet.CreateUpdateClient(config.TssId.Value.TryGuid(), clientGuid, clientGuid.ToString("D"));
            PluginHelpers.Debug(PluginContext.Log, "CreateClient url: " + request.Url, config.DebugMode.Value);
            PluginHelpers.Debug(PluginContext.Log, "CreateClient data: " + request.Payload, config.DebugMode.Value);
            var response = client.PutRequest(request.Url, request.Payload);
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "CreateClient content: " + content, config.DebugMode.Value);
            LogoutAdmin(config.TssId.Value.TryGuid());
            return GetResponse<Transaction.ClientData>(content);
        }

        /// <summary>
        /// Requests an export under the caller-chosen exportId, sending the client id as an extra
        /// parameter and no body. It returns true whenever the request returns; the reply is
        /// logged, not parsed.
        /// </summary>
        public bool ExportKassensich(Guid exportId)
        {
            PluginHelpers.Debug(PluginContext.Log, "ExportKassensich", config.DebugMode.Value);
            var url = PutCommandsSet.CreateExport(config.TssId.Value.TryGuid(), exportId);
            var response = client.PutRequest(url, null, null, new Dictionary<string, object>()
            {
                { "client_id", config.ClientId.Value.TryGuid() }
            });
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "ExportKassensich content: " + content, config.DebugMode.Value);
            return true;
        }

        /// <summary>
        /// Starts or updates a transaction by PUT with the serialized data and the expected
        /// revision as tx_revision, sent as a string. Example: lastRevision 3 sends tx_revision
        /// "3". An error status in the reply becomes a DeviceException through GetResponse.
        /// </summary>
        public Transaction.EditTransactionResponse StartUpdateTransaction(
            Guid transactionId, long lastRevision, Transaction.RootTransaction data)
        {
            string url = PutCommandsSet.StartEditTransaction(config.TssId.Value.TryGuid(), transactionId);
            // Serialized once for the debug log; the request below serializes data a second time
            // for the body.
            var test = JsonConvert.SerializeObject(data);
            PluginHelpers.Debug(PluginContext.Log,
                $"StartUpdateTransaction url: {url}\ndata: {test}; tx_revision: {lastRevision}", config.DebugMode.Value);
            var response = client.PutRequest(url, JsonConvert.SerializeObject(data), null,
                new Dictionary<string, object>()
                {
                    { "tx_revision", lastRevision.ToString() }
                });
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "StartUpdateTransaction content: " + content,
                config.DebugMode.Value);
            return GetResponse<Transaction.EditTransactionResponse>(content);
        }

        /// <summary>
        /// Returns the raw JSON reply of the TSS list endpoint with no status check; ListClientsTss
        /// does the same for the clients of the configured TSS.
        /// </summary>
        public string ListTss()
        {
            PluginHelpers.Debug(PluginContext.Log, "ListTss", config.DebugMode.Value);
            var response = client.GetRequest(GetCommandsSet.ListTss);
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "ListTss content: " + content, config.DebugMode.Value);
            return content;
        }

        /// <summary>
        /// This and RetrieveClient and RetrieveTransaction go through GetResponse, so an error
        /// status such as 404 in the body surfaces as a DeviceException carrying that status.
        /// </summary>
        private Transaction.TssData RetrieveTss()
        {
            PluginHelpers.Debug(PluginContext.Log, "RetrieveTss", config.DebugMode.Value);
            var response = client.GetRequest(GetCommandsSet.RetrieveTss(config.TssId.Value.TryGuid()));
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "RetrieveTss content: " + content, config.DebugMode.Value);
            return GetResponse<Transaction.TssData>(content);
        }

        public string ListClientsTss()
        {
            PluginHelpers.Debug(PluginContext.Log, "ListClientsTss", config.DebugMode.Value);
            var response = client.GetRequest(GetCommandsSet.ListClientsOfTss(config.TssId.Value.TryGuid()));
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "ListClientsTss content: " + content, config.DebugMode.Value);
            return content;
        }

        private Transaction.ClientData RetrieveClient(Guid clientId)
        {
            PluginHelpers.Debug(PluginContext.Log, "RetrieveClient", config.DebugMode.Value);
            var response = client.GetRequest(GetCommandsSet.RetrieveClient(config.TssId.Value.TryGuid(), clientId));
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "RetrieveClient content: " + content, config.DebugMode.Value);
            return GetResponse<Transaction.ClientData>(content);
        }

        public Transaction.EditTransactionResponse RetrieveTransaction(Guid transactionId)
        {
            PluginHelpers.Debug(PluginContext.Log, "RetrieveTransaction", config.DebugMode.Value);
            var response =
                client.GetRequest(GetCommandsSet.RetrieveTransaction(config.TssId.Value.TryGuid(), transactionId));
            var content = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "RetrieveTransaction content: " + content, config.DebugMode.Value);
            return GetResponse<Transaction.EditTransactionResponse>(content);
        }

        /// <summary>
        /// Delegates straight to the HTTP client; only the debug log line is added here.
        /// </summary>
        public HealthStatus HealthCheck()
        {
            PluginHelpers.Debug(PluginContext.Log, "HealthCheck", config.DebugMode.Value);
            return client.HealthCheck();
        }

        /// <summary>
        /// Falls back to revision 1 when the transaction cannot be read, for example when
        /// GetResponse raises a DeviceException for a 404 body; exceptions of other types propagate
        /// to the caller. The retrieved LatestRevision is cast to int.
        /// </summary>
        public int GetLastTransactionRevision(Guid orderId)
        {
            int lastRevision = 1;
            try
            {
                lastRevision = (int)RetrieveTransaction(orderId).LatestRevision;
            }
            catch (FiskalyHttpError fiskalyHttpError)
            {
                PluginContext.Log.Error(
                    $"Executer.GetLastTransactionRevision FiskalyHttpError: {fiskalyHttpError}"
                );
            }
            catch (DeviceException deviceException)
            {
                PluginContext.Log.Error(
                    $"Executer.GetLastTransactionRevision Exception: {deviceException}"
                );
            }

            return lastRevision;
        }

        /// <summary>
        /// Parses the body twice: first as ErrorResult to read its status, then as T. A status of 0
        /// or any value from 200 to 299 passes; for example 201 returns the parsed T, while 400 or
        /// 404 logs the message and throws a DeviceException with that status and message.
        /// </summary>
        private T GetResponse<T>([NotNull] string message) where T : class
        {
            PluginHelpers.Debug(PluginContext.Log, "GetResponse parsing message", config.DebugMode.Value);
            var res = JsonConvert.DeserializeObject<Transaction.ErrorResult>(message);
            if (res.StatusCode != 0)
                if (res.StatusCode < 200 || res.StatusCode > 299)
                {
                    var info = $"Message: {res.Message}, StatusCode: {res.StatusCode}, Error: {res.Error}, res: {res}";
                    PluginContext.Log.ErrorFormat(info);
                    throw (new DeviceException(res.StatusCode, res.Message));
                }

            return JsonConvert.DeserializeObject<T>(message);
        }

        /// <summary>
        /// Wraps a payload as UTF-8 application/json StringContent, logging it in debug mode.
        /// </summary>
        private StringContent Content([CanBeNull] string payload)
        {
            PluginHelpers.Debug(PluginContext.Log, "Content: " + payload, config.DebugMode.Value);
            return new StringContent(payload, Encoding.UTF8, "application/json");
        }
    }
}
