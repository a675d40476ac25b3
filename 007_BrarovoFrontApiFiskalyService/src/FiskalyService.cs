/*
 * Implements a cash register device that turns front-end cash operations into fiscal transactions,
 * printed receipts, shift cash tallies and archive entries. DoBillCheque opens the receipt and
 * order transactions for an order, and DoCheque later finishes them. Refunds instead run a
 * separate set of transactions under a fresh Guid, and prepayments are tracked through stored
 * prepayment records. DoOpenSession opens the shift whose cash sums the cheque and pay-in/out
 * methods raise or lower, and DoZReport sends the cash point closing and closes that shift. The
 * transaction steps of the cheque methods run inside the shared orderChangeLock, and most
 * operations end by returning a snapshot from GetCashRegisterData.
 */
namespace Brarovo.Front.Api.FiskalyService {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Windows;
    using System.Windows.Controls;
    using FiskalyUploader;
    using Microsoft.Win32;
    using OrderDiffParser;
    using Brarovo.Front.Api;
    using Brarovo.Front.Api.Attributes;
    using Brarovo.Front.Api.Attributes.JetBrains;
    using Brarovo.Front.Api.Data.Common;
    using Brarovo.Front.Api.Data.Device;
    using Brarovo.Front.Api.Data.Device.Results;
    using Brarovo.Front.Api.Data.Device.Tasks;
    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.Data.Security;
    using Brarovo.Front.Api.Devices;
    using Brarovo.Front.Api.Exceptions;
    using Brarovo.Front.Api.FiskalyService.OrdersStorage;
    using Brarovo.Front.Api.FiskalyService.ShiftControl;
    using Brarovo.Front.Api.UI;
    using System.Xml.Linq;
    using Settings;

    [UsedImplicitly]
    partial class FiskalyService : ICashRegister
    {
        /// <summary>
        /// Its ClientData.SerialNumber is the serial reported only when DoZReport cannot build the
        /// normal result.
        /// </summary>
        private IUploader uploader;
        /// <summary>
        /// Receives the cash point closing in DoZReport, and only when the closing request reports
        /// its flag as true.
        /// </summary>
        private UploaderDSFinVK uploaderDSFinVk;
        private readonly Guid deviceId;
        FiskalySettings cashRegisterSettings;
        /// <summary>
        /// Object with subscriptions.
        /// </summary>
        private CompositeDisposable subscriptions;

        private IOrderParser diffParser;

        /// <summary>
        /// Receipt line width in characters, used when the settings give no Font0Width value.
        /// </summary>
        private const int defaultFontWidth = 42;

        private bool serviceInited = false;

        public const string PluginName = "Brarovo.Front.Api.FiskalyService";
        bool EnableAdditionalYesNo = false;
        private const string AppProcessName = "iikoFront.Net";

        // Held as object so that the class loads where WPF is missing (Mono); only the search
        // window's own code touches the Window type.
        private object windowObject;
        private Window window { get => (Window)windowObject; set => windowObject = value; }

        ///<summary>
        /// Печать чека
        ///</summary>
        ///<param name="billTask">Параметры операции оплаты чека</param>
        ///<param name="viewManager">Менеджер интерфейса модальных окон устройств с диалогами</param>
        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            PluginContext.Log.Info("DoBillCheque");
            // проверяем есть ли заказ уже в базе FiskalyOrder
            // если нет, то стартуем транзакции чека и заказа

            var order = PluginContext.Operations.GetOrderById(billTask.OrderId);

            // Runs before the lock, so the order's terminal is settled before any transaction is
            // started for it.
            CheckAndTrySetOrderTerminal(order);

            // Both starts happen under the shared lock, so a concurrent DoCheque for the same
            // order cannot finish transactions that are only half started. Nothing is printed
            // here; the receipt and order transactions stay open until DoCheque finishes them.
            lock (orderChangeLock)
            {
                StartReceiptIfRequired(billTask.OrderId);
                StartOrderIfRequired(billTask.OrderId);
            }

