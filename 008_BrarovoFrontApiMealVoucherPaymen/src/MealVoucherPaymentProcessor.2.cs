using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.MealVoucherPaymentPlugin.Resources;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    /// <summary>
    ///     This is a PaymentProcessor's implementation class.
    /// </summary>
    public class MealVoucherPaymentProcessor : IPaymentProcessor, IDisposable
    {
        private const string AppProcessName = "iikoFront.Net";
       
        // Held as object so that the class loads where WPF is missing (Mono); only the keypad
        // window's own code touches the Window type.
        private object windowObject;
        private Window window { get => (Window)windowObject; set => windowObject = value; }

        /// <summary>
        ///    Поиск сервисного товара для добавления наценки
        /// </summary>
        public static IProduct GetAdditionalDishToMealVoucher()
        {
            // The surcharge product must be a service item with an open price whose number matches
            // the configured one. Without it, CollectData refuses to start and the surcharge
            // cannot be added.
            var serviceProd = PluginContext.Operations.GetActiveProducts().FirstOrDefault((prod =>
                prod.CanSetOpenPrice && prod.Number.Equals(PluginHelpers.Config.ProductNumber) &&
                prod.Type == ProductType.Service));
            if (serviceProd == null)
            {
                throw new Exception(Language.SpecialDishNotConfiguredOperationHalted);
            }

            return serviceProd;
        }

        /// <summary>
        ///     Creates a new MealVoucherPaymentProcessorProcessor instance. 
        /// </summary>
        public MealVoucherPaymentProcessor()
        {
            // The product check runs at construction so that a missing setup only shows an error
            // message and does not stop the plugin from loading.
            try
            {
                GetAdditionalDishToMealVoucher();
            }
            catch
            {
                PluginContext.Operations.AddErrorMessage(string.Format(Language.Product0WithOpenPriceNotConfiguredDonTForgetCreateThisProductAndWriteIntoConfigurationFile,PluginHelpers.Config.ProductNumber), PaymentSystemName);
                PluginContext.Log.Error("MealVoucher : Product \"" + PluginHelpers.Config.ProductNumber + "\" with open price not configured. ");
            }
        }

        #region IDisposable

        /// <summary>
        ///     Called after the last call to any other method of PaymentProcessorProcessor instance.
        /// </summary>        
        public void Dispose()
        {
        }

        #endregion

        #region IPaymentProcessor

        /// <summary>
        ///     Gets unique payment system key. It may not be null or empty string.
        /// </summary>
        public string PaymentSystemKey
        {
            get { return "MealVoucherPayment"; }
        }

        /// <summary>
        ///     Gets payment system name shown in Payment Types dialog and other places in UI (optional).
        /// </summary>
        public string PaymentSystemName
        {
            get { return "MealVoucher Payment"; }
        }

        /// <summary>
        ///     Checks whether payment can be done silently.        
        /// </summary>
        /// <param name="sum">Payment sum.</param>
        /// <param name="orderId">ID of the order to be paid (may be null).</param>
        /// <param name="paymentTypeId">ID of the payment type to be used for payment.</param>
        /// <param name="context">Secure container that stores payment parameters.</param>
        /// <returns>True if payment can be done silently, False otherwise (PaySilently method will not be called).</returns>        
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CanPaySilently.  Operation not supported.");
            // Silent payment is never offered, because vouchers have to be entered through the UI
            // in CollectData.
            return false;
        }

        /// <summary>
        /// Меню разметки кнопок оплаты Meal Voucher
        /// </summary>
        private List<MealVoucherPaymentButtonMenu> MealVoucherMenu
        {
            get
            {
                return
                    new List<MealVoucherPaymentButtonMenu>
                    {
                        new MealVoucherPaymentButtonMenu(MealVoucherPaymentButton.Voucher,Language.MenuAddBPCartaceo),
                        new MealVoucherPaymentButtonMenu(MealVoucherPaymentButton.DelVoucher,Language.MenuDeleteBPCartaceo),
                        new MealVoucherPaymentButtonMenu(MealVoucherPaymentButton.Cancel,Language.MenuContinue)
                    };
            }
        }

        /// <summary>
        ///     Collects all necessary data before PaySilently or Pay method call. 
        ///     This method is called BEFORE the order is printed on the precheck printer.
        ///     This method is called each time a payment is requested even if it's impossible to make a payment using this payment processor. 
        ///     Showing a user interface and other actions which take much time should be placed here because this method can be called
        ///     before Pay or PaySilently
        /// </summary>
        /// <param name="orderId">ID of the order to be paid.</param>
        /// <param name="paymentTypeId">ID of the payment type to be used to pay the order.</param>
        /// <param name="cashier">The cashier.
        ///     IMPORTANT: Note that this user may differ from the user returned by the Pay method (so you should remember their values).</param>
        /// <param name="printer">External receipt printer.</param>
        /// <param name="viewManager">Container that provides methods showing a user interface.</param>
        /// <param name="context">Secure container to store payment parameters.</param>
        /// <exception cref="PaymentActionCancelledException">Thrown when payment is cancelled for some reason (silently or by a user request).</exception>
        /// <exception cref="PaymentActionFailedException">Thrown when payment is failed for some reason.</exception>
        /// <exception cref="PaymentActionNotProceededException">Thrown when payment is not supported.</exception>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CollectData.");
            // The configuration is reloaded on every payment, so changes to the issuers or the
            // product number take effect without a restart.
            PluginHelpers.ReloadConfig();
            // Orders with a zero or negative total, or not in the New status, are refused before
            // any UI is shown.
            if (PluginContext.Operations.GetOrderById(orderId).ResultSum <= 0)
            {
                throw new PaymentActionFailedException(Language.EM_SystemDoesnTWorkWithZeroSum);
            }
            if (PluginContext.Operations.GetOrderById(orderId).Status != OrderStatus.New)
            {
                throw new PaymentActionFailedException(Language.PleaseChangeStatusOfThisOrderFromBillToDefaultNew);
            }

            //Проверяем наличие товара, которым оформляется доплата
            try
            {
                GetAdditionalDishToMealVoucher();
            }
            catch
            {
                PluginContext.Operations.AddErrorMessage(string.Format(Language.Product0WithOpenPriceNotConfiguredWithOpenPriceNotConfiguredPaymentOperationCanTBeContinued,
                    PluginHelpers.Config.ProductNumber), PaymentSystemName);
                PluginContext.Log.Error("CollectData : Product \"" + PluginHelpers.Config.ProductNumber + "\" with open price not configured. with open price not configured. Payment operation can't be continued. ");
                throw new PaymentActionFailedException(string.Format(Language.Product0WithOpenPriceNotConfiguredWithOpenPriceNotConfiguredPaymentOperationCanTBeContinued, PluginHelpers.Config.ProductNumber));
            }
            //--------------------------

            if ((PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId)).Any())
            {
                PluginContext.Log.Warn(
                    string.Format("CollectData :: We have some information for order {0}", orderId));
            }

            bool pgLoop = true;
            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            decimal orderResultSum = order.ResultSum; //Базовый результат без текущей оплаты

            bool breakOperation = false;

            var collectDataVouchers = context.GetCustomData<CollectDataVouchers>();

            // When the order already has payments, only live non-voucher payments are subtracted,
            // so vouchers cover the rest. For example, a 50.00 bill with 20.00 paid in cash leaves
            // 30.00. Voucher payments are excluded so that re-entering this flow does not count
            // them twice.
            if (order.Payments.Any())
            {
                decimal resumSum = order.ResultSum;
                decimal? otherPayments =
                    order?.Payments.Where<IPaymentItem>(
                        p =>
                            (p.Status != PaymentStatus.Deleted) && (p.Status != PaymentStatus.Voided) &&
                            !p.Type.Id.Equals(MealVoucherPaymentPlugin.PaymentType.Id))
                        .Sum(s => s.Sum);
                orderResultSum = resumSum - otherPayments ?? 0;
            }

            do
            {
                List<Vouchers> vouchersInOrderOnEnteringPoint = PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId);

                Extensions.Debug(PluginContext.Log, "Get vch.");
                // This only warns that the vouchers already cover the amount due. The user can
                // still add more, and the excess becomes a surcharge item in RecalculateAddons.
                if (orderResultSum - (vouchersInOrderOnEnteringPoint?.Sum(s => s.TotalSum) ?? 0) <= 0)
                {
                    viewManager.ShowOkPopup(PaymentSystemName, Language.GM_NumbersOfVouchersAreEnoughtToOrder);
                }

                Extensions.Debug(PluginContext.Log, "Show menuCollectData.");
                MealVoucherPaymentButtonMenu selectedMenu =
                    viewManager.ShowChooserPopup(
                        string.Format(
                            Language._0NResultSum1NVoucherSum2,
                            PaymentSystemName,orderResultSum, vouchersInOrderOnEnteringPoint?.Sum(s => s.TotalSum)),
                        MealVoucherMenu, PluginHelpers.menuSelect);
                // A null choice, meaning the chooser was dismissed, falls to the default branch.
                // That branch deletes this order's voucher records of types 2 and 3 and then asks
                // whether to abort.
                switch (selectedMenu?.Id)
                {
                    //оплата талоном
                    case MealVoucherPaymentButton.Voucher:
                        
                        Emitent selectedEmitent = null;
                        string enteredVoucherSum = string.Empty;
                        // With a single configured issuer, it is used without asking. With
                        // several, dismissing the chooser sends the user back to the menu.
                        if (PluginHelpers.Config.Emitents.Count == 1)
                        {
                            selectedEmitent = PluginHelpers.Config.Emitents[0];
                        }
                        else
                        {
                          selectedEmitent =
                                viewManager.ShowChooserPopup(
                                    Language.CalnoZaPaymentProcessor_CollectData_Emitent,
                                    PluginHelpers.Config.Emitents,
                                    PluginHelpers.menuSelectSystem);

                            if (selectedEmitent == null)
                            {
                                PluginContext.Log.Warn("Emitent not selected.");
                                break;
                            }
                        }

                        int voucherCount = 1;
                        string cardVoucher = string.Empty;
                        string handEnterPrefix = "HANDENTER";
               
                        // Hand-entered vouchers have no printed code, so a 50-character key is
                        // built from the prefix plus random digits. random.Next(0, 9) yields
                        // digits 0 to 8 only.
                        cardVoucher = handEnterPrefix +
                                        this.RandomFigure(50 - handEnterPrefix.Length);

                        var voucherCountDlg =
                            viewManager.ShowInputDialog(Language.CalnoZaPaymentProcessor_CollectData_EnterCountOfVouchers, InputDialogTypes.Integral) as NumberInputDialogResult;

                        // Cancelling the count dialog aborts the whole payment rather than
                        // returning to the menu.
                        if (voucherCountDlg != null)
                        {
                            voucherCount = voucherCountDlg.Number;
                        }
                        else
                        {
                            throw new PaymentActionFailedException(Language.CalnoZaPaymentProcessor_CollectData_YouDonTEnterCountOfVouchersValues);
                        }

                        // The voucher face value comes from the keypad as text. A closed or
                        // unavailable keypad gives an empty string, which the parsing below
                        // turns into a zero sum.
                        enteredVoucherSum = ShowKeyPad(Language.EnterSumVoucher);

                        EnumVoucherState voucherState = EnumVoucherState.PaySent;
                        StatusPPPayment resultPayment = null;
                        EnumPagamentoTypology typology = EnumPagamentoTypology.Voucher;

                        if (!string.IsNullOrEmpty(cardVoucher))
                        {
                            // The key is checked twice: first as any Voucher typology with no
                            // issuer, then as VoucherHand under the selected issuer. A match in
                            // either case sends the user back to the menu.
                            if (PluginHelpers.DBVoucher.VoucherExists(cardVoucher, null, EnumPagamentoTypology.Voucher))
                            {
                                PluginContext.Log.Warn("Voucher " + cardVoucher + " added earlier.");
                                viewManager.ShowErrorPopup(Language.VoucherExistsInSystemPleaseSelectOther);
                                break;
                            }
                            else
                            {
                                decimal voucherSum = 0;
                              
                                typology = EnumPagamentoTypology.VoucherHand;
                                if (PluginHelpers.DBVoucher.VoucherExists(cardVoucher, selectedEmitent.Code, typology))
                                {
                                    PluginContext.Log.Warn("Voucher " + cardVoucher + " added earlier.");
                                    viewManager.ShowErrorPopup(Language.VoucherExistsInSystemPleaseSelectOther);
                                    break;
                                }
                                
                                // Parsing runs under the current culture first. On a
                                // FormatException it retries with "." swapped for ",", then with
                                // "," swapped for ".". For example, "7.50" under a comma culture
                                // parses as 7,50. A third failure leaves the sum at zero, which
                                // is rejected below.
                                try
                                {
                                    voucherSum = decimal.Parse(enteredVoucherSum);
                                }
                                catch (FormatException)
                                {                               
                                    try
                                    {
                                        // possible that CurrentCulture uses comma
                                        voucherSum =
                                            decimal.Parse(enteredVoucherSum.Replace(".", ","));
                                    }
                                    catch (FormatException)
                                    {
                                        // possible that CurrentCulture uses point
                                        decimal.TryParse(enteredVoucherSum.Replace(",", "."), out voucherSum);
                                    }
                                }

                                // A zero face value is rejected and the menu is shown again.
                                // Negative values are not checked here.
                                if (voucherSum == 0)
                                {
                                    PluginContext.Log.Warn("Invalid voucher sum.");
                                    viewManager.ShowErrorPopup(Language.CalnoZaPaymentProcessor_CollectData_InvalidVoucherSum);
                                    break;
                                }
                                Extensions.Debug(PluginContext.Log, "voucherSum accepted");
                                // The value is rounded to cents using banker's rounding, so 7.125
                                // becomes 7.12 and 7.135 becomes 7.14.
                                voucherSum = decimal.Round(voucherSum, 2, MidpointRounding.ToEven);

                                // The first argument is the amount still uncovered by vouchers
                                // already stored for the order. The stored voucher data is taken
                                // from this result after GetResultInfo accepts it.
                                resultPayment =
                                    new StatusPPPayment(orderResultSum - (vouchersInOrderOnEnteringPoint?.Sum(s => s.TotalSum) ?? 0), voucherSum,
                                        selectedEmitent, true);
                                Extensions.Debug(PluginContext.Log, "result recieved");
                            }
                        }
                        
                        if (!PluginHelpers.GetResultInfo(resultPayment, orderId,cardVoucher,viewManager))
                        {
                            break;
                        }
                        
                        // The stored count is the keypad count, while the stored sum comes from
                        // the payment result. Later totals multiply Sum by Count, so 3 vouchers of
                        // 8.00 give 24.00.
                        PluginHelpers.DBVoucher.AddVoucherInOrder(order.Id, order.Number, voucherCount,
                            ((StatusPPPaymentVoucher)resultPayment.StatusPPPaymentDetail).EmitentToPrint,
                            ((StatusPPPaymentVoucher)resultPayment.StatusPPPaymentDetail).EmitentId,
                            ((StatusPPPaymentVoucher)resultPayment.StatusPPPaymentDetail).ResultSum,
                            ((StatusPPPaymentVoucher)resultPayment.StatusPPPaymentDetail).Date,
                            voucherState,
                            typology,
                            cardVoucher, cashier.Name);
                        PluginContext.Operations.AddNotificationMessage(
                            string.Format(Language.CalnoZaPaymentProcessor_CollectData_PaperVoucher01HasBeenAddedWithState2, cardVoucher, ((StatusPPPaymentVoucher)resultPayment.StatusPPPaymentDetail).EmitentId,
                                voucherState), PaymentSystemName, TimeSpan.FromSeconds(4));
                        PluginContext.Log.Info(string.Format(
                            "CollectData (Added by Paper): OrderId {0} / Reciept {1} / {2}  voucher to {3} EUR .",
                             orderId, order.Number, cardVoucher.HideCardNumber(),
                            ((StatusPPPaymentVoucher)resultPayment.StatusPPPaymentDetail).ResultSum));


                        Extensions.Debug(PluginContext.Log, "Let's finish");
                        break;

                    //Удаление талона
                    case MealVoucherPaymentButton.DelVoucher:
                        // Only type 2 records are offered for deletion here.
                        // RemoveAllVouchersFromOrder also removes type 3.
                        List<MealVoucherPaymentButtonMenu> voucherInDBToDelete = new List<MealVoucherPaymentButtonMenu>();
                        PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId).Where(t => t.Type == (int)EnumPagamentoTypology.VoucherHand).ToList()
                            .ForEach(vchr => voucherInDBToDelete.Add(new MealVoucherPaymentButtonMenu(vchr.Id,
                                vchr.CardVoucher + " (" + vchr.Emitent + ")")));

                        var voucherSelected = viewManager.ShowChooserPopup(Language.CalnoZaPaymentProcessor_CollectData_SelectVoucherToDelete,
                            voucherInDBToDelete, PluginHelpers.menuSelect, null, ButtonWidth.Normal);
                        if (voucherSelected == null)
                        {
                            break;
                        }

                        string voucherCardToRefund = PluginHelpers.DBVoucher
                            .GetVoucherById(voucherSelected.Id)
                            .CardVoucher;

                        Vouchers selectedVoucher = PluginHelpers.DBVoucher
                            .GetVoucherById(voucherSelected.Id);

                        StatusPPRefund refundResult =
                            new StatusPPRefund(true, selectedVoucher.Sum.Value);
                        EnumVoucherState stateToSave = EnumVoucherState.RefundSent;
                        DateTime saveDate = DateTime.Now;
                        EnumAuthType aType = EnumAuthType.Online;
                        if (!PluginHelpers.GetResultInfo(refundResult, orderId, voucherCardToRefund, viewManager,
                            true))
                        {
                            break;
                        }

                        saveDate = refundResult.Date;
                        if (PluginHelpers.DBVoucher.DelVoucherInOrder(orderId, aType, voucherCardToRefund,
                            stateToSave, saveDate, cashier.Name))
                        {
                            PluginContext.Operations.AddNotificationMessage(
                                string.Format(Language.CalnoZaPaymentProcessor_CollectData_Voucher0HasRefundedWithState1, voucherSelected.Id,
                                    stateToSave), PaymentSystemName, TimeSpan.FromSeconds(4));
                        }

                        PluginHelpers.DBVoucher
                            .GetVouchersByOrderId(orderId);
                        break;

                    case MealVoucherPaymentButton.Cancel:
                        pgLoop = false;
                        PluginContext.Log.Info("Button Continue Selected");
                        break;

                    default:
                        Extensions.Debug(PluginContext.Log, "CollectData default");
                        RemoveAllVouchersFromOrder(PluginContext.Operations.GetOrderById(orderId),
                            viewManager);
                        List<Vouchers> vouchers = PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId);
                        Extensions.Debug(PluginContext.Log, string.Format("CollectData default {0}", vouchers.Count()));

                        breakOperation = true;
                        if (vouchers.Any())
                        {
                            // If vouchers remain after the removal, "yes" aborts the operation
                            // with an exception, and "no" shows the menu again. If none remain,
                            // the loop ends normally.
                            pgLoop =
                                !viewManager.ShowYesNoPopup(
                                    PaymentSystemName,
                                    string.Format("Warning in this order we found {0} card vouchers!\nDo you like break operation?"
                                        , vouchers.Count()));
                            breakOperation = !pgLoop;
                        }
                        else
                        {
                            pgLoop = false;
                            breakOperation = false;
                        }
                        break;
                }

                PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId);
                Extensions.Debug(PluginContext.Log, "Get collection.");
            } while (pgLoop);
            if (breakOperation)
            {
                throw new PaymentActionFailedException(Language.CalnoZaPaymentProcessor_CollectData_OperationHaltedByUser);
            }

            List<Vouchers> vchrs = PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId);
            // With no vouchers, the method returns quietly if the order already has a payment of
            // this type; otherwise payment is cancelled. OnPaymentAdded relies on this to strip a
            // payment that has no vouchers.
            if (!vchrs.Any())
            {
                PluginContext.Log.Info("Vouchers not added.");
                if (order.Payments.Any((p => (p.Type.Id == paymentTypeId))))
                {
                    return;
                }
                throw new PaymentActionCancelledException();
            }

            // Records without a group get one here. OnPaymentAdded groups vouchers by GroupId into
            // one external payment each, and Pay matches them back by payment item id.
            PluginHelpers.DBVoucher.AddGroupIdToNullByOrderId(orderId);

            PluginContext.Log.Info(string.Format("Added {0}: {1}",
                vchrs.Count(),
                string.Join<string>(", ",
                    vchrs.Select<Vouchers, string>(
                        (Vouchers v) =>
                        {
                            if (v.Type == (int)EnumPagamentoTypology.Card) return $"{v.CardVoucher} " + " " + v.CardVoucher;
                            else return  string.Empty + " " + v.CardVoucher;
                        
                        }).ToList())));
        }

       
        /// <summary>
        /// Random figure for card voucher
        /// </summary>
        /// <param name="length"></param>
        private string RandomFigure(int length)
        {
           string figure = string.Empty;
          // A new Random is seeded from the clock on every call, so two calls within the same tick
          // produce the same digits. The VoucherExists checks below reject a repeated key.
          var random = new Random();
            for (int i = 0; i < length; i++)
            {
                figure += string.Format("{0}", random.Next(0, 9));
            }
            return figure;
        }

        /// <summary>
        ///     Emergency cancels an already completed payment.
        /// </summary>
        /// <param name="sum">Sum paid.</param>
        /// <param name="orderId">ID of the order that was paid.</param>
        /// <param name="paymentTypeId">ID of the payment type that was used for payment.</param>
        /// <param name="transactionId">Payment transaction id.</param>
        /// <param name="pointOfSale">POS on which emergency cancellation is being made (may be null if cashier is not logged in).</param>
        /// <param name="cashier">Cashier who is cancelling the payment (may be null if cashier is not logged in).</param>
        /// <param name="printer">External receipt printer.</param>
        /// <param name="viewManager">Container that provides methods showing a user interface.</param>
        /// <param name="context">Plugin custom data</param>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("EmergencyCancelPayment.  Operation not supported.");
        }

        /// <summary>
        ///     Emergency cancels an already completed payment silently.
        /// </summary>
        /// <param name="sum">Sum paid.</param>
        /// <param name="orderId">ID of the order that was paid.</param>
        /// <param name="paymentTypeId">ID of the payment type that was used for payment.</param>
        /// <param name="transactionId">Payment transaction id.</param>
        /// <param name="pointOfSale">POS on which emergency cancellation is being made (may be null if cashier is not logged in).</param>
        /// <param name="cashier">Cashier who is cancelling the payment (may be null if cashier is not logged in).</param>
        /// <param name="printer">External receipt printer.</param>
        /// <param name="context">Plugin custom data</param>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("EmergencyCancelPaymentSilently.  Operation not supported.");
        }

        /// <summary>
        ///  Удаление карт из заказа
        /// </summary>
        /// <param name="order"></param>
        /// <param name="viewManager"></param>
        private void RemoveAllVouchersFromOrder(IOrder order, IViewManager viewManager)
        {
            Extensions.Debug(PluginContext.Log, "RemoveAllVouchersFromOrder");
            List<Vouchers> vouchers = PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id);
            var vouchersToRefund = vouchers?.Where(c => c.Type == (int)EnumPagamentoTypology.VoucherHand || c.Type == (int)EnumPagamentoTypology.Voucher);
            if (!vouchersToRefund.Any())
            {
                return;
            }
            foreach (Vouchers voucher in vouchersToRefund)
            {
                // A record with an empty card code stops the whole loop, not just that record, so
                // any later vouchers stay in the order.
                if (string.IsNullOrEmpty(voucher.CardVoucher))
                {
                    return;
                }

                EnumVoucherState state = EnumVoucherState.RefundSent;                
                EnumAuthType aType = EnumAuthType.Online;
                var saveDate = DateTime.Now;
                // The waiter's name is recorded as the user who made the removal. This assumes the
                // order has a waiter.
                if (PluginHelpers.DBVoucher.DelVoucherInOrder(order.Id, aType, voucher.CardVoucher, state, saveDate, order.Waiter.Name))
                {
                    PluginContext.Operations.AddNotificationMessage(
                        string.Format(Language.Voucher0HasRefundedWithState1, voucher.CardVoucher, state),
                        PaymentSystemName, TimeSpan.FromSeconds(4));
                }
            }
        }

        /// <summary>
        ///     Called when payment item is added to an order.
        /// </summary>
        /// <param name="order">Order the payment item was added to.</param>
        /// <param name="paymentItem">Added payment item.</param>
        /// <param name="cashier">Cashier who added the payment item to the order.</param>
        /// <param name="operationService">Service that is used to modify orders, payment items etc.</param>
        /// <param name="printer">External receipt printer.</param>
        /// <param name="viewManager">Container that provides methods showing a user interface.</param>
        /// <param name="context">Plugin custom data</param>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("OnPaymentAdded.");
            Guid paymentTypeId = paymentItem.Type.Id;
            List<Vouchers> vchrs = PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id);
            // A payment added with no vouchers behind it is set to zero and removed along with the
            // surcharge item. Every payment of this type is then deleted before the operation is
            // cancelled.
            if (!vchrs.Any())
            {
                operationService.ChangePaymentItemSum(0,0,0,paymentItem,operationService.GetOrderById(order.Id), Extensions.GetCredentials(operationService));
                IOrderRootItem orderItem = operationService.GetOrderById(order.Id).Items.FirstOrDefault(p =>
                    (p as IOrderProductItem)?.Product.Id == GetAdditionalDishToMealVoucher().Id);
                if (orderItem != null)
                {
                    IEditSession session = operationService.CreateEditSession();
                    session.DeleteOrderItem(operationService.GetOrderById(order.Id), orderItem);
                    Extensions.SubmitChanges(operationService, session);
                }
                if (operationService.GetOrderById(order.Id).Payments.Any(p => p.Type.Id == paymentTypeId))
                {
                    foreach (IPaymentItem orderPayment in operationService.GetOrderById(order.Id).Payments.Where(p=>p.Type.Id==paymentTypeId))
                    {
                        IEditSession session = operationService.CreateEditSession();
                        if (orderPayment.IsExternal)
                        {
                                session.DeleteExternalPaymentItem(orderPayment, operationService.GetOrderById(order.Id));
                        }
                        else
                        {
                            session.DeletePaymentItem(orderPayment, operationService.GetOrderById(order.Id));
                        }
                        Extensions.SubmitChanges(operationService, session);
                    }
                }

                throw new PaymentActionCancelledException();
            }

            // The surcharge is recalculated before and after the payment rebuild. The first pass
            // removes any old surcharge so the order total no longer includes it when payments are
            // recreated.
            RecalculateAddons(operationService, order.Id, vchrs);

            //Проверяем другие резевации для заказа
            Extensions.Debug(PluginContext.Log, "Find  payment item in order to MealVoucher.");
            // Every existing payment of this type is deleted so that exactly one external payment
            // per voucher group can be added back. Without this, the payments would add up on each
            // pass.
            IEditSession session1 = operationService.CreateEditSession();
            var payForDeletion = operationService.GetOrderById(order.Id)
                    .Payments.Where(
                        p =>
                            p.Type.Id == paymentTypeId);
            foreach (IPaymentItem itemToRemove in payForDeletion)
            {
                if (itemToRemove.IsExternal)
                {
                    session1.DeleteExternalPaymentItem(itemToRemove,operationService.GetOrderById(order.Id));
                }
                else
                {
                    session1.DeletePaymentItem(itemToRemove, operationService.GetOrderById(order.Id));
                }
            }

            if (session1.HasChanges)
            {
                Extensions.SubmitChanges(operationService, session1);
            }

            // Each group becomes one external payment worth the sum of Sum times Count. The new
            // payment's id is written back to its vouchers so Pay can find them.
            var cdV = vchrs.OrderBy(c=>c.EmitentCode).GroupBy(c => c.GroupId);
            foreach (var grupoV in cdV)
            {
                
                session1 = operationService.CreateEditSession();
                var itemToAdd=
                session1.AddExternalPaymentItem(grupoV.Sum(s => s.Sum * s.Count).Value, false, null, null,
                        paymentItem.Type, operationService.GetOrderById(order.Id));
                Extensions.Debug(PluginContext.Log, "Change sum in type "+paymentItem.Type.Name);
                if ( session1.HasChanges)
                {
                   var newItem = Extensions.SubmitChanges(operationService, session1);
                 PluginHelpers.DBVoucher.UpdatePaymentItem(grupoV, newItem.Get(itemToAdd).Id);
                }
            }

            RecalculateAddons(operationService, order.Id, vchrs);
        }
        
        /// <summary>
        /// Метод выполняет добавления наценки (сервисный продукт)
        /// </summary>
        /// <param name="operationService"></param>
        /// <param name="orderId">Guid заказа</param>
        /// <param name="collectDataVouchers"></param>
        private void RecalculateAddons(IOperationService operationService, Guid orderId,
            List<Vouchers> collectDataVouchers)
        {
            // The surcharge is always removed before it is recalculated. An item that is only
            // added is deleted directly; a printed item is deleted through a removal type without
            // write-off, because printed items cannot be deleted outright.
            foreach (IOrderRootItem item in operationService.GetOrderById(orderId).Items)
            {
                if (item is IOrderProductItem)
                {
                  var currentProduct =  item as IOrderProductItem;
                    if (currentProduct.Product.Id == GetAdditionalDishToMealVoucher().Id && !(currentProduct).Deleted)
                    {
                        IEditSession session = operationService.CreateEditSession();
                        Extensions.Debug(PluginContext.Log, "RecalculateAddons :: Find " + currentProduct.Product.Name);
                        if (currentProduct.Status.Equals(OrderItemStatus.Added))
                        {
                             session.DeleteOrderItem(operationService.GetOrderById(orderId), currentProduct);
                             Extensions.Debug(PluginContext.Log, string.Format("RecalculateAddons ::  OrderId : {0} delete {1} {2}", orderId, currentProduct.Product.Id, currentProduct.Product.Name));
                        }
                        else
                        {
                            // FirstOrDefault returns null when there is no removal type without
                            // write-off; a printed item then stays and counts in the sum below.
                            var writeOffType = operationService.GetActiveRemovalTypes().FirstOrDefault(s=>s.WriteoffType==WriteoffType.None);
                            if (writeOffType == null)
                            {
                                PluginContext.Log.Error("RecalculateAddons :: No active removal type without write-off found.");
                            }
                            else if (writeOffType.WriteoffType.Equals(WriteoffType.None))
                            {
                                session.DeletePrintedOrderItems(
                                    string.Empty,
                                    WriteoffOptions.WithoutWriteoff(writeOffType),
                                    operationService.GetOrderById(orderId),
                                    new List<IOrderRootItem> { currentProduct });
                            }
                            else
                            {
                                throw new NotSupportedException(string.Format("RecalculateAddons :: Write-off type '{0}' is not supported.", writeOffType.WriteoffType));
                            }
                            Extensions.Debug(PluginContext.Log, string.Format("RecalculateAddons ::  OrderId : {0} delete (D) {1} {2}", orderId, currentProduct.Product.Id, currentProduct.Product.Name));
                        }
                        
                        if (session.HasChanges)
                        {
                            Extensions.SubmitChanges(operationService, session);
                        }
                    }
                }
            }

            decimal otherPayments;
            IOrder order = operationService.GetOrderById(orderId);
            // As in CollectData, deleted or voided payments of other types are not counted.
            otherPayments = order.Payments?.Where(p => (p.Status != PaymentStatus.Deleted) && (p.Status != PaymentStatus.Voided) &&
                    !p.Type.Id.Equals(MealVoucherPaymentPlugin.PaymentType.Id))
                .Sum(s => s.Sum) ?? 0;
            Extensions.Debug(PluginContext.Log, string.Format("RecalculateAddons :: Sum of other payments {0}", otherPayments));

            decimal? electronOrderSumAvailable = collectDataVouchers.Sum(s => s.Sum * s.Count);

            // The surcharge equals the voucher total minus the remaining due. For example,
            // vouchers of 30.00 against 27.50 due add a 2.50 item at open price. Nothing is added
            // when the vouchers fall short or match exactly.
            decimal changing = electronOrderSumAvailable.Value - (order.ResultSum - otherPayments);

            if (changing > 0) //Найдена сумма добавления
            {
                Extensions.Debug(PluginContext.Log, string.Format("RecalculateAddons ::  Found change {0}. Adding additional product ", changing));
                IOrder thisOrder = operationService.GetOrderById(orderId);
                IEditSession session = operationService.CreateEditSession();
                // The surcharge goes to the first guest. If the order has no guests, null is
                // passed.
                INewOrderProductItemStub addProductStub = session.AddOrderProductItem(1,
                    GetAdditionalDishToMealVoucher(), thisOrder, thisOrder.Guests.FirstOrDefault());

                session.SetOpenPrice(changing, addProductStub, thisOrder);
                ISubmittedEntities result = Extensions.SubmitChanges(operationService, session);
                Extensions.Debug(PluginContext.Log, string.Format("Type : {0}",result.Get(addProductStub)));
                Extensions.Debug(PluginContext.Log, string.Format("Change {0} added successful", changing));
            }
        }

        /// <summary>
        ///     Called before payment item is modified but already changed on UI.
        /// </summary>
        /// <param name="order">Order the payment item was modified in.</param>
        /// <param name="paymentItem">Modified payment item.</param>
        /// <param name="cashier">Cashier who modified the payment item in the order.</param>
        /// <param name="operationService">Service that is used to modify orders, payment items etc.</param>
        /// <param name="printer">External receipt printer.</param>
        /// <param name="viewManager">Container that provides methods showing a user interface.</param>
        /// <param name="context">Plugin custom data</param>
        /// <returns>
        ///     True - to allow payment edition, False - to disallow payment edition.
        ///     If False is returned any required changes in UI like value, sum etc. must be done in this method.        
        /// </returns>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("OnPreliminaryPaymentEditing. Operation not supported.");
            // Returning false blocks the cashier from editing this payment by hand. Its sum is set
            // only from voucher records in OnPaymentAdded.
            return false;
        }

        /// <summary>
        ///     Pays an order with this payment processor.
        /// </summary>
        /// <param name="sum">Payment sum.</param>
        /// <param name="order">Order to be paid.</param>
        /// <param name="paymentItem">Payment item.</param>
        /// <param name="transactionId">Id of current payment transaction.</param>
        /// <param name="pointOfSale">Point of sale where payment is being proceeded.</param>
        /// <param name="cashier">Cashier (may differ from the cashier returned from the CollectData method).</param>
        /// <param name="operationService">Service that is used to modify orders, payment items etc.</param>
        /// <param name="printer">External receipt printer.</param>
        /// <param name="viewManager">Container that provides methods showing a user interface.</param>
        /// <param name="context">Secure container that stores payment parameters.</param>       
        /// <exception cref="PaymentActionFailedException">Thrown when payment is failed for some reason.</exception>        
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("Pay.");
            // Prepayments are refused because the vouchers are tied to a regular payment item
            // through GroupId.
            if (paymentItem.IsPrepay)
            {
                throw new PaymentActionFailedException(Language.CalnoZaPaymentProcessor_Pay_OperationCanTWorkFromPrepayments);
            }

            

            PluginContext.Log.Info(string.Format("Pay : OrderId {0} / ", order.Id));
           
           
            PluginContext.Log.Info("Try paymentSetCustomData.");
           // Only vouchers grouped under this payment item are saved, as JSON, in the payment
           // context. Other groups are saved by their own Pay calls.
           var vouchersSaved= PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id).Where(pI => pI.GroupId == null ? false : pI.GroupId == paymentItem.Id);

            #region Запись транзакции
            if (vouchersSaved.Count() > 0)
            {
                List<VoucherContext> voucherInfo = new List<VoucherContext>();
                foreach (Vouchers vouch in vouchersSaved)
                {
                    voucherInfo.Add(
                        
                        new VoucherContext()
                        {
                            Count = vouch.Count.Value,
                            EmitentCode = vouch.EmitentCode,
                            Value = vouch.Sum.Value
                        });
                }

             string json = JsonConvert.SerializeObject(voucherInfo);
             context.SetCustomData(json);
                Extensions.Debug(PluginContext.Log, json);
            }
            #endregion
           
            PluginContext.Log.Info("paymentSetCustomData finished.");

           
        }

        /// <summary>
        ///     Pays an order with this payment processor silently.
        /// </summary>
        /// <param name="sum">Payment sum.</param>
        /// <param name="order">Order to be paid.</param>
        /// <param name="paymentItem">Payment item.</param>
        /// <param name="transactionId">Id of current payment transaction.</param>
        /// <param name="pointOfSale">Point of sale where payment is being proceeded.</param>
        /// <param name="cashier">Cashier (may differ from the cashier returned from the CollectData method).</param>        
        /// <param name="printer">External receipt printer.</param>
        /// <param name="context">Secure container that stores payment parameters.</param>
        /// <exception cref="PaymentActionFailedException">Thrown when payment is failed for some reason.</exception>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("PaySilently.");

        }

        /// <summary>
        ///     Returns a payment done earlier.
        /// </summary>
        /// <param name="sum">Payment sum.</param>
        /// <param name="orderId">ID of the order that was paid.</param>
        /// <param name="paymentTypeId">ID of the payment type that was used for payment.</param>
        /// <param name="transactionId">Payment transaction id.</param>
        /// <param name="pointOfSale">Point of sale where operation is being proceeded.</param>
        /// <param name="cashier">Cashier (may differ from the cashier returned from the CollectData method).</param>        
        /// <param name="printer">External receipt printer.</param>
        /// <param name="viewManager">Container that provides methods showing a user interface.</param>
        /// <param name="context">Plugin custom data</param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var vchTrn = PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId.Value);

            // Type 1 vouchers only log and show an error. The voucher slip is still printed and
            // types 2 and 3 are still removed.
            if (vchTrn.Any(v => v.Type.Value == (int)EnumPagamentoTypology.Card))
            {
                PluginContext.Log.Error(string.Format("ReturnPayment: in  Order : {0} founded Electronic payment their can't be returned!", orderId));
                
                PluginContext.Operations.AddErrorMessage(
                    string.Format(
                        Language.CalnoZaPaymentProcessor_ReturnPayment_ReturnPaymentInOrder0FoundedElectronicPaymentTheirCanTBeReturned, orderId), PaymentSystemName);
            }
                XElement xmldoc = new XElement("doc");
                // The slip is built before the vouchers are removed, so it lists every record the
                // order has at this point.
                PluginHelpers.PrintVouchersInfo(vchTrn, ref xmldoc, true);
                RemoveAllVouchersFromOrder(PluginContext.Operations.GetOrderById(orderId.Value), viewManager);
            ReceiptSlip doc = new ReceiptSlip { Doc = xmldoc };

                if (printer != null)
                {
                    Extensions.Debug(PluginContext.Log, "Try to print.");
                    printer.Print(doc);
                    Extensions.Debug(PluginContext.Log, "Printed.");
                }
                else
                {
                    PluginContext.Log.Error("Printer not configured.");
                }

                PluginContext.Log.Info("ReturnPayment.");
        
        }

        /// <summary>
        ///     Returns a payment that does not relate to any order.
        /// </summary>
        /// <param name="sum">Payment sum.</param>
        /// <param name="orderId">ID of the order that was paid (optional parameter, may be null).</param>
        /// <param name="paymentTypeId">ID of the payment type to be returned.</param>
        /// <param name="pointOfSale">Point of sale where operation is being proceeded.</param>
        /// <param name="cashier">Cashier (may differ from the cashier returned from the CollectData method).</param>        
        /// <param name="printer">External receipt printer.</param>
        /// <param name="viewManager">Container that provides methods showing a user interface.</param>        
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            PluginContext.Log.Info("ReturnPaymentWithoutOrder. Operation not supported.");
        }

        #endregion

        #region Window UI Proxy 
        /// <summary>
        /// Событие изменения статуса
        /// </summary>
        private void OnOrderChangedOnStatusBill(IOrder order)
        {
            // Ищем внешний платеж, прикрепленный к заказу
            var payment = order.Payments.FirstOrDefault(
                (IPaymentItem p) => p.Type.Id.Equals(MealVoucherPaymentPlugin.PaymentType.Id) && p.IsExternal && !p.IsPrepay);

            // Если платеж найден, то выполняем его принятие
            if (payment != null)
            {
                // This accepts the first external voucher payment that is not a prepay.
                PluginContext.Operations.ProcessPrepay(Extensions.GetCredentials(PluginContext.Operations), order, payment);
            }

            Extensions.Debug(PluginContext.Log, string.Format(" {0} ",
                order.Status));
        }

        private void EntryPointToSearch(string text)
        {
        
            // Looks up the running terminal process by name so the keypad window can be parented
            // to its main window. SingleOrDefault throws if more than one process has this name;
            // if none is found the keypad never opens and ShowKeyPad returns an empty string.
            var process = Process.GetProcessesByName(AppProcessName).SingleOrDefault();
            if (process == null)
            {
                return;
            }

            var handle = process.MainWindowHandle;

            window = new KeypadWindow(text, false, 9)
            {
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                WindowStyle = WindowStyle.None,
                ShowActivated = true
            };
            // When the keypad closes, Close shuts down this thread's dispatcher. That ends the STA
            // thread and lets the Join in ShowKeyPad return.
            window.Closed +=
                                (sender, arg) =>
                                {
                                    this.Close();
                                };

            // The keypad is parented to the terminal's main window so that CenterOwner and Topmost
            // place it over the terminal. The handle is taken before ShowDialog, so it may still
            // be zero when SetParent runs.
            WindowHelpers.SetParent(new System.Windows.Interop.WindowInteropHelper(window).Handle, handle);

            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ShowDialog();
        }

        /// <summary>
        /// Метод открывает окно внешнего плагина для ввода pin кода
        /// </summary>
        /// <param name="text">Текст подсказка</param>
        /// <returns></returns>
        private string  ShowKeyPad(string text)
        {
        string pinToReturn = string.Empty;
        // The keypad is a WPF window, so it runs on its own STA thread. Join blocks the calling
        // thread until the window closes and its dispatcher shuts down, so by the time Result is
        // read the dialog is already finished.
        var wndwCashThread = new Thread(new ThreadStart(() =>
            {
                this.EntryPointToSearch(text);
            }))
        {
            IsBackground = true
        };
        wndwCashThread.SetApartmentState(ApartmentState.STA);
        wndwCashThread.Start();
        wndwCashThread.Join();

        // The window field is written on the keypad thread and read here after Join. It is cleared
        // afterwards so a later call cannot read the result of an earlier keypad.
        KeypadWindow keypad = this.window as KeypadWindow;
        if (keypad != null)
        {
            pinToReturn = keypad.Result;
        }

        this.window = null;
        return pinToReturn;
            
        }

   
        /// <summary>
        /// Закрытие окна выбора ПИН
        /// </summary>
        private void Close()
        {
            this.window.Close();
            this.DisposeWindow();
        }

        /// <summary>
        /// обработчик закрытия окна
        /// </summary>
        private void DisposeWindow()
        {
            if (this.window != null)
            {
                // InvokeShutdown stops the keypad thread's message loop. Interrupt then wakes that
                // thread if it is blocked, so it can exit.
                this.window.Dispatcher.InvokeShutdown();
                this.window.Dispatcher.Thread.Interrupt();
                Extensions.Debug(PluginContext.Log, "wpf window closed");
            }
        }

        #endregion
    }
}
