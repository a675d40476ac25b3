using System;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using static Brarovo.Front.Api.FiskalyService.Transaction;

namespace Brarovo.Front.Api.FiskalyService.FiskalyUploader
{
    /// <summary>
    /// Base interface for Fiskaly Committer.
    /// It allows simple signing of non fiscal documents and waiting for their results
    /// as well as sends fiscal records that will be sent to netsoil after signing.
    /// </summary>
    internal class Uploader : IUploader, IDisposable
    {
        private readonly CommandExecuter executer;
        private readonly object senderLock = new object();
        private FiskalySettings config;
        private readonly IQueueModel dataModel;
        private bool connected;
        private UploaderStatus status;
        private Timer sendingQueueTimer;
        private const int DefaultResendTime = 15000;
        private const string FiskalyBaseUrl = "https://kassensichv-middleware.fiskaly.com/api/v2";
        private const string OkStatus = "OK";

        enum UploaderStatus
        {
            Sending,
            Idle,
            OrdersQueued
        }

        /// <summary>
        /// Creates an instance of Fiskaly sender and starts sending queue loop
        /// </summary>
        public Uploader(FiskalySettings config, IQueueModel dataModel, bool debugMode = false)
        {
            this.config = config;
            this.dataModel = dataModel;
            // The HTTP client is built from the key pair before the ids are checked, so bad ids
            // never stop construction.
            // The base URL is the part's setting; without one, the service's own address.
            var baseUrl = Properties.Settings.Default.SignApiBaseUrl;
            var client = new FiskalyHttpClient(config.PublicKey.Value, config.PrivateKey.Value, string.IsNullOrEmpty(baseUrl) ? FiskalyBaseUrl : baseUrl);
            client.ConfigureClient(FiskalyService.fiskalyConfiguration);

            // A failed parse is only logged here and the executer gets Guid.Empty. InitClient
            // parses the same settings again and throws on failure.
            Guid tssId = Guid.Empty;
            Guid clientId = Guid.Empty;

            if (!Guid.TryParse(config.TssId.Value.Trim(), out tssId))
                PluginContext.Log.Error("TSS ID Guid can't be parsed : '" + config.TssId.Value + "'");

            if (!Guid.TryParse(config.ClientId.Value.Trim(), out clientId))
                PluginContext.Log.Error("Client ID Guid can't be parsed : '" + config.ClientId.Value + "'");

            executer = new CommandExecuter(client, tssId, clientId, debugMode);
        }

        /// <summary>
        /// Initializes client with id, id and serial number. If connection is not available
        /// it will return data stored in config file and start in autonomous mode.
        /// </summary>
        public void InitClient()
        {                 
            // Unlike the constructor, an unparseable id here throws ArgumentException and stops
            // initialization.
            Guid tssId;
            if (!Guid.TryParse(config.TssId.Value.Trim(), out tssId))
                throw new ArgumentException("TSS ID Guid can't be parsed : '" + config.TssId.Value + "'");

            Guid clientId;
            if (!Guid.TryParse(config.ClientId.Value.Trim(), out clientId))
                throw new ArgumentException("Client ID  Guid can't be parsed : '" + config.ClientId.Value + "'");

            // connected starts true and each failed step clears it. Later steps run only while it
            // is still true, so one failure skips the rest.
            connected = true;
            try
            {                
                var healthStatus = executer.HealthCheck();
                if (!healthStatus.Backend.GetFiskalyStatus() 
                    || !healthStatus.Smaers.Status.Equals(OkStatus,StringComparison.InvariantCultureIgnoreCase))
                {
                    PluginContext.Log.Warn("Uploader.InitClient() no connection");
                    connected = false;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"Uploader.InitClient() HealthCheck failed with exception: {ex}");
                connected = false;
            }

            if (connected)
            {
                try
                {
                    // InitTss may replace the configured TSS id. The returned id is also used in
                    // the fallback ClientData below.
                    tssId = executer.InitTss();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"Uploader.InitClient() InitTss failed with exception: {ex}");
                    connected = false;
                }
                try
                {
                    if(connected)
                        ClientData = executer.InitClient();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"Uploader.InitClient() InitClient failed with exception: {ex}");
                    connected = false;
                }
            }
                         
