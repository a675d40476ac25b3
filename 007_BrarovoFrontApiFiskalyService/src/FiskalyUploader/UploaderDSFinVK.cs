using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using static Brarovo.Front.Api.FiskalyService.Transaction;

namespace Brarovo.Front.Api.FiskalyService.FiskalyUploader
{
    /// <summary>
    /// Base interface for Fiskaly Committer.
    /// It allows simple signing of non fiscal documents and waiting for their results
    /// as well as sends fiscal records that will be sent to netsoil after signing.
    /// </summary>
    internal class UploaderDSFinVK : IDisposable
    {
        private readonly CommandExecuterDSFinVk executer;
        private readonly object senderLock = new object();
        private readonly FiskalySettings config;
        private bool connected;
        private Timer sendingQueueTimer;
        private const int DefaultResendTime = 15000;
        private const string FiskalyBaseUrl = "https://dsfinvk.fiskaly.com/api/v1";
        private const string OkStatus = "OK";
        /// <summary>
        /// Used to trigger the matching TSS export once a cash point closing is completed.
        /// </summary>
        private IUploader KassensichUploader;

        enum UploaderStatus
        {
            Sending,
            Idle,
            OrdersQueued
        }

        /// <summary>
        /// Creates an instance of Fiskaly sender and starts sending queue loop
        /// </summary>
        public UploaderDSFinVK(FiskalySettings config, IQueueModel dataModel, IUploader uploader, bool debugMode = false)
        {
            this.config = config;

            // A separate DSFinV-K endpoint is used, with the same key pair as the signing
            // uploader.
            // The base URL is the part's setting; without one, the service's own address.
            var baseUrl = Properties.Settings.Default.DsfinvkApiBaseUrl;
            var client = new FiskalyHttpClient(config.PublicKey.Value, config.PrivateKey.Value, string.IsNullOrEmpty(baseUrl) ? FiskalyBaseUrl : baseUrl);
            var fiskalyConfiguration = FiskalyService.fiskalyConfiguration;
            client.ConfigureClient(fiskalyConfiguration);

            KassensichUploader = uploader;
            executer = new CommandExecuterDSFinVk(client, new FiskalyServiceConfig(config.PrivateKey.Value,
                config.PublicKey.Value,
                config.TssId.Value,
                config.ClientId.Value,
                (int)(config.RetryTime.Value ?? 0), config.CashRegisterType.Values.FirstOrDefault(sd => sd.IsDefault).Name,
                config.MasterClientId.Value,
                config.ProcessingFlagUmsatzsteuerNichtErmittelbar.Value), debugMode);
        }
                        
        /// <summary>
        /// Initializes client with id, id and serial number. If connection is not available
        /// it will return data stored in config file and start in autonomous mode.
        /// </summary>
        public void InitClient()
        {
            // Only a single health check is made. Without a connection the cash register is not
            // registered and initialization throws.
            connected = true;
            // check connection first
            // no retry logic, success on first try only
            try
            {
                var healthStatus = executer.HealthCheck();
                if (!healthStatus.Backend.GetFiskalyStatus()
                    || !healthStatus.Smaers.Status.Equals(OkStatus, StringComparison.InvariantCultureIgnoreCase))
                {
                    PluginContext.Log.Warn("UploaderDSFinVK.InitClient() no connection");
                    connected = false;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"UploaderDSFinVK.InitCashRegiser() HealthCheck failed with exception: {ex}");
                connected = false;
            }

            if (connected)
            {
                executer.InitCashRegiser();
            }
            else
            {
                PluginContext.Log.Warn("UploaderDSFinVK.InitCashRegiser() InitCashRegiser can't registred");
                connected = false;
                // Throws before the timer is created, so no closing queue processing starts.
                throw new DeviceNotStartedException("CashRegiser can't be registred");
            }

            sendingQueueTimer?.Dispose();
            // RetryTime is multiplied by 3000 here, three times the signing uploader's interval.
            // For example, 20 gives 60000 ms; zero or missing gives 15000 ms.
            var timeout = (int)(config.RetryTime.Value.GetValueOrDefault() > 0 ? config.RetryTime.Value.GetValueOrDefault() * 3000 : DefaultResendTime); 
            sendingQueueTimer = new Timer(state => StartSendingQueue(), null, timeout , timeout);
        }

