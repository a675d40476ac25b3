/*
 * Brings the fiscal cash register device up and down. Start marks the device as starting and
 * rebuilds its settings. It checks the credentials and ids, requires a current terminal and
 * creates the main uploader. It then registers the order, cheque and menu handlers, creates the
 * DSFinV-K and e-receipt uploaders, and marks the device started. Any failure inside Start
 * releases the handlers and the two uploaders, resets the state to not started and rethrows a
 * device-not-started exception that carries only the original message. Stop does the same release
 * on every call and also clears serviceInited.
 */
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;
using System;
using System.Linq;

namespace Brarovo.Front.Api.FiskalyService
{
    internal partial class FiskalyService : ICashRegister, IDevice
    {
        public void Start()
        {
            try
            {
                // The state is set first so the host sees the device as starting while the checks
                // run; later it is overwritten with STARTED or, in the catch, NOT_STARTED.
                this.state = Brarovo.Front.Api.Data.Device.State.START_INPROGRESS;

                // The debug flag is read from the fiskalySettings the instance already holds,
                // before it is rebuilt below; Setup assigns fiskalySettings before calling Start,
                // so after a reconfiguration these storages get the new flag.
                PluginHelpers.FiskalyOrdersStorage.SetDebug(fiskalySettings.DebugMode.Value);
                PluginHelpers.OrderStateStorage.SetDebug(fiskalySettings.DebugMode.Value);
                PluginHelpers.DBArchive.SetDebug(fiskalySettings.DebugMode.Value);
                PluginHelpers.DBQueue.SetDebug(fiskalySettings.DebugMode.Value);
                PluginHelpers.DBContent.SetDebug(fiskalySettings.DebugMode.Value);

                Brarovo.Front.Api.PluginContext.Log.InfoFormat("Start: '{0} ({1})' starting...", DeviceName, deviceId);

                // Rebuilt from cashRegisterSettings so every check below sees the current device
                // settings; this is why Setup must store cashRegisterSettings before it calls
                // Start.
                this.fiskalySettings = new FiskalySettings(cashRegisterSettings);

                if (string.IsNullOrEmpty(this.fiskalySettings.PublicKey.Value))
                {
                    throw new Exception("Device not started. PublicKey setting empty");
                }
                if (string.IsNullOrEmpty(this.fiskalySettings.PrivateKey.Value))
                {
                    throw new Exception("Device not started. PrivateKey setting empty");
                }
                // Any TssId for which TryGuid yields Guid.Empty stops the start; the ClientId
                // check below follows the same rule.
                if (this.fiskalySettings.TssId.Value.TryGuid() == Guid.Empty)
                {
                    throw new Exception("Device not started. TssId setting incorrect");
                }
                if (string.IsNullOrEmpty(this.fiskalySettings.TssIdAdminPuk.Value))
                {
                    throw new Exception("Device not started. TssIdAdminPuk setting incorrect");
                }
                if (this.fiskalySettings.ClientId.Value.TryGuid() == Guid.Empty)
                {
                    throw new Exception("Device not started. ClientId setting should be created. See log.");
                }
                // The register type is the Name of the value flagged IsDefault; with no value list
                // or no default entry it becomes an empty string, which counts as not MASTER.
                string cashRegisterTypeChecked = fiskalySettings.CashRegisterType.Values?.FirstOrDefault(s => s.IsDefault)?.Name ?? string.Empty;
                // Only a register whose type is not MASTER needs a master client id, so any other
                // type with an empty or unparsable MasterClientId throws here.
                if (!cashRegisterTypeChecked.Equals(ShiftControl.EnumCashRegisterTypes.MASTER.ToString()))
                {
                    if (fiskalySettings.MasterClientId.Value.TryGuid() == Guid.Empty)
                    {
                        throw new Exception(Resources.Language.MasterClientIdCantBeNull);
                    }
                }

                Services.DocumentLogoService.Instance.UpdateLogo(fiskalySettings.LogoPath?.Value);

                // Without a current terminal the error is logged, shown to the user as an error
                // message and then thrown into the catch below.
                var currentTerminal = GetCurrentTerminal();
                if (currentTerminal == null)
                {
                    PluginContext.Log.Error(Resources.Language.ServiceCantStartWithoutCashRegisterError);
                    PluginContext.Operations.AddErrorMessage(Resources.Language.ServiceCantStartWithoutCashRegisterError, PluginName);
                    throw new Exception(Resources.Language.ServiceCantStartWithoutCashRegisterError);
                }

                // InitClient must run before ClientData is read in the Tss/Client check and before
                // the DSFinV-K uploader, which is handed this uploader, is created.
                this.uploader = new FiskalyUploader.Uploader(fiskalySettings, new FiskalyUploader.FiskalyOrdersQueueModel());
                this.uploader.InitClient();

                // All handlers go into one CompositeDisposable so they can be released together.
                // They are registered before the ClientData check, so a failure there also has to
                // release them, which is why the catch calls Unsubscribe. From the payment-screen
                // button only the Item2 of the returned pair is kept as the registration.
                this.subscriptions = new System.Reactive.Disposables.CompositeDisposable
                {
                    PluginContext.Notifications.OrderChanged.Subscribe((i) =>
                    {
                        TrackLocalOrderChanges(i);
                    }),
                    PluginContext.Notifications.OrderChanged.Subscribe((i) =>
                    {
                        TrackLocalOrderChangesInject(i);
                    }),
                    PluginContext.Notifications.BeforeDeleteOrder.Subscribe((tuple) =>
                    {
                        DeleteOrder(tuple.Item1, tuple.Item3);
                    }),
                    PluginContext.Notifications.BillChequePosResolving.Subscribe((x) =>
                    {
                        // Unlike the other handlers this one returns a value, the POS result that
                        // GetBillTaskPos gives for the order in Item1.
                        return GetBillTaskPos(x.Item1);
                    }),
                    PluginContext.Notifications.ServiceChequePrinted.Subscribe((tuple) =>
                    {
                        // Tuple positions differ per event: here Item3 is passed as the view
                        // manager and Item2 as the operation service, while the two payment events
                        // below use Item4 and Item3.
                        SetTerminalByNonblockingEvent(tuple.Item1, tuple.Item3, tuple.Item2, "ServiceChequePrinted");
                    }),
                    PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x =>
                    {
                        SetTerminalByNonblockingEvent(x.Item1, x.Item4, x.Item3, "NavigatingToPaymentScreen");
                    }),
                    PluginContext.Notifications.BeforeDoCheque.Subscribe(x =>
                    {
                        SetTerminalByNonblockingEvent(x.Item1, x.Item4, x.Item3, "BeforeChequePrinting");
                    }),
                    PluginContext.Operations.AddButtonToPluginsMenu("Fiskaly", obj =>
                    {
                        FiskalyButton(obj.Item1, obj.Item2);
                    }),
                    PluginContext.Operations.AddButtonToPaymentScreen(this.cashRegisterSettings.FriendlyName, false, true, x =>
                    {
                        EnableAdditionalToPrint(x.Item1, x.Item2, x.Item3);
                    }, logoImage).Item2
                };

                // An empty TssId or client Id in ClientData after InitClient means initialisation
                // did not succeed.
                if (this.uploader.ClientData.TssId == Guid.Empty || this.uploader.ClientData.Id == Guid.Empty)
                {
                    throw new Exception("StartService Tss/Client Id is empty (failed to init)");
                }

                this.uploaderDSFinVk = new FiskalyUploader.UploaderDSFinVK(fiskalySettings, uploader);
                this.uploaderDSFinVk.InitClient();

                this.uploaderEReceipt = new UploaderEReceipt(fiskalySettings);
                this.uploaderEReceipt.InitEReciept();

                Brarovo.Front.Api.PluginContext.Log.InfoFormat("Start: '{0} ({1})' started.", DeviceName, deviceId);
                this.state = Brarovo.Front.Api.Data.Device.State.STARTED;
            }
            catch (Exception ex)
            {
                // Uploaders are nulled after disposal so a later Stop or failed Start does not
                // dispose them again.
                this.Unsubscribe();
                this.uploader?.Dispose();
                this.uploader = null;
                this.uploaderDSFinVk?.Dispose();
                this.uploaderDSFinVk = null;
                this.state = Brarovo.Front.Api.Data.Device.State.NOT_STARTED;
                Brarovo.Front.Api.PluginContext.Log.Error($"Start: thrown an Exception: {ex}");
                // Only ex.Message is passed on; the full exception with its stack trace is in the
                // log line above.
                throw new Brarovo.Front.Api.Exceptions.DeviceNotStartedException(ex.Message);
            }
        }

        public void Stop()
        {
            Brarovo.Front.Api.PluginContext.Log.InfoFormat("Device: '{0} ({1})' Stop()", DeviceName, deviceId);
            this.Unsubscribe();
            this.uploader?.Dispose();
            this.uploader = null;
            this.uploaderDSFinVk?.Dispose();
            this.uploaderDSFinVk = null;
            this.serviceInited = false;
            this.state = Brarovo.Front.Api.Data.Device.State.NOT_STARTED;
        }
    }
}