            // Only a null ClientData triggers the fallback. A value set by an earlier InitClient
            // call is kept even when this call fails. The fallback uses the configured client id
            // with serial "-".
            if(ClientData == null)
            {
                PluginContext.Log.Warn(
                    "Uploader.InitClient() ClientData is null, unexpected error means failed to retrieve existing either create new client, it may be result of connection issues or another problems, continue working in autonomous mode");
                connected = false;
                ClientData = new ClientData()
                {
                    Id = clientId,
                    TssId = tssId,
                    SerialNumber = "-"
                };
            }

            // Transactions queued before a restart make the state OrdersQueued, so new
            // transactions are queued behind them.
            status = dataModel.GetQueueCount() == 0 ? UploaderStatus.Idle : UploaderStatus.OrdersQueued;

            // Repeated InitClient calls replace the timer instead of starting a second sending
            // loop.
            sendingQueueTimer?.Dispose();
            // RetryTime is in seconds. For example, 20 gives 20000 ms; zero, negative or missing
            // gives 15000 ms.
            var timeout = (int)(config.RetryTime.Value.GetValueOrDefault() > 0 ? config.RetryTime.Value.GetValueOrDefault() * 1000 : DefaultResendTime);
            // Due time and period are equal, so the first queue attempt happens one interval after
            // startup, not immediately.
            sendingQueueTimer = new Timer(state => StartSendingQueue(), null, timeout , timeout);
        }

        /// <summary>
        /// Sending loop, it sends one transaction after another until transaction queue will be empty.
        /// If any error it suspends until new data will be available.
        /// </summary>
        private void StartSendingQueue()
        {
            // Timer ticks can overlap. A tick that sees Sending returns at once instead of waiting
            // on senderLock.
            if (status == UploaderStatus.Sending)
                return;

            if (dataModel.GetQueueCount() == 0)
                return;

            lock (senderLock)
            {              
                PluginContext.Log.Info("Uploader.StartSendingQueue() starting sending");

                // While Sending, ExecuteOrEnqueueUpdateTransaction queues new transactions, so
                // none overtake those still in the queue.
                status = UploaderStatus.Sending;
                while (true)
                {
                    if (dataModel.GetQueueCount() == 0)
                    {
                        status = UploaderStatus.Idle;
                        return;
                    }

                    // Always the head of the queue, so transactions are sent in queue order.
                    var transaction = dataModel.GetFirstUnsentTransaction();
                    try
                    {
                        // Connectivity is checked before every transaction. On failure the loop
                        // stops with OrdersQueued and the next tick retries.
                        var healthStatus = executer.HealthCheck();
                        if (!healthStatus.Backend.GetFiskalyStatus() 
                            || !healthStatus.Smaers.Status.Equals(OkStatus, StringComparison.InvariantCultureIgnoreCase))
                        {
                            PluginContext.Log.Warn("Uploader.HealthCheck() no connection");
                            connected = false;                            
                            status = UploaderStatus.OrdersQueued;
                            return;
                        }
                        connected = true;
                        // The stored counter is sent as the revision and saved incremented
                        // afterwards. For example, 3 is sent and 4 is stored.
                        var transactionCounter = dataModel.LastTransactionCounter(transaction.TransactionId);
                        (transactionCounter,_) = SendTransactionHandlingErrors(transaction.TransactionId,transactionCounter, transaction.Data);
                        dataModel.SetTransactionCounter(transaction.TransactionId, ++transactionCounter);
                    }
                    catch (Exception ex)
                    {
                        // A connection error or an exception that is not a DeviceException returns
                        // and keeps the transaction queued. Other DeviceExceptions fall through to
                        // the removal below.
                        if (ex is DeviceException deviceException)
                        {
                            // error was related to connection issue or unknown error on server's side
                            // such transactions will be retried
                            if (deviceException.InternalErrorCode == InternalError.CONNECTION_EXCEPTION)
                            {
                                PluginContext.Log.Warn("Uploader.StartSendingQueue() failed, no connection");
                                connected = false;                               
                                status = UploaderStatus.OrdersQueued;
                                return;
                            }
                            else
                            {
                                // error was somehow unknown and can't be retried
                                PluginContext.Log.Error(
                                    $"Uploader.StartSendingQueue() failed with unknown error, marking transaction {transaction.TransactionId} as failed");
                                // Only DeviceExceptions are marked failed. Other exceptions are
                                // logged and stay queued.
                                dataModel.MarkFailed(transaction);                               
                            }
                        }

                        PluginContext.Log.Warn($"Uploader.StartSendingQueue() failed with exception: {ex}");
                        if (!(ex is DeviceException))
                        {
                            status = UploaderStatus.OrdersQueued;
                            return;
                        }
                    }

                    PluginContext.Log.Info($"Uploader.StartSendingQueue() sending transaction {transaction.TransactionId} finished successfully");
                    dataModel.RemoveQueuedTransaction(transaction);
                }
            }
        }
                               
        /// <summary>
        /// Non blocking add transaction to the queue. If there is no connection or any other problem
        /// it will be retried at setup interval (15s default).
        /// </summary>
        /// <param name="transactionId">Id of transaction set when starting transaction</param>
        /// <param name="data">Data containing commands to sign.</param>
        public void UpdateTransaction(Guid transactionId, RootTransaction data)
        {
            ExecuteOrEnqueueUpdateTransaction(transactionId, data);
        }

        /// <summary>
        /// Blocking signing or add transations to the queue. If there is no connection or any other problem
        /// it will be retried at setup interval (15s default).
        /// Do not use for positions, use only for closing records.
        /// </summary>
        /// <param name="transactionId">Id of transaction set when starting transaction</param>
        /// <param name="data">Data containing commands to sign.</param>
        public TransactionFinishedResult UpdateTransactionSync(Guid transactionId, RootTransaction data)
        {
            var result = ExecuteOrEnqueueUpdateTransaction(transactionId, data);
            if (result == null)
            {
                PluginContext.Log.Info($"Uploader.{nameof(UpdateTransactionSync)}() finished with no result for transaction with id: {transactionId}");
                return null;
            }
                                

            return new TransactionFinishedResult(result.Number,
                result.TimeStartTimestamp,
                result.TimeEndTimestamp,
                result.CertificateSerial,
                result.Signature.Value,
                result.Signature.Algorithm,
                result.Log.TimestampFormat,
                result.Signature.PublicKey,
                result.ClientSerialNumber,
                result.QrCodeData);
        }

        private EditTransactionResponse ExecuteOrEnqueueUpdateTransaction(Guid transactionId, RootTransaction data)
        {
            PluginContext.Log.Info($"Uploader.{nameof(UpdateTransaction)}()");
            EditTransactionResponse result = null;

            lock (senderLock)
            {
                // The decision is made under the lock, but the send below runs outside it. Any
                // non-Idle state queues, so a direct send never precedes queued transactions.
                if (!connected || status != UploaderStatus.Idle)
                {
                    dataModel.AddToQueue(transactionId, data);
                    PluginContext.Log.Info($"Uploader.{nameof(UpdateTransaction)}() transaction {transactionId} added to queue, connected: {connected}, status: {status}");
                    return result;
                }
            }

            try
            {
                // This is the same revision handling as in the sending loop: send the stored
                // counter, then store counter + 1.
                var lastRevision = dataModel.LastTransactionCounter(transactionId);
                (lastRevision, result) = SendTransactionHandlingErrors(transactionId, lastRevision, data);
                dataModel.SetTransactionCounter(transactionId, ++lastRevision);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Uploader.{nameof(UpdateTransaction)}() transaction {transactionId} added to queue, connected: {connected}, status: {status} threw an exception (suppressed): {ex}");
                // On any failure the transaction is left to the timer loop, and result stays null.
                // Later updates queue behind it.
                lock (senderLock)
                {
                    dataModel.AddToQueue(transactionId, data);
                    status = UploaderStatus.OrdersQueued;
                }
                PluginContext.Log.Info($"Uploader.{nameof(UpdateTransaction)}() transaction {transactionId} added to queue, connected: {connected}, status: {status}");
            }
            // Null means the transaction was queued, not signed. UpdateTransactionSync passes that
            // null on.
            return result;
        }

        /// <summary>
        /// Returns the revision actually used (as int) and the server response. The revision can
        /// differ from the one passed in after an INTERMEDIATE_TRANSACTION_PROVIDED retry.
        /// </summary>
        private (int, EditTransactionResponse) SendTransactionHandlingErrors(Guid transactionId, long lastRevision, RootTransaction data)
        {
            EditTransactionResponse result = null;

            try
            {
                result = executer.StartUpdateTransaction(transactionId, lastRevision, data);
                // A successful call is taken as proof of connectivity.
                connected = true;
            }
            catch (DeviceException e)
            {
                // No return here: after marking the uploader offline the exception is rethrown
                // below, so callers queue the transaction.
                if (e.InternalErrorCode == InternalError.CONNECTION_EXCEPTION)
                {
                    PluginContext.Log.Warn(
                        $"Uploader.{nameof(SendTransactionHandlingErrors)}() Connection Lost: {e}");
                    status = UploaderStatus.OrdersQueued;
                    connected = false;
                }

                if (e.InternalErrorCode == InternalError.INTERMEDIATE_TRANSACTION_PROVIDED)
                {
                    // The server rejected the revision. Fetch the latest one and retry with it;
                    // offline or on failure that is 1. The same revision again is not retried.
                    var lastTransactionRevision = GetLastTransactionRevision(transactionId);
                    if (lastTransactionRevision != lastRevision)
                        return SendTransactionHandlingErrors(transactionId, lastTransactionRevision, data);
                }


                if (e.InternalErrorCode == InternalError.TRANSACTION_IN_TERMINAL_STATE)
                {
                    PluginContext.Log.Error($"Uploader.{nameof(SendTransactionHandlingErrors)}() transaction {transactionId} failed with TransactionInTerminalState error");
                    // The transaction is already finished on the server, so its stored result
                    // stands in for the edit response and the revision stays unchanged.
                    return ((int)lastRevision,executer.RetrieveTransaction(transactionId));
                }

                throw;
            }

            return ((int)lastRevision, result);
        }

        private int GetLastTransactionRevision(Guid transactionId)
        {
            // 1 is returned whenever the uploader is offline or the lookup fails. Errors are
            // logged, not thrown.
            var lastTransactionRevision = 1;
            try
            {
                if (connected)
                {
                    lastTransactionRevision = executer.GetLastTransactionRevision(transactionId);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Uploader.{nameof(GetLastTransactionRevision)}() failed with exception (supressed): {ex}");
            }

            return lastTransactionRevision;
        }

        /// <summary>
        /// Id returned by server while initialization.
        /// </summary>
        public ClientData ClientData { get; private set; }
                
        /// <summary>
        /// Releases timer but keeps queue, it may be usefull when switching to another uploader implementation. 
        /// </summary>
        public void Dispose()
        {
            // Only the timer stops. Queued transactions stay in dataModel for the next uploader.
            sendingQueueTimer?.Dispose();
        }

        /// <summary>
        /// This function starts the procedure of exporting transactions from tss storage along with public key of tss and few other certificate data.
        /// This done for external verification of signed documents.
        /// </summary>
        /// <param name="exportId">Id of the export to create.</param>
        /// <returns></returns>
        public bool ExportKassensich(Guid exportId)
        {
            return executer.ExportKassensich(exportId);
        }
    }
}
