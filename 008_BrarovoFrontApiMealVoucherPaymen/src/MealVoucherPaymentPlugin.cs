/*
 * Registers a meal voucher payment system with the front terminal and reacts to terminal
 * notifications so that voucher data kept by PluginHelpers stays consistent with orders. The
 * constructor sets the culture, creates the plugin database, resolves the voucher product and then
 * registers the processor together with every notification handler in one CompositeDisposable that
 * Dispose releases. On the payment screen, a guest's voucher overpayment in split-by-price mode is
 * spread over the other unprocessed guests. Scanned QR codes in order edit are turned into a
 * flexible sum discount, and the voucher product is removed from orders when the order edit screen
 * opens. Session opening and closing open and close the voucher shift and print a slip of the
 * vouchers used.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Linq;
using System.Reactive.Disposables;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.MealVoucherPaymentPlugin.Properties;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using IikoWindows;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Threading;
using System.Globalization;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    /// <summary>
    /// Plugin entry point; the static members below are set in the constructor and read by the
    /// handlers and by other code through the class name.
    /// </summary>
    [PluginLicenseModuleId(21045618)]
    public sealed class MealVoucherPaymentPlugin : IFrontPlugin
    {
        // Список подписок.
        private readonly CompositeDisposable subscriptions;

        /// <summary>
        /// Open-price product resolved once in the constructor; TryEditCurrentOrder removes any
        /// order item of this product.
        /// </summary>
        public static IProduct MealVoucherProduct;

        /// <summary>
        /// A child order gets exactly one guest here (Single throws otherwise); that guest and the
        /// new order's result sum are passed on, and the voucher record of that guest is then moved
        /// from the parent order to the new one.
        /// </summary>
        private void ChildOrdersCreatedSubscribe((IOrder parentOrder, IOrder newOrder, IOperationService _, IViewManager __) obj)
        {
            PluginHelpers.ProcessChildOrderCreated(obj.parentOrder.Id, obj.newOrder.Id, obj.newOrder.Guests.Single().Id, obj.newOrder.ResultSum);
            PluginHelpers.DBVoucher.TransferGuestToNewOrder(obj.newOrder, obj.parentOrder, obj.newOrder.Guests[0].Id);
        }


        /// <summary>
        /// Saved payment screen context is dropped both when an order is closed and when it is
        /// removed, so no stale split state survives the order.
        /// </summary>
        private void OrderChangedSubscribe(EntityChangedEventArgs<IOrder> obj)
        {
            if (obj.Entity.Status == OrderStatus.Closed) {
                PluginHelpers.DeletePaymentScreenUpdateContext(obj.Entity.Id);
            }
            if (obj.EventType == EntityEventType.Removed) {
                PluginHelpers.DeletePaymentScreenUpdateContext(obj.Entity.Id);
            }
        }

        /// <summary>
        /// При разделении оплаты по сумме переносит излишек оплаты ваучером выбранного гостя
        /// на остальных необработанных гостей.
        /// </summary>
        private void PaymentScreenUpdatedSubscribe((IPaymentScreenUpdatedContext context, IViewManager viewManager) tuple)
        {
            // Context saved on the previous update for this order; null when the payment screen
            // has not been updated for it yet.
            var guestData = PluginHelpers.LoadPaymentScreenUpdateContext(tuple.context.OrderId);
            if (guestData != null) {
                if (guestData.PaymentSplitMode == PaymentSplitMode.SplitByPrice) {
                    // The selected guest changed while splitting by price, so the voucher record
                    // of the previously selected guest is deleted from the order before the new
                    // context is saved.
                    if (tuple.context.PaymentSplitSelectedGuestId != guestData.GuestId) {
                        PluginHelpers.DBVoucher.DeleteGuestFromOrder(PluginContext.Operations.GetOrderById(guestData.OrderId.Value), guestData.GuestId);
                    }
                }
            }
            // The saved result replaces guestData, so from here GuestId refers to the currently
            // stored guest.
            guestData = PluginHelpers.SavePaymentScreenUpdateContext(tuple.context);
            Extensions.Debug(PluginContext.Log, $"PaymentScreenUpdatedSubscribe :: changed to {tuple.context.PaymentSplitMode}");
            Extensions.Debug(PluginContext.Log, $"PaymentScreenUpdatedSubscribe :: changed to GuestId: {tuple.context.PaymentSplitSelectedGuestId} /  ResultSum: {guestData.ResultSum} /  eInvoice: {guestData.IsEInvoice}");
            if (guestData.PaymentSplitMode == PaymentSplitMode.SplitByPrice) {
                Extensions.Debug(PluginContext.Log, "PaymentScreenUpdatedSubscribe :: SplitByPrice started.");
                var order = PluginContext.Operations.GetOrderById(tuple.context.OrderId);
                // First throws unless the split guest list contains the stored guest.
                var selectedGuestInfo = tuple.context.PaymentSplitGuestInfos.First(info => info.GuestId == guestData.GuestId);
                // The voucher payment is recognised by its payment system key matching the
                // registered processor's key, not by the payment type itself.
                var checkedPayment = tuple.context.Payments.Where(p => p.GuestId == selectedGuestInfo.GuestId).FirstOrDefault(p => PluginContext.Operations.GetPaymentSystemKey(p.Type) == mvPayment.PaymentSystemKey);
                // Only an overpayment is redistributed, e.g. a voucher of 100 against a guest sum
                // of 70 gives diff 30.
                if (checkedPayment != null && checkedPayment.Sum > selectedGuestInfo.ResultSum) {
                    decimal diff = checkedPayment.Sum - selectedGuestInfo.ResultSum;
                    PluginContext.Operations.TryEditCurrentPaymentScreen((valueTuple) => {
                        Extensions.Debug(PluginContext.Log, "PaymentScreenUpdatedSubscribe :: TryEditCurrentPaymentScreen started.");
                        // The selected guest's sum is raised by diff so that it equals the voucher
                        // payment (70 + 30 = 100 in the example above).
                        var sums = new List<ValueTuple<Guid, decimal>>(); sums.Add(new ValueTuple<Guid, decimal>(selectedGuestInfo.GuestId.Value, selectedGuestInfo.ResultSum + diff));
                        // Guests already marked as processed keep their sums; only the other
                        // unprocessed guests absorb the overpayment.
                        var notChosenGuests = tuple.context.PaymentSplitGuestInfos.Where(x => x.GuestId != selectedGuestInfo.GuestId && !(tuple.context.PaymentSplitGuestInfos.Any(y => y.IsProcessed == true && y.GuestId == x.GuestId.Value))).ToList();
                        // Equal share rounded to cents, e.g. diff 10 over three guests gives part
                        // 3.33; with no other guests part is 0 and the loop below adds nothing.
                        decimal part = notChosenGuests.Count == 0 ? 0 : decimal.Round(diff / notChosenGuests.Count, 2, MidpointRounding.AwayFromZero);
                        // Rounding remainder, 10 − 3 × 3.33 = 0.01 in the example, which the last
                        // guest absorbs so the reductions add up to diff exactly.
                        decimal diffRound = diff - notChosenGuests.Count * part;
                        for (int i = 0; i < notChosenGuests.Count; i++) {
                            decimal sum = notChosenGuests.ToList()[i].ResultSum - part;
                            if (i == notChosenGuests.Count - 1) {
                                sum -= diffRound;
                            }
                            sums.Add(new ValueTuple<Guid, decimal>(notChosenGuests[i].GuestId.Value, sum));
                        }
                        Extensions.Debug(PluginContext.Log, "PaymentScreenUpdatedSubscribe :: TryEditCurrentPaymentScreen finished.");
                        return sums;
                    });
                }
                Extensions.Debug(PluginContext.Log, "PaymentScreenUpdatedSubscribe :: SplitByPrice finished.");
            }
        }

        /// <summary>
        /// Looked up again on every read; null when no gift certificate payment type carries the
        /// "MealVoucherPayment" system key.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetPaymentTypes().FirstOrDefault(
            pType => pType.Kind == PaymentTypeKind.GiftCertificate && PluginContext.Operations.GetPaymentSystemKey(pType) == "MealVoucherPayment");

        /// <summary>
        /// Discount type whose name equals the configured DiscountSystem setting; null disables QR
        /// code handling in OrderEditBarcodeScanned.
        /// </summary>
        public static IDiscountType DiscountType => PluginContext.Operations.GetDiscountTypes().FirstOrDefault(discountType => discountType.Name.Equals(Settings.Default.DiscountSystem));

        /// <summary>
        /// Registered processor; its PaymentSystemKey identifies voucher payments in
        /// PaymentScreenUpdatedSubscribe.
        /// </summary>
        public static MealVoucherPaymentProcessor mvPayment { get; set; }

        public MealVoucherPaymentPlugin()
        {

            var paymentTypes = (from k in PluginContext.Operations.GetPaymentTypes() where (k.Kind == PaymentTypeKind.GiftCertificate) && (PluginContext.Operations.GetPaymentSystemKey(k) == "MealVoucherPayment") select k).Where(pType => pType.Kind == PaymentTypeKind.GiftCertificate && PluginContext.Operations.GetPaymentSystemKey(pType) == "MealVoucherPayment");
            // More than one matching payment type is a configuration error: a message is shown,
            // the plugin is shut down and registration is aborted by the exception.
            if (paymentTypes.Count() > 1)
            {
                PluginContext.Operations.AddErrorMessage(Resources.Language.PluginConfiguredTwiceOrMorePleaseDeleteOther, "MealVoucher Payment");
                PluginContext.Shutdown(Resources.Language.PluginConfiguredTwiceOrMore);
                throw new PaymentSystemRegistrationException(Resources.Language.PluginConfiguredTwiceOrMore, new object[0]);
            }
            // Setup culture
            var c = PluginContext.Operations.GetHostTerminalSettings().Culture;
            // Both the current thread and the default for new threads get the terminal culture, so
            // localized resources and formatting match the terminal.
            Thread.CurrentThread.CurrentUICulture = c;
            Thread.CurrentThread.CurrentCulture = c;
            CultureInfo.DefaultThreadCurrentUICulture = c;
            CultureInfo.DefaultThreadCurrentCulture = c;

            // Database setup and the UI dispatcher come before the processor and subscriptions,
            // which may use them.
            SQL40.Initialize();
            // Create DB for plugin
            MealVoucher.CreateDB();
            IikoWindows.Helpers.InitializeUiDispatcher();

            PluginContext.Log.Info($"Load configuration...");
            PluginContext.Log.Info($"Configuration loaded");

            // Регистрация платёжной системы
            mvPayment = new MealVoucherPaymentProcessor();
            
            try
            {
                // Any failure to resolve the voucher product shuts the plugin down and returns
                // before anything is registered or subscribed.
                MealVoucherProduct = PluginHelpers.GetAdditionalDishToMealVoucher();
            }
            catch
            {
                PluginContext.Operations.AddErrorMessage(string.Format(Resources.Language.Product0WithOpenPriceNotConfiguredDonTForgetCreateThisProductAndWriteIntoConfigurationFile, Settings.Default.ProductNumber), "MealVoucher Payment");
                PluginContext.Log.Error("MealVoucher : Product \"" + Settings.Default.ProductNumber + "\" with open price not configured. ");
                PluginContext.Shutdown("MealVoucher : Product \"" + Settings.Default.ProductNumber + "\" with open price not configured. ");
                return;
            }
            try
            {

                // ShowInNonFiscal chooses which fiscal group the payment system is registered in.
                FiscalPaymentTypeGroup fiscalTypeOption = Settings.Default.ShowInNonFiscal ? FiscalPaymentTypeGroup.NonFiscal : FiscalPaymentTypeGroup.Fiscal;
                PluginContext.Log.Info($"FiscalPaymentTypeGroup  = ({Settings.Default.ShowInNonFiscal}):: {fiscalTypeOption.ToString()}");

                // Registration and every subscription go into one collection so that Dispose can
                // release them together.
                subscriptions = new CompositeDisposable
                {
                    PluginContext.Operations.RegisterPaymentSystem(mvPayment, false, fiscalTypeOption),
                    PluginContext.Notifications.CafeSessionOpening.Subscribe(CafeSessionOpening),
                    PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing),
                    PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen),
                    PluginContext.Notifications.PaymentScreenUpdated.Subscribe(PaymentScreenUpdatedSubscribe),
                    PluginContext.Notifications.OrderEditBarcodeScanned.Subscribe(OrderEditBarcodeScanned),
                    PluginContext.Notifications.ScreenChanged.Subscribe(ScreenChangedSubscribe),
                    PluginContext.Notifications.CurrentCultureChanged.Subscribe(x =>
                    {
                        // Item1 is applied as the formatting culture and Item2 as the UI culture,
                        // for the current thread and as thread defaults.
                        CultureInfo.CurrentCulture = x.Item1;
                        CultureInfo.CurrentUICulture = x.Item2;
                        CultureInfo.DefaultThreadCurrentCulture = x.Item1;
                        CultureInfo.DefaultThreadCurrentUICulture = x.Item2;
                    }),
                    PluginContext.Notifications.OrderChanged.Subscribe(OrderChangedSubscribe),
                    PluginContext.Notifications.ChildOrderCreated.Subscribe(ChildOrdersCreatedSubscribe),
                };
                PluginContext.Log.Info($"{mvPayment.PaymentSystemName} registred.");
                PluginContext.Log.Info($"Subscribtions finished");
                PluginContext.Log.Info($"MealVoucher Payment initialized.");
            }
            catch (LicenseRestrictionException ex)
            {
                // On a license restriction the plugin stays loaded but without the registration
                // and subscriptions that had not been created.
                PluginContext.Log.Warn(ex.Message);

                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.Warn($"Payment system '{mvPayment.PaymentSystemKey}': '{mvPayment.PaymentSystemName}' wasn't registered. Reason: {ex.Message}");
                return;
            }
            // PaymentType may still be null here, in which case the id is logged as empty.
            PluginContext.Log.Info(String.Format("Payment system \'{0}\': \'{1}\' {2} was successfully registered on server.",
                                         mvPayment.PaymentSystemKey,
                                         mvPayment.PaymentSystemName,
                                         PaymentType?.Id
                                            ));
        }

        public void Dispose()
        {
            // subscriptions is null when the constructor returned early, so only a fully started
            // plugin releases subscriptions.
            if (!(subscriptions is null)) {
                foreach (var s in subscriptions) {
                    s?.Dispose();
                }
            }
            // The UI dispatcher started in the constructor is shut down after the subscriptions
            // are released.
            IikoWindows.Helpers.ShutdownUiDispatcher();

            PluginContext.Log.Info("MealVoucher Payment finished.");
        }


        private void CafeSessionClosing((IReceiptPrinter ReceiptPrinter, IViewManager ViewManager) obj)
        {
            // Without a shift from OpeShifts there is nothing to print or close.
            if (PluginHelpers.DBVoucher.OpeShifts() is null) {
                return;
            }
            if (!(obj.ReceiptPrinter is null)) {
                // The slip lists the vouchers used in the current shift, found by the shift id; it
                // is printed only when a printer is supplied, while the shift is closed either
                // way.
                var slip = new Brarovo.Front.Api.Data.Cheques.ReceiptSlip {
                    Doc = PluginHelpers.PrintUsedVouchersInSession(obj.ReceiptPrinter, PluginHelpers.DBVoucher.OpeShifts().Id, true)
                };
                obj.ReceiptPrinter.Print(slip);
            }
            PluginHelpers.DBVoucher.CloseShift();
            Guid terminalId = PluginContext.Operations.GetHostTerminal().Id;
            // Saved payment screen contexts are cleared only for orders last changed on this
            // terminal.
            foreach (var order in PluginContext.Operations.GetOrders(true, false).Where(ltId => ltId.LastChangedTerminalId == terminalId)) {
                PluginHelpers.DeletePaymentScreenUpdateContext(order.Id);
            }

        }

        private void CafeSessionOpening((IReceiptPrinter printer, IViewManager viewManager) obj)
        {

            // The returned shift is not used; only the call itself matters when the session opens.
            PluginHelpers.DBVoucher.OpeShifts();

        }

        private void NavigatingToPaymentScreen((IOrder Order, IPointOfSale PointOfSale, IOperationService OperationService, IViewManager VieswManager, INavigatingToPaymentScreenOperationContext OperationContext) x)
        {

        }

        /// <summary>
        /// Listens for barcodes in order edit screen
        /// </summary>
        private bool OrderEditBarcodeScanned((string barcode, IOrder order, IOperationService operationService, IViewManager viewManager) obj)
        {

            // Stays false on all paths that reach the end, including errors; only an empty barcode
            // returns true.
            bool withoutParsing = false;
            // Without the configured discount type no QR code can be applied, so the scan is only
            // logged.
            if (!(DiscountType is null)) {
                try {
                    Extensions.Debug(PluginContext.Log, obj.barcode);
                    if (string.IsNullOrEmpty(obj.barcode)) {
                        PluginContext.Operations.AddErrorMessage(Resources.Language.QSavePaymentPlugin_OrderEditBarcodeScanned_NothingToRead, "Brarovo.Front.Api.MealVoucherPlugin");
                        // Нечего сканировать 
                        return true;
                    }
                    string QrText = obj.barcode;
                    // Missing outer braces are added so a scan of a:1 becomes {a:1} before JSON
                    // parsing.
                    if (!QrText.StartsWith("{")) {
                        QrText = "{" + QrText;
                    }
                    if (!QrText.EndsWith("}")) {
                        QrText += "}";
                    }
                    Extensions.Debug(PluginContext.Log, QrText);
                    if (QrText == string.Empty) {
                        return withoutParsing;
                    }

                    // A text that is not valid JSON ends in the JsonException handler, which only
                    // writes a debug log and shows no popup.
                    QRCodeClass codeClass = JsonConvert.DeserializeObject<QRCodeClass>(QrText);
                    // проверка не использовался ли QR код
                    if (PluginHelpers.DBVoucher.GetChangeInOrder(obj.order, codeClass) == true) {
                        throw new ArgumentException(Resources.Language.ChangeFromOrderCanTBeAddedThisDiscountAddedInOtherOrder);
                    }
                    // опредение не истек ли QR код
                    if (codeClass.BeforeAt <= DateTime.Now) {
                        throw new ArgumentException(Resources.Language.ChangeFromOrderCanTBeAddedDateExpiried);
                    }
                    // и проверка что бы "Сдача" не была нулевой
                    if (codeClass.Change <= 0) {
                        throw new ArgumentException(Resources.Language.ChangeFromOrderCanTBeAddedChangeCanTBeLess0);
                    }

                    // Перечисление по заказу
                    obj.operationService.AddFlexibleSumDiscount(codeClass.Change, DiscountType,
                            PluginContext.Operations.TryGetOrderById(obj.order.Id), Extensions.GetCredentials(obj.operationService));

                    PluginHelpers.DBVoucher.AddChangeToOrder(obj.order, codeClass);

                    PluginContext.Log.Info(string.Format(Resources.Language.ChangeFromOrder0SuccessfulAddedTo1,
                                                 codeClass.OrderId, obj.order.Id));
                }
                catch (JsonException ex) {
                    Extensions.Debug(PluginContext.Log, ex);
                }
                catch (Exception ex) {
                    PluginContext.Log.Error("OrderEditBarcodeScanned :: Error description started.");
                    Extensions.Debug(PluginContext.Log, ex);
                    obj.viewManager.ShowErrorPopup(ex.Message);
                    PluginContext.Log.Error("OrderEditBarcodeScanned :: Error description finished.");
                }
            }
            else {
                PluginContext.Log.Warn("MealVoucher discount not configured.");
            }
            return withoutParsing;
        }

        /// <summary>
        /// Only the order edit screen triggers removal of the voucher product.
        /// </summary>
        private void ScreenChangedSubscribe(IScreen screen) {
            if (screen is IOrderEditScreen) {
                PluginContext.Operations.TryEditCurrentOrder(x => TryEditCurrentOrder(x.Item1, x.Item2, x.Item3));
            }
        }

        private void TryEditCurrentOrder(IOrder order, IOperationService operationService, IViewManager viewManager) {
            var currentOrder = operationService.GetOrderById(order.Id);
            // Only non-deleted dish items are considered; the loop then skips every product other
            // than MealVoucherProduct.
            var unwantedProducts = currentOrder?.Items?.Where(x => !x.Deleted).OfType<IOrderProductItem>()?.Where(p => p.Product.Type == ProductType.Dish);
            foreach (var product in unwantedProducts) {
                if (product.Product.Id != MealVoucherProduct.Id) {
                    continue;
                }
                // Each matching item gets its own edit session, submitted at the end of its
                // iteration.
                var editSession = operationService.CreateEditSession();
                Extensions.Debug(PluginContext.Log, "TryEditCurrentOrder :: Find " + product.Product.Name);
                // An item that is only added can be deleted directly; other items go through a
                // removal type.
                if (product.Status == OrderItemStatus.Added) {
                    // Delete a product from an order.
                    editSession.DeleteOrderItem(operationService.GetOrderById(order.Id), product);
                    Extensions.Debug(PluginContext.Log, $"TryEditCurrentOrder ::  OrderId : {order.Id} delete {product.Product.Id} {product.Product.Name}");
                }
                else {
                    // Printed items are removed with the first active removal type that has no
                    // write-off; without one the item is left in the order.
                    IRemovalType removalType = operationService.GetActiveRemovalTypes().FirstOrDefault(s => s.WriteoffType == WriteoffType.None);
                    if (removalType is null) {
                        Extensions.Debug(PluginContext.Log, $"TryEditCurrentOrder ::  OrderId : {order.Id} no active removal type without write-off.");
                        continue;
                    }
                    if (removalType.WriteoffType.Equals(WriteoffType.None)) {
                        editSession.DeletePrintedOrderItems(
                            string.Empty,
                            WriteoffOptions.WithoutWriteoff(removalType),
                            operationService.GetOrderById(order.Id),
                            new List<IOrderRootItem> { product });
                    }
                    else {
                        throw new NotSupportedException($"TryEditCurrentOrder :: Write-off type '{removalType.WriteoffType}' is not supported.");
                    }
                    Extensions.Debug(PluginContext.Log, $"RecalculateAddons ::  OrderId : {order.Id} delete (D) {product.Product.Id} {product.Product.Name}");
                }
                // Changes are submitted only when the session actually recorded a deletion.
                if (editSession.HasChanges) {
                    Extensions.SubmitChanges(operationService, editSession);
                }
            }
            // Voucher data for the order is deleted after the loop, whether or not any item was
            // removed.
            PluginHelpers.DBVoucher.DeleteOrder(order);
        }
    }

}
