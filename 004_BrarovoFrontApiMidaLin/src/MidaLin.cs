/*
 * Adds a bonus-card payment type to the front application: a plugin registers a payment processor,
 * starts background timers and a report menu button, and on disposal releases everything in
 * reverse order. During payment collection the cashier picks one of two actions. The pay action
 * reads a card track or a typed number plus a PIN and keeps it as rollback data, which Pay later
 * charges. The accrual action stores a bonus item keyed by order id and ends the payment step.
 * When an order becomes Deleted, the notifier looks that item up and asks OperationDriver to
 * refund the points. Card and WPF windows run on separate STA threads, and storage is reached
 * through the StorageManager singleton.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Brarovo.Front.Api.MidaLin.Storage;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;
using String = System.String;

namespace Brarovo.Front.Api.MidaLin
{
    /// <summary>
    /// Watches order change notifications and reacts once to each order that turns Deleted after
    /// the notifier is created; it owns the Rx subscription and releases it in Dispose.
    /// </summary>
    internal sealed class OrderStatusChangeNotifier : IDisposable
    {
        private const string paymentSystemName = "Garrara Payment";

        public OrderStatusChangeNotifier()
        {
            // This snapshot is taken before subscribing, so orders already Deleted at start-up go
            // into the set and a later change event for them is not handled as a new deletion.
            IReadOnlyList<IOrder> existingOrders = PluginContext.Operations.GetOrders(false, false);

            HashSet<Guid> deletedOrderIds = existingOrders.Where(o => o.Status == OrderStatus.Deleted)
                .Select(o => o.Id)
                .ToHashSet();

            // Where runs before Do, so an order passes only on its first Deleted event; Do then
            // records its id, and any later event for the same order is filtered out.
            subscription = PluginContext.Notifications.OrderChanged
               .Select(e => e.Entity)
               .Where(o => o.Status == OrderStatus.Deleted && !deletedOrderIds.Contains(o.Id))
               .Do(o => deletedOrderIds.Add(o.Id))
               .Subscribe(OnOrderDeleted);
        }

        private void OnOrderDeleted(IOrder order)
        {
            // Only orders that got an accrual item from CollectData have a stored item; any other
            // deleted order finds null here.
            var bonusItem = StorageManager.Instance.TryGetBonusItemById(order.Id);

            // Returns for a missing item and also for one whose IsProcessed is false, so only
            // items marked processed reach the refund call below.
            if (bonusItem == null || !bonusItem.IsProcessed)
            {
                return;
            }

            PluginContext.Log.InfoFormat("Unprocessed: {0}, {1}, {2}", bonusItem.OrderId, bonusItem.Sum,
                CardUtils.MaskCardTrack(bonusItem.Card));

            // The result carries status.code, status.description and chequeMessage; the code
            // decides below whether the stored item is retired.
            var result = OperationDriver.RefundPoints(order, bonusItem);
            PluginContext.Log.Info($" status ({result.status.code})");
            PluginContext.Log.Info(" chequeMessage (" + result.chequeMessage + ")");
            // Only code 0 shows the five-second success notice.
            if (result.status.code == 0)
            {
                PluginContext.Operations.AddNotificationMessage(
                    $"Возврат Аэрофлот-бонусов для карты {CardUtils.MaskCardTrack(bonusItem.Card)} успешно выполнен.",
                    paymentSystemName, TimeSpan.FromSeconds(5));
            }

            // Codes 0, -1 and 996 all end the item: a report line is written with the flags false,
            // true and the item is removed from storage. Any other code keeps the item, logs a
            // warning and shows an error for one minute.
            if (result.status.code == 0 || result.status.code == -1 || result.status.code == 996)
            {
                StorageManager.Instance.AddReportItem(CardUtils.MaskCardTrack(bonusItem.Card), order.Number, false, true,
                    bonusItem.Sum);
                StorageManager.Instance.RemoveBonusItem(bonusItem.OrderId);
            }
            else
            {
                PluginContext.Log.WarnFormat("Can't refund bonus for order {0}: '{1}'", order.Id,
                    result.status.description);
                PluginContext.Operations.AddErrorMessage(
                    $"Ошибка при возврате Аэрофлот-бонусов: '{result.status.description}'",
                    paymentSystemName, TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>
        /// Stops the deletion handling; the plugin disposes this notifier through its subscription
        /// stack.
        /// </summary>
        public void Dispose()
        {
            subscription.Dispose();
        }

        private readonly IDisposable subscription;
    }

    /// <summary>
    /// Holds card data gathered in CollectData; it is Serializable because it is handed to
    /// context.SetRollbackData and read back with GetRollbackData in Pay.
    /// </summary>
    [Serializable]
    public class PayInfo
    {
        /// <summary>
        /// Set only on the pay path after the PIN prompt, or to the fixed test PIN in test mode; it
        /// stays null otherwise.
        /// </summary>
        public string Pin;

        public string Card;

        /// <summary>
        /// Name and Surname come from the card track or from the test settings. They stay null when
        /// the number was typed, which is why CollectData substitutes empty strings.
        /// </summary>
        public string Name;

        public string Surname;

/// <summary>
/// Every branch that builds a PayInfo generates a new Guid here.
/// </summary>
public Guid OrigTransId;
    }


    /// <summary>
    /// Implements the payment-processor contract: silent and return operations are refused,
    /// CollectData gathers the card and Pay charges it. As a MarshalByRefObject it can be called
    /// through a proxy across an application domain boundary.
    /// </summary>
    internal sealed class GarraraPaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        private const string paymentSystemKey = "GarraraPayment";
        private const string paymentSystemName = "Garrara Payment";

        /// <summary>
        /// These are the values offered by the chooser in CollectData; None has no label and is not
        /// offered.
        /// </summary>
        private enum SelectedActions
        {
            None,
            CreditBonus,
            DebitBonus
        }

        /// <summary>
        /// Returning null gives the remote object an unlimited lease, so the host's proxy does not
        /// expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string PaymentSystemKey
        {
            get { return paymentSystemKey; }
        }

        public string PaymentSystemName
        {
            get { return paymentSystemName; }
        }

        /// <summary>
        /// These are the labels shown to the cashier: CreditBonus is the pay-with-bonuses entry and
        /// DebitBonus the accrue-bonuses entry.
        /// </summary>
        private static readonly Dictionary<SelectedActions, string> ActionsToString = new Dictionary<SelectedActions, string>
        {
            {SelectedActions.CreditBonus, "Оплатить бонусами"},
            {SelectedActions.DebitBonus, "Начислить бонусы"},
        };

        /// <summary>
        /// Never offers silent payment; each silent entry point below throws NotSupportedException.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs before Pay: it validates settings and asks for the action. It then either stores
        /// card data for Pay, or records an accrual and stops the payment step.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.InfoFormat("Collect data for order ({0})", orderId);

            // Fails before any dialog is shown if a required setting is empty.
            CheckSettings();

            var action = viewManager.ShowChooserPopup("Аэрофлот бонус", ActionsToString.Keys.ToList(),
                k => ActionsToString[k]);

            if (action == SelectedActions.CreditBonus)
            {
                // Passing true requests the PIN prompt; the resulting PayInfo becomes rollback
                // data that Pay reads back.
                var payInfo = GetCardExec(true, viewManager);
                context.SetRollbackData(payInfo);
            }
            else if (action == SelectedActions.DebitBonus)
            {
                var payInfo = GetCardExec(false, viewManager);
                // The accrual is only recorded here, keyed by order id; OrderStatusChangeNotifier
                // looks the item up by the same id when the order is deleted.
                StorageManager.Instance.AddBonusItem(orderId, payInfo.Card, payInfo.Name ?? string.Empty,
                    payInfo.Surname ?? string.Empty, payInfo.OrigTransId);

                PluginContext.Operations.AddNotificationMessage(
                    $"При оплате на карту {CardUtils.MaskCardTrack(payInfo.Card)} будут начислены бонусы",
                    PaymentSystemName, TimeSpan.FromSeconds(5));
                // Thrown after the item is saved and the notice shown, so the accrual choice
                // leaves through the cancellation path while the stored item remains.
                throw new PaymentActionCancelledException();
            }
            else
            {
                // Any other chooser result, including None, fails with a request to choose another
                // payment type.
                throw new PaymentActionFailedException("Выберите другой тип оплаты!");
            }
        }

        /// <summary>
        /// Checks the settings in a fixed order and stops at the first empty one, logging and
        /// throwing with its name. It checks only for empty values, not whether they work.
        /// </summary>
        private static void CheckSettings()
        {
            if (string.IsNullOrEmpty(Properties.Settings.Default.PartnerID))
            {
                PluginContext.Log.Error("No PartnerID configured.");
                throw new PaymentActionFailedException("No PartnerID configured.");
            }

            if (string.IsNullOrEmpty(Properties.Settings.Default.Location))
            {
                PluginContext.Log.Error("No Location configured.");
                throw new PaymentActionFailedException("No Location configured.");
            }

            if (string.IsNullOrEmpty(Properties.Settings.Default.Term))
            {
                PluginContext.Log.Error("No Term configured.");
                throw new PaymentActionFailedException("No Term configured.");
            }

            if (string.IsNullOrEmpty(Properties.Settings.Default.ServiceURL))
            {
                PluginContext.Log.Error("No URL configured.");
                throw new PaymentActionFailedException("No URL configured.");
            }

            if (string.IsNullOrEmpty(Properties.Settings.Default.Certificate))
            {
                PluginContext.Log.Error("No Certificate configured.");
                throw new PaymentActionFailedException("No Certificate configured.");
            }

            if (string.IsNullOrEmpty(Properties.Settings.Default.CertificatePassword))
            {
                PluginContext.Log.Error("No CertificatePassword configured.");
                throw new PaymentActionFailedException("No CertificatePassword configured.");
            }
        }

        /// <summary>
        /// Returns card data for either action; isPayment only controls whether a PIN is asked for.
        /// </summary>
        private static PayInfo GetCardExec(bool isPayment, IViewManager viewManager)
        {             

            // Test mode skips the card window and the PIN prompt entirely, using card data from
            // settings and the fixed PIN.
            if (Properties.Settings.Default.TestMode)
            {
                var cards = new List<int> {1, 2};

                // The options are the integers 1 and 2, shown as "#1" and "#2"; any other returned
                // value falls to the default branch.
                var selectCard = viewManager.ShowChooserPopup("Тестовые карты", cards, i => $"#{i}", -1);

                switch (selectCard)
                {
                    case 1:
                        return new PayInfo
                        {
                            Card = Properties.Settings.Default.User1Card,
                            Name = Properties.Settings.Default.User1Name,
                            Surname = Properties.Settings.Default.User1Surname,
                            Pin = "0000",
                            OrigTransId = Guid.NewGuid()
                        };
                    case 2:
                        return new PayInfo
                        {
                            Card = Properties.Settings.Default.User2Card,
                            Name = Properties.Settings.Default.User2Name,
                            Surname = Properties.Settings.Default.User2Surname,
                            Pin = "0000",
                            OrigTransId = Guid.NewGuid()
                        };
                    default:
                        throw new PaymentActionFailedException("Карта не распознана.");
                }
            }

            // Blocks until the card window closes, then yields either a swiped track or a request
            // to type the number instead.
            var (track, switchToCardInput) = ShowMessage(isPayment);

            PayInfo payInfo;

            if (switchToCardInput)
            {
                var result = viewManager.ShowExtendedInputDialog("Аэрофлот бонус", "Введите номер карты",
                    new ExtendedInputDialogSettings {NumericInputMode = NumericInputMode.Standard, TabTitleNumericString = "Введите номер"}) as Data.View.StringInputDialogResult;
                // The as-cast gives null both when the dialog returns null and when it returns
                // another result type; both end as a cancellation.
                if(result == null)
                {
                    throw new PaymentActionCancelledException();
                }
                // A typed number carries no name data, so only Card and OrigTransId are filled.
                payInfo = GetPaymentInfoByTrack(null, result.Result);
            }
            else
            {
                // The window closed without a track and without the switch, so there is nothing to
                // read.
                if (String.IsNullOrEmpty(track))
                {
                    throw new PaymentActionFailedException("Карта не распознана.");
                }
                payInfo = GetPaymentInfoByTrack(track, null);
            }

            // Only the pay path needs the PIN; the accrual path returns without it.
            if (isPayment)
            {
                var result = viewManager.ShowInputDialog("Введите ПИН код.", InputDialogTypes.PinCode) as Data.View.NumberInputDialogResult;
                if (result == null)
                {
                    // A null or non-numeric result counts as a missing PIN and fails the payment
                    // instead of cancelling it.
                    throw new PaymentActionFailedException("Не введен ПИН код.");
                }

                // The dialog gives the PIN as a number, which drops leading zeros; PINs have four
                // digits (as the test cards' "0000"), so a typed "0123" is sent as "0123".
                payInfo.Pin = result.Number.ToString("0000");
            }

            return payInfo;
        }

        /// <summary>
        /// Runs the card window on its own STA thread, because WPF windows require one, and returns
        /// its Track and SwitchToCardInput once the window closes.
        /// </summary>
        private static (string, bool) ShowMessage(bool isPayment)
        {
            string track = null;
            bool switchToCardInput = false;

            // The lambda writes the captured locals; the Join below makes those writes visible to
            // this thread before they are returned.
            var thread = new Thread((() =>
            {
                var window = new CardWindow("Прокатайте карту.", isPayment) {AllowsTransparency = true};
                window.ShowDialog();

                track = window.Track;
                switchToCardInput = window.SwitchToCardInput;
            }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The calling thread stays blocked for as long as the modal window is open.
            thread.Join();
            return (track, switchToCardInput);
        }

        /// <summary>
        /// Neither this hook nor OnPaymentDeleting does any work; charging happens only in Pay.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Charges the whole order with the card data stored by CollectData, prints the returned
        /// slip text and records a report line.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.InfoFormat("Pay {0}", sum);
            PluginContext.Log.InfoFormat("Garrara sum = '{0}' Order Sum = {1}", sum, order.ResultSum);

            // Exact equality is required. For a 1500.00 order, a 1000.00 bonus payment fails, so
            // bonuses can only cover the full order sum.
            if (order.ResultSum != sum)
            {
                PluginContext.Log.Error("Сумма Аэрофлот бонус не равна сумме заказа!");
                throw new PaymentActionFailedException("Сумма Аэрофлот бонус не равна сумме заказа!");
            }

            // Reads the PayInfo that CollectData stored on the pay path.
            var payInfo = context.GetRollbackData<PayInfo>();

            var chequeMessage = OperationDriver.Pay(sum, payInfo.Card, payInfo.Name, payInfo.Surname, payInfo.Pin, order);

            // With an empty message no slip is printed and the cashier gets a 30-second warning;
            // the report line below is still written.
            if (String.IsNullOrEmpty(chequeMessage))
            {
                PluginContext.Operations.AddWarningMessage(
                    "Произошла сетевая ошибка при оплате Аэрофлот-бонусом online. Она будет автоматически проведена позднее.",
                    paymentSystemName, TimeSpan.FromSeconds(30));
            }
            else
            {
                // The message becomes one centred element with formatter="split" inside a doc
                // root, the same doc layout that PrintReport builds.
                var chequeXml = new XElement("center", chequeMessage);
                chequeXml.SetAttributeValue("formatter", "split");
                var cheque = new ReceiptSlip { Doc = new XElement("doc", chequeXml) };
                printer.Print(cheque);
            }

            // Written in both branches with the flags true, false; the masked card is also
            // attached to the payment for reports.
            StorageManager.Instance.AddReportItem(CardUtils.MaskCardTrack(payInfo.Card), order.Number, true, false, sum);
            context.SetInfoForReports(CardUtils.MaskCardTrack(payInfo.Card), PaymentSystemName);
        }

        private static IOrder GetOrderSafe(Guid? orderId)
        {
            return orderId == null ? null : PluginContext.Operations.TryGetOrderById(orderId.Value);
        }

        /// <summary>
        /// Delegates to ReturnPayment, so an emergency cancel fails with the same message.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Every return is refused with an error that names the payment system.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new PaymentActionFailedException(String.Format("Возврат оплаты «{0}» невозможен.", PaymentSystemName));
        }

        /// <summary>
        /// Always allows preliminary payment editing.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return true;
        }

        /// <summary>
        /// Disposes the held subscriptions newest first, emptying the stack.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }

        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        /// <summary>
        /// Builds a PayInfo either from a typed number, when the track is empty, or by slicing
        /// fixed positions of a swiped track.
        /// </summary>
        private static PayInfo GetPaymentInfoByTrack(string track, string card)
        {
            if (string.IsNullOrEmpty(track))
            {
                return new PayInfo
                {
                    Card = card,
OrigTransId = Guid.NewGuid()
                };
            }


            // The name field is the 26 characters starting at index 22, trimmed. A track shorter
            // than 48 characters makes Substring throw ArgumentOutOfRangeException instead of the
            // recognition error.
            string nameStr = track.Substring(22, 26).Trim();
            // The slash splits surname from name: "SURNAME/NAME" gives Surname "SURNAME" and Name
            // "NAME". Without a slash, the card is rejected.
            int index = nameStr.IndexOf("/", StringComparison.Ordinal);
            if (index < 0)
            {
                throw new PaymentActionFailedException("Карта не распознана.");
            }
            PayInfo result = new PayInfo
            {
                Card = track.Substring(6, Properties.Settings.Default.CardLength),
                Surname = nameStr.Substring(0, index),
                Name = nameStr.Substring(index + 1, nameStr.Length - index - 1),
OrigTransId = Guid.NewGuid()
            };
            // A name that contains "6F" is rejected as unrecognised.
            if (result.Name.IndexOf("6F", StringComparison.Ordinal) != -1)
            {
                throw new PaymentActionFailedException("Карта не распознана.");
            }

            return result;
        }
    }

    /// <summary>
    /// Plugin entry point: registers the processor and starts background work. On Dispose it stops
    /// its own UI thread, releases everything in reverse order and closes storage.
    /// </summary>
    [PluginLicenseModuleId(21013108)]
    public class GarraraPaymentPlugin : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Holds every registration and subscription made in the constructor. Popping releases them
        /// in reverse order of creation, so the payment system registration, pushed first, is
        /// released last.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public void Dispose()
        {
            // The UI thread started by InitializeUiDispatcher is stopped before the subscriptions
            // are released.
            ShutdownUiDispatcher();

            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }

            // Storage is closed only after every timer, notifier and registration has been
            // disposed.
            StorageManager.Instance.Close();
        }

        public GarraraPaymentPlugin()
        {
            var processor = new GarraraPaymentProcessor();

            PluginContext.Log.Info("Garrara Payment Type Initialization started.");
            // Registration must succeed before anything else is started. On a licence or
            // registration failure the plugin shuts itself down and returns with nothing else
            // created.
            try
            {
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(processor));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                PluginContext.Shutdown("Not inited");
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat(
                    "Payment system '{0}': '{1}' wasn't registered. Reason: {2}", processor.PaymentSystemKey,
                    processor.PaymentSystemName, ex.Message);

                // Plugin was stopped and will not be able to process payments.
                PluginContext.Shutdown("Not inited");
                return;
            }

            // Makes sure a WPF Application exists before the notifiers and timers start.
            InitializeUiDispatcher();

            // Restores queued reverse transactions before the timer that calls ReverseFromQueue is
            // created.
            OperationDriver.RestoreReverseTransactionsQuere();

            // The processor is pushed after its registration, so on Dispose it is disposed before
            // the registration is released.
            subscriptions.Push(processor);
            subscriptions.Push(new ChequePrinterHelper());
            subscriptions.Push(new OrderStatusChangeNotifier());

            subscriptions.Push(PluginContext.Notifications.CafeSessionClosing
                .Subscribe(CafeSessionClosing));
            // A timer with zero due time fires at once and then every BatchTimeSeconds; with a
            // value of 60 it runs at 0, 60 and 120 seconds, and so on.
            subscriptions.Push(Observable
                .Timer(TimeSpan.Zero, TimeSpan.FromSeconds(Properties.Settings.Default.BatchTimeSeconds))
                .Subscribe(t => OperationDriver.ProcessOfflineBatch()));
            // Same pattern for ReverseFromQueue with its own ReverseTimeSeconds period; the two
            // timers run independently.
            subscriptions.Push(Observable
                .Timer(TimeSpan.Zero, TimeSpan.FromSeconds(Properties.Settings.Default.ReverseTimeSeconds))
                .Subscribe(t => OperationDriver.ReverseFromQueue()));

            // The menu callback supplies a pair: Item2 is passed as the printer and Item1 as the
            // view manager.
            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Аэрофлот-бонус: отчёт",
                x => PrintReport(x.Item2, x.Item1)));
        }

        /// <summary>
        /// Prints the report before clearing storage; clearing first would print an empty report.
        /// </summary>
        private void CafeSessionClosing((IReceiptPrinter printer, IViewManager viewManager) arg)
        {
            PrintReport(arg.printer, arg.viewManager);
            StorageManager.Instance.ClearAll();
        }

        /// <summary>
        /// Builds a receipt document from every stored transaction and prints it; it clears nothing
        /// itself.
        /// </summary>
        private static void PrintReport(IReceiptPrinter printer, IViewManager viewManager)
        {
            viewManager.ChangeProgressBarMessage("Печать отчёта Аэрофлот-Бонус");

            var document = new XElement("doc");
            document.Add(new XElement("center", "Отчёт Аэрофлот-Бонус"));
            document.Add(new XElement("center", DateTime.Now.ToString("G", CultureInfo.CurrentUICulture)));

            document.Add(new XElement("np"));

            // Each transaction adds a separator and six label/value pairs. IsCredit chooses
            // payment versus accrual, and IsRefund chooses cancelled versus completed.
            foreach (var item in StorageManager.Instance.GetAllTransactions())
            {
                document.Add(new XElement("np"));
                document.Add(new XElement("pair", "Заказ", item.OrderNumber.ToString()));
                document.Add(new XElement("pair", "Сумма", item.Sum.ToString("N2", CultureInfo.CurrentUICulture)));
                document.Add(new XElement("pair", "Карта", item.Card));
                document.Add(new XElement("pair", "Тип", item.IsCredit ? "Оплата" : "Начисление"));
                document.Add(new XElement("pair", "Статус", item.IsRefund ? "Отменен" : "Проведен"));
                document.Add(new XElement("pair", "Дата", item.Time.ToString("G", CultureInfo.CurrentUICulture)));
            }

            document.Add(new XElement("np"));
            document.Add(new XElement("np"));

            var cheque = new ReceiptSlip { Doc = document };
            printer.Print(cheque);
            PluginContext.Log.Info("Report printed");
        }

        /// <summary>
        /// Creates a WPF Application on a dedicated STA thread only when the process has none, and
        /// blocks until its dispatcher is running.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            // In this case ownedUiDispatcher stays null.
            if (Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the application alive after its windows close; it
                    // ends only when ShutdownUiDispatcher shuts down its dispatcher.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    // Startup is raised from inside Run. The handler records the dispatcher,
                    // releases the waiting constructor and unsubscribes itself.
                    startupHandler = (s, e) =>
                    {
                        ownedUiDispatcher = app.Dispatcher;
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                // Waits so that ownedUiDispatcher is set before the constructor continues; the
                // event is disposed only after Set has been called.
                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// Null when the host owns the Application, or after shutdown; being static, it is shared
        /// by all plugin instances.
        /// </summary>
        private static System.Windows.Threading.Dispatcher ownedUiDispatcher;

        /// <summary>
        /// Only the dispatcher created by InitializeUiDispatcher is shut down and waited for. A
        /// host-owned Application is left running.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            var dispatcher = ownedUiDispatcher;
            if (dispatcher == null)
            {
                return;
            }

            // Cleared before shutting down, so a second call returns early.
            ownedUiDispatcher = null;
            dispatcher.InvokeShutdown();
            // Waits for the UI thread's Run to return before disposal continues.
            dispatcher.Thread.Join();
        }
    }
}
