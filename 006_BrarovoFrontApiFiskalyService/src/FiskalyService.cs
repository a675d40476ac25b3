/*
 * Handles the register tasks for a fiscal plugin: pre-bills, sale and refund cheques, opening a
 * session and cash deposits. DoCheque gathers payment and VAT totals from the cheque task, or also
 * from the order when it carries prepayments. Inside orderChangeLock it then either stores a
 * partial prepayment, or reverses stored prepayments and runs a refund or sale through the
 * start/update/finish order and receipt calls. Afterwards it builds the receipt XML, prints it
 * according to settings, adjusts the open shift's cash totals and archives the cheque. The public
 * task handlers return GetCashRegisterData().
 */
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using System.Globalization;
using System.Windows;
using System.Xml.Linq;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.UI;
using System;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using System.Collections.Generic;
using RestSharp;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Xml.XPath;
using Brarovo.Front.Api.FiskalyService.Dto;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System.Data.Linq;
using Brarovo.Front.Api.Devices;
using Transaction = Brarovo.Front.Api.FiskalyService.FiskalyUploader.UploaderDSFinVK.Transaction;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api;

namespace Brarovo.Front.Api.FiskalyService
{
    partial class FiskalyService : ICashRegister
    {
        /// <summary>
        /// Fallback receipt font width that DoCheque uses when CashRegisterSettings.Font0Width has
        /// no value.
        /// </summary>
        const int defaultFontWidth = 42;
        private FiskalyUploader.Uploader uploader;
        private UploaderDSFinVK uploaderDSFinVk;
        /// <summary>
        /// Used by GenerateEReceipt to create the electronic receipt from an ERequest.
        /// </summary>
        private UploaderEReceipt uploaderEReceipt;

        /// <summary>
        /// Identifies this device in log lines, together with DeviceName.
        /// </summary>
        private readonly Guid deviceId;

        private CashRegisterSettings cashRegisterSettings;
        private FiskalySettings fiskalySettings;

        private CompositeDisposable subscriptions;
        private IOrderParser diffParser;

        private bool serviceInited;
        public const string PluginName = "Brarovo.Front.Api.FiskalyService";

        /// <summary>
        /// Set to true to print sale receipts when the default receipt type is "1"; otherwise those
        /// receipts are not printed.
        /// </summary>
        private bool EnableAdditionalYesNo;
        /// <summary>
        /// Set to true to print sale receipts when the default receipt type is "2"; otherwise those
        /// receipts are not printed.
        /// </summary>
        private bool EnablePrintAnywayYesNo;
        private const string logoImage = "M269.14,327.72v-63.23h-18.45c-0.81,0-1.56-0.41-1.99-1.1c-0.43-0.69-0.48-1.54-0.13-2.27l3.59-7.55c0.4-0.82,1.23-1.34,2.13-1.34h14.83c-0.08-2.28-0.13-5.99-0.13-7.28c0-1.03,0.03-2.04,0.08-3.06h-7.98c-0.79,0-1.53-0.4-1.97-1.06c-0.44-0.66-0.51-1.49-0.2-2.22l3.22-7.55c0.37-0.87,1.22-1.43,2.17-1.43h6.7c6.89-25.71,30.27-43.65,56.95-43.65c4.74,0,9.46,0.57,14.03,1.68c0.69,0.17,1.26,0.64,1.57,1.28c0.31,0.65,0.31,1.4,0,2.05l-3.23,6.79c-0.47,0.98-1.54,1.5-2.6,1.28c-3.19-0.68-6.48-1.02-9.77-1.02c-20.06,0-37.82,12.67-44.35,31.59h37.38c0.8,0,1.54,0.4,1.97,1.07c0.43,0.67,0.5,1.5,0.18,2.23l-3.35,7.61c-0.38,0.86-1.29,1.35-2.16,1.41l-36.48-0.06c-0.07,1.01-0.1,2.03-0.1,3.06c0,1.33-0.03,5.04-0.07,7.29l29.77,0.18c0.8,0,1.53,0.41,1.96,1.08c0.43,0.67,0.5,1.51,0.17,2.24l-3.36,7.55c-0.38,0.85-1.22,1.4-2.15,1.4c-0.01,0-0.01,0-0.02,0l-26.33-0.18v56.46c0,2.67,0,4.84-0.01,6.61c54.87,0.06,115.54,0.28,116.15,0.28c25.75,0,46.62-20.87,46.62-46.62c0-18.67-10.99-34.73-26.84-42.18c-1.97-45.09-38.99-81.04-84.4-81.04c-17.14,0-33.08,5.14-46.4,13.94c-0.77,0.37-1.53,0.86-2.28,1.52c-7.96-3.6-16.78-5.610-26.08-5.61c-35.01,0-63.39,28.38-63.39,63.39c0,1.2,0.04,2.38,0.11,3.56c-23.68,2.22-42.22,22.14-42.22,46.41c0,24.23,18.48,44.13,42.11,46.4z";