        /// <summary>
        /// Sending loop, it sends one transaction after another until transaction queue will be empty.
        /// If any error it suspends until new data will be available.
        /// </summary>
        public void StartSendingQueue()
        {
            lock (senderLock)
            {
                // The snapshot of unfinished closings is taken under the lock, so a tick that
                // waited here does not poll closings the previous pass has already finished.
                var transactionQueue = PluginHelpers.DBQueue.GetUnfinishedInQueueCPC();
                PluginHelpers.DBQueue.RemoveFinishedInQueue();
                if (!transactionQueue.Any())
                    return;

                try
                {
                    // One health check per tick covers all closings in the snapshot.
                    var healthStatus = executer.HealthCheck();
                    if (!healthStatus.Backend.GetFiskalyStatus()
                        || !healthStatus.Smaers.Status.Equals(OkStatus, StringComparison.InvariantCultureIgnoreCase))
                    {
                        PluginContext.Log.Warn("UploaderDSFinVK.StartSendingQueue() no connection");
                        connected = false;
                        return;
                    }
                    connected = true;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"UploaderDSFinVK.StartSendingQueue() HealthCheck failed with exception: {ex}");
                    connected = false;
                    return;
                }

                // message need to be sent only if we have connection and no hanged one
                if (!connected || !transactionQueue.Any()) 
                    return;

                foreach (var message in transactionQueue)
                {
                    try
                    {
                        // Each closing's server state is stored locally before any export is
                        // triggered.
                        var serverResponse = executer.GetCashPointClosingState(message);
                        PluginHelpers.DBQueue.ChangeStateInQueueCPC(message, serverResponse.State);

                        if (serverResponse.State == EnumCashPointClosingState.COMPLETED)
                        {
                            if (serverResponse.State.Equals(EnumCashPointClosingState.COMPLETED))
                            {
                                // An invalid ClientId skips the export for this closing only. The
                                // remaining closings are still processed.
                                if (!Guid.TryParse(config.ClientId.Value.Trim(), out var clientId))
                                {
                                    PluginContext.Log.Error("StartSendingQueue :: Invalid ClientId Guid '" + config.ClientId.Value + "'");
                                    continue;
                                }

                                // StartDate 0 with EndDate now covers everything from the Unix
                                // epoch up to the current time.
                                var exportsRequest = new ExportsRequest()
                                {
                                    ClientId = clientId,
                                    StartDate = 0,
                                    EndDate = DateTime.Now.ToUnixTime(),
                                    SignApiVersion = 2
                                };

                                // The same export id is used for the DSFinV-K export and the TSS
                                // export, which links the two.
                                Guid exportId = Guid.NewGuid();

                                executer.SendExportsRequest(exportId, exportsRequest);
                                KassensichUploader.ExportKassensich(exportId);                              
                                                               
                            }                            
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error("StartSendingQueue", ex);
                        PluginContext.Log.Error($"Delete this wrong message");
                        // Any failure marks just this closing as ERROR, and the loop continues
                        // with the next one.
                        PluginHelpers.DBQueue.ChangeStateInQueueCPC(message, EnumCashPointClosingState.ERROR);
                    }
                }
            }
        }

        public void SendCashRegisterClosing(Guid closingId, DCashPointClosingsRequest dCashPointClosings)
        {
            // Sent directly without queueing. Exceptions reach the caller.
            executer.SendCashPointClosingRequest(closingId,dCashPointClosings);
        }

        /// <summary>
        /// Releases timer but keeps queue, it may be usefull when switching to another uploader implementation. 
        /// </summary>
        public void Dispose()
        {
            sendingQueueTimer?.Dispose();
        }
    }
}
