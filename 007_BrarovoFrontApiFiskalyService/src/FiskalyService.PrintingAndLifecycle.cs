/*
 * Builds and prints receipt markup, and runs the fiscal device lifecycle: construction, start,
 * stop, reconfiguration and tracking of order changes. Start calls StartService under a lock.
 * StartService creates the uploader, subscribes to order and cheque notifications, adds menu and
 * payment-screen buttons, then initializes the client, writes the resolved TSS and client ids back
 * into the settings, and builds the DSFinVK uploader from them. Stop disposes all of these and
 * clears serviceInited so a later Start rebuilds everything. Setup swaps in new settings and
 * restarts only when relevant values differ. TrackLocalOrderChanges diffs each changed order
 * against its stored state and forwards the differing lines. The payment-screen button sets
 * EnableAdditionalYesNo, which the next sale print reads and resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Text;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.FiskalyService;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage;
using Brarovo.Front.Api.FiskalyService.OrdersStorage;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using static Brarovo.Front.Api.FiskalyService.Transaction;
using Brarovo.Front.Api.Exceptions;
using System.Globalization;
using System.Threading;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.FiskalyService
{
    internal partial class FiskalyService : ICashRegister
    {
        /// <summary>
        /// Lazily yields the body of a cash pay-in or pay-out slip: a centred title between dash
        /// rules, date and cashier pairs, the sum under the caller's label, and a currency footer.
        /// Because this is an iterator, DateTime.Now and user.Name are read each time the sequence
        /// is enumerated, not when the method is called. sum must have a value, since sum.Value
        /// throws when it is null.
        /// </summary>
        private static IEnumerable<XElement> GenerateRecieptDocDoPayInOut(decimal? sum, IUser user, string operationName, string lowString)
        {
            yield return new XElement("center",
                    new XElement("np"),
                    new XElement("line", new XAttribute("symbols", "-")),
                    new XElement("f0", operationName),
                    new XElement("line", new XAttribute("symbols", "-")),
                    new XElement("np")
                );

            // The format gives day.month.year followed by 24-hour time, e.g. day 5 of month 3 at
            // 14:07 prints as 05.03.<year> 14:07.
            yield return new XElement("pair", new XAttribute("left", "Datum"), new XAttribute("right", DateTime.Now.ToString("dd.MM.yyyy HH:mm")));
            yield return new XElement("pair", new XAttribute("left", "Kassieren"), new XAttribute("right", user.Name));
            yield return new XElement("line", new XAttribute("symbols", "-"));
            // "F" prints the sum in fixed-point form with the current culture's default number of
            // decimal digits, which follows the culture set in the constructor.
            yield return new XElement("pair", new XAttribute("left", lowString), new XAttribute("right", sum.Value.ToString("F")));
            yield return new XElement("center",
                    new XElement("f0", "ALLE SUMMEN IN EURO")
                );
        }

        /// <summary>
        /// Combines two header line sets from plugin settings into one centred element, the first
        /// set in f2 and the second in f0. Each loop has its own empty catch. A failure in the
        /// first set, such as a null list, drops that set's remaining lines but still lets the
        /// second set run. Lines added before a failure stay in the header. The result can be an
        /// empty center element.
        /// </summary>
        private XElement AddHeader()
        {
            XElement header = new XElement("center");
            try
            {
                foreach (var s in FiskalyPlugin.pluginSettings.Header1Report)
                {
                    header.Add(new XElement("f2", s));
                }
            }
            catch { }
            try
            {
                foreach (var s in FiskalyPlugin.pluginSettings.Header2Report)
                {
                    header.Add(new XElement("f0", s));
                }
            } catch { }

            return header;
        }

        /// <summary>
        /// Single-element variant: the root is the header plus the given element, with no bell and
        /// no sale extras. A failed print is only logged. When no receipt printer exists, a warning
        /// is logged and nothing is thrown.
        /// </summary>
        private void PrintDocument(XElement document)
        {
            var printer = PluginContext.Operations.TryGetReceiptChequePrinter(true);

            if (printer != null)
            {
                PluginHelpers.Debug(PluginContext.Log, $"PrinterID : {printer.Id}");
                PluginHelpers.Debug(PluginContext.Log, "Generating report...");

                var printingDocument = new Document
                {
                    Markup = new XElement("doc",
                            AddHeader(),
                            document
                        )
                };

                PluginHelpers.Debug(PluginContext.Log, "Report has been generated.");
                PluginHelpers.Debug(PluginContext.Log, "Try to print...");

                if (PluginContext.Operations.Print(printer, printingDocument))
                {
                    PluginContext.Log.Info("PrintCheque completed.");
                }
                else
                {
                    PluginContext.Log.Info("PrintCheque not completed.");
                }
            }
            else
            {
                PluginContext.Log.Warn("No receipt printer configured.");
            }
        }

        /// <summary>
        /// Sequence variant used for slips and sales. openCashDraw rebuilds the root with a bell
        /// attribute. isSale can pass the markup through AdditionalPrint.RefubrishData. When
        /// openCashDraw is true, the first root is discarded and both AddHeader and the document
        /// sequence are enumerated again, so document must give the same elements on a second
        /// enumeration.
        /// </summary>
        private void PrintDocument(IEnumerable<XElement> document, bool openCashDraw = false, bool isSale = false)
        {
            var printer = PluginContext.Operations.TryGetReceiptChequePrinter(true);

            if (printer != null)
            {
                PluginHelpers.Debug(PluginContext.Log, $"PrinterID : {printer.Id}");
                PluginHelpers.Debug(PluginContext.Log, "Generating report...");

                XElement dc = new XElement("doc",
                            AddHeader(),
                            document
                        );
                if (openCashDraw)
                {
                    dc = new XElement("doc", new XAttribute("bell", ""),
                            AddHeader(),
                            document
                        );
                }

                if(isSale)
                {
                    // The yes answer from the payment-screen button is one-shot: it is reset after
                    // the extras are added. The next sale gets the extras only if
                    // PrintBewirtungsBeleg is on or the user answers yes again. A non-sale print
                    // leaves the flag untouched.
                    if (EnableAdditionalYesNo || cashRegisterSettings.PrintBewirtungsBeleg.Value)
                    {
                        dc = AdditionalPrint.RefubrishData(dc);
                        EnableAdditionalYesNo = false;
                    }
                }


                var printingDocument = new Document
                {
                    Markup = dc
                };

                PluginHelpers.Debug(PluginContext.Log, "Report has been generated.");
                PluginHelpers.Debug(PluginContext.Log, "Try to print...");

                if (PluginContext.Operations.Print(printer, printingDocument))
                {
                    PluginContext.Log.Info("PrintCheque completed.");
                }
                else
                {
                    PluginContext.Log.Info("PrintCheque not completed.");
                }
            }
            else
            {
                PluginContext.Log.Warn("No receipt printer configured.");
            }
        }

        /// <summary>
        /// Read through cashRegisterSettings on every access, so after Setup replaces the settings
        /// it reflects the new value at once, even when no restart happened.
        /// </summary>
        private bool DebugMode { get { return cashRegisterSettings.DebugMode.Value; } }

        /// <summary>
        /// Builds a fresh list on each access, one entry per Transaction.PaymentType value. Id is
        /// the numeric value ("D") and Name is the identifier ("G"). For example, a member with
        /// underlying value 2 yields Id "2" and its own name as Name.
        /// </summary>
        public static List<FiscalRegisterPaymentType> DefaultPayments
        {
            get
            {
                return new List<FiscalRegisterPaymentType>(Enum.GetValues(typeof(Transaction.PaymentType)).Cast<Transaction.PaymentType>()
                    .Select(item => new FiscalRegisterPaymentType { Id = item.ToString("D"), Name = item.ToString("G") }));
            }
        }

        /// <summary>
        /// Reported by GetDeviceInfo. It becomes Running only after StartService completes inside
        /// Start.
        /// </summary>
        private Brarovo.Front.Api.Data.Device.State state = State.Stopped;
        /// <summary>
        /// Serializes TrackLocalOrderChanges, so order notifications are diffed and stored one at a
        /// time.
        /// </summary>
        private object orderChangeLock = new object();
        /// <summary>
        /// Guards StartService, so that it and its serviceInited check run on one thread at a time.
        /// </summary>
        private object serviceInitLock = new object();
        private readonly Func<FiscalButtonMenu, string> menuSelect = item => item.Name;
        private object lockObject = new object();

        /// <summary>
        /// Sets the host terminal's culture on the current thread and as the default for new
        /// threads, so number and date formatting in later printing follows the terminal. Then it
        /// creates the per-device order, queue, shift and cheque storages keyed by deviceId, before
        /// any Start.
        /// </summary>
        public FiskalyService(Guid deviceId, CashRegisterSettings cashRegisterSettings)
        {
            var culture = PluginContext.Operations.GetHostTerminalSettings().Culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;

            this.deviceId = deviceId;
            this.cashRegisterSettings = new FiskalySettings(cashRegisterSettings);
            diffParser = new FiskalyOrderParser();

            OrderStateStorage.CreateDB(deviceId);
            FiskalyOrdersStorage.CreateDB(deviceId);
            ShiftControlDBContext.CreateDB(deviceId);
            ShiftControlQueue.CreateDB(deviceId);
            FiskalyChequeArchive.CreateDB(deviceId);

        }

        ~FiskalyService()
        {
            Unsubscribe();
        }

        /// <summary>
        /// Idempotent while serviceInited is true. Any uploaders left over from an earlier attempt
        /// are disposed before new ones are made.
        /// </summary>
        private void StartService()
        {
            lock (serviceInitLock)
            {
                if (serviceInited) return;//already started
                PluginContext.Log.Info($"StartService DebugMode: {DebugMode}");
                uploader?.Dispose();
                uploaderDSFinVk?.Dispose();

                var config = cashRegisterSettings;

                uploader = new Uploader(config, new FiskalyOrdersQueueModel(), DebugMode);

                // Item2 of the returned value is the registration handle. It is added to the
                // composite below so that disposing the subscriptions removes the button.
                IDisposable BACSubscription = PluginContext.Operations.AddButtonToPaymentScreen("Buchhaltungsinformationen", false, true, (item) => { EnableAdditionalToPrint(item.Item1, item.Item2, item.Item3); }).Item2;

                var _subscriptions = new CompositeDisposable();
                _subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Subscribe(i => { TrackLocalOrderChanges(i); }));

                _subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Subscribe(i => { TrackLocalOrderChangesInject(i); }));

                _subscriptions.Add(PluginContext.Notifications.BeforeDeleteOrder
                    .Subscribe(tuple => { DeleteOrder(tuple.Item1, tuple.Item3); }));

                _subscriptions.Add(PluginContext.Notifications.BillChequePosResolving
                    .Subscribe(x => { return GetBillTaskPos(x.Item1); }));

                // These three notifications go to the same handler with a label naming the source.
                // Their tuples carry the needed values at different positions, so the items are
                // chosen per event.
                _subscriptions.Add(PluginContext.Notifications.ServiceChequePrinted
                    .Subscribe(tuple => { SetTerminalByNonblockingEvent(tuple.Item1, tuple.Item3, tuple.Item2, "ServiceChequePrinted"); }));

                _subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen
                    .Subscribe(x => { SetTerminalByNonblockingEvent(x.Item1, x.Item4, x.Item3, "NavigatingToPaymentScreen"); }));

                _subscriptions.Add(PluginContext.Notifications.BeforeDoCheque
                    .Subscribe(x => { SetTerminalByNonblockingEvent(x.Item1, x.Item3, x.Item2, "BeforeChequePrinting"); }));


                _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Fiskaly", (obj) => { FiskalyButton(obj.Item1, obj.Item2); }));

                // Disposing the composite also disposes the uploader together with the handlers.
                _subscriptions.Add(uploader);
                _subscriptions.Add(BACSubscription);

                // The field is set before InitClient, so the handlers and buttons are already held
                // in it if initialization throws.
                subscriptions = _subscriptions;

                uploader.InitClient();

                // Empty ids are only logged. Start continues and the empty values are still
                // written back below.
                if (uploader.ClientData.TssId == Guid.Empty || uploader.ClientData.Id == Guid.Empty)
                {
                    PluginContext.Log.Error($"StartService Tss/Client Id is empty (failed to init)");
                }

                cashRegisterSettings.TssId.Value = uploader.ClientData.TssId.ToString();
                cashRegisterSettings.ClientId.Value = uploader.ClientData.Id.ToString();


                // The config is taken after the write-back, so the DSFinVK uploader gets the
                // resolved ids and not the ones first configured. Keep this after InitClient.
                config = cashRegisterSettings;

                // The DSFinVK uploader takes the first uploader as a dependency and joins the same
                // composite. serviceInited is set last, so an exception anywhere above leaves it
                // false and the next StartService retries from the beginning.
                uploaderDSFinVk = new UploaderDSFinVK(config, new FiskalyOrdersQueueModel(), uploader, DebugMode);

                subscriptions.Add(uploaderDSFinVk);
                uploaderDSFinVk.InitClient();
                serviceInited = true;
            }
        }

        private void ShowOkPopupOnPaymentScreen((IOrder, IOperationService, IViewManager, (Guid, string, bool, string)) info)
        {
            var viewManager = info.Item3;
            viewManager.ShowOkPopup("Тестовое окно", "Сообщение показано с помощью SamplePlugin.");
        }

        /// <summary>
        /// The flag is cleared before asking, so a no answer also cancels an earlier yes. The value
        /// is consumed by the next sale print.
        /// </summary>
        private void EnableAdditionalToPrint(IOrder order, IOperationService os, IViewManager vm)
        {
            EnableAdditionalYesNo = false;
            if(vm.ShowYesNoPopup("Fiskaly", "Möchten Sie die Buchhaltungsinformationen drucken?"))
            {
                EnableAdditionalYesNo = true;
            }
        }

        public Guid DeviceId { get { return deviceId; } }
        public string DeviceName { get { return "Fiskaly Service (V2Sign)"; } }

        public DeviceInfo GetDeviceInfo()
        {
            // SetupParameters runs before the settings are read, so the returned Settings reflect
            // whatever it applies.
            SetupParameters();
            return new DeviceInfo()
            {
                State = state,
                Comment = state == State.Running ? "Работает" : "Остановлено",
                Settings = cashRegisterSettings.CashRegisterSettings
            };
        }

        /// <summary>
        /// State is set to Stopped first, so it only reads Running after a successful StartService.
        /// Without a current terminal, the plugin is shut down and the method returns without
        /// throwing. A null PrintQrCode setting counts as false.
        /// </summary>
        public void Start()
        {
            state = State.Stopped;

            if (GetCurrentTerminal() == null)
            {
                PluginContext.Log.Error(Resources.Language.ServiceCantStartWithoutCashRegisterError);
                PluginContext.Shutdown(Resources.Language.ServiceCantStartWithoutCashRegisterError);
                return;
            }

            PluginContext.Log.InfoFormat("Device: '{0} ({1})' Start()", DeviceName, deviceId);

            try
            {
                PluginHelpers.PrintQrCode = cashRegisterSettings.PrintQrCode?.Value ?? false;
                StartService();
                state = State.Running;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Start thrown an Exception: {e}");
                // Handlers, buttons and uploaders made before the failure are released; the next
                // Start creates them again.
                Stop();
                throw;
            }
        }

        /// <summary>
        /// Each step tolerates the uploaders already being null, so Stop can run after a failed or
        /// partial Start. Clearing serviceInited makes the next StartService rebuild everything.
        /// </summary>
        public void Stop()
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})' Stop()", DeviceName, deviceId);
            Unsubscribe();
            uploader?.Dispose();
            uploader = null;

            uploaderDSFinVk?.Dispose();
            uploaderDSFinVk = null;

            serviceInited = false;
            state = State.Stopped;
        }

        /// <summary>
        /// restartRequired is true when any key, id, flag, retry time or default register type
        /// differs. The keys are compared case-sensitively and the ids case-insensitively. For
        /// example, changing only RetryTime from 30 to 60 gives Stop, swap, Start. A change to a
        /// field not listed only swaps the settings, and the running uploaders keep their old
        /// config. Both setting sets need an entry marked IsDefault, because .Name is read from
        /// FirstOrDefault.
        /// </summary>
        public void Setup(DeviceSettings newSettings)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})' Setup()", DeviceName, deviceId);
            var settings = new FiskalySettings((CashRegisterSettings)newSettings);
            bool restartRequired = !cashRegisterSettings.PrivateKey.Value.Equals(settings.PrivateKey.Value, StringComparison.InvariantCulture) ||
                                   !cashRegisterSettings.PublicKey.Value.Equals(settings.PublicKey.Value, StringComparison.InvariantCulture) ||
                                   !cashRegisterSettings.TssId.Value.Equals(settings.TssId.Value, StringComparison.InvariantCultureIgnoreCase) ||
                                   !cashRegisterSettings.ClientId.Value.Equals(settings.ClientId.Value, StringComparison.InvariantCultureIgnoreCase) ||
                                   cashRegisterSettings.DebugMode.Value != settings.DebugMode.Value ||
                                   cashRegisterSettings.RetryTime.Value != settings.RetryTime.Value ||
                                   cashRegisterSettings.PrintQrCode.Value != settings.PrintQrCode.Value ||
                                   cashRegisterSettings.PrintBewirtungsBeleg.Value != settings.PrintBewirtungsBeleg.Value ||
                                   !cashRegisterSettings.MasterClientId.Value.Equals(settings.MasterClientId.Value, StringComparison.InvariantCultureIgnoreCase) ||
                                   !cashRegisterSettings.CashRegisterType.Values.FirstOrDefault(crt => crt.IsDefault).Name.Equals(settings.CashRegisterType.Values.FirstOrDefault(crt => crt.IsDefault).Name, StringComparison.InvariantCultureIgnoreCase) ||
                                   !cashRegisterSettings.MasterClientId.Value.Equals(settings.MasterClientId.Value, StringComparison.InvariantCultureIgnoreCase) ||
                                   cashRegisterSettings.ProcessingFlagUmsatzsteuerNichtErmittelbar.Value != settings.ProcessingFlagUmsatzsteuerNichtErmittelbar.Value;

            // When MASTER is the default type, an empty master id is normalized to string.Empty.
            // Any other type with an empty id throws a DeviceException before any Stop, so the
            // current settings and service stay as they were.
            if (settings.CashRegisterType.Values.Any(sd => sd.Name.Equals(ShiftControl.EnumCashRegisterTypes.MASTER.ToString(), StringComparison.InvariantCultureIgnoreCase) && sd.IsDefault) && string.IsNullOrEmpty(settings.MasterClientId.Value)) { 
                settings.MasterClientId.Value = string.Empty;
            }
            else if (string.IsNullOrEmpty(settings.MasterClientId.Value))
            {
                throw new DeviceException(Resources.Language.MasterClientIdCantBeNull);
            }
            PluginContext.Log.Info($"Device: '{DeviceName} ({deviceId})' Setup() restartRequired: {restartRequired}");
            // Stop runs before the swap so teardown uses the old settings, and Start runs after it
            // so the new ids and keys are used.
            if (restartRequired)
                Stop();
            cashRegisterSettings = settings;
            // Payment types and tax items are always replaced by the defaults, whatever the
            // incoming settings held.
            cashRegisterSettings.CashRegisterSettings.FiscalRegisterPaymentTypes = DefaultPayments;
            cashRegisterSettings.CashRegisterSettings.FiscalRegisterTaxItems = DefaultTaxItems;
            if (restartRequired)
                Start();
            PluginContext.Log.InfoFormat("Device: '{0} ({1})' was set up", DeviceName, deviceId);
        }

        public void RemoveDevice()
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})' was removed", DeviceName, deviceId);
        }

        /// <summary>
        /// Orders from other terminals are dropped before taking the lock. Finished orders are
        /// ignored, and only Inserted and Updated events are processed. The first time an order is
        /// seen there is no stored state, so all current items are sent. Later changes send only
        /// the diff, and an empty diff sends nothing but still saves the state. Exceptions are
        /// logged and swallowed so the handler keeps processing later notifications.
        /// </summary>
        private void TrackLocalOrderChanges(EntityChangedEventArgs<IOrder> orderArgs)
        {
            if (!IsOrderForCurrentTerminal(orderArgs.Entity.Id))
                return;

            PluginContext.Log.Info($"TrackLocalOrderChanges EventType: {orderArgs.EventType}" +
                $" Entity.OrderType: {orderArgs.Entity.OrderType}" +
                $" Entity.Items.Count: {orderArgs.Entity.Items.Count} Entity.Payments.Count: {orderArgs.Entity.Payments.Count}" +
                $" Entity.Id: {orderArgs.Entity.Id}"
                );

            lock (orderChangeLock)
            {
                if (IsOrderFinished(orderArgs.Entity.Id))
                {
                    PluginContext.Log.Warn($"TrackLocalOrderChanges Order with id: {orderArgs.Entity.Id} is already finished");
                    return;
                }

                try
                {
                    if (orderArgs.EventType == EntityEventType.Inserted || orderArgs.EventType == EntityEventType.Updated)
                    {
                        //Starting Receipt 
                        StartReceiptIfRequired(orderArgs.Entity.Id);
                        StartOrderIfRequired(orderArgs.Entity.Id);

                        OrderState oldState = PluginHelpers.OrderStateStorage.GetOrder(orderArgs.Entity.Id);
                        OrderState currentState = diffParser.Convert(orderArgs.Entity);

                        if (oldState != null)
                        {
                            var diff = diffParser.GetOrderDiff(oldState, currentState).ToList();
                            PluginContext.Log.Info($"TrackLocalOrderChanges diff count: {diff.Count}");
                            if (diff.Any())
                            {
                                UpdateOrder(orderArgs.Entity.Id, PopulateLineItems(diff));
                            }
                        }
                        else
                        {
                            UpdateOrder(orderArgs.Entity.Id, PopulateLineItems(currentState.Items.ToList()));
                        }

                        // The state is saved only after UpdateOrder succeeds. If UpdateOrder
                        // throws, the stored state stays older and the next change diffs against
                        // it, so those lines are sent again.
                        PluginHelpers.OrderStateStorage.SaveOrUpdateOrder(currentState);

                        // A stored prepayment that is not yet active is applied to this order's
                        // receipt once and then marked active for the order. The active check
                        // stops later updates from applying it again.
                        foreach (var p in orderArgs.Entity.Payments.Where(item => item.IsPrepay))
                        {
                            if (!HaveActiveStoredPrepayment(p.Id) && HaveNonActiveStoredPrepayment(p.Id))
                            {
                                var pm = GetStoredPrepayment(p.Id);

                                UpdateReceipt(orderArgs.Entity.Id, pm.Item1);
                                SetActiveStoredPrepayment(p.Id, orderArgs.Entity.Id);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error($"TrackLocalOrderChanges failed with exception (supressed): {e}");
                }
            }
        }
    }
}
