/*
 * Implements a meal-voucher payment type for the front API. CollectData checks the order and the
 * saved split state. OnPaymentAdded then asks the cashier for an issuer, a voucher count and a
 * value, and stores the voucher per guest in PluginHelpers.DBVoucher; it also sets the payment
 * item's sum to the stored voucher total. PaySilently requires that total to match the paid sum,
 * marks each voucher as sent with the transaction id and may print a leftover-credit slip.
 * ReturnPayment and OnPaymentDeleting remove the stored vouchers again, and every step reads the
 * per-order split state saved by PluginHelpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using IikoWindows;
using Newtonsoft.Json;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.MealVoucherPaymentPlugin.Resources;
using Brarovo.Front.Api.UI;
using Document = Brarovo.Front.Api.Data.Print.Document;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    /// <summary>
    /// Payment processor whose state lives outside the instance, in PluginHelpers.DBVoucher and in
    /// the per-order split state, so the constructor and Dispose have nothing to set up or release.
    /// </summary>
    [UsedImplicitly]
    public class MealVoucherPaymentProcessor : IPaymentProcessor, IDisposable
    {
        #region Constructors
  
        public MealVoucherPaymentProcessor()
        {
        }
        #endregion

        #region within - 
        /// <summary>
        /// Prefix of every generated paper-voucher code; RandomFigure appends digits to it.
        /// </summary>
        private const string ManualInputName = "MANUAL";
        #endregion

        public void Dispose()
        {
        }

        #region IPaymentProcessor Members

        /// <summary>
        /// key of the processor (should be unique)
        /// </summary>
        public string PaymentSystemKey => "MealVoucherPayment";

        /// <summary>
        /// name of the processor (to display in the UI)
        /// </summary>
        public string PaymentSystemName => "MealVoucher Payment";

        /// <summary>
        /// Returns if system can pay silently with the specified orderId and sum
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Returns true whatever the sum, order or payment type, so the host may always take
            // the silent path.
            return true;
        }

        /// <summary>
        /// Builds the action list for the voucher menu: zero, one or two entries. The add entry
        /// comes first, when vouchers are not yet enough; the delete entry follows when there is
        /// something to delete.
        /// </summary>
        private List<MealVoucherPaymentButtonMenu> MealVoucherMenu(bool isEnoughVoucher, bool existToDelete)
        {
            List<MealVoucherPaymentButtonMenu> values = new List<MealVoucherPaymentButtonMenu>();

            if (!isEnoughVoucher)
                values.Add(new MealVoucherPaymentButtonMenu(20000, Language.MenuAddBPCartaceo));

            if (existToDelete)
                values.Add(new MealVoucherPaymentButtonMenu(30000, Language.MenuDeleteBPCartaceo));

            return values;
        }
        /// <summary>
        /// Collects additional data from the specified view manager.
        /// Can use current order or not
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
		    // Only validates the order and throws PaymentActionFailedException to stop the
		    // payment; no data is collected here.
		    PluginContext.Log.Info("CollectData :: started.");

            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            // Zero and negative totals are both rejected.
            if (order.ResultSum <= 0)
                throw new PaymentActionFailedException(Language.EM_SystemDoesnTWorkWithZeroSum);

            // Any status other than New, for example a bill already printed, blocks the payment
            // until the order is set back to New.
            if (order.Status != OrderStatus.New)
                throw new PaymentActionFailedException(Language.PleaseChangeStatusOfThisOrderFromBillToDefaultNew);

            // The split state must have been saved for this order beforehand; OnPaymentAdded and
            // PaySilently both depend on it.
            PaymentSplitState state = PluginHelpers.LoadPaymentScreenUpdateContext(orderId);
            if (state == null)
            {
                throw new PaymentActionFailedException(Language.MealVoucherPaymentProcessor_CollectData_PaymentSplitModeNotDetected);
            }

            PluginContext.Log.Info("CollectData :: finished.");
        }

        /// <summary>
        /// Builds a code of ManualInputName plus length digits. Random.Next(0, 9) has an exclusive
        /// upper bound, so each digit is 0 to 8. For example, RandomFigure(15) gives "MANUAL"
        /// followed by 15 digits, 21 characters in all.
        /// </summary>
        private string RandomFigure(int length)
        {
            string result = ManualInputName;
            System.Random random = new System.Random();
            for (int i = 0; i < length; i++)
            {
                result = result + string.Format("{0}", random.Next(0, 9));
            }
            return result;
        }

        /// <summary>
        /// Emergency cancellation is only logged; no stored voucher is touched.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("EmergencyCancelPayment.  Operation not supported.");
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("EmergencyCancelPaymentSilently.  Operation not supported.");
        }

        /// <summary>
        /// Runs when a voucher payment item is added. It rejects guest data that does not fit the
        /// split mode and merges earlier voucher items into this one. It then works out what
        /// remains to pay, asks for issuer, count and value, stores the voucher, and sets the item
        /// sum to the guest's stored voucher total. A cancel exits by throwing
        /// PaymentActionCancelledException after the item is deleted, while a limit hit exits by
        /// return with the item reset.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("OnPaymentAdded :: started.");

            var sumToPay = order.ResultSum;
            var paymentSplit = PluginHelpers.LoadPaymentScreenUpdateContext(order.Id);

            // Without the split state the processor cannot tell whose vouchers these are, so the
            // payment fails.
            if (paymentSplit == null)
                throw new PaymentActionFailedException(string.Format(Language.MealVoucherPaymentProcessor_OnPaymentAdded_PaymentSplitDataNotLoaded, PaymentSystemName));

            // Stored guest records for the order; each has a GuestId, or null when the vouchers
            // belong to the whole order.
            IEnumerable<Guests> guests = PluginHelpers.DBVoucher.GetGuestsInOrder(order);
            Extensions.Debug(PluginContext.Log, "OnPaymentAdded :: Detect type of PaymentSlipMode started.");
            //try to avoid mixed payments
            if (paymentSplit.PaymentSplitMode == PaymentSplitMode.No)
            {
                // In mode No any guest-bound record is a mixed payment. The stored vouchers are
                // wiped, add-ons recalculated and this item deleted before cancelling.
                if (guests.Any(g => g.GuestId != null))
                {
                    viewManager.ShowOkPopup("MealVoucher Payment", Language.MealVoucherPaymentProcessor_OnPaymentAdded_YouHaveGuestInOrderAllVoucherWillBeDeleted);
                    PluginHelpers.DBVoucher.DeleteOrder(order);
                    PluginHelpers.RecalculateAddons(operationService, order);
                    operationService.DeletePaymentItem(paymentItem, operationService.GetOrderById(order.Id), operationService.GetCredentials());
                    throw new PaymentActionCancelledException();
                }
            }
            else if (paymentSplit.PaymentSplitMode == PaymentSplitMode.SplitByGuests)
            {
                // In split modes a record without a guest belongs to the whole order, which
                // conflicts with per-guest payment, so the same wipe-and-cancel path runs.
                if (guests.Any(g => g.GuestId == null))
                {
                    viewManager.ShowOkPopup("MealVoucher Payment", Language.MealVoucherPaymentProcessor_OnPaymentAdded_OrderHadVoucherAllVouchersWillBeDeleted);
                    PluginHelpers.DBVoucher.DeleteOrder(order);
                    PluginHelpers.RecalculateAddons(operationService, order);
                    operationService.DeletePaymentItem(paymentItem, operationService.GetOrderById(order.Id), operationService.GetCredentials());
                    throw new PaymentActionCancelledException();
                }
            }
            else if (paymentSplit.PaymentSplitMode == PaymentSplitMode.Yes)
            {
                if (guests.Any(g => g.GuestId == null))
                {
                    viewManager.ShowOkPopup(PaymentSystemName, Language.MealVoucherPaymentProcessor_OnPaymentAdded_OrderHadVoucherAllVouchersWillBeDeleted);
                    PluginHelpers.DBVoucher.DeleteOrder(order);
                    PluginHelpers.RecalculateAddons(operationService, order);
                    operationService.DeletePaymentItem(paymentItem, operationService.GetOrderById(order.Id), operationService.GetCredentials());
                    throw new PaymentActionCancelledException();
                }
            }
            Extensions.Debug(PluginContext.Log, "OnPaymentAdded :: Detect type of PaymentSlipMode finished.");

            // Other payments of this plugin's type, excluding the one just added. The order is
            // fetched once here, while the filter runs each time the query is enumerated.
            var allPaymentItems = from pd in operationService.GetOrderById(order.Id).Payments
                                  where pd.Type.Id == MealVoucherPaymentPlugin.PaymentType.Id && pd.Id != paymentItem.Id
                                  select pd;

            // A guest-bound item only absorbs earlier voucher items of the same guest; an item
            // with no guest takes all of them.
            if (paymentItem.GuestId != null)
            {
                allPaymentItems = from g in allPaymentItems
                                  where g.GuestId == paymentItem.GuestId
                                  select g;
            }
            if (allPaymentItems.Any())
            {
                Extensions.Debug(PluginContext.Log, "OnPaymentAdded :: Collect all previous mealvouchers to this payment started.");
                foreach (IPaymentItem deleteitem in allPaymentItems)
                {
                    try
                    {
                        // External and internal items need different delete calls, and each call
                        // gets a freshly read order.
                        if (deleteitem.IsExternal)
                        {
                            operationService.DeleteExternalPaymentItem(deleteitem, operationService.GetOrderById(order.Id), operationService.GetCredentials());
                        }
                        else
                        {
                            operationService.DeletePaymentItem(deleteitem, operationService.GetOrderById(order.Id), operationService.GetCredentials());
                        }
                        // Moves the stored voucher rows onto the surviving item so the new item
                        // carries the earlier vouchers' value.
                        PluginHelpers.DBVoucher.RefreshPaymentItem(order, paymentItem.Id, paymentItem.GuestId);
                        PluginContext.Log.Info(string.Format("OnPaymentAdded :: Changing guestId for paymentItem : {0}", paymentItem.Id));
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is only logged, and the loop goes on with the next item.
                        PluginContext.Log.Error(string.Format("OnPaymentAdded :: Can't delete paymentItem {0}", paymentItem.Id), ex);
                    }
                }
                Extensions.Debug(PluginContext.Log, "OnPaymentAdded :: Collect all previous mealvouchers to this payment finished.");
            }

            IOrder currentorder = operationService.GetOrderById(order.Id);
            // Starts from the sum of the current split share and subtracts payments already
            // covering it.
            decimal remain = paymentSplit.ResultSum;

            if (currentorder.Payments.Any())
            {

                Extensions.Debug(PluginContext.Log, "OnPaymentAdded :: Capture prepayment all previous mealvouchers started.");
                // Subtracts confirmed prepayments of the same guest. When the item has no guest,
                // this matches prepayments that have no guest either.
                remain = remain - (from pt in currentorder.Payments
                                      where pt.IsPrepay && pt.Status == PaymentStatus.Confirmed && ((pt.GuestId == paymentItem.GuestId))
                                      select pt).Sum(x => x.Sum);                



                //Verifichiamo il brarovo dei pagamenti in stato READY per arrotondare correttamente gli importi!.
                remain = remain - (from p in currentorder.Payments
                                   where p.Status != PaymentStatus.Error && p.Status != PaymentStatus.Cancelled && p.Status != PaymentStatus.Confirmed && p.Type.Id != MealVoucherPaymentPlugin.PaymentType.Id && p.GuestId != paymentItem.GuestId
                                select p).Sum(s => s.Sum);

                // Example: share 50, a confirmed prepay of 10 for this guest and a pending card
                // payment of 15 for another guest leave remain = 25.
                Extensions.Debug(PluginContext.Log, "OnPaymentAdded :: Capture prepayment all previous mealvouchers finished.");
            }

            PluginHelpers.RecalculateAddons(operationService, order);
            // Vouchers already stored for this item's guest; null when the guest has no record, in
            // which case counts and totals fall back to 0.
            var credentials = PluginHelpers.DBVoucher.GetGuestInOrder(order, paymentItem.GuestId)?.Vouchers;
            var limitReached = credentials?.Sum(z => z.Count) ?? 0; // Calcoliamo il numero di buoni presenti ad ora sullo scontrino.
            string paperVoucher = string.Empty;

            // The unbraced inner if is the whole body of this one. With remain 25 and 30 already
            // stored in vouchers, 25 - 30 <= 0, so the cashier is asked whether to go on.
            if (remain - (credentials?.Sum(s => s.TotalSum) ?? 0) <= 0)
                if (!viewManager.ShowYesNoPopup(PaymentSystemName, Language.MealVoucherPaymentProcessor_OnPaymentAdded_VoucherSumMoreThanOrderSumContinue))
                {
                    // On No, the item sum is set to the vouchers already stored and the method
                    // returns without adding a voucher.
                    var correctAdjustment = credentials?.Sum(s => s.TotalSum) ?? 0;
                    PluginHelpers.RecalculateAddons(operationService, order);
                    operationService.ChangePaymentItemSum(correctAdjustment, correctAdjustment, correctAdjustment, paymentItem, operationService.GetOrderById(order.Id), operationService.GetCredentials());

                    return;
                }
            

            Extensions.Debug(PluginContext.Log, "OnPaymentAdded ::  Add voucher started.");

            #region Manuale
            Emitent voucherEmitentPaper = null;
            // With exactly one issuer in the settings, the first entry of PluginHelpers.Emitents
            // is taken without asking.
            if (Properties.Settings.Default.Emitents.Count == 1)
                voucherEmitentPaper = PluginHelpers.Emitents[0];
            else
            {
                var result = viewManager.ShowChooserPopup(Language.QSavePaymentProcessor_CollectData_Emitent, PluginHelpers.Emitents, PluginHelpers.menuSelectSystem);

                if (result == null)
                {
                    PluginContext.Log.Info("OnPaymentAdded :: Add voucher :: Emitent not selected.");
                    // Closing the chooser throws OperationCanceledException rather than the
                    // payment cancel exception used elsewhere.
                    throw new OperationCanceledException("Emitent not selected.");
                }
                voucherEmitentPaper = result;
            }
            int paperVoucherCount = 1;
            // Hand-entered vouchers have no scanned code, so a generated one stands in as their
            // identifier.
            paperVoucher = RandomFigure(15);
            #endregion

            KeypadWindowResponse keypadResult = Helpers.ShowWindow<KeypadWindow2, KeypadWindowRequest, KeypadWindowResponse>(
                new KeypadWindowRequest() { HeaderMessage = Language.QSavePaymentProcessor_CollectData_EnterCountOfVouchers });

            // A null or non-positive count fails this test and cancels the payment.
            if (keypadResult != null && keypadResult.Number > 0)
            {
                paperVoucherCount = (int)keypadResult.Number.Value;
                // Example: 8 vouchers stored, MaxPaperVoucherInOrder 10, entering 3 gives 11 > 10,
                // so the item is reset to the stored total and the addition is refused.
                if (limitReached + paperVoucherCount > (decimal)Properties.Settings.Default.MaxPaperVoucherInOrder)
                {
                    var correctAdjustment = credentials?.Sum(s => s.TotalSum) ?? 0;
                    PluginHelpers.RecalculateAddons(operationService, order);
                    operationService.ChangePaymentItemSum(correctAdjustment, correctAdjustment, correctAdjustment, paymentItem, operationService.GetOrderById(order.Id), operationService.GetCredentials());

                    viewManager.ShowErrorPopup(string.Format("Vouchers in order is {0}, you want to adding {1}. It's not possible, because you can't add more than {2}. Operation canceled.", limitReached, paperVoucherCount, Properties.Settings.Default.MaxPaperVoucherInOrder));

                    return;
                }
            }
            else
            {
                throw new PaymentActionCancelledException();
            }

            PluginContext.Log.Info("OnPaymentAdded :: Add voucher :: Emitent  selected.");
            #region Scansione Buono Pasto

            KeypadWindowResponse result1 = Helpers.ShowWindow<KeypadWindow1, KeypadWindowRequest, KeypadWindowResponse>(new KeypadWindowRequest() { HeaderMessage = Language.EnterSumVoucher });
            PluginContext.Log.Info("OnPaymentAdded ::  Add voucher :: External window finished.");
            EnumVoucherState result1State = EnumVoucherState.PayUnsent;
            EnumPagamentoTypology result1Pagamento = EnumPagamentoTypology.VoucherHand;

            // A missing response or a zero value fails the payment.
            if (result1 == null || result1.Number.GetValueOrDefault() == 0)
            {
                Extensions.Debug(PluginContext.Log, "OnPaymentAdded ::  Add voucher :: Invalid voucher sum.");
                throw new PaymentActionFailedException(Language.QSavePaymentProcessor_CollectData_InvalidVoucherSum);
            }

            Extensions.Debug(PluginContext.Log, "OnPaymentAdded :: Add voucher :: voucherSum accepted.");

            // Stores the new voucher row, keyed by the split state's guest and linked to this
            // payment item id, in state PayUnsent.
            PluginHelpers.DBVoucher.AddVoucherToGuest(order, paperVoucherCount, voucherEmitentPaper.Description, voucherEmitentPaper.Code,
                                               result1.Number.Value, paymentItem.Id, result1State, result1Pagamento, paperVoucher, cashier.Name, paymentSplit.GuestId);

            PluginContext.Operations.AddNotificationMessage(string.Format(Language.QSavePaymentProcessor_CollectData_PaperVoucher01HasBeenAddedWithState2, paperVoucher, voucherEmitentPaper.Code, result1State), PaymentSystemName, TimeSpan.FromSeconds(4));


            PluginContext.Log.Info(string.Format("OnPaymentAdded :: CollectData (Added by Paper): OrderId {0} / Reciept {1} / {2}  voucher to {3} EUR .", order.Id, order.Number, paperVoucher.HideCardNumber(), result1));

            Extensions.Debug(PluginContext.Log, "OnPaymentAdded :: Add voucher finished.");

            #endregion

            // Re-reads the stored total for the item's guest after the addition. This total, not
            // the keypad value, becomes the item sum.
            var localSum = PluginHelpers.DBVoucher.GetVouchersInOrder(order, paymentItem.GuestId)?.Sum(t => t.TotalSum) ?? 0;
            if (localSum == 0)
            {
                // Zero means nothing was stored for this guest, so the item is removed and the
                // payment cancelled.
                PluginContext.Log.Error("OnPaymentAdded :: localSum = 0.");
                operationService.DeletePaymentItem(paymentItem, operationService.GetOrderById(order.Id), operationService.GetCredentials());
                throw new PaymentActionCancelledException();
            }

            // Sets all three sum arguments of the item to the stored total, then recalculates
            // add-ons on the updated order.
            operationService.ChangePaymentItemSum(localSum, localSum, localSum, paymentItem, operationService.GetOrderById(order.Id), operationService.GetCredentials());
            PluginHelpers.RecalculateAddons(operationService, order);

            PluginContext.Log.Info("OnPaymentAdded :: finished.");
        }

        /// <summary>
        /// Runs before a voucher item is removed. It clears the stored split state so the next
        /// payment starts over.
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var credentials = PluginHelpers.DBVoucher.GetGuestInOrder(order, paymentItem.GuestId)?.Vouchers;

            Extensions.Debug(PluginContext.Log, "OnPaymentDeleting :: Delete voucher started.");

            var menu = credentials?.Select(vd => new MealVoucherPaymentButtonMenu(vd.Id,
                string.Format("{0} x {1} ({2})", vd.Count, vd.CardVoucher, vd.Emitent))).ToList();

            // The check looks only at this guest's vouchers, but the delete call removes the
            // stored vouchers of the whole order.
            if (credentials != null && credentials.Any())
            {                
                PluginHelpers.DBVoucher.DeleteAllVouchersFromOrder(order);
            }
            PluginHelpers.RecalculateAddons(operationService, order);
            // Deleting the split state means CollectData fails until it is saved again.
            PluginHelpers.DeletePaymentScreenUpdateContext(order.Id);
            Extensions.Debug(PluginContext.Log, "OnPaymentDeleting ::  Delete voucher finished.");
        }

        public bool OnPreliminaryPaymentEditing(Brarovo.Front.Api.Data.Orders.IOrder order, Brarovo.Front.Api.Data.Payments.IPaymentItem paymentItem, Brarovo.Front.Api.Data.Security.IUser cashier, Brarovo.Front.Api.IOperationService operationService, Brarovo.Front.Api.Data.Print.IReceiptPrinter printer, Brarovo.Front.Api.UI.IViewManager viewManager, Brarovo.Front.Api.IPaymentDataContext context)
        {
            PluginContext.Log.Info("OnPreliminaryPaymentEditing. Operation not supported.");
            // Returning false means no editing step is offered for this payment type.
            return false;
        }

        /// <summary>
        /// Interactive payment does the same work as the silent one; the view manager and operation
        /// service are not passed on.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService,
          IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("Pay :: started.");
            PaySilently(sum, order, paymentItem, transactionId, pointOfSale, cashier, printer, context);
            PluginContext.Log.Info("Pay :: finished.");
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("PaySilently :: started.");

            // A prepayment is accepted only when it is bound to a guest.
            if (paymentItem.IsPrepay)
            {
                if (paymentItem.GuestId == null)
                    throw new PaymentActionFailedException(Language.QSavePaymentProcessor_Pay_OperationCanTWorkFromPrepayments);
            }

            PluginContext.Log.Info("Try paymentSetCustomData .");

            // PaySilently needs this state for the guest id and the split mode used below.
            PaymentSplitState paymentSplit = PluginHelpers.LoadPaymentScreenUpdateContext(order.Id);

            Guests guests = null;
            // For an order in a group, the order is read again by id before the guest lookup.
            if (order.GroupOrderId == null)
                guests = PluginHelpers.DBVoucher.GetGuestInOrder(order, paymentSplit.GuestId);
            else
            {
                Brarovo.Front.Api.Data.Orders.IOrder orderOrdered = PluginContext.Operations.GetOrderById(order.Id);
                guests = PluginHelpers.DBVoucher.GetGuestInOrder(orderOrdered, paymentSplit.GuestId);
            }
            // The stored voucher total for the guest must equal the sum being paid exactly. A
            // leftover or shortfall of any size fails the payment.
            if (guests.Vouchers.Sum(x => x.TotalSum) != sum)
                throw new PaymentActionFailedException(Language.Pay_VoucherSumIncorrect);

            if (guests.Vouchers.Count() > 0)
            {
                PluginContext.Log.Info("Pay : Voucher >0 started. ");

                List<VoucherContext> contexts = new List<VoucherContext>();
                foreach (Vouchers voucher in guests.Vouchers)
                {
                    // One context per stored voucher row: the guest, the count, the issuer code
                    // and the unit value.
                    contexts.Add(new VoucherContext()
                    {
                        GuestId = guests.GuestId,
                        Count = voucher.Count.Value,
                        EmitentCode = voucher.EmitentCode,
                        Value = voucher.Sum.Value
                    });

                    // Stamps each voucher with transactionId; ReturnPayment later finds the
                    // vouchers to delete by this id.
                    PluginHelpers.DBVoucher.UpdateVouchersState(voucher.CardVoucher, transactionId, EnumVoucherState.PaySent);
                }
                string customData = JsonConvert.SerializeObject(contexts);
                // The JSON list of voucher contexts is attached to the payment as its custom data.
                context.SetCustomData(customData);
                Extensions.Debug(PluginContext.Log, customData);

                decimal? receipt = null;;
                // Only non-deleted service product lines are checked, looking for the plugin's
                // voucher product, whose result sum is the value printed as leftover credit.
                var orderItem = order?.Items?.Where(x => !x.Deleted).OfType<IOrderProductItem>().Where(p => p.Product.Type == ProductType.Service);
                foreach (IOrderProductItem item in orderItem) {
                  if (item.Product.Id != MealVoucherPaymentPlugin.MealVoucherProduct.Id) continue;
                  // Without a split, the first matching line is used; in split modes the line must
                  // belong to the paying guest.
                  if (paymentSplit.PaymentSplitMode == PaymentSplitMode.No) {// old SameShare
                    receipt = item.ResultSum;
                    break;
                  }
                  else if (item.Guest.Id == paymentSplit.GuestId) {// old SharedShare
                    receipt = item.ResultSum;
                    break;
                  }
                }

                // The slip is printed only when such a line exists.
                if (receipt.HasValue) {
                  // Slip markup: centred restaurant header lines, order number and times as
                  // left/right pairs, then an np element. A missing close time prints the current
                  // time.
                  XElement doc = new XElement("doc");
                  IRestaurant currentRest = PluginContext.Operations.GetHostRestaurant();
                  doc.Add(new XElement("center", currentRest.CompanyName));
                  doc.Add(new XElement("center", currentRest.Name));
                  doc.Add(new XElement("center", currentRest.Address));
                  doc.Add(new XElement("pair", new XAttribute("left", "Order No."), new XAttribute("right", order.Number)));
                  doc.Add(new XElement("pair", new XAttribute("left", "Open time"), new XAttribute("right", order.OpenTime.ToString("yyyy-MM-dd HH:mm:ss"))));
                  doc.Add(new XElement("pair", new XAttribute("left", "Close time"), new XAttribute("right", (order?.CloseTime ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss"))));
                  doc.Add(new XElement("pair", new XAttribute("left", "Waiter"), new XAttribute("right", order.Waiter.Name)));
                  doc.Add(new XElement("np"));
                  Extensions.Debug(PluginContext.Log, string.Format("Found change {0}", receipt));

                  // Example: with DateBeforeAt = 30, the credit expires 30 days after today at
                  // 23:59:59.
                  DateTime expiration = DateTime.Now.Date.AddDays(Properties.Settings.Default.DateBeforeAt).AddHours(23).AddMinutes(59).AddSeconds(59);

                  // Records the leftover amount and expiry for the guest. The returned uid is what
                  // the QR code encodes.
                  var uid = PluginHelpers.DBVoucher.UpdateOrder(order, paymentSplit.GuestId, receipt.Value, expiration);

                  try {
                    if (PluginHelpers.ClientCheque.Any()) {
                      foreach (var cheque in PluginHelpers.ClientCheque) {
                        // Each configured template line gets the amount with two decimals and the
                        // expiry as day-month-year.
                        var goods = cheque
                          .Replace("{{LeftSum}}", receipt.Value.ToString("F"))
                          .Replace("{{DateBefore}}", expiration.ToString("dd-MM-yyyy"));
                        // A line holding the QR placeholder is replaced by a qrcode element when
                        // printing QR codes is enabled; otherwise that line is dropped.
                        if (goods.Contains("{{QRCode}}")) {
                          if (Properties.Settings.Default.EnablePrintQRCode) {
                            doc.Add(new XElement("qrcode", uid));
                          }
                        }
                        else {
                          doc.Add(new XElement("left", goods));
                        }
                      }
                    }
                  }
                  catch { }

                  Document print = new Document() { Markup = doc };
                  IPrinterQueueRef queueRef = PluginHelpers.GetPrinter();
                  // Without a configured printer, the slip is only logged as an error and the
                  // payment still succeeds.
                  if (queueRef != null) {
                    PluginContext.Log.Info("Pay :: Try to print.");
                    PluginContext.Operations.Print(queueRef, print, false);
                    PluginContext.Log.Info("Pay :: Printed.");
                  }
                  else
                    PluginContext.Log.Error("Pay :: Printer not configured.");
                }
            }
            PluginContext.Log.Info("PaySilently :: finished.");

        }

        /// <summary>
        /// Deletes the order's vouchers that carry this transaction id. orderId must have a value,
        /// because .Value throws InvalidOperationException on null.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginHelpers.LoadPaymentScreenUpdateContext(orderId.Value);
            PluginHelpers.DBVoucher.DeleteVoucherFromOrderByTransactionId(PluginContext.Operations.GetOrderById(orderId.Value), transactionId);
            PluginContext.Log.Info("ReturnPayment.");
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            PluginContext.Log.Info("ReturnPaymentWithoutOrder. Operation not supported.");
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Runs the same return with no view manager.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
            PluginContext.Log.Info("ReturnPaymentSilently.");
        }

        #endregion IPaymentProcessor Members

        #region PaymentCustomSettings Members
        /// <summary>
        /// Looks for the first external, non-prepaid voucher payment of the order and asks the host
        /// to process it as a prepayment. Orders without one are only logged.
        /// </summary>
        private void OnOrderChangedOnStatusBill(IOrder order)
        {

            IPaymentItem PaymentMealVoucher = order.Payments.FirstOrDefault(p => p.Type.Id == MealVoucherPaymentPlugin.PaymentType.Id && p.IsExternal && !p.IsPrepay);

            if (PaymentMealVoucher != null)
            {
                PluginContext.Operations.ProcessPrepay(order, PaymentMealVoucher, PluginContext.Operations.GetCredentials());                
            }            

            Extensions.Debug(PluginContext.Log, string.Format(" {0} ", order.Status));
        }
        #endregion
    }
}
