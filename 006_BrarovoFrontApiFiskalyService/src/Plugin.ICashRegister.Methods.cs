/*
 * Keeps fiscal records in step with the point-of-sale for a Fiskaly-backed cash register. When an
 * order closes, it rewrites the tip lines in the order's stored transaction. It turns a cheque
 * task into per-type payment totals and offers a menu to reprint the newest archived document or
 * search older ones in a WPF window. The Start, Update and Finish helpers each build a
 * RootTransaction carrying the client id and a state, then pass it to UpdateTransaction. Under
 * lockObject, that method maps the order id to a fiskaly transaction id through
 * FiskalyOrdersStorage, starting one when none exists, and uploads. The search window runs on its
 * own STA thread, and its result comes back through the shared window field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Places;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.Extensions;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using Brarovo.Front.Api.FiskalyService.OrdersStorage;
using Brarovo.Front.Api.FiskalyService.Resources;
using Brarovo.Front.Api.FiskalyService.Services;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Brarovo.Front.Api.UI;
using static Brarovo.Front.Api.Extensions.ViewManagerExtensions;
using static Brarovo.Front.Api.FiskalyService.WindowHelpers;
using CashRegisterSettings = Brarovo.Front.Api.Data.Device.Settings.CashRegisterSettings;
using TransactionState = Brarovo.Front.Api.FiskalyService.FiskalyUploader.Transaction.TransactionState;

namespace Brarovo.Front.Api.FiskalyService
{
    internal partial class FiskalyService : ICashRegister
    {
        #region ICashRegister Methods
        /// <summary>
        /// Reacts only to updates that leave an order Closed. For a storno order, it first strips
        /// TrinkgeldAG lines from every stored transaction of the storned order. It then removes
        /// the tip lines from this order's transaction and, for a Cheque head, adds one donation
        /// line per current donation before saving. Tips are therefore rebuilt from the order's
        /// donations each time rather than appended to.
        /// </summary>
        private void TrackLocalOrderChangesInject(EntityChangedEventArgs<IOrder> orderArgs)
        {
            PluginContext.Log.Info("TrackLocalOrderChangesInject :: started.");
            PluginHelpers.Debug(PluginContext.Log, $"TrackLocalOrderChangesInject. {orderArgs.EventType}", fiskalySettings.DebugMode.Value);

            #region Если чек создан и был отдан
            if (orderArgs.EventType == EntityEventType.Updated && orderArgs.Entity.Status == OrderStatus.Closed)
            {
                ShiftControl.DTransaction local;
                int delItipsCount = 0;

                #region Storn Order
                if (orderArgs.Entity.StornedOrderId != null)
                {
                    PluginHelpers.Debug(PluginContext.Log, $"TrackLocalOrderChangesInject. New order id {orderArgs.Entity.Id} / Storned order id : {orderArgs.Entity.StornedOrderId}", fiskalySettings.DebugMode.Value);

                    // ищем старые чаевые и удаляем их
                    var oldTransactions = PluginHelpers.DBContent.GetAllTransactionByOrderId((Guid)orderArgs.Entity.StornedOrderId);
                    // Only transactions that actually lost a tip line are written back.
                    if (oldTransactions.Count > 0)
                    {
                        PluginContext.Log.Info($"TrackLocalOrderChangesInject. Recalculate old tips...");
                        foreach (var item in oldTransactions)
                        {
                            // RemoveAll returns the count removed. If Data or Lines is null, the
                            // chain yields a null int?, and null > 0 is false, so that transaction
                            // is not updated.
                            var ok = item.Value?.Data?.Lines?.RemoveAll(t => t.BusinessCase.Type == EnumBusinessCasesType.TrinkgeldAG);
                            if (ok > 0) PluginHelpers.DBContent.UpdateTransactionByOrderId(item.Key, item.Value);
                        }
                    }
                }
                #endregion

                // ищем элиенты транзакции по ее ид заказа
                local = PluginHelpers.DBContent.GetTransactionByOrderId(orderArgs.Entity.Id);
                // With no stored transaction or no head there is nothing to patch, so the method
                // returns without writing anything.
                if (local?.Head == null)
                {
                    PluginContext.Log.Warn($"TrackLocalOrderChangesInject. No stored transaction for order {orderArgs.Entity.Id}.");
                    PluginContext.Log.Info("TrackLocalOrderChangesInject :: finished.");
                    return;
                }

                // The Where is lazy and is evaluated by Count and Except against the current
                // Lines, before Lines is replaced. It is null only when Data or Lines is null; an
                // empty result still passes the check.
                var localTransactionSelector = local?.Data?.Lines?.Where(t => t.BusinessCase.Type == EnumBusinessCasesType.TrinkgeldAG);
                if (localTransactionSelector != null)
                {
                    PluginHelpers.Debug(PluginContext.Log, $"TrackLocalOrderChangesInject. Transaction before.", fiskalySettings.DebugMode.Value);
                    PluginHelpers.Debug(PluginContext.Log, local.Data.Lines, true);
                    PluginHelpers.Debug(PluginContext.Log, $"TrackLocalOrderChangesInject. Tips to delete.", fiskalySettings.DebugMode.Value);
                    PluginHelpers.Debug(PluginContext.Log, localTransactionSelector, fiskalySettings.DebugMode.Value);

                    delItipsCount = localTransactionSelector.Count();
                    // Except is a set operation that returns distinct elements, so lines comparing
                    // equal under their default equality also end up as a single entry.
                    local.Data.Lines = local.Data.Lines.Except(localTransactionSelector).ToList();
                    PluginContext.Log.Info($"TrackLocalOrderChangesInject. Deleted {delItipsCount} tips.");
                    PluginHelpers.Debug(PluginContext.Log, $"TrackLocalOrderChangesInject. Transaction after.", fiskalySettings.DebugMode.Value);
                    PluginHelpers.Debug(PluginContext.Log, local.Data.Lines, fiskalySettings.DebugMode.Value);
                }

                // InHaus deliveries count as pre-receipts, and the donation line factory receives
                // this flag.
                bool isPreReceipt = local.DeliveryType == EnumDeliveryType.InHaus;

                // Tips are re-added only to Cheque heads. For other head types, the old tip lines
                // were still removed above and the transaction is saved without them.
                if (orderArgs.Entity.Donations != null
                    && orderArgs.Entity.Donations.Any(t => true)
                    && local.Head.Type == EnumTransactionHeadType.Cheque)
                {
                    PluginContext.Log.Info($"TrackLocalOrderChangesInject. Add tips...");
                    PluginHelpers.Debug(PluginContext.Log, orderArgs.Entity.Donations, fiskalySettings.DebugMode.Value);
                    foreach (IPaymentItem item in orderArgs.Entity.Donations)
                    {
                        local.Data.Lines.Add(DSFinVKLineFactory.DonationLineFactory.Create(item, isPreReceipt));
                        
                        PluginHelpers.Debug(PluginContext.Log, $"TrackLocalOrderChangesInject. Transaction after.", fiskalySettings.DebugMode.Value);
                        PluginHelpers.Debug(PluginContext.Log, local.Data.Lines, fiskalySettings.DebugMode.Value);
                    }
                }

                // Saved whenever a stored transaction exists, even if no line changed.
                PluginHelpers.DBContent.UpdateTransactionByOrderId(orderArgs.Entity.Id, local);
            }
            #endregion

            PluginContext.Log.Info("TrackLocalOrderChangesInject :: finished.");
        }

        /// <summary>
        /// Groups the order's payments into one entry per fiscal type and name, summing amounts.
        /// For refunds and cancellations the amounts are negated. It then corrects the cash entry
        /// against the cheque task's cash and cashless totals so that change is not reported as
        /// paid cash.
        /// </summary>
        private List<DPaymentType> RecalculatePayments(ChequeTask chequeTask)
        {
            List<DPaymentType> ret = new List<DPaymentType>();

            #region Payments
            string logHeader = $"Cheque #{chequeTask.OrderNumber}";
            PluginContext.Log.Info($"RecalculatePayments ({logHeader}):: started.");

            int multiply = 1;
            // Refunds and cancellations are reported with negative amounts.
            if (chequeTask.IsRefund || chequeTask.IsCancellation) multiply = -1;

            IOrder order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);
            var plist = order.Payments;
            if (plist.Any(t => true))
            {
                PluginHelpers.Debug(PluginContext.Log, $"RecalculatePayments :: Find {plist.Count()} payment(s).", fiskalySettings.DebugMode.Value);
                PluginHelpers.Debug(PluginContext.Log, plist, fiskalySettings.DebugMode.Value);
                foreach (IPaymentItem item in plist)
                {
                    EnumPaymentTypes type = EnumPaymentTypes.Keine;
                    string paymentName = item.Type.Name;
                    // Card maps to Kreditkarte. Credit, writeoff, voucher and external map to
                    // Unbar. Any other kind maps to Bar if it opens the cash drawer, otherwise to
                    // Unbar. Cash-drawer types are all renamed to the Bar member value, so several
                    // cash types merge into one entry. Other kinds keep their own names, so two
                    // voucher types stay separate.
                    switch (item.Type.Kind)
                    {
                        case PaymentTypeKind.Card:
                            type = EnumPaymentTypes.Kreditkarte;
                            break;
                        case PaymentTypeKind.Credit:
                        case PaymentTypeKind.Writeoff:
                        case PaymentTypeKind.Voucher:
                        case PaymentTypeKind.External:
                            type = EnumPaymentTypes.Unbar;
                            break;
                        default:
                            if (item.Type.OpenCashDrawerOnPay)
                            {
                                type = EnumPaymentTypes.Bar;
                                paymentName = EnumPaymentTypes.Bar.GetEnumMemberValue();
                            }
                            else
                            {
                                type = EnumPaymentTypes.Unbar;
                            }
                            break;
                    }

                    // An existing match is added to rather than duplicated, so the list holds at
                    // most one entry per type and name pair and SingleOrDefault finds at most one.
                    var payTypeInList = ret.SingleOrDefault(pay => pay.Type.Equals(type) && pay.Name.Equals(paymentName));
                    if (payTypeInList != null)
                    {
                        payTypeInList.Amount += multiply * item.Sum;
                    }
                    else
                    {
                        ret.Add(new DPaymentType()
                        {
                            Amount = multiply * item.Sum,
                            CurrencyCode = "EUR",
                            Name = paymentName,
                            Type = type,
                        });
                    }
                }
            }
            #endregion

            #region Balance test
            // Cashless covers card payments plus consideration plus prepayment, and change is cash
            // handed over minus the part of the result the cash had to cover. Example: ResultSum
            // 18, cashless 0, cash 20 gives change 2.
            decimal cashlessPaymentsSum = (((chequeTask.CardPayments?.Sum(x => x.Sum)) ?? decimal.Zero) + chequeTask.ConsiderationSum + chequeTask.PrepaymentSum);
            decimal cashPaymnetsSum = chequeTask.CashPayment;
            decimal changes = cashPaymnetsSum - (order.ResultSum - cashlessPaymentsSum);

            if (changes > decimal.Zero)
            {
                PluginContext.Log.Info($"RecalculatePayments ({logHeader}):: cashPaymnetsSum = {cashPaymnetsSum} / cashlessPaymentsSum = {cashlessPaymentsSum} / changes = {changes}. Balance change.");
                // A sale always adjusts. A refund or cancellation adjusts only if cash was
                // involved. With cash 20 and change 2, a sale sets the Bar amount to 18 and a
                // refund sets it to -18.
                if (cashPaymnetsSum != decimal.Zero || multiply > 0)
                {
                    decimal value = multiply * (cashPaymnetsSum - changes);
                    DPaymentType ty = ret.FirstOrDefault(x => (x.Type == EnumPaymentTypes.Bar) && x.Name.Equals(EnumPaymentTypes.Bar.GetEnumMemberValue()));
                    // Only the merged Bar entry named by the Bar member value is overwritten;
                    // without a cash-drawer payment nothing changes.
                    if (ty != null) ty.Amount = value;
                }
            }
            else
            {
                #region отменISREFUND - находим разницу сумм - отнимаем ее
                // Runs for refunds or cancellations without positive change. Bar amounts are
                // negative here, so diff is their sum plus the cash paid back. Example: Bar total
                // -20 and CashPayment 15 give diff -5, so each Bar entry rises by 5, from -20 to
                // -15. An entry pushed above zero is zeroed and its excess goes into changes,
                // which is used only in the log.
                if (chequeTask.IsCancellation || chequeTask.IsRefund)
                {
                    var revSum = ret?.Where(s => s.Type == EnumPaymentTypes.Bar)?.Sum(s => s.Amount) ?? decimal.Zero;
                    var diff = revSum + chequeTask.CashPayment;
                    if (diff < decimal.Zero)
                    {
                        PluginContext.Log.Info($"RecalculatePayments ({logHeader}):: Difference in paymentList and chequeTask.CashPayment {revSum} / {chequeTask.CashPayment}");

                        var ty = ret?.Where(s => s.Type == EnumPaymentTypes.Bar);
                        foreach (var item in ty)
                        {
                            item.Amount -= diff;
                            if (item.Amount > decimal.Zero)
                            {
                                changes = Math.Abs(item.Amount);
                                item.Amount = decimal.Zero;
                            }
                        }
                        // Removes every zero-amount entry, of any type, not only the Bar entries
                        // just adjusted.
                        ret.RemoveAll(x => x.Amount == decimal.Zero);
                    }
                }
                #endregion

                // Logged as a warning on every path through this branch, including when the refund
                // adjustment was applied.
                PluginContext.Log.Warn($"RecalculatePayments ({logHeader}):: cashPaymnetsSum = {cashPaymnetsSum} / cashlessPaymentsSum = {cashlessPaymentsSum} / changes = {changes}. Skipped.");
            }
            #endregion

            PluginContext.Log.Info($"RecalculatePayments ({logHeader}):: paymentList.");
            PluginContext.Log.Info(PluginHelpers.ToJson(ret));

            PluginContext.Log.Info("RecalculatePayments :: finished.");
            return ret;
        }

        /// <summary>
        /// Shows a two-entry chooser. Id 10000 reprints the archived cheque with the highest Id,
        /// and 20000 opens the search window. A null result, from the popup being dismissed, does
        /// nothing.
        /// </summary>
        private void FiskalyButton(IViewManager viewManager, IReceiptPrinter receiptPrinter)
        {
            #region Functions and definition

            List<FiscalButtonMenu> items = new List<FiscalButtonMenu>()
            {
                new FiscalButtonMenu(10000, Language.PrintLastDocument),
                new FiscalButtonMenu(20000, Language.SearcDocumentInDB),
            };

            FiscalButtonMenu res = viewManager.ShowChooserPopup("Fiskaly Service (V2Sign)", items, menuSelect, null, ButtonWidth.S);
            
            if (res!=null)
            {
                switch (res.Id)
                {
                    case 10000:
                        #region PrintDocument
                        // The highest Id is taken as the latest document. Its stored bytes are
                        // decoded as UTF-8 and deserialized to an XElement for printing. An empty
                        // archive prints nothing.
                        var cheque = PluginHelpers.DBArchive.Cheques.OrderByDescending(d => d.Id).FirstOrDefault();
                        if (cheque != null)
                        {
                            System.Xml.Linq.XElement document = System.Text.Encoding.UTF8.GetString(cheque.Text.ToArray()).XmlDeserializeFromString<System.Xml.Linq.XElement>();
                            PrintDocument(document);
                        }
                        break;
                    #endregion
                    case 20000:
                        #region SearchDocument
                        // Blocks until the search window has closed, then prints any document
                        // chosen in it.
                        ShowDialogToSearch();
                        #endregion
                        break;
                }
                
            }
            #endregion
        }

        #endregion

        /// <summary>
        /// Wired to the window's Closed event, so closing the search window also stops its
        /// dispatcher.
        /// </summary>
        private void Close()
        {
            window.Close();
            DisposeWindow();
        }

        private void DisposeWindow()
        {
            if(window!=null)
            {
                // InvokeShutdown ends the dispatcher loop that ShowDialog runs, which lets the
                // window thread finish so the Join in ShowDialogToSearch returns. Interrupt wakes
                // that thread if it is blocked in a wait.
                window.Dispatcher.InvokeShutdown();
                window.Dispatcher.Thread.Interrupt();
                PluginHelpers.Debug(PluginContext.Log, $"closed other wpf window", fiskalySettings.DebugMode.Value);
            }
        }

        /// <summary>
        /// Runs on the dedicated STA thread. It creates a borderless, topmost SearchWindow at 0,0
        /// and blocks in ShowDialog until the window closes.
        /// </summary>
        private void EntryPointToSearch()
        {
            window = new SearchWindow(fiskalySettings.DebugMode.Value)
            {
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                WindowStyle = WindowStyle.None,
                ShowActivated = true,
                Top = 0,
                Left = 0
            };
            
            window.Loaded += (sender, args) =>
            {
                // SingleOrDefault throws if more than one process has this name. If none is found,
                // the window keeps its default size and is not re-parented.
                var process = Process.GetProcessesByName(AppProcessName).SingleOrDefault();
                if (process == null) return;

                var iikoFrontWindowPtr = process.MainWindowHandle;
                GetWindowRect(iikoFrontWindowPtr, out var rectangle);
                // The size comes from the host main window's screen rectangle, for example Top 0
                // and Bottom 1080 give a height of 1080. SetParent then embeds the window in the
                // host so it covers it.
                window.Height = rectangle.Bottom - rectangle.Top;
                window.Width = rectangle.Right - rectangle.Left;
                SetParent(new System.Windows.Interop.WindowInteropHelper(window).Handle, iikoFrontWindowPtr);
            };

            window.Closed += (s, e) =>
            {
                Close();
            };

            window.ShowDialog();
        }

        /// <summary>
        /// WPF windows need an STA thread with its own dispatcher, so the window runs on a new
        /// background STA thread. Join holds the caller until that thread ends. The result is then
        /// read from the shared window field and printed on the calling thread. IsBackground keeps
        /// the thread from holding the process open.
        /// </summary>
        public void ShowDialogToSearch()
        {
            Thread T = new Thread(() =>
            {
                EntryPointToSearch();
            })
            {
                IsBackground = true
            };
            T.SetApartmentState(ApartmentState.STA);
            T.Start();
            T.Join();

            // A null ResultXElement means no document was picked, so nothing is printed.
            if(((SearchWindow)window).ResultXElement != null)
            {
                PrintDocument(((SearchWindow)window).ResultXElement);
            }
        }

        /// <summary>
        /// Overwrites the fiscal payment types and tax items in cashRegisterSettings with the
        /// defaults.
        /// </summary>
        private void SetupParameters()
        {
            cashRegisterSettings.FiscalRegisterPaymentTypes = DefaultPayments;
            cashRegisterSettings.FiscalRegisterTaxItems = DefaultTaxItems;
        }

        /// <summary>
        /// Sends an Active transaction carrying only the client id, and only when storage has no
        /// receipt started for the order. Returns null when it is already started or when
        /// resultRequired is false.
        /// </summary>
        private TransactionFinishedResult StartReceiptIfRequired(Guid orderId, bool resultRequired)
        {
            TransactionFinishedResult result = null;

            if (!IsReceiptStarted(orderId))
            {
                PluginContext.Log.Info($"Start Fiskaly Receipt orderId: {orderId}");
                Transaction.RootTransaction data = new Transaction.RootTransaction()
                {
                    ClientId = uploader.ClientData.Id,
                    State = TransactionState.Active
                };

                result = UpdateTransaction(data, orderId, FiskalyTransactionType.Receipt, resultRequired);
            }

            return result;
        }

        /// <summary>
        /// The order counterpart of StartReceiptIfRequired: it checks the order slot in storage and
        /// uploads with the Order type.
        /// </summary>
        private TransactionFinishedResult StartOrderIfRequired(Guid orderId, bool resultRequired)
        {
            TransactionFinishedResult result = null;

            if (!IsOrderStarted(orderId))
            {
                PluginContext.Log.Info($"Start Fiskaly Order orderId: {orderId}");
                Transaction.RootTransaction data = new Transaction.RootTransaction()
                {
                    ClientId = uploader.ClientData.Id,
                    State = TransactionState.Active
                };

                result = UpdateTransaction(data, orderId, FiskalyTransactionType.Order, resultRequired);
            }

            return result;
        }

        /// <summary>
        /// Sends the order line items in Active state, so the fiskaly order transaction stays open
        /// for later updates.
        /// </summary>
        private TransactionFinishedResult UpdateOrder(Guid orderId, List<Transaction.LineItem> items, bool resultRequired)
        {
            PluginContext.Log.Info($"UpdateOrder orderId: {orderId} items count: {items.Count}");
            Transaction.RootTransaction data = new Transaction.RootTransaction()
            {
                ClientId = uploader.ClientData.Id,
                State = TransactionState.Active,
                Transaction = new Transaction.TransactionData
                {
                    StandartData = new Transaction.StandardV1Data
                    {
                        Order = new Transaction.V1Order
                        {
                            LineItems = items
                        }
                    }
                }
            };

            return UpdateTransaction(data, orderId, FiskalyTransactionType.Order, resultRequired);
        }

        /// <summary>
        /// Same payload as UpdateOrder but in Finished state, which makes UpdateTransaction mark
        /// the order finished in storage.
        /// </summary>
        private TransactionFinishedResult FinishOrder(Guid orderId,
            List<Transaction.LineItem> items,
            bool resultRequired)
        {
            PluginContext.Log.Info($"Finishing Fiskaly Order with orderId: {orderId}");
            Transaction.RootTransaction data = new Transaction.RootTransaction()
            {
                ClientId = uploader.ClientData.Id,
                State = TransactionState.Finished,
                Transaction = new Transaction.TransactionData
                {
                    StandartData = new Transaction.StandardV1Data
                    {
                        Order = new Transaction.V1Order
                        {
                            LineItems = items
                        }
                    }
                }
            };

            return UpdateTransaction(data, orderId, FiskalyTransactionType.Order, resultRequired);
        }

        /// <summary>
        /// Closes the receipt transaction with the payment totals and VAT amounts; the Finished
        /// state also marks the receipt finished in storage.
        /// </summary>
        private TransactionFinishedResult FinishReceipt(Guid orderId,
            List<Transaction.AmountPerPayment> paymentItems,
            List<Transaction.AmountPerVat> vatItems,
            bool resultRequired)
        {
            PluginContext.Log.Info($"Finishing Fiskaly Receipt with orderId: {orderId}");
            Transaction.RootTransaction data = new Transaction.RootTransaction()
            {
                ClientId = uploader.ClientData.Id,
                State = TransactionState.Finished,
                Transaction = new Transaction.TransactionData
                {
                    StandartData = new Transaction.StandardV1Data
                    {
                        Receipt = new Transaction.V1Receipt
                        {
                            Type = Transaction.ReceiptType.Receipt,
                            AmountsPerPaymentType = paymentItems,
                            AmountsPerVatRate = vatItems
                        },
                    }
                }
            };

            return UpdateTransaction(data, orderId, FiskalyTransactionType.Receipt, resultRequired);
        }

        /// <summary>
        /// Keeps the receipt open with current payment totals. VAT amounts are sent as an empty
        /// list and are supplied only by FinishReceipt.
        /// </summary>
        private TransactionFinishedResult UpdateReceipt(Guid orderId,
            List<Transaction.AmountPerPayment> paymentItems,
            bool resultRequired)
        {
            PluginContext.Log.Info($"Updating Fiskaly Receipt with orderId: {orderId}");
            Transaction.RootTransaction data = new Transaction.RootTransaction()
            {
                ClientId = uploader.ClientData.Id,
                State = TransactionState.Active,
                Transaction = new Transaction.TransactionData
                {
                    StandartData = new Transaction.StandardV1Data
                    {
                        Receipt = new Transaction.V1Receipt
                        {
                            Type = Transaction.ReceiptType.Receipt,
                            AmountsPerPaymentType = paymentItems,
                            AmountsPerVatRate = new List<Transaction.AmountPerVat>()
                        }
                    }
                }
            };

            return UpdateTransaction(data, orderId, FiskalyTransactionType.Receipt, resultRequired);
        }

        /// <summary>
        /// Central path for all order and receipt uploads. The lock serializes calls, so two
        /// updates for the same order cannot both start a new fiskaly transaction. With
        /// resultRequired it waits on UpdateTransactionSync and returns that result; otherwise it
        /// calls UpdateTransaction and returns null.
        /// </summary>
        private TransactionFinishedResult UpdateTransaction(Transaction.RootTransaction data, Guid iikoOrderId, FiskalyTransactionType type, bool resultRequired = false)
        {
            PluginContext.Log.Info($"UpdateTransaction :: started.");
            TransactionFinishedResult result = null;

            lock (lockObject)
            {
                Guid fiskalyOrderId;
                // Receipt uses the receipt slot in storage and every other type uses the order
                // slot. If none is recorded yet, starting one yields the fiskaly id; otherwise the
                // stored id is reused.
                if ((type == FiskalyTransactionType.Receipt) ? !PluginHelpers.FiskalyOrdersStorage.ReceiptStarted(iikoOrderId) : !PluginHelpers.FiskalyOrdersStorage.OrderStarted(iikoOrderId))
                {
                    //if we not start yet
                    var startResult = (type == FiskalyTransactionType.Receipt) ? PluginHelpers.FiskalyOrdersStorage.StartReceipt(iikoOrderId) : PluginHelpers.FiskalyOrdersStorage.StartOrder(iikoOrderId);
                    fiskalyOrderId = startResult.Id;
                }
                else
                {
                    fiskalyOrderId = (type == FiskalyTransactionType.Receipt) ? PluginHelpers.FiskalyOrdersStorage.RetrieveReceiptId(iikoOrderId) : PluginHelpers.FiskalyOrdersStorage.RetrieveOrderId(iikoOrderId);
                }
                PluginHelpers.Debug(PluginContext.Log, $"UpdateTransaction() Order id: {iikoOrderId} type: {type} fiskaly id: {fiskalyOrderId} results required: {resultRequired}", fiskalySettings.DebugMode.Value);
                if (resultRequired)
                    result = uploader.UpdateTransactionSync(fiskalyOrderId, data);
                else
                    uploader.UpdateTransaction(fiskalyOrderId, data);

                // Storage is marked finished only for Finished payloads and only after the
                // uploader call returns, so an exception from the uploader leaves the entry open.
                if (data.State == TransactionState.Finished)
                {
                    if(type == FiskalyTransactionType.Receipt)
                        PluginHelpers.FiskalyOrdersStorage.FinishReceiptTransaction(iikoOrderId);
                    else
                        PluginHelpers.FiskalyOrdersStorage.FinishOrderTransaction(iikoOrderId);
                    
                }
                   
            }

            PluginContext.Log.Info($"UpdateTransaction :: finished.");
            return result;
        }

        /// <summary>
        /// Storage lookup for the order slot, logged when debug mode is on.
        /// </summary>
        private bool IsOrderStarted(Guid iikoOrderId)
        {
            bool result = PluginHelpers.FiskalyOrdersStorage.OrderStarted(iikoOrderId);
            PluginHelpers.Debug(PluginContext.Log, $"IsOrderStarted {iikoOrderId} result: {result}", fiskalySettings.DebugMode.Value);
            return result;
        }

        /// <summary>
        /// Storage lookup for the receipt slot, logged when debug mode is on.
        /// </summary>
        private bool IsReceiptStarted(Guid iikoOrderId)
        {
            bool result = PluginHelpers.FiskalyOrdersStorage.ReceiptStarted(iikoOrderId);
            PluginHelpers.Debug(PluginContext.Log, $"IsReceiptStarted {iikoOrderId} result: {result}", fiskalySettings.DebugMode.Value);
            return result;
        }
    }
}
