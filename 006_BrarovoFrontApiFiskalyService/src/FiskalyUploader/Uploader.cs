/*
 * Sends TSE transaction updates to the signing service, either directly or through a persistent
 * queue that a timer drains. InitClient must run first: it checks service health, initializes the
 * TSS and client, sets the connected flag and starts the timer that calls StartSendingQueue. Until
 * then connected is false, so every update is only queued and nothing drains the queue. An update
 * goes out at once only while the uploader is connected and idle; otherwise, or when the direct
 * send throws, it is queued and the status becomes OrdersQueued. Both paths send through
 * SendTransactionHandlingErrors and then store the next revision counter for the transaction.
 */
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using System;
using System.Threading;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using PluginContext = Brarovo.Front.Api.FiskalyService.FiskalyLowLevel.PluginContext;

namespace Brarovo.Front.Api.FiskalyService.FiskalyUploader
{   
    internal class Uploader 
    {
        /// <summary>
        /// Sending while the queue is drained, Idle when the queue was found empty, and
        /// OrdersQueued when items wait for a later timer tick.
        /// </summary>
        private enum UploaderStatus
        {
            Sending,
            Idle,
            OrdersQueued,
        }

        /// <summary>
        /// Null until InitClient obtains client data; a later failed run keeps the earlier value.
        /// </summary>
        public Transaction.ClientData ClientData { get; private set; }

        private readonly CommandExecuter executer;
        private readonly FiskalySettings config;
        private readonly FiskalyOrdersQueueModel dataModel;
    
        /// <summary>
        /// Cleared by a failed health check, a lost connection or an unexpected send error; set
        /// again by a healthy check or a successful send.
        /// </summary>
        private bool connected;

        /// <summary>
        /// Starts as Sending, the enum's zero value, so updates are queued and timer ticks return
        /// early until InitClient sets a real status.
        /// </summary>
        private UploaderStatus status;

        private Timer sendingQueueTimer;

        /// <summary>
        /// Resend interval in milliseconds, used when RetryTime is not positive.
        /// </summary>
        private const int DefaultResendTime = 15000;
        private const string OkStatus = "OK";

        /// <summary>
        /// Guards the idle check with its enqueue and the whole drain loop, so a direct update
        /// cannot slip in while the queue is being processed.
        /// </summary>
        private readonly object senderLock = new object();
        public Uploader(FiskalySettings _config, FiskalyOrdersQueueModel dataModel)
        {
            config = _config;
            this.dataModel = dataModel;
            executer = new CommandExecuter(_config);
        }

        public void InitClient()
        {
            // Set optimistically; each failing step below clears it.
            connected = true;

            try
            {
                var health = executer.HealthCheck();
                // Connection requires both the backend status, evaluated with the debug-mode
                // setting, and a SMAERS status equal to "OK" in any letter case.
                if (!health.Backend.GetFiskalyStatus(config.DebugMode.Value) ||
                    !health.Smaers.Status.Equals(OkStatus, StringComparison.InvariantCultureIgnoreCase))
                {
                    PluginContext.Log.Warn("Uploader.InitClient() no connection");
                    connected = false;
                }
                
            }
            catch(Exception ex)
            {
                PluginContext.Log.Warn($"Uploader.InitClient() HealthCheck failed with exception: {ex}");
                connected = false;
            }

            // When the health check fails, initialization is skipped without an exception and the
            // timer below is still started, so queued updates are retried later.
            if (connected)
            {
                try
                {
                    // A false return is turned into an exception so it is logged and handled like
                    // any other TSS failure.
                    if (!executer.InitTss()) throw new Exception("Tss not initiated.");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"Uploader.InitClient() InitTss failed with exception: {ex}");
                    connected = false;
                }

                try
                {
                    if (connected)
                    {
                        ClientData = executer.InitClient();
                    }

                    // Reached with ClientData unset when TSS initialization failed on a first run,
                    // so that failure ends in the rethrow below. On a later run an earlier
                    // ClientData survives and no exception is raised.
                    if (ClientData == null)
                    {
                        throw new Exception(
                            "ClientData is null, unexpected error means failed to retrieve existing either create new client, it may be result of connection issues or another problems");
                    }

                    PluginContext.Log.Info("Uploader.InitClient() :: ================ ClientId information ================");
                    PluginContext.Log.Info($"Uploader.InitClient() :: TssId: {ClientData.TssId}");
                    PluginContext.Log.Info($"Uploader.InitClient() :: ClientId: {ClientData.Id}");
                    PluginContext.Log.Info($"Uploader.InitClient() :: Type: {ClientData.Type}");
                    PluginContext.Log.Info($"Uploader.InitClient() :: SerialNumber: {ClientData.SerialNumber}");
                    PluginContext.Log.Info($"Uploader.InitClient() :: Type: {((ClientData.Environment == Transaction.EnvironmentType.Live) ? "LIVE" : "TEST")}");
                    PluginContext.Log.Info("Uploader.InitClient() :: =======================================================");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"Uploader.InitClient() InitClient failed with exception: {ex}");
                    connected = false;
                    // Rethrowing skips the timer setup below, so a failure on the first run leaves
                    // no periodic retry.
                    throw;
                }
            }

