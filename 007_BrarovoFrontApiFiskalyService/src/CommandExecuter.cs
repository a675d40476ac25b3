/*
 * Drives a fiscal TSS and its client through the HTTP client. Each call builds a URL and payload
 * from the command sets, sends it and decodes the UTF-8 body; typed results then go through
 * GetResponse, which turns a non-2xx status code in the body into a DeviceException. The mutable
 * tssId and clientId fields are shared by every request. InitTss and then InitClient should run
 * first, since they may replace both ids with ones the service returned. State changes other than
 * to Uninitialized, and client creation, are wrapped in an admin login and logout around the main
 * request.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using static Brarovo.Front.Api.FiskalyService.Transaction;
using System.IO;
using Newtonsoft.Json;
using Brarovo.Front.Api.FiskalyService.Fiskaly;
using static Brarovo.Front.Api.FiskalyService.Extensions;

namespace Brarovo.Front.Api.FiskalyService
{
    class CommandExecuter
    {
        const string PluginName = "Fiskaly Service (V2Sign)";

        /// <summary>
        /// Shared by every request; the executer neither creates nor disposes it.
        /// </summary>
        readonly FiskalyHttpClient client;
        /// <summary>
        /// Replaced by InitTss once a TSS is retrieved or created, and read by every later URL
        /// builder, so calls made before InitTss use the configured id as given.
        /// </summary>
        Guid tssId;
        /// <summary>
        /// Changed only by InitClient when it falls back to a fresh client; sent as client_id by
        /// ExportKassensich.
        /// </summary>
        Guid clientId;
        readonly bool debugMode;

        public CommandExecuter(FiskalyHttpClient client, Guid tssId, Guid clientId, bool debugMode = false)
        {
            this.client = client;
            this.tssId = tssId;
            this.clientId = clientId;
            this.debugMode = debugMode;
        }

        /// <summary>
        /// Returns the id of a usable TSS. The configured id is kept when retrieval succeeds and
        /// the state is none of Disabled, Defective or Deleted; an Uninitialized TSS is first moved
        /// to Initialized. Any other outcome creates and sets up a TSS.
        /// </summary>
        public Guid InitTss()
        {
            // Cleared only after every state check passes, so any DeviceException thrown in the
            // try, whatever its code, leads to creation; the switch below only picks the log line.
            // Exception types other than DeviceException propagate out of InitTss.
            var initNewTss = true;
            TssData res = null;
            if (!tssId.Equals(Guid.Empty))
            {
                try
                {
                    PluginContext.Log.Info($"InitTss() {nameof(RetrieveTss)} {tssId}");
                    res = RetrieveTss();
                    PluginContext.Log.Info($"InitTss() {nameof(TssState)} : {res.State}");
                    if (res.State == TssState.Uninitialized)
                    {
                        PluginContext.Operations.AddWarningMessage($"TSS {tssId} is Uninitialized.", PluginName);
                        // Moving to Initialized runs inside an admin session; the returned data is
                        // not used, and tssId is taken from res below.
                        InitTss(res.Id, TssState.Initialized);
                        PluginContext.Operations.AddNotificationMessage($"TSS {tssId} is Inizialized.", PluginName);
                    }
                    else if (res.State == TssState.Disabled)
                    {
                        PluginContext.Operations.AddErrorMessage($"TSS {tssId} is Disabled.", PluginName);
                        throw new DeviceException((int)FiskalyDeviceError.CheckTssStateDisabled, "Selected Tss state is Disabled.");
                    }
                    else if (res.State == TssState.Defective)
                    {
                        PluginContext.Operations.AddErrorMessage($"TSS {tssId} is Defective.", PluginName);
                        throw new DeviceException((int)FiskalyDeviceError.CheckTssStateDefective, "Selected Tss state is Defective.");
                    }
                    else if (res.State == TssState.Deleted)
                    {
                        PluginContext.Operations.AddErrorMessage($"TSS {tssId} is Deleted.", PluginName);
                        throw new DeviceException((int)FiskalyDeviceError.CheckTssStateDeleted, "Selected Tss state is Deleted.");
                    }

                    // Keeps the id exactly as the service reported it.
                    tssId = res.Id;
                    initNewTss = false;
                }
                catch (DeviceException deviceException)
                {
                    switch ((FiskalyDeviceError)deviceException.InternalErrorCode)
                    {
                        case FiskalyDeviceError.HttpNotFoundError:
                            PluginContext.Log.Error($"No TSS with ID {tssId} found. Creating new TSS");
                            initNewTss = true;
                            break;
                        case FiskalyDeviceError.CheckTssStateDeleted:
                        case FiskalyDeviceError.CheckTssStateDefective:
                            PluginContext.Log.Error($"No TSS with ID {tssId} was deleted/defective. Creating new TSS");
                            initNewTss = true;
                            break;
                    } 
                }
            }

            // Example with an empty tssId: retrieval is skipped and res stays null, CreateTss gets
            // a new Guid and PUTs it, the PUK is saved, the TSS is patched to Uninitialized
            // without a login, the admin PIN is changed, and finally it is patched to Initialized
            // inside a login and logout.
            if (initNewTss)
            {
                PluginContext.Log.Info($"{nameof(InitTss)}() Creating Tss ...");
                // res is null when retrieval threw, so CreateTss gets Uninitialized and reuses the
                // current non-empty id. Only a Deleted, Defective or Disabled state forces a fresh id.
                var tssData = CreateTss(res?.State ?? TssState.Uninitialized);
                tssId = tssData.Id;

                // The admin PUK from the creation reply is written as "<id>.puk" into the configs
                // directory, replacing any file of that name.
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), $"{tssId}.puk"), tssData.AdminPuk);
                PluginContext.Log.Info($"{nameof(InitTss)}() Created Tss {tssId}.");

                // Target state Uninitialized, so this PATCH is sent without an admin login.
                InitTss(tssId);

                PluginHelpers.Debug(PluginContext.Log, $"{nameof(InitTss)}() Changing Tss {tssId} Admin Pin");
                // The PIN change needs the TSS to exist and to be UNINITIALIZED; the move to
                // INITIALIZED comes last, as it logs in with that PIN.
                ChangeAdminPinTss(tssId);
                InitTss(tssId, TssState.Initialized);
            }
            return tssId;
        }

        /// <summary>
        /// Sends the PATCH built by PatchCommandSet.ChangeAdminPinTss for the given id. The reply
        /// is only logged, not passed to GetResponse, and nothing is returned.
        /// </summary>
        void ChangeAdminPinTss(Guid tssId)
        {
            PluginHelpers.Debug(PluginContext.Log, nameof(ChangeAdminPinTss));
            var choiceChangeAdminPinTssCommand = PatchCommandSet.ChangeAdminPinTss(tssId);
            PluginHelpers.Debug(PluginContext.Log, "Create ChangeAdminPinTss : " + choiceChangeAdminPinTssCommand.Url + " / " + choiceChangeAdminPinTssCommand.Payload);
            FiskalyHttpResponse response = client.PatchRequest(choiceChangeAdminPinTssCommand.Url, choiceChangeAdminPinTssCommand.Payload);
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "CreateTss content: " + message);
        }

        /// <summary>
        /// Returns client data or null, catching and logging every exception. With a stored id it
        /// retrieves the client; if that throws, it tries to create one under the same id. Only
        /// when clientData is still null does it create a client with a new random Guid and store
        /// that id. Example: an empty clientId skips straight to CreateClient(), and clientId
        /// becomes the new Guid; if that create also fails, null is returned and clientId stays
        /// empty.
        /// </summary>
        public ClientData InitClient()
        {
            ClientData clientData = null;
            if (!clientId.Equals(Guid.Empty))
            {
                try
                {
                    PluginContext.Log.Info($"InitClient() {nameof(RetrieveClient)} {tssId}, {clientId}");
                    clientData = RetrieveClient(clientId);
                }
                catch (Exception e)
                {
                    try
                    {
                        clientData = CreateClient(clientId);
                    }
                    catch (Exception e2)
                    {
                        PluginContext.Log.Info($"Uploader.InitClient() executer.CreateClient failed with exception: {e2}");
                    }
                    PluginContext.Log.Info($"Uploader.InitClient() {nameof(RetrieveClient)} failed with exception: {e}");
                }
            }
            if(clientData == null)
            {
                PluginContext.Log.Info("Uploader.InitTss() Creating Client");
                try
                {
                    clientData = CreateClient();
                    clientId = clientData.Id;
                }
                catch (Exception e3)
                {
                    PluginContext.Log.Info($"Uploader.InitClient() executer.CreateClient failed with exception: {e3}");
                }
            }
            return clientData;
        }

        /// <summary>
        /// PUTs an empty JSON object to the creation URL for the chosen id and parses the reply as
        /// TssData, whose AdminPuk InitTss then saves.
        /// </summary>
        TssData CreateTss(TssState stateTss)
        {
            PluginHelpers.Debug(PluginContext.Log, nameof(CreateTss));
            var newTssId = Guid.NewGuid();
            // Reuses the current id unless it is empty or the TSS was reported Deleted, Defective
            // or Disabled. For example, a stored id whose retrieve failed is sent again in the PUT.
            if(!tssId.Equals(Guid.Empty) && stateTss != TssState.Deleted && stateTss != TssState.Defective && stateTss != TssState.Disabled)
            {
                newTssId = tssId;
            }
            string urlCreateTSS = PutCommandsSet.CreateTss(newTssId.ToString()); // url create tss
            PluginHelpers.Debug(PluginContext.Log, "Create Tss : " + urlCreateTSS);

            FiskalyHttpResponse response = client.PutRequest(urlCreateTSS, "{}");
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "CreateTss content: " + message);
            var tssData = GetResponse<TssData>(message);

            return tssData;
        }

        /// <summary>
        /// PATCHes the TSS to tssState. The parameter shadows the field, so the tssId field is left
        /// unchanged here. The target Uninitialized needs no session; any other target is wrapped
        /// in LoginAdmin and LogoutAdmin. Logout runs before GetResponse, so when the reply carries
        /// an error status the session is ended before the DeviceException is thrown.
        /// </summary>
        TssData InitTss(Guid tssId, TssState tssState = TssState.Uninitialized)
        {
            if (tssState != TssState.Uninitialized)
            {
                //admin
                LoginAdmin(tssId);
            }

            PluginHelpers.Debug(PluginContext.Log, $"{nameof(InitTss)}() Change status of Tss {tssId} to {tssState}");
            // init tss
            CommandPair pair = PatchCommandSet.UpdateTss(tssId, tssState, tssId.ToString("D"));
            PluginHelpers.Debug(PluginContext.Log, "InitTss url: " + pair.Url);
            PluginHelpers.Debug(PluginContext.Log, "InitTss data: " + pair.Payload);
            FiskalyHttpResponse response = client.PatchRequest(pair.Url, pair.Payload);
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "InitTss content: " + message);

            if (tssState != TssState.Uninitialized)
            {
                LogoutAdmin(tssId);
            }

            return GetResponse<TssData>(message);
        }

        /// <summary>
        /// Opens an admin session for the given TSS with the POST built by
        /// PostCommandsSet.LoginAdmin; the reply is only logged, not checked.
        /// </summary>
        void LoginAdmin(Guid tssId)
        {
            PluginHelpers.Debug(PluginContext.Log, $"Logging by admin pin...");
            //admin
            CommandPair pair = PostCommandsSet.LoginAdmin(tssId);
            PluginHelpers.Debug(PluginContext.Log, "LoginAdmin url: " + pair.Url);
            PluginHelpers.Debug(PluginContext.Log, "LoginAdmin data: " + pair.Payload);
            FiskalyHttpResponse response = client.PostRequest(pair.Url, pair.Payload);
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "CreateClient content: " + message);
            PluginHelpers.Debug(PluginContext.Log, $"Logged by admin pin.");
        }
        /// <summary>
        /// POSTs an empty body to the logout URL; the reply is only logged.
        /// </summary>
        void LogoutAdmin(Guid tssId)
        {
            PluginHelpers.Debug(PluginContext.Log, $"Logout by admin pin...");
            string url = PostCommandsSet.LogoutAdmin(tssId);
            PluginHelpers.Debug(PluginContext.Log, "LogoutAdmin url: " + url);
            FiskalyHttpResponse response = client.PostRequest(url, "");
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "CreateClient content: " + message);
            PluginHelpers.Debug(PluginContext.Log, $"Logouted by admin pin.");
        }

        /// <summary>
        /// Creates a client under the current tssId inside an admin session. A null argument gets a
        /// new random Guid; a given id is used as is in the URL and payload.
        /// </summary>
        ClientData CreateClient(Guid? clientId = null)
        {
            LoginAdmin(tssId);

            PluginHelpers.Debug(PluginContext.Log, nameof(CreateClient));
            var newClientId = Guid.NewGuid();
            if(clientId != null)
            {
                newClientId = clientId.Value;
            }

            CommandPair pair = PutCommandsSet.CreateUpdateClient(tssId, newClientId, newClientId.ToString("D"));
            PluginHelpers.Debug(PluginContext.Log, "CreateClient url: " + pair.Url);
            PluginHelpers.Debug(PluginContext.Log, "CreateClient data: " + pair.Payload);
            FiskalyHttpResponse response = client.PutRequest(pair.Url, pair.Payload);
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "CreateClient content: " + message);
            // Logout comes before parsing, so an error status in the reply still ends the admin
            // session before GetResponse throws.
            LogoutAdmin(tssId);
            return GetResponse<ClientData>(message);
        }

        /// <summary>
        /// PUTs an export request for exportId under tssId with no body and the current clientId
        /// passed as client_id. The reply is logged but not parsed, so true is returned whenever
        /// PutRequest returns.
        /// </summary>
        public bool ExportKassensich(Guid exportId)
        {
            PluginHelpers.Debug(PluginContext.Log, nameof(ExportKassensich));
            string exportUrl = PutCommandsSet.CreateExport(tssId, exportId);
            var response = client.PutRequest(exportUrl, null, null, new Dictionary<string, object>() { ["client_id"] = clientId });
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "ExportKassensich content: " + message);
            return true;
        }

        /// <summary>
        /// Sends the serialized transaction with tx_revision set to lastRevision as text. The reply
        /// goes through GetResponse, so an error status throws a DeviceException.
        /// </summary>
        public EditTransactionResponse StartUpdateTransaction(Guid transactionId, long lastRevision, RootTransaction data)
        {
            var editTransactionUrl = PutCommandsSet.StartEditTransaction(tssId, transactionId);
            PluginHelpers.Debug(PluginContext.Log, $"{nameof(StartUpdateTransaction)} url: "+ editTransactionUrl);
            string dataJson = JsonConvert.SerializeObject(data);
            PluginHelpers.Debug(PluginContext.Log, $"{nameof(StartUpdateTransaction)} data: {dataJson}; tx_revision: {lastRevision}");
            FiskalyHttpResponse response = client.PutRequest(editTransactionUrl, JsonConvert.SerializeObject(data), null, new Dictionary<string, object>() { ["tx_revision"] = lastRevision.ToString() });
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, $"{nameof(StartUpdateTransaction)} content: " + message);

            return GetResponse<EditTransactionResponse>(message);
        }

        /// <summary>
        /// Returns the raw JSON of the TSS list; it is not passed through GetResponse, so no status
        /// check is made.
        /// </summary>
        public string ListTss()
        {
            PluginHelpers.Debug(PluginContext.Log, nameof(ListTss));
            FiskalyHttpResponse response = client.GetRequest(GetCommandsSet.ListTss);
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, "ListTss content: " + message);

            return message;
        }

        /// <summary>
        /// Reads the TSS named by the tssId field; InitTss calls it before deciding whether to
        /// create one.
        /// </summary>
        TssData RetrieveTss()
        {
            PluginHelpers.Debug(PluginContext.Log,nameof(RetrieveTss));

            FiskalyHttpResponse response = client.GetRequest(Fiskaly.GetCommandsSet.RetrieveTss(tssId));
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, nameof(RetrieveTss) + " content: " + message);
            PluginHelpers.Debug(PluginContext.Log, message);
            return GetResponse<TssData>(message);
        }

        /// <summary>
        /// Raw JSON of the clients under the current tssId, with no status check.
        /// </summary>
        public string ListClientsTss()
        {
            PluginHelpers.Debug(PluginContext.Log, nameof(ListClientsTss));

            FiskalyHttpResponse response = client.GetRequest(GetCommandsSet.ListClientsOfTss(tssId));
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, nameof(ListClientsTss) + " content: " + message);

            return message;
        }

        /// <summary>
        /// Looks up the given client under the tssId field, not under a TSS passed in.
        /// </summary>
        ClientData RetrieveClient(Guid clientId)
        {
            PluginHelpers.Debug(PluginContext.Log, nameof(RetrieveClient));

            FiskalyHttpResponse response = client.GetRequest(GetCommandsSet.RetrieveClient(tssId, clientId));
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, nameof(RetrieveClient) + " content: " + message);

            return GetResponse<ClientData>(message);
        }

        /// <summary>
        /// Looks up a transaction under the current tssId; an error status in the reply throws a
        /// DeviceException.
        /// </summary>
        public EditTransactionResponse RetrieveTransaction(Guid transactionId)
        {
            PluginHelpers.Debug(PluginContext.Log, nameof(RetrieveTransaction));

            FiskalyHttpResponse response = client.GetRequest(GetCommandsSet.RetrieveTransaction(tssId, transactionId));
            string message = Encoding.UTF8.GetString(response.Body);
            PluginHelpers.Debug(PluginContext.Log, nameof(RetrieveTransaction) + " content: " + message);

            return GetResponse<EditTransactionResponse>(message);
        }

        public HealthStatus HealthCheck()
        {
            PluginHelpers.Debug(PluginContext.Log, nameof(HealthCheck));
            return client.HealthCheck();
        }

        /// <summary>
        /// Returns the transaction's latest revision cast to int, or 1 when the lookup fails with
        /// FiskalyHttpError or DeviceException; other exceptions propagate. Example: a reply
        /// carrying status 404 makes GetResponse throw a DeviceException, so 1 is returned.
        /// </summary>
        public int GetLastTransactionRevision(Guid orderId)
        {
            int revision = 1;
            try
            {
                revision = (int)RetrieveTransaction(orderId).LatestRevision;
            }
            catch (FiskalyHttpError httpEx)
            {
                PluginContext.Log.Error($"Executer.GetLastTransactionRevision FiskalyHttpError: {httpEx}");
            }
            catch (DeviceException ex)
            {
                PluginContext.Log.Error($"Executer.GetLastTransactionRevision Exception: {ex}");
            }

            return revision;
        }

        /// <summary>
        /// Parses the body twice: first as ErrorResult to read a status code, then as T. A missing
        /// status code deserializes to 0 and passes, as does any code from 200 to 299. Any other
        /// code is logged and thrown as a DeviceException carrying that code, which is the value
        /// InitTss switches on. Example: StatusCode 404 throws DeviceException(404, Message), while
        /// 201 falls through to the parse as T.
        /// </summary>
        T GetResponse<T>(string message) where T : class
        {
            PluginHelpers.Debug(PluginContext.Log, "GetResponse parsing message");
            var errorResult = JsonConvert.DeserializeObject<ErrorResult>(message);
            if (errorResult.StatusCode != 0)
            {
                if (errorResult.StatusCode < 200 || errorResult.StatusCode > 299)
                {
                    PluginContext.Log.ErrorFormat($"Message: {errorResult.Message}, StatusCode: {errorResult.StatusCode}, Error: {errorResult.Error}, res: {errorResult}");
                    throw new DeviceException(errorResult.StatusCode, errorResult.Message);
                }
            }
          
            return JsonConvert.DeserializeObject<T>(message);
        }

        /// <summary>
        /// Wraps a payload as UTF-8 content with the application/json media type.
        /// </summary>
        StringContent Content(string payload)
        {
            PluginHelpers.Debug(PluginContext.Log, "Content: " + payload);
            HttpContent httpContent = new StringContent(payload, Encoding.UTF8, "application/json");

            return (StringContent)httpContent;
        }
    }
}