        private const string AppProcessName = "iikoFront.Net";
        private Window window;
        private const string TareGroupName = "Tare";

        /// <summary>
        /// Outputs an order pre-account.
        /// </summary>
        /// <param name="billTask">An order pre-account printing task.</param>
        /// <param name="viewManager">A context through which you can call up UI.</param>
        /// <returns>The state of the device as a result of the task completion.</returns>
        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            PluginContext.Log.Info("DoBillCheque");

            var order = PluginContext.Operations.GetOrderById(billTask.OrderId);

            // Runs before taking the lock, so the terminal check does not hold up other order
            // changes.
            CheckAndTrySetOrderTerminal(order);
            // Serialises the receipt and order start with the cheque handling in DoCheque, which
            // takes the same lock.
            lock (orderChangeLock)
            {
                // Keeps the receipt-then-order sequence used by the sale path.
                StartReceiptIfRequired(billTask.OrderId);
                StartOrderIfRequired(billTask.OrderId);

            }
            return GetCashRegisterData();
        }

        /// <summary>
        /// Prints an order cheque.
        /// </summary>
        /// <param name="chequeTask">Cheque printing task.</param>
        /// <param name="viewManager">A context through which you can call up UI.</param>
        /// <param name="operationDataContext">Operaton data container.</param>
        /// <returns>The state of the device as a result of the task completion.</returns>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext operationDataContext)
        {
            // Stays empty until it is read from the orders storage after the transaction has been
            // handled.
            Guid transactionId = Guid.Empty;
            PluginContext.Log.Info("==================== DoCheque started ====================");

            IOrder orderData = null;
            bool isReturnGoods = false;

            try
            {
                // An order that cannot be found is treated as a goods return: orderData stays
                // null, and later uses are guarded by isReturnGoods or null-conditional access.
                orderData = PluginContext.Operations.GetOrderById(chequeTask.OrderId);

                CheckAndTrySetOrderTerminal(orderData);
            }
            catch (EntityNotFoundException)
            {
                isReturnGoods = true;
                PluginContext.Log.Info($"DoCheque refund order #{chequeTask.OrderNumber} [{chequeTask.OrderId}] has no order data, items return");
            }

            FiskalyUploader.TransactionFinishedResult transactionResult = null;

            // The combined source is used only for a normal cheque whose order holds prepay
            // payments. That means not a goods return, and not itself a prepayment cheque (first
            // prepayment id empty). The order's payments are then merged with the task's through
            // CompressPayments; in every other case only the task's payments are used.
            var paymentsWithPrepays = (!isReturnGoods && chequeTask.PrepaymentIds.GetPrepaymentId(0) == Guid.Empty && orderData.Payments.Any(paymentItem => paymentItem.IsPrepay))
                ? CompressPayments(PopulatePaymentAmounts(chequeTask, orderData))
                : PopulatePaymentAmounts(chequeTask);


            var payments = paymentsWithPrepays;

            // Same condition as for payments, so the VAT lines come from the same source as the
            // payment lines.
            var taxesWithPrepays = (!isReturnGoods && chequeTask.PrepaymentIds.GetPrepaymentId(0) == Guid.Empty && orderData.Payments.Any(paymentItem => paymentItem.IsPrepay))
                ? CompressVats(PopulateVatAmounts(orderData, chequeTask))
                : PopulateVatAmounts(chequeTask.Sales, chequeTask.IsRefund);

            var taxes = taxesWithPrepays;

            // Remains 0 unless the sale path returns the sum of the stored prepayments.
            var rudeChequeSum = 0m;

            lock (orderChangeLock)
            {
                PluginHelpers.Debug(PluginContext.Log, $"{orderData?.Id} ({(orderData is IDeliveryOrder ? "IDeliveryOrder" : "IOrder")}){(chequeTask.PrepaymentIds?.Any() == true ? " is Prepay" : "")}.", fiskalySettings.DebugMode.Value);
                // A prepayment cheque on a non-delivery order whose total differs from the cheque
                // total is a partial prepayment. Example: order 50, prepay cheque 20 takes this
                // branch, while a prepay cheque of 50 falls through to a full receipt. With no
                // order data, null differs from the cheque sum, so this branch is taken too.
                if (chequeTask.PrepaymentIds.GetPrepaymentId(0) != Guid.Empty && !(orderData is IDeliveryOrder) && orderData?.ResultSum != chequeTask.ResultSum)
                {
                    // collect prepayment, but do not issue the receipt now
                    HandlePartialPrepayment(chequeTask, payments, taxes);
                }
                else
                {
                    // Earlier stored prepayments are negated on the receipt before it is finished,
                    // so they are not counted twice against the final payments.
                    ReverseStoredPrepayments(chequeTask.OrderId);

                    if (chequeTask.IsRefund)
                    {
                        // returns in not considered as separate payment
                        transactionResult = HandleRefundTransaction(chequeTask, orderData, isReturnGoods, payments, taxes);
                    }
                    else
                    {
                        (transactionResult, rudeChequeSum) = HandleSaleTransaction(chequeTask, orderData, isReturnGoods, payments, taxes);
                    }
                }
                // The lookup tries the storned order id first, then the order id, then the task's
                // order id when there is no order data at all.
                transactionId = PluginHelpers.FiskalyOrdersStorage.GetTransactionId(orderData?.StornedOrderId ?? orderData?.Id ?? chequeTask.OrderId, OrdersStorage.FiskalyTransactionType.Receipt);
                DoChequeInjection(orderData, chequeTask, isReturnGoods, transactionId);
            }

            var fontWidth = (int)(fiskalySettings.CashRegisterSettings.Font0Width?.Value ?? defaultFontWidth);
            var receiptDoc = BuildReceiptDocument(transactionResult, chequeTask, payments, taxes, fontWidth);

            // The drawer opens for any cash amount, whether given as the single CashPayment or as
            // CashPayments entries.
            var openCashDraw = chequeTask.CashPayment > 0 || chequeTask.CashPayments.Any();
            // Prepayment cheques, refunds and cancellations are not sales, so PrintOrSendReceipt
            // always prints them.
            var isSale = !chequeTask.IsCancellation && !chequeTask.IsRefund && chequeTask.PrepaymentIds.GetPrepaymentId(0) == Guid.Empty;

            PrintOrSendReceipt(receiptDoc, chequeTask, openCashDraw, isSale);

            // Card payments registered under the Cash payment type name are left out, so they stay
            // in the cash total below.
            var cardPaymentsSum = chequeTask.CardPayments
                .Where(sm => !sm.PaymentRegisterId.Equals(Transaction.PaymentType.Cash.ToString()))
                ?.Sum(st => st.Sum) ?? 0;

            // Cash part of the cheque. Example: ResultSum 100, card 30, consideration 0, credit 0,
            // stored prepayments 20 gives 100 - 30 - 0 - 0 - 20 = 50.
            var totalSum = chequeTask.ResultSum - cardPaymentsSum - chequeTask.ConsiderationSum - chequeTask.CreditSum - rudeChequeSum;

            var opType = EnumOperationType.Sale;
            if (chequeTask.IsCancellation || chequeTask.IsRefund)
            {
                // The second argument adds the non-cash parts back, which equals ResultSum minus
                // rudeChequeSum (80 in the example above). Refunds and cancellations decrease the
                // shift totals; sales increase them.
                PluginHelpers.DBContent.DecreaseOpenShiftCRR(totalSum, totalSum + cardPaymentsSum + chequeTask.ConsiderationSum + chequeTask.CreditSum);
                if (chequeTask.IsCancellation)
                    opType = EnumOperationType.Cancel;
                else if (chequeTask.IsRefund)
                    opType = EnumOperationType.Refund;
            }
            else
            {
                PluginHelpers.DBContent.IncreaseOpenShiftCRR(totalSum, totalSum + cardPaymentsSum + chequeTask.ConsiderationSum + chequeTask.CreditSum);
            }

            // The archived entry records the operation type chosen above together with the order
            // number and the full ResultSum.
            PluginHelpers.DBArchive.AddCheque(receiptDoc, opType, transactionResult, chequeTask.OrderNumber, chequeTask.ResultSum, true);

            PluginContext.Log.Info("==================== DoCheque finished ====================");
            return GetCashRegisterData();
        }