            // Always reports success with the current open-shift sums.
            return GetCashRegisterData();
        }



        ///<summary>
        /// Печать фискального документа
        ///</summary>
        ///<param name="chequeTask">Параметры операции оплаты чека</param>
        ///<param name="viewManager">Менеджер интерфейса модальных окон устройств с диалогами</param>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager)
        {
            var receiptGuid = Guid.Empty;

            PluginContext.Log.Info("DoCheque");
            // Детектим возврат предоплаты
            IOrder order = null;
            var doOrderBlock = false;
            bool refundCase = false;
            try
            {
                // A refund of returned items has no order behind it, so the lookup throws
                // EntityNotFoundException and the catch below switches to refund handling with
                // order left null.
                order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);

                CheckAndTrySetOrderTerminal(order);
            }
            catch (EntityNotFoundException)
            {
                refundCase = true;
                doOrderBlock = true;

                PluginContext.Log.Info($"DoCheque refund order #{chequeTask.OrderNumber} [{chequeTask.OrderId}] has no order data, items return");
            }

            TransactionFinishedResult result = null;

            // When the order already carries prepay payments and this cheque is not itself a
            // prepayment, the amounts come from the order through CompressPayments. Otherwise,
            // including every refund case, they come from the cheque task alone. The checks of
            // refundCase come first, so order.Payments is never read while order is null.
            var amountsPerPayment = !refundCase && !chequeTask.PrepaymentIds.GetPrepaymentId().HasValue && order.Payments.Any(paymentItem => paymentItem.IsPrepay)
                ? CompressPayments(PopulatePaymentAmounts(chequeTask, order)) 
                : PopulatePaymentAmounts(chequeTask);

            // VAT amounts follow the same choice as the payment amounts, so the two stay
            // consistent with each other on the finished receipt.
            var amountsPerVat = !refundCase && !chequeTask.PrepaymentIds.GetPrepaymentId().HasValue && order.Payments.Any(paymentItem => paymentItem.IsPrepay)
                ? CompressVats(PopulateVatAmounts(order, chequeTask))
                : PopulateVatAmounts(chequeTask.Sales, chequeTask.IsRefund);

