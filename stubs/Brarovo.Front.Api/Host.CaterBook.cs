// Stand-in for the members of the host program's API that part 003 (CaterBook) calls and the other parts' files do not
// hold, in the older forms the part was written against: the external payment processor and its registration, the
// payment data context kept XML-serialised in the payment's additional data, the SubscribeOn... notifications and
// AddButton... buttons, order items' prices, costs, discounts (with their shares of the order's) and kitchens, applied
// discounts, the keyboard dialog. Written for this project: called members only. The host side (HostStandIn) also takes the host's steps of a room charge with the
// processor: collect data, add the payment, pay, print the cheque, storno.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using System.Xml.Serialization;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public partial interface INotificationService
    {
        IDisposable SubscribeOnCafeSessionOpening(Action<IReceiptPrinter, IViewManager> handler);
        IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IViewManager> handler);
        IDisposable SubscribeOnOrderStorning(Action<IOrder> handler);
        IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler);
        IDisposable SubscribeOnBillChequePrinting(Func<Guid, BillCheque> handler);
    }

    public partial interface IIntegrationService
    {
        IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter> action);
        IDisposable AddButtonOnClosedOrderView(string caption, Action<IOrder, ICashRegisterInfo, IViewManager> action);
        IDisposable AddButtonOnPastOrderView(string caption, Action<Guid, ICashRegisterInfo, IViewManager> action);
    }

    public partial interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem, bool canProcessPaymentsWithoutOrder);
        IReadOnlyList<IOrder> GetOrders();
        IPaymentType TryGetPaymentTypeById(Guid paymentTypeId);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        IReadOnlyList<IAppliedDiscountItem> GetOrderAppliedDiscounts(IOrder order);
        IReceiptPrinter TryGetReceiptChequePrinter();
    }

    /// <summary>Older form of the payment system a plug-in registers (part 003).</summary>
    public interface IExternalPaymentProcessor
    {
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }

    /// <summary>The data context of an external payment: the custom data is kept XML-serialised in the payment's
    /// additional data, where the host keeps it with the payment.</summary>
    public sealed class ExternalPaymentDataContext : PaymentDataContext
    {
        public ExternalPaymentDataContext(ExternalPaymentItemAdditionalData data) { Data = data; }
        public ExternalPaymentItemAdditionalData Data { get; }

        /// <summary>The default when nothing, or data of another type, is kept.</summary>
        public override T GetCustomData<T>()
        {
            try
            {
                using (var reader = new StringReader(Data.CustomData ?? ""))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (InvalidOperationException)
            {
                return default(T);
            }
        }

        public override void SetCustomData<T>(T data)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, data);
                Data.CustomData = writer.ToString();
            }
        }
    }

    public sealed partial class HostStandIn
    {
        public Subject<IOrder> OrderStorning { get; } = new Subject<IOrder>();
        private readonly List<Func<Guid, BillCheque>> billChequePrinting = new List<Func<Guid, BillCheque>>();
        public Dictionary<string, Action<IOrder, ICashRegisterInfo, IViewManager>> ClosedOrderViewButtons { get; } = new Dictionary<string, Action<IOrder, ICashRegisterInfo, IViewManager>>();
        public Dictionary<string, Action<Guid, ICashRegisterInfo, IViewManager>> PastOrderViewButtons { get; } = new Dictionary<string, Action<Guid, ICashRegisterInfo, IViewManager>>();
        /// <summary>What was hooked in through the older forms, so the host can drop it again.</summary>
        private readonly CompositeDisposable olderFormHooks = new CompositeDisposable();

        private IDisposable Hook(IDisposable hook)
        {
            olderFormHooks.Add(hook);
            return hook;
        }

        /// <summary>The host drops what a plug-in refused by the licence hooked in before the refusal.</summary>
        public void ReleasePluginHooks() => olderFormHooks.Clear();

        public IDisposable SubscribeOnCafeSessionOpening(Action<IReceiptPrinter, IViewManager> handler) => Hook(CafeSessionOpening.Subscribe(x => handler(x.printer, x.viewManager)));
        public IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IViewManager> handler) => Hook(CafeSessionClosing.Subscribe(x => handler(x.printer, x.viewManager)));
        public IDisposable SubscribeOnOrderStorning(Action<IOrder> handler) => Hook(OrderStorning.Subscribe(handler));
        public IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler) => Hook(CashChequePrinting.Subscribe(handler));

        public IDisposable SubscribeOnBillChequePrinting(Func<Guid, BillCheque> handler)
        {
            billChequePrinting.Add(handler);
            return Hook(Disposable.Create(() => billChequePrinting.Remove(handler)));
        }

        public IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter> action) =>
            Hook(AddButtonToPluginsMenu(caption, x => action(x.vm, x.printer)));

        public IDisposable AddButtonOnClosedOrderView(string caption, Action<IOrder, ICashRegisterInfo, IViewManager> action)
        {
            ClosedOrderViewButtons[caption] = action;
            return Hook(Disposable.Create(() => ClosedOrderViewButtons.Remove(caption)));
        }

        public IDisposable AddButtonOnPastOrderView(string caption, Action<Guid, ICashRegisterInfo, IViewManager> action)
        {
            PastOrderViewButtons[caption] = action;
            return Hook(Disposable.Create(() => PastOrderViewButtons.Remove(caption)));
        }

        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem, bool canProcessPaymentsWithoutOrder) => Register(paymentSystem);

        public IReadOnlyList<IOrder> GetOrders() => GetOrders(false, false);

        public IPaymentType TryGetPaymentTypeById(Guid paymentTypeId) => PaymentTypes.FirstOrDefault(p => p.Id == paymentTypeId);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var live = LiveOrder(order.Id);
            live.Payments = live.Payments.Where(p => p.Id != paymentItem.Id).ToList();
            Output.WriteLine($"[host] order {order.Number}: payment {paymentItem.Type.Name} {paymentItem.Sum} deleted");
        }

        public IReadOnlyList<IAppliedDiscountItem> GetOrderAppliedDiscounts(IOrder order) =>
            LiveOrder(order.Id).Discounts.Select(d => new AppliedDiscountItem { DiscountType = d.DiscountType, DiscountSum = d.Sum }).ToList();

        public IReceiptPrinter TryGetReceiptChequePrinter() => TryGetReceiptChequePrinter(false);

        // The host's steps of a payment with an external payment system.

        /// <summary>The cashier takes the order to payment (its bill printed) and picks the payment type: the processor
        /// collects its data, the host adds the payment and tells the processor.</summary>
        public PaymentItem AddExternalPayment(IExternalPaymentProcessor processor, Order order, PaymentType type)
        {
            order.BillTime = order.BillTime ?? DateTime.Now;
            order.Status = OrderStatus.Bill;
            var context = new ExternalPaymentDataContext(new ExternalPaymentItemAdditionalData());
            processor.CollectData(order.Id, type.Id, Users.FirstOrDefault(), ReceiptPrinter, ViewManager, context);
            var payment = new PaymentItem { Type = type, Sum = order.ResultSum - order.Payments.Sum(p => p.Sum), IsExternal = true, AdditionalData = context.Data };
            order.Payments.Add(payment);
            processor.OnPaymentAdded(GetOrderById(order.Id), payment, Users.FirstOrDefault(), this, ReceiptPrinter, ViewManager, context);
            return payment;
        }

        /// <summary>The cashier closes the order: its external payments are paid, then its cheque is printed.</summary>
        public void CloseOrder(IExternalPaymentProcessor processor, Order order)
        {
            foreach (var payment in ExternalPayments(order))
                processor.Pay(payment.Sum, GetOrderById(order.Id), payment.Type.Id, Guid.NewGuid(), PointsOfSale.FirstOrDefault(), Users.FirstOrDefault(), this,
                    ReceiptPrinter, ViewManager, new ExternalPaymentDataContext((ExternalPaymentItemAdditionalData)payment.AdditionalData));
            order.Status = OrderStatus.Closed;
            var cheques = CashChequePrinting.Raise(order.Id);
            Print(ReceiptPrinter, new Document
            {
                Markup = new XElement("doc", cheques.Select(c => c.BeforeCheque),
                    order.Items.Where(i => !i.Deleted).Select(i => new XElement("pair", new XAttribute("left", $"{i.Product.Name} x{i.Amount}"), new XAttribute("right", i.ResultSum))),
                    new XElement("pair", new XAttribute("left", "TOTAL"), new XAttribute("right", order.ResultSum)),
                    order.Payments.Select(p => new XElement("pair", new XAttribute("left", p.Type.Name), new XAttribute("right", p.Sum))),
                    cheques.Select(c => c.AfterCheque)),
            });
        }

        /// <summary>The cashier stornos a closed order: the plug-ins are told, then its external payments are returned.</summary>
        public void StornoOrder(IExternalPaymentProcessor processor, Order order)
        {
            OrderStorning.OnNext(GetOrderById(order.Id));
            foreach (var payment in ExternalPayments(order))
                processor.ReturnPayment(payment.Sum, order.Id, payment.Type.Id, Guid.NewGuid(), PointsOfSale.FirstOrDefault(), Users.FirstOrDefault(), ReceiptPrinter,
                    ViewManager, new ExternalPaymentDataContext((ExternalPaymentItemAdditionalData)payment.AdditionalData));
            order.Status = OrderStatus.Deleted;
            Output.WriteLine($"[host] order {order.Number} stornoed");
        }

        private static List<PaymentItem> ExternalPayments(Order order) => order.Payments.Where(p => p.AdditionalData is ExternalPaymentItemAdditionalData).ToList();
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public partial interface IPaymentItem
    {
        PaymentItemAdditionalData AdditionalData { get; }
    }

    public partial class PaymentItem
    {
        public PaymentItemAdditionalData AdditionalData { get; set; }
    }

    [Serializable]
    public class PaymentItemAdditionalData { }

    [Serializable]
    public class ExternalPaymentItemAdditionalData : PaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public partial interface IOrder
    {
        DateTime? BillTime { get; }
        bool WasPrepaid { get; }
    }

    public partial class Order
    {
        public DateTime? BillTime { get; set; }
        public bool WasPrepaid { get; set; }

        /// <summary>An item's share of the discounts: as the host does, they are shared over the product items left in
        /// proportion to their sums, to the cent, the last item taking what the rounding leaves.</summary>
        internal decimal DiscountShare(OrderProductItem item)
        {
            var left = Items.Where(i => !i.Deleted).ToList();
            var (discount, sum) = (Discounts.Sum(d => d.Sum), left.Sum(i => i.SumBeforeShare));
            decimal Share(OrderProductItem i) => Math.Round(discount * i.SumBeforeShare / sum, 2);
            return sum == 0 || !left.Contains(item) ? 0 : item == left.Last() ? discount - left.Take(left.Count - 1).Sum(Share) : Share(item);
        }
    }

    public partial interface IOrderProductItem
    {
        decimal Price { get; }
        decimal Cost { get; }
        IRestaurantSection Kitchen { get; }
    }

    /// <summary>Cost: price times amount; ResultSum: the cost less the item's share of the discounts.</summary>
    public partial class OrderProductItem
    {
        decimal IOrderProductItem.Price => Price ?? Product.Price;
        public decimal Cost => (Price ?? Product.Price) * Amount;
        private decimal discountSum;
        /// <summary>The item's own discount, and its share of the discounts of the host's order that holds it.</summary>
        public decimal DiscountSum
        {
            get => discountSum + (HostStandIn.Current.Orders.FirstOrDefault(o => o.Items.Contains(this))?.DiscountShare(this) ?? 0);
            set => discountSum = value;
        }
        internal decimal SumBeforeShare => Cost - discountSum;
        public RestaurantSection Kitchen { get; set; }
        IRestaurantSection IOrderProductItem.Kitchen => Kitchen;
    }

    public partial interface IOrderModifierItem
    {
        decimal Price { get; }
        decimal Cost { get; }
        IRestaurantSection Kitchen { get; }
    }

    public partial class OrderModifierItem
    {
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public RestaurantSection Kitchen { get; set; }
        IRestaurantSection IOrderModifierItem.Kitchen => Kitchen;
    }

    public partial interface IOrderCompoundItemComponent
    {
        decimal Price { get; }
        decimal Cost { get; }
    }

    public partial class OrderCompoundItemComponent
    {
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
    }

    public partial interface IOrderCompoundItem
    {
        IRestaurantSection Kitchen { get; }
    }

    public partial class OrderCompoundItem
    {
        public RestaurantSection Kitchen { get; set; }
        IRestaurantSection IOrderCompoundItem.Kitchen => Kitchen;

        /// <summary>Its components with their modifiers, and its common modifiers.</summary>
        public decimal ResultSum => new[] { PrimaryComponent, SecondaryComponent }.Where(c => c != null).Sum(c => c.ResultSum + c.Modifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum))
            + CommonModifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum);
    }

    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    public sealed class AppliedDiscountItem : IAppliedDiscountItem, IDiscountItem
    {
        public DiscountType DiscountType { get; set; }
        IDiscountType IDiscountItem.DiscountType => DiscountType;
        public decimal DiscountSum { get; set; }
        IDiscountItem IAppliedDiscountItem.Discount => this;
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IRestaurantSection
    {
        string Name { get; }
    }

    [Serializable]
    public class RestaurantSection : IRestaurantSection
    {
        public string Name { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public partial class CashCheque
    {
        public XElement BeforeCheque { get; set; }
    }

    [Serializable]
    public class BillCheque { }
}

namespace Brarovo.Front.Api.UI
{
    public partial interface IViewManager
    {
        string ShowKeyboard(string caption, string initialText, bool isMultiline, int maxTextLength, bool hideText = false);
    }

    public sealed partial class TextViewManager
    {
        /// <summary>Answer: the text as typed; an empty line keeps the initial text, no answer cancels (null).</summary>
        public string ShowKeyboard(string caption, string initialText, bool isMultiline, int maxTextLength, bool hideText = false)
        {
            Output.WriteLine($"[Keyboard] {caption}" + (string.IsNullOrEmpty(initialText) || hideText ? "" : $" ({initialText})"));
            var answer = Input.ReadLine()?.Trim();
            Output.WriteLine($"< {(hideText && !string.IsNullOrEmpty(answer) ? "***" : answer)}");
            return answer == null ? null : answer.Length == 0 ? initialText ?? "" : answer.Substring(0, Math.Min(answer.Length, maxTextLength));
        }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    [Serializable]
    public class PluginSettingsException : Exception
    {
        public PluginSettingsException(string message) : base(message) { }
    }

    [Serializable]
    public class CafeSessionException : Exception
    {
        public CafeSessionException(string message) : base(message) { }
    }
}

// A namespace the part's usings name but whose members it does not call.
namespace Brarovo.Front.Api.Data.Light { internal static class NamespaceOfTheHostApi { } }