        /// <summary>
        /// Prepayment cheques for orders that are not paid in full end up here; the receipt stays
        /// open.
        /// </summary>
        private void HandlePartialPrepayment(ChequeTask chequeTask, List<UploaderDSFinVK.Transaction.AmountPerPayment> payments, List<UploaderDSFinVK.Transaction.AmountPerVat> taxes)
        {
            // A refunded prepayment is written to the receipt and then dropped from the stored
            // prepayments.
            if (chequeTask.IsRefund)
            {
                UpdateReceipt(chequeTask.OrderId, CompressPayments(payments));
                RemoveStoredPrepayment(chequeTask.PrepaymentIds.GetPrepaymentId(0));
            }
            else
            {
                // A prepayment id that is already stored is ignored, so repeating the cheque for
                // the same prepayment does not update the receipt twice.
                if (!HaveStoredPrepayment(chequeTask.PrepaymentIds.GetPrepaymentId(0)))
                {
                    StartReceiptIfRequired(chequeTask.OrderId);
                    // for offline orders we have no order-started event
                    StartOrderIfRequired(chequeTask.OrderId);

                    UpdateReceipt(chequeTask.OrderId, CompressPayments(payments));
                    // save payment and taxes for the reece
                    // if we use cashless payments, we'll have to commit the prepayment with FinishReceipt later
                    // to do so, stor prepayment finish result where we can find it
                    StorePrepayment(chequeTask.OrderId, chequeTask.PrepaymentIds.GetPrepaymentId(0), payments, taxes);
                }
            }
        }