            lock (orderChangeLock)
            {
                PluginHelpers.Debug(PluginContext.Log, $"{order?.Id} ({(order is IDeliveryOrder ? "IDeliveryOrder" : "IOrder")}){(chequeTask.PrepaymentIds.GetPrepaymentId().HasValue ? " is Prepay" : "" )}.");

                // Taken only for a prepayment cheque on a non-delivery order whose total differs
                // from the cheque total. The null-conditional covers the refund case where the
                // order could not be loaded.
                if (chequeTask.PrepaymentIds.GetPrepaymentId().HasValue 
                    && !(order is IDeliveryOrder) 
                    && order?.ResultSum != chequeTask.ResultSum)
                {
                    if (chequeTask.IsRefund)
                    {
                        // Prepayment refund: the payments are pushed into the still open receipt
                        // before the stored prepayment record is dropped.
                        UpdateReceipt(chequeTask.OrderId, CompressPayments(amountsPerPayment));
                        // Prepayment refund case
                        RemoveStoredPrepayment(chequeTask.PrepaymentIds.GetPrepaymentId().Value);
                    }
                    else
                    {
                        // Prepayment create case
                        if (!HaveStoredPrepayment(chequeTask.PrepaymentIds.GetPrepaymentId().Value))
                        {
                            // A prepayment id that is already stored is skipped entirely, so a
                            // repeated call does not open or update transactions a second time.
                            StartReceiptIfRequired(chequeTask.OrderId);
                            StartOrderIfRequired(chequeTask.OrderId);
                            UpdateReceipt(chequeTask.OrderId, CompressPayments(amountsPerPayment));
                            // Store logic
                            StorePrepayment(chequeTask.OrderId, chequeTask.PrepaymentIds.GetPrepaymentId().Value, amountsPerPayment, amountsPerVat);
                        }
                    }


                }
                else
                {
                    // If the order still has active stored prepayments, the receipt first gets the
                    // same payments with negated amounts, which offsets them. The amounts are
                    // stored as strings and parsed with the invariant culture, so a stored "12.50"
                    // becomes -12.50 whatever the machine locale.
                    if (HaveActiveStoredPrepayments(chequeTask.OrderId))
                    {
                        var prepayments = CompressPayments(GetStoredPrepayments(chequeTask.OrderId));
                        var prepaymentTaxes = GetStoredPrepaymentTaxes(chequeTask.OrderId);

                        // Prepayment return case
                        UpdateReceipt(chequeTask.OrderId, prepayments.Select(payment => new Transaction.AmountPerPayment(payment.Type, -decimal.Parse(payment.Amount, System.Globalization.CultureInfo.InvariantCulture), payment.PaymentName)).ToList());
                    }

                    if (chequeTask.IsRefund)
                    {
                        //делегат refund дергается дважды, второй раз со старым ордером, защита
                        var orderId = Guid.NewGuid();
                        PluginContext.Log.Info($"DoCheque for refund order #{chequeTask.OrderNumber} [{chequeTask.OrderId}] generated new Guid: {orderId}");

                        // The refund uses the Sync variants and completes start, update and finish
                        // here in sequence, so result is set before printing.
                        StartReceiptIfRequiredSync(orderId);
                        StartOrderIfRequiredSync(orderId);

                        List<Transaction.LineItem> lineItems;
                        if (!refundCase)
                        {
                            // For an order paid partly by prepayment, the line items come from the
                            // stored order rather than the cheque sales.
                            if (order.Payments.Any(paymentItem => paymentItem.IsPrepay))
                            {
                                lineItems = PopulateLineItems(order, true);
                                UpdateOrderSync(orderId, lineItems);
                                FinishOrderSync(orderId, lineItems);
                                result = FinishReceiptSync(orderId, amountsPerPayment, amountsPerVat);

                                // Release prepayments
                                var prepayments = order.Payments.Where(paymentItem => paymentItem.IsPrepay).ToList();
                                if (prepayments.Any())
                                {
                                    // Each prepay payment on the order is marked as returned in
                                    // the prepayment store.
                                    prepayments.ForEach(prepay => SetReturnedStoredPrepayment(prepay.Id));
                                }
                            }
                            else
                            {
                                lineItems = PopulateLineItems(chequeTask.Sales, true);
                                UpdateOrderSync(orderId, lineItems);
                                FinishOrderSync(orderId, lineItems);
                                result = FinishReceiptSync(orderId, amountsPerPayment, amountsPerVat);
                            }
                        }
                        else
                        {
                            lineItems = PopulateLineItems(chequeTask.Sales, true);
                            UpdateOrderSync(orderId, lineItems);
                            FinishOrderSync(orderId, lineItems);
                            result = FinishReceiptSync(orderId, amountsPerPayment, amountsPerVat);
                        }
                    }
                    else
                    {
                        // A normal sale reuses the transactions that DoBillCheque may already have
                        // started; the IfRequired calls start them only if they are missing.
                        StartReceiptIfRequired(chequeTask.OrderId);
                        StartOrderIfRequired(chequeTask.OrderId);


                        if (!refundCase)
                        {
                            if (!chequeTask.PrepaymentIds.GetPrepaymentId().HasValue && order.Payments.Any(paymentItem => paymentItem.IsPrepay))
                            {
                                // Если предоплата, то берем сохраненный заказ чтобы скомпенсировать предоплату
                                PopulateLineItems(order, false);
                            }
                            else
                            {
                                PopulateLineItems(chequeTask.Sales, false);
                            }
                        } else
                        {
                            PopulateLineItems(chequeTask.Sales, false);
                        }

                        List<Transaction.LineItem> lineItems;
                        if (!refundCase)
                        {
                            if (!chequeTask.PrepaymentIds.GetPrepaymentId().HasValue && order.Payments.Any(paymentItem => paymentItem.IsPrepay))
                            {
                                lineItems = PopulateLineItems(order, false);
                            }
                            else
                            {
                                lineItems = PopulateLineItems(chequeTask.Sales, false);
                            }
                        } else
                        {
                            lineItems = PopulateLineItems(chequeTask.Sales, false);
                        }

                        // The order transaction is finished before the receipt, and only the
                        // receipt result is used for printing and archiving.
                        FinishOrderSync(chequeTask.OrderId, lineItems);
                        result = FinishReceiptSync(chequeTask.OrderId, amountsPerPayment, amountsPerVat);

                        // Удаляем заказ из локального стореджа
                        PluginHelpers.OrderStateStorage.RemoveOrder(chequeTask.OrderId);

                        // Release prepayments
                        FinishStoredPrepayments(chequeTask.OrderId);
                    }

                }

                // Read after the transactions are finished, so the id handed to DoChequeInjection
                // belongs to this receipt. The DSFinV-K row is built from the order, so an items
                // return (no order data) has none.
                if (order != null)
                {
                    var Id = PluginHelpers.FiskalyOrdersStorage.GetTransactionId(order.Id, FiskalyTransactionType.Receipt);

                    DoChequeInjection(order, chequeTask, doOrderBlock, Id);
                }
            }