            // A non-empty queue leaves the status at OrdersQueued, so new updates line up behind
            // the queued ones instead of being sent ahead of them.
            status = dataModel.GetQueueCount() == 0 ? UploaderStatus.Idle : UploaderStatus.OrdersQueued;

            sendingQueueTimer?.Dispose();
            // RetryTime is in seconds. For example, 20 gives 20000 ms, while 0 or a negative value
            // falls back to 15000 ms.
            var dueTime = (int)(config.RetryTime.Value> Decimal.Zero ? config.RetryTime.Value* 1000 : DefaultResendTime);
            // Fires first after dueTime and then every dueTime on thread-pool threads, so ticks
            // can overlap; the status check and lock in StartSendingQueue absorb that.
            sendingQueueTimer = new Timer((state) => { StartSendingQueue(); }, null, dueTime, dueTime);
        }

        private void StartSendingQueue()
        {
            // Checked outside the lock so a tick that finds a drain in progress returns instead of
            // waiting for it.
            if (status == UploaderStatus.Sending) return;

            if (dataModel.GetQueueCount() == 0) return;

            lock (senderLock)
            {
                PluginContext.Log.Info("Uploader.StartSendingQueue() starting sending");
                status = UploaderStatus.Sending;
                
                // Handles the oldest unsent item one at a time and rechecks health before each, so
                // a dropped connection stops the loop with the item still queued.
                while(true)
                {
                    if (dataModel.GetQueueCount() == 0)
                    {
                        status = UploaderStatus.Idle;
                        break;
                    }

                    var cur = dataModel.GetFirstUnsentTransaction();
                    try
                    {
                        var health = executer.HealthCheck();
                        if (!health.Backend.GetFiskalyStatus(config.DebugMode.Value) ||
                            !health.Smaers.Status.Equals(OkStatus, StringComparison.InvariantCultureIgnoreCase))
                        {
                            PluginContext.Log.Warn("Uploader.HealthCheck() no connection");
                            connected = false;
                            status = UploaderStatus.OrdersQueued;
                            return;
                        }

                        connected = true;

                        var lastRev = dataModel.LastTransactionCounter(cur.TransactionId);

                        //
                        //Send Make Transaction Up to Date
                        //
                        var retRevisions = SendTransactionHandlingErrors(cur.TransactionId, lastRev, cur.Data);
                        lastRev = retRevisions.newRevision;
                        // Stores one more than the revision actually used. For example, a send
                        // accepted at revision 3 leaves 4 for the next update of that transaction.
                        dataModel.SetTransactionCounter(cur.TransactionId, ++lastRev);
                    }
                    catch (Exception ex)
                    {
                        // ConnectionLost stops the loop and keeps the item. Any other device error
                        // marks the item failed and falls through, so it is then removed like a
                        // sent one. Non-device exceptions keep the item and stop the loop.
                        if (ex is DeviceException deviceEx)
                        {
                            if (deviceEx.InternalErrorCode == (long)CrdError.ConnectionLost)
                            {
                                PluginContext.Log.Warn("Uploader.StartSendingQueue() failed, no connection");
                                connected = false;
                                status = UploaderStatus.OrdersQueued;
                                break;
                            }
                            else
                            {
                                PluginContext.Log.Error($"Uploader.StartSendingQueue() failed with unknown error, marking transaction {cur.TransactionId} as failed");
                                dataModel.MarkFailed(cur);
                            }
                        }
                        else
                        {
                            PluginContext.Log.Warn($"Uploader.StartSendingQueue() failed with exception, keeping transaction {cur.TransactionId} queued: {ex}");
                            connected = false;
                            status = UploaderStatus.OrdersQueued;
                            break;
                        }

                        PluginContext.Log.Warn($"Uploader.StartSendingQueue() failed with exception: {ex}");
                    }

                    PluginContext.Log.Info($"Uploader.StartSendingQueue() sending transaction {cur.TransactionId} finished successfully");
                    // Reached after a successful send or after a device error that marked the item
                    // failed.
                    dataModel.RemoveQueuedTransaction(cur);
                }
            }
        }

        /// <summary>
        /// Discards the response; callers that need the signing result use UpdateTransactionSync.
        /// </summary>
        public void UpdateTransaction(Guid transactionId, Transaction.RootTransaction data)
        {
            ExecuteOrEnqueueUpdateTransaction(transactionId, data);
        }

        /// <summary>
        /// Returns null when the update was queued or its direct send failed; otherwise it maps the
        /// service response into a TransactionFinishedResult.
        /// </summary>
        public TransactionFinishedResult UpdateTransactionSync(Guid transactionId, Transaction.RootTransaction data)
        {
            var resp = ExecuteOrEnqueueUpdateTransaction(transactionId, data);

            if (resp == null)
            {
                PluginContext.Log.Info($"Uploader.UpdateTransactionSync() finished with no result for transaction with id: {transactionId}");
                return null;
            }

            return new TransactionFinishedResult(
                resp.Number,
                resp.TimeStartTimestamp,
                resp.TimeEndTimestamp,
                resp.CertificateSerial,
                resp.Signature.Value,
                resp.Signature.Algorithm,
                resp.Log.TimestampFormat,
                resp.Signature.PublicKey,
                resp.ClientSerialNumber,
                resp.QrCodeData);
        }

        private Transaction.EditTransactionResponse ExecuteOrEnqueueUpdateTransaction(Guid transactionId, Transaction.RootTransaction data)
        {
            PluginContext.Log.Info("Uploader.UpdateTransaction()");
            Transaction.EditTransactionResponse response = null;
            lock (senderLock)
            {
                // The lock is released before sending, so only this check and the enqueue are
                // atomic with respect to the drain loop.
                if (!connected || status != UploaderStatus.Idle)
                {
                    dataModel.AddToQueue(transactionId, data);
                    PluginContext.Log.Info(
                        $"Uploader.UpdateTransaction() transaction {transactionId} added to queue, connected: {connected}, status: {status}");
                    return null;
                }
            }
            
            try
            {
                var lastRev = dataModel.LastTransactionCounter(transactionId);

                //
                //Send Make Transaction Up to Date
                //
                var ret = SendTransactionHandlingErrors(transactionId, lastRev, data);
                lastRev = ret.newRevision;
                response = ret.response;

                // Same counter rule as in the drain loop: the stored value is the revision just
                // used plus one.
                dataModel.SetTransactionCounter(transactionId, ++lastRev);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(
                    $"Uploader.UpdateTransaction() transaction {transactionId} added to queue, connected: {connected}, status: {status}" +
                    $" threw an exception (suppressed): {ex}");
                // The update is kept for the timer to retry, and OrdersQueued makes later updates
                // queue behind it.
                lock (senderLock)
                {
                    dataModel.AddToQueue(transactionId, data);
                    status = UploaderStatus.OrdersQueued;
                }
                PluginContext.Log.Info(
                    $"Uploader.UpdateTransaction() transaction {transactionId} added to queue, connected: {connected}, status: {status}");
            }

            return response;
        }

        /// <summary>
        /// Returns the revision that was finally used, narrowed to int, together with the service
        /// response.
        /// </summary>
        private (int newRevision, Transaction.EditTransactionResponse response) SendTransactionHandlingErrors(Guid transactionId, long lastRevision, Transaction.RootTransaction data)
        {
            Transaction.EditTransactionResponse response = null;
            try
            {
                response = executer.StartUpdateTransaction(transactionId, lastRevision, data);
                connected = true;
            }
            catch (DeviceException ex)
            {
                // A lost connection is only recorded here; no later branch matches it, so it
                // reaches the rethrow at the end.
                if (ex.InternalErrorCode == (long)CrdError.ConnectionLost)
                {
                    PluginContext.Log.Warn($"Uploader.SendTransactionHandlingErrors() Connection Lost: {ex}");
                    status = UploaderStatus.OrdersQueued;
                    connected = false;
                }

                // On a revision conflict, the current revision is fetched from the service and the
                // send is repeated with it, unless it equals the revision just rejected.
                if (ex.InternalErrorCode == (long)CrdError.TransactionRevisionIsNotValidError)
                {
                    // If the fetch fails or the uploader is disconnected, this yields 1. For
                    // example, a rejected revision 3 is then retried with 1; a retry happens only
                    // while the fetched value differs from the rejected one.
                    var newRevision = GetLastTransactionRevision(transactionId);
                    if (newRevision != lastRevision)
                        return SendTransactionHandlingErrors(transactionId, newRevision, data);
                }

                if (ex.InternalErrorCode == (long)CrdError.TransaсtionIsInTerminalState)
                {
                    PluginContext.Log.Error($"Uploader.SendTransactionHandlingErrors() transaction {transactionId} failed with TransactionInTerminalState error");                    
                    // No resend is attempted; the transaction's current state is fetched and
                    // returned with the unchanged revision, so callers still advance the counter.
                    return ((int)lastRevision, executer.RetrieveTransaction(transactionId));
                }

                throw;
            }
            return ((int)lastRevision, response);
        }

        private int GetLastTransactionRevision(Guid transactionId)
        {
            // Default returned when disconnected or when the fetch throws.
            int result = 1;
            try
            {
                if (connected) result = executer.GetLastTransactionRevision(transactionId);
            }
            catch(Exception ex)
            {
                PluginContext.Log.Error($"Uploader.GetLastTransactionRevision() failed with exception (supressed): {ex}");
            }

            return result;
        }
        
        /// <summary>
        /// Kassensicherungsverordnung
        /// Export soll |immer| komplett generiert werden
        /// => startExportId entfällt
        /// 
        /// beginJahr und beginQuartal entfällt
        /// endQuartal
        /// endYear 
        /// </summary>
        /// <param name="exportId"></param>
        /// <returns></returns>
        public bool ExportKassensich(Guid exportId)
        {
            // Delegates the export to the command executer and returns its result unchanged.
            return executer.ExportKassensich(exportId);
        }

        #region IDisposable

        public void Dispose()
        {
            // Stops further ticks; a tick already running finishes.
            sendingQueueTimer?.Dispose();
        }

        #endregion

    }
}