        private void ReverseStoredPrepayments(Guid orderId)
        {
            // Returns without touching the receipt when the order has no active stored
            // prepayments.
            if (!HaveActiveStoredPrepayments(orderId))
                return;

            var reversedPayments = CompressPayments(GetStoredPrepayments(orderId));
            var reversedTaxes = GetStoredPrepaymentTaxes(orderId);

            // reverse payments
            UpdateReceipt(orderId, reversedPayments.Select(payment => new UploaderDSFinVK.Transaction.AmountPerPayment(
                payment.Type,
                -decimal.Parse(payment.Amount, CultureInfo.InvariantCulture),
                payment.PaymentName
            )).ToList());
        }

        private FiskalyUploader.TransactionFinishedResult HandleRefundTransaction(
            ChequeTask chequeTask,
            IOrder orderData,
            bool isReturnGoods,
            List<UploaderDSFinVK.Transaction.AmountPerPayment> payments,
            List<UploaderDSFinVK.Transaction.AmountPerVat> taxes)
        {
            // A fresh id gives the refund its own receipt and order transaction, separate from
            // those of the original order.
            var orderId = Guid.NewGuid();
            PluginContext.Log.Info($"DoCheque for refund order #{chequeTask.OrderNumber} [{chequeTask.OrderId}] generated new Guid: {orderId}");

            StartReceiptIfRequiredSync(orderId);
            StartOrderIfRequiredSync(orderId);

            if (!isReturnGoods)
            {
                // For orders with prepayments, line items are built from the order rather than
                // from the task's sales, and each prepay payment is marked as returned afterwards.
                if (orderData.Payments.Any(paymentItem => paymentItem.IsPrepay))
                {
                    var lineItems = PopulateLineItems(orderData, true);
                    UpdateOrderSync(orderId, lineItems);
                    // The order is finished before the receipt; the receipt's finish result is
                    // what the method returns.
                    FinishOrderSync(orderId, lineItems);
                    var finishedResult = FinishReceiptSync(orderId, payments, taxes);

                    var prepays = orderData.Payments.Where(paymentItem => paymentItem.IsPrepay).ToList();
                    if (prepays.Any())
                    {
                        prepays.ForEach(prepay => SetReturnedStoredPrepayment(prepay.Id));
                    }

                    return finishedResult;
                }
            }

            // Goods returns and orders without prepayments take their line items from the task's
            // sales.
            var lineItems2 = PopulateLineItems(chequeTask.Sales, true);
            UpdateOrderSync(orderId, lineItems2);
            FinishOrderSync(orderId, lineItems2);
            return FinishReceiptSync(orderId, payments, taxes);
        }