            // Width used to lay out the receipt; falls back to 42 characters.
            var lineSize = cashRegisterSettings.CashRegisterSettings.Font0Width?.Value ?? defaultFontWidth;

            // Print

            IEnumerable<XElement> receiptDoc = GenerateReceiptDocElements(result, chequeTask, amountsPerPayment, amountsPerVat, (int)lineSize);
            bool hasCashPayment = false;
            // The drawer opens when there is a positive single cash payment or any entry in the
            // cash payments list.
            if (chequeTask.CashPayment > 0 || chequeTask.CashPayments.Any()) {
                hasCashPayment = true;
            };


            bool OrderIsFinished = false;

            // isSale is true only for a plain sale, meaning no cancellation, no refund and no
            // prepayment.
            if (!chequeTask.IsCancellation && !chequeTask.IsRefund && !chequeTask.PrepaymentIds.GetPrepaymentId().HasValue)
            {
                OrderIsFinished = true;
            };
            PrintDocument(receiptDoc, openCashDraw: hasCashPayment, isSale: OrderIsFinished);


            // Sum of the card payments whose register id is not the Cash payment type name.
            var ConsiderationSum = chequeTask.CardPayments.Where(sm => !sm.PaymentRegisterId.Equals(Brarovo.Front.Api.FiskalyService.Transaction.PaymentType.Cash.ToString()))?.Sum(st => st.Sum) ?? 0;
            // Cash part of the cheque. For example, ResultSum 50 with 20 in non-cash card payments
            // and zero consideration and credit gives StornorSum 30. The second argument below
            // adds the subtracted parts back, so it always equals ResultSum, here 50.
            var StornorSum = chequeTask.ResultSum - ConsiderationSum - chequeTask.ConsiderationSum - chequeTask.CreditSum;

            var _operationType = EnumOperationType.Sale;
            if (chequeTask.IsCancellation || chequeTask.IsRefund)
            {

                // Cancellations and refunds lower the open shift's sums; every other cheque raises
                // them.
                PluginHelpers.DBContent.DecreaseOpenShiftCRR(StornorSum, StornorSum + ConsiderationSum + chequeTask.ConsiderationSum + chequeTask.CreditSum);


                if (chequeTask.IsCancellation)
                {
                    _operationType = EnumOperationType.Cancel;
                }
                else if (chequeTask.IsRefund)
                {
                    _operationType = EnumOperationType.Refund;
                }
            } else
            {
                PluginHelpers.DBContent.IncreaseOpenShiftCRR(StornorSum, StornorSum + ConsiderationSum + chequeTask.ConsiderationSum + chequeTask.CreditSum);
            }


