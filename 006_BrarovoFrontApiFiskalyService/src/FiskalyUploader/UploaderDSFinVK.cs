/*
 * Registers the cash register with the DSFinV-K service and periodically follows up on queued cash
 * point closings. InitClient must pass a health check and register the cash register, or it throws
 * DeviceNotStartedException before any timer exists. On success it starts a timer that calls
 * StartSendingQueue. Each tick clears finished entries from the database queue, checks health, and
 * asks the service for the state of each unfinished closing. A COMPLETED closing triggers a
 * DSFinV-K export and a TSE export under one new id.
 */
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader.DifferenceAmounts;
using Brarovo.Front.Api.FiskalyService.Fiskaly;
using Transaction = Brarovo.Front.Api.FiskalyService.FiskalyUploader.Transaction;

namespace Brarovo.Front.Api.FiskalyService.FiskalyUploader
{   
    class UploaderDSFinVK
    {
        /// <summary>
        /// Used only to start the TSE export after a closing completes.
        /// </summary>
        private readonly Uploader KassensichUploader;
        private readonly CommandExecuterDSFinVk executer;
        private readonly FiskalySettings config;
        private bool connected;

        private Timer sendingQueueTimer;

        private const int DefaultResendTime = 15000;
        private const string OkStatus = "OK";

        private readonly object senderLock = new object();
        public UploaderDSFinVK(FiskalySettings _config, Uploader kassensichUploader)
        {
            KassensichUploader = kassensichUploader;
            executer = new CommandExecuterDSFinVk(_config);
            config = _config;
        }
        public void InitClient()
        {
            connected = true;

            try
            {
                var health = executer.HealthCheck();
                if (!health.Backend.GetFiskalyStatus(config.DebugMode.Value) ||
                    !health.Smaers.Status.Equals(OkStatus, StringComparison.InvariantCultureIgnoreCase))
                {
                    PluginContext.Log.Warn("UploaderDSFinVK.InitClient() no connection");
                    connected = false;
                }
                
            }
            catch(Exception ex)
            {
                PluginContext.Log.Warn($"UploaderDSFinVK.InitCashRegiser() HealthCheck failed with exception: {ex}");
                connected = false;
            }

            // A health-check exception also leads to the else branch, so any failed check ends in
            // DeviceNotStartedException and no timer is started.
            if (connected)
                executer.InitCashRegiser();
            else
            {
                PluginContext.Log.Warn("UploaderDSFinVK.InitCashRegiser() InitCashRegiser can't registred");
                connected = false;
                throw new DeviceNotStartedException("CashRegiser can't be registred");
            }

            sendingQueueTimer?.Dispose();
            // Uses three times the RetryTime in seconds. For example, 20 gives 60000 ms, while 0
            // or a negative value falls back to 15000 ms.
            var dueTime = (int)(config.RetryTime.Value>0? config.RetryTime.Value* 3000 : DefaultResendTime);
            sendingQueueTimer = new Timer((state) => { StartSendingQueue(); }, null, dueTime, dueTime);
        }

        public void StartSendingQueue()
        {
            // The whole tick runs under the lock, so an overlapping tick waits instead of
            // processing the same closings twice.
            lock (senderLock)
            {
                PluginHelpers.DBQueue.RemoveFinishedInQueue();
                // Despite the variable's name, this holds the closings that are still unfinished.
                var finished = PluginHelpers.DBQueue.GetUnfinishedInQueueCPC();
                if (!finished.Any()) return;

                try
                {
                    var health = executer.HealthCheck();
                    if (!health.Backend.GetFiskalyStatus(config.DebugMode.Value) ||
                        !health.Smaers.Status.Equals(OkStatus, StringComparison.InvariantCultureIgnoreCase))
                    {
                        PluginContext.Log.Warn("UploaderDSFinVK.StartSendingQueue() no connection");
                        connected = false;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"UploaderDSFinVK.StartSendingQueue() HealthCheck failed with exception: {ex}");
                    connected = false;
                    return;
                }

                connected = true;

                if (connected && finished.Any())
                {
                    foreach (var processed in finished)
                    {
                        try
                        {
                            var resp = executer.GetCashPointClosingState(processed);
                            // The reported state is stored before acting on it, so intermediate
                            // states are recorded as well.
                            PluginHelpers.DBQueue.ChangeStateInQueueCPC(processed, resp.State);

                            switch (resp.State)
                            {
                                case EnumCashPointClosingState.COMPLETED:
                                if (resp.State.Equals(EnumCashPointClosingState.COMPLETED))
                                {
                                    if (!Guid.TryParse(config.ClientId.Value.Trim(), out var clientId))
                                    {
                                        PluginContext.Log.Error("StartSendingQueue :: Invalid ClientId Guid '" + config.ClientId.Value + "'");
                                        // Skips the export for this closing only; its COMPLETED
                                        // state has already been stored.
                                        continue;
                                    }

                                    // The export range starts at 0 and ends at the current time,
                                    // so it always covers the full history.
                                    var request = new ExportsRequest
                                    {
                                        ClientId = clientId,
                                        StartDate = 0,
                                        EndDate = DateTime.Now.ToUnixTime(),
                                        SignApiVersion = 2,
                                    };
                                    var exportId = Guid.NewGuid();
                                    executer.SendExportsRequest(exportId, request);
                                    // The same export id is reused for the TSE export; its boolean
                                    // result is not checked.
                                    KassensichUploader.ExportKassensich(exportId);
                                }
                                break;
                                case EnumCashPointClosingState.ERROR:
                                    // Entries reported with the ERROR state are passed to
                                    // ChangeStateInErrorQueueCPC.
                                    PluginHelpers.DBQueue.ChangeStateInErrorQueueCPC(processed);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error("StartSendingQueue", ex);
                            PluginContext.Log.Error("Delete this wrong message");
                            // Any failure for one closing, including in the export calls, records
                            // ERROR for it, and the loop continues with the next closing.
                            PluginHelpers.DBQueue.ChangeStateInQueueCPC(processed, EnumCashPointClosingState.ERROR);
                        }
                    }
                }
            }
        }

        public void SendCashRegisterClosing(Guid closingId, DCashPointClosingsRequest dCashPointClosings)
        {
            // Sends directly with no health check or queueing; any exception from the executer
            // reaches the caller.
            executer.SendCashPointClosingRequest(closingId, dCashPointClosings);
        }

        #region IDisposable       
        public void Dispose()
        {
            // Stops further ticks; a tick already holding the lock finishes.
            sendingQueueTimer?.Dispose();
        }
        #endregion
    }
}