        private (TransactionFinishedResult, decimal) HandleSaleTransaction(
            ChequeTask chequeTask,
            IOrder orderData,
            bool isReturnGoods,
            List<UploaderDSFinVK.Transaction.AmountPerPayment> payments,
            List<UploaderDSFinVK.Transaction.AmountPerVat> taxes)
        {
            StartReceiptIfRequired(chequeTask.OrderId);

            StartOrderIfRequired(chequeTask.OrderId);

            // The sum of the stored prepayment amounts, parsed with the invariant culture, is
            // returned to DoCheque and subtracted from the cheque's cash total.
            var rudeChequeSum = GetStoredPrepayments(chequeTask.OrderId).Sum(p => decimal.Parse(p.Amount, System.Globalization.CultureInfo.InvariantCulture));

            // Uses the same source rule as the payment and VAT lists in DoCheque, so items,
            // payments and taxes describe the same data.
            var items = (!isReturnGoods && chequeTask.PrepaymentIds.GetPrepaymentId(0) == Guid.Empty && orderData.Payments.Any(paymentItem => paymentItem.IsPrepay))
                ? PopulateLineItems(orderData, false)
                : PopulateLineItems(chequeTask.Sales, false);

            FinishOrderSync(chequeTask.OrderId, items);
            var transactionResult = FinishReceiptSync(chequeTask.OrderId, payments, taxes);
            // Once the receipt is finished, the order's stored state is removed.
            PluginHelpers.OrderStateStorage.RemoveOrder(chequeTask.OrderId);

            // Stored prepayments are finished only after the receipt itself has been finished.
            FinishStoredPrepayments(chequeTask.OrderId);

            return (transactionResult, rudeChequeSum);
        }

        private IEnumerable<XElement> BuildReceiptDocument(
            FiskalyUploader.TransactionFinishedResult transactionResult,
            ChequeTask chequeTask,
            List<UploaderDSFinVK.Transaction.AmountPerPayment> payments,
            List<UploaderDSFinVK.Transaction.AmountPerVat> taxes,
            int fontWidth)
        {
            // The layout is taken from the default cheque format in the settings, and falls back
            // to "STANDARD" when none is set.
            var receiptFormat = fiskalySettings.ChequeFormat?.Values?.FirstOrDefault(x => x.IsDefault)?.Name ?? "STANDARD";

            switch (receiptFormat)
            {
                case null:
                case "STANDARD":
                    return GenerateReceiptDocElements_Standard(transactionResult, chequeTask, payments, taxes, fontWidth, fiskalySettings);
                // "ALROTRA" is the only name with its own layout; any other name gets the standard
                // layout.
                case "ALROTRA":
                    return GenerateReceiptDocElements_AlroTra(transactionResult, chequeTask, payments, taxes, fontWidth, fiskalySettings);
                default:
                    return GenerateReceiptDocElements_Standard(transactionResult, chequeTask, payments, taxes, fontWidth, fiskalySettings);
            }
        }

        private void PrintOrSendReceipt(IEnumerable<XElement> receipt, ChequeTask chequeTask, bool openCashDraw, bool isSale)
        {
            if (isSale)
            {
                // With no default receipt type the value is "0", which reaches the default case
                // and always prints.
                var receiptType = fiskalySettings.ReceiptType?.Values?.FirstOrDefault(x => x.IsDefault)?.Name ?? "0";

                switch (receiptType)
                {
                    case "1":
                        if (EnablePrintAnywayYesNo)
                        {
                            PrintDocument(receipt, openCashDraw, isSale);
                        }
                        break;
                    case "2":
                        if (EnableAdditionalYesNo)
                        {
                            PrintDocument(receipt, openCashDraw, isSale);
                        }
                        break;
                    default:
                        PrintDocument(receipt, openCashDraw, isSale);
                        break;
                }
            }
            else
            {
                // Documents that are not sales are printed without checking the receipt type.
                PrintDocument(receipt, openCashDraw, isSale);
            }
        }

        private void GenerateEReceipt(FiskalyUploader.TransactionFinishedResult transactionResult, ChequeTask chequeTask, IViewManager vm)
        {
            PluginContext.Log.Info("GenerateEReceipt :: started.");
            var order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);
            var transaction = PluginHelpers.DBContent.GetTransactionByOrderId(chequeTask.OrderId);

            // The request combines the TSS id and public key from settings, the order, the
            // transaction stored for the order and the fiscal finish result.
            var request = new ERequest(fiskalySettings.TssId.Value, fiskalySettings.PublicKey.Value, order, transaction, transactionResult);

            PluginHelpers.Debug(PluginContext.Log, "GenerateEReceipt :: Request generated.", fiskalySettings.DebugMode.Value);
            PluginHelpers.Debug(PluginContext.Log, request, fiskalySettings.DebugMode.Value);