            // Add Archive
            PluginHelpers.DBArchive.AddCheque(receiptDoc, _operationType, result, chequeTask.OrderNumber, chequeTask.ResultSum, fromCheque:true);

            return GetCashRegisterData();
        }





        ///<summary>
        /// Этот метод будет вызываться при открытии смены
        ///</summary>
        ///<param name="user">Сотрудник, который открыл смену</param>
        ///<param name="viewManager">Менеджер интерфейса модальных окон устройств с диалогами</param>
        public void DoOpenSession(IUser user, IViewManager viewManager)
        {
            // Runs on every session opening and returns nothing to the caller.
            PluginContext.Log.Info(string.Format("Device: '{0} ({1})'. Session opened. {2} open session.", DeviceName, deviceId, user.Name));

            // Housekeeping before the new shift: any shift still open is closed first, so the
            // shift opened below is the only open one.
            PluginHelpers.DBContent.CloseAllOpenedShiftsBeforeOpeningSession();
            PluginHelpers.DBContent.DeleteShiftMoreThan20Days();
            PluginHelpers.DBArchive.DeleteDataFromDBMoreThan30Days();


            // The new shift starts with the cash sum of the last closed shift, or 0 when there is
            // none or its sum is null.
            decimal open_CRR_FirstSum = PluginHelpers.DBContent.GetLastClosedShift()?.CashSum ?? 0;


            PluginHelpers.DBContent.OpenShift(open_CRR_FirstSum);
        }



        ///<summary>
        /// Внесение суммы в кассу (при работе с системой скидок возвращает текущую скидку)
        ///</summary>
        ///<param name="sum">Сумма</param>
        ///<param name="cashier">Кассир</param>
        ///<param name="viewManager">Менеджер интерфейса модальных окон устройств с диалогами</param>
        public CashRegisterResult DoPayIn(decimal sum, IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. PayIn.", DeviceName, deviceId);

            // A fresh Guid keys the pay-in's own order and receipt transactions, kept apart from
            // real orders.
            var orderId = Guid.NewGuid();

            // Both transactions are started and finished in one call, which returns the
            // transaction id and result used by the record and archive below.
            var (transactionId, transactionResult) = PayInOutOrderRecieptStartAndFinish(Brarovo.Front.Api.FiskalyService.ShiftControl.EnumOperationType.Deposit, sum, orderId);

            // Recorded as a Geldtransit business case; the final false marks a pay-in, where
            // DoPayOut passes true.
            PluginHelpers.DBContent.PayInOutDSFinVKTransaction(EnumBusinessCasesType.Geldtransit, sum, cashier, cashRegisterSettings.ClientId.Value, orderId, transactionId, false);

            PluginHelpers.DBContent.IncreaseOpenShiftCRR(sum, sum, EnumBusinessCasesType.Geldtransit);


            /**
             *  Печать чека
             */
            IEnumerable<XElement> docInOut = GenerateRecieptDocDoPayInOut(user: cashier, operationName: "Bareinzahlung", lowString: "Erfolgte Bareinzahlung", sum: sum);

            // The drawer always opens so the cash can be put in.
            PrintDocument(docInOut, openCashDraw: true, isSale: false);

            // Add Archive
            PluginHelpers.DBArchive.AddCheque(document: docInOut, operationType: EnumOperationType.Deposit, tr: transactionResult, orderNumber: 0, sum: sum, fromCheque: true);


            return GetCashRegisterData();

        }



        ///<summary>
        /// Изъятие суммы из кассы (при работе с системой скидок возвращает текущую скидку)
        ///</summary>
        ///<param name="sum">Сумма</param>
        ///<param name="cashier">Кассир</param>
        ///<param name="viewManager">Менеджер интерфейса модальных окон устройств с диалогами</param>
        public CashRegisterResult DoPayOut(decimal sum, IUser cashier, IViewManager viewManager)
        {

            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. PayOut.", DeviceName, deviceId);

            // Same flow as DoPayIn with a fresh Guid, but the shift sums are decreased instead of
            // increased.
            var orderId = Guid.NewGuid();


            var (transactionId, transactionResult) = PayInOutOrderRecieptStartAndFinish(Brarovo.Front.Api.FiskalyService.ShiftControl.EnumOperationType.Withdraw, sum, orderId);

            PluginHelpers.DBContent.PayInOutDSFinVKTransaction(EnumBusinessCasesType.Geldtransit, sum, cashier, cashRegisterSettings.ClientId.Value, orderId, transactionId, true);

            PluginHelpers.DBContent.DecreaseOpenShiftCRR(sum, sum, EnumBusinessCasesType.Geldtransit);

            /**
            *  Печать чека
            */
            IEnumerable<XElement> docInOut = GenerateRecieptDocDoPayInOut(user: cashier, operationName: "Entnahme von Bargeld", lowString: "Erfolgte Barauszahlung", sum: sum);

            PrintDocument(docInOut, openCashDraw: true, isSale: false);

            // Add Archive
            PluginHelpers.DBArchive.AddCheque(document: docInOut, operationType: EnumOperationType.Withdraw, tr: transactionResult, orderNumber: 0, sum: sum, fromCheque: true);




            return GetCashRegisterData();
        }



        ///<summary>
        /// Печать X-отчета
        ///</summary>
        ///<param name="user">Сотрудник, который напечатал отчет</param>
        ///<param name="viewManager">Менеджер интерфейса модальных окон устройств с диалогами</param>
        public CashRegisterResult DoXReport(IUser user, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. X-report printed.", DeviceName, deviceId);



            // The X report uses only the closing data; the transaction id and the flag are
            // discarded and nothing is uploaded.
            var (_, cashClosing, isNegativeAmount) = GetDCashPointClosingsRequest();

            PluginHelpers.Debug(PluginContext.Log, cashClosing);

            // The open shift's start cash and open time feed the report. If no open time is
            // stored, the current time is used.
            var LastOpenShift = PluginHelpers.DBContent.GetOpenShift();


            // Формирование и печать Х-чека
            IEnumerable<XElement> DocShiftXZ = GenerateRecieptDocXZ(user_Name: user.Name, 
                cashClosing: cashClosing, 
                shiftOpenCRR: LastOpenShift.CashSum ?? 0, 
                ZNumber: LastOpenShift.Opened ?? DateTime.Now, // Set start data 
                ZEndNumber: null,
                CafeSession: GetCafeSession(),
                ClientId: Guid.Parse(cashRegisterSettings.ClientId.Value), 
                ZReport: false);

            // An X report never opens the drawer and leaves the shift open.
            PrintDocument(document: DocShiftXZ, openCashDraw: false, isSale: false);

            // Add Archive
            PluginHelpers.DBArchive.AddCheque(document: DocShiftXZ, operationType: EnumOperationType.XReport, tr: null, orderNumber: 0, sum: cashClosing.CashStatement.Payment.FullAmount, fromCheque: false);



            return GetCashRegisterData();
        }

        ///<summary>
        /// Печать Z-отчета
        ///</summary>
        ///<param name="cafeSession">Кафе-Сессия, для которой формируется Z-отчет </param>
        ///<param name="user">Сотрудник, сформировавший отчет</param>
        ///<param name="printEklzReport">Печатается же отчет</param>
        ///<param name="viewManager">Менеджер интерфейса модальных окон устройств с диалогами</param>
        public CashRegisterResult DoZReport(ICafeSession cafeSession, IUser user, bool printEklzReport, IViewManager viewManager)
        {

            PluginContext.Log.Info(string.Format("Device: '{0} ({1})'. Z-report printed. {2} print Z-Report drawer.",
                DeviceName, deviceId, user.Name));

            // Удаляем все закрытые заказы
            RemoveFinishedOrders();
            // Finished orders and prepayments are purged before the closing is built.
            RemoveFinishedPrepayments();

            // The third value gates the upload, so a closing whose flag is false is still printed
            // and archived but never sent.
            var (TransactionID, cashClosing, validation) = GetDCashPointClosingsRequest();



            PluginHelpers.Debug(PluginContext.Log, cashClosing);
            if (validation)
            {
                uploaderDSFinVk.SendCashRegisterClosing(closingId: TransactionID, dCashPointClosings: cashClosing);
            }

            // Read before CloseOpenedShift below, so the report shows the shift being closed.
            var LastOpenShift = PluginHelpers.DBContent.GetOpenShift();
            // Формирование и печать Z-чека

            IEnumerable<XElement> DocShiftXZ = GenerateRecieptDocXZ(user_Name: user.Name,
                cashClosing: cashClosing,
                shiftOpenCRR: LastOpenShift.CashSum ?? 0,
                ZNumber: LastOpenShift.Opened ?? DateTime.Now,
                ZEndNumber: DateTime.Now,
                CafeSession: GetCafeSession(),
                ClientId: Guid.Parse(cashRegisterSettings.ClientId.Value), 
                ZReport: true);


            PrintDocument(document: DocShiftXZ, openCashDraw: false, isSale:false);

            // Add Archive
            PluginHelpers.DBArchive.AddCheque(document: DocShiftXZ, operationType: EnumOperationType.ZReport, tr: null, orderNumber: 0, sum: cashClosing.CashStatement.Payment.FullAmount, fromCheque: false);



            CashRegisterResult result;
            try
            {
                // The data is read before the shift is closed, so the result still carries that
                // shift's sums. If either call throws, the fallback below reports the uploader's
                // serial number with empty sums, and the shift may stay open.
                result = GetCashRegisterData();
                PluginHelpers.DBContent.CloseOpenedShift();
            }
            catch
            {
                result = new CashRegisterResult(null, null, null, serialNumber: uploader.ClientData.SerialNumber, null, null, null, DateTime.Now.ToString());
            }



            return result;
        }

        /// <summary>
        /// Result is the session number from the front operations (0 when none exists) plus the
        /// LastCafeSession value from the plugin settings. For example, 12 plus a stored 3 gives
        /// 15. A missing settings property leaves the added value at 0.
        /// </summary>
        Nullable<int> GetCafeSession()
        {
            var _cashRegisterInfo = PluginContext.Operations.GetCashRegisterInfoById(this.deviceId);

            // Штатный номер смены
            var FactNumberShiftFromRK7 = PluginContext.Operations.TryGetCafeSessionByCashRegister(_cashRegisterInfo)?.Number ?? 0;

            var CafeSessionNumberFromFile = 0;
            // Значение сохраненное в файле
            try
            {
                CafeSessionNumberFromFile = FiskalyPlugin.pluginSettings.LastCafeSession;
            } catch (System.Configuration.SettingsPropertyNotFoundException)
            {

            }


            return FactNumberShiftFromRK7 + CafeSessionNumberFromFile;
        }

        public CashRegisterResult GetCashRegisterData()
        {

            PluginHelpers.Debug(PluginContext.Log, "GetCashRegisterData");

            // Sums and session of the currently open shift, as kept in the local shift store.
            var (openCrr, cashCrr, cafeSession) = PluginHelpers.DBContent.GetOpenShiftCRR();


            // The register's serial number here is the configured client id, not the uploader's
            // serial that DoZReport's fallback uses.
            var result  = new CashRegisterResult(openCrr, cashCrr, cafeSession, serialNumber: cashRegisterSettings.ClientId.Value, null, null, null, DateTime.Now.ToString());
            
            result.Success = true;
            return result;
        }

    }
}