            uploaderEReceipt.CreateEReceipt(request);

            var eReceiptFormat = fiskalySettings.EReceiptFormat?.Values?.FirstOrDefault(x => x.IsDefault)?.Name ?? "0";
            // The switch only writes the chosen delivery mode to the log; an unknown value writes
            // nothing.
            switch (eReceiptFormat)
            {
                case "0":
                    PluginContext.Log.Info("GenerateEReceipt :: Show QR only.");
                    break;
                case "1":
                    PluginContext.Log.Info("GenerateEReceipt :: Show QR and send e-mail.");
                    break;
                case "2":
                    PluginContext.Log.Info("GenerateEReceipt :: Show QR and send SMS.");
                    break;
                case "3":
                    PluginContext.Log.Info("GenerateEReceipt :: Show QR and send email and SMS.");
                    break;
            }
            PluginContext.Log.Info("GenerateEReceipt :: finished.");
        }

        private void ShowQr(string qrCodeLink)
        {
        }

        private void SendSms(string phoneNumber, string text)
        {

        }

        private void SendEmail(string email, string text)
        {

        }

        /// <summary>
        /// Opens a session.
        /// </summary>
        /// <param name="openSessionTask">Session opening task.</param>
        /// <param name="user">Employee who opens a session.</param>
        /// <param name="viewManager">A context through which you can call up UI.</param>
        /// <returns>The state of the device as a result of the task completion.</returns>
        public CashRegisterResult DoOpenSession(OpenSessionTask openSessionTask, IUser user, IViewManager viewManager)
        {
            PluginContext.Log.Info($"Device: '{DeviceName} ({deviceId})'. Session opened. {user.Name} open session.");

            // Open shifts are closed before the new one is opened, so only one shift stays open.
            PluginHelpers.DBContent.CloseAllOpenedShiftsBeforeOpeningSession();
            // The helper calls here prune old shift data and archive data before the shift is
            // opened.
            PluginHelpers.DBContent.DeleteShiftMoreThan20Days();

            PluginHelpers.DBArchive.DeleteDataFromDBMoreThan30Days();

            var lastClosedShift = PluginHelpers.DBContent.GetLastClosedShift();
            // The new shift starts with the cash sum of the last closed shift, or 0 if no shift
            // has been closed yet.
            decimal cashSum = lastClosedShift?.CashSum ?? 0;

            PluginHelpers.DBContent.OpenShift(cashSum);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Implements "cash in" operation.
        /// </summary>
        /// <param name="payInTask">"Cash in" task.</param>
        /// <param name="cashier">User who is performing the task.</param>
        /// <param name="viewManager">A context through which you can call up UI.</param>
        /// <returns>The state of the device as a result of the task completion.</returns>
        public CashRegisterResult DoPayIn(PayInTask payInTask, IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. PayIn.", DeviceName, deviceId);
            // The same id is passed to the fiscal transaction and to the DSFinV-K record, which
            // links the two.
            var transactionId = Guid.NewGuid();
            (Guid orderId, TransactionFinishedResult transactionResult) = PayInOutOrderRecieptStartAndFinish(EnumOperationType.Deposit, payInTask.Sum, transactionId); // DO NOT MOVE
            // Records the deposit as a Geldtransit business case, using the trimmed client id from
            // settings and the order id returned by the fiscal call.
            PluginHelpers.DBContent.PayInOutDSFinVKTransaction(EnumBusinessCasesType.Geldtransit, payInTask.Sum, cashier, fiskalySettings.ClientId.Value.Trim(), transactionId, orderId);
            // Adds the deposit to the open shift's cash total under the same business case.
            PluginHelpers.DBContent.IncreaseOpenShiftCRR(payInTask.Sum, businessCasesType: EnumBusinessCasesType.Geldtransit);

            IEnumerable<XElement> doc = GenerateRecieptDocDoPayInOut(payInTask.Sum, cashier, "Bareinzahlung", "Erfolgte Bareinzahlung");

            // Always opens the cash drawer, and passes false as the sale flag, which PrintDocument
            // receives for every non-sale document.
            PrintDocument(doc, true, false);

            // Archived with order number 0.
            PluginHelpers.DBArchive.AddCheque(doc, EnumOperationType.Deposit, transactionResult, 0, payInTask.Sum, true);

            return GetCashRegisterData();
        }
    }
}
