// Stand-in for the parts of the host program's API that part 003 (CaterBook) calls, in the older forms it was written
// against: the external payment processor and its payment data context, payments and order items, the older
// notification (SubscribeOn...) and button (AddButton...) forms, dialogs, receipt printing. Written for this project:
// called members only. The host side (HostStandIn) keeps the run's orders and payment types, edits them as asked and
// does the host's steps of a room charge (collect data, add the payment, pay, print the cheque, storno, sessions).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Xml.Linq;
using System.Xml.Serialization;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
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
        ICredentials AuthenticateByPin(string pin);
        IOrder GetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders();
        IPaymentType TryGetPaymentTypeById(Guid paymentTypeId);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? processedSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        IReadOnlyList<IAppliedDiscountItem> GetOrderAppliedDiscounts(IOrder order);
        IPrinterRef TryGetReceiptChequePrinter(bool checkStatus = false);
        void Print(IPrinterRef printer, Document document);
        void AddNotificationMessage(string message, string source);
        void AddNotificationMessage(string message, string source, TimeSpan timeout);
        void AddErrorMessage(string message, string source);
    }

    public sealed partial class HostStandIn : INotificationService
    {
        public TextReader Input { get; set; } = Console.In;
        public IViewManager ViewManager => new TextViewManager(Input, Output);
        public IReceiptPrinter ReceiptPrinter => new TextReceiptPrinter(Output);
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public PointOfSale PointOfSale { get; set; } = new PointOfSale { Name = "POS 1" };

        // Notifications the host side raises.
        public Subject<(IReceiptPrinter Printer, IViewManager ViewManager)> CafeSessionOpening { get; private set; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public Subject<(IReceiptPrinter Printer, IViewManager ViewManager)> CafeSessionClosing { get; private set; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public Subject<IOrder> OrderStorning { get; private set; } = new Subject<IOrder>();
        private readonly List<Func<Guid, CashCheque>> cashChequePrinting = new List<Func<Guid, CashCheque>>();
        private readonly List<Func<Guid, BillCheque>> billChequePrinting = new List<Func<Guid, BillCheque>>();
        /// <summary>The plug-ins' buttons by caption: the host calls them with its view manager and printer.</summary>
        public Dictionary<string, Delegate> Buttons { get; } = new Dictionary<string, Delegate>();

        public IDisposable SubscribeOnCafeSessionOpening(Action<IReceiptPrinter, IViewManager> handler) => CafeSessionOpening.Subscribe(x => handler(x.Printer, x.ViewManager));
        public IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IViewManager> handler) => CafeSessionClosing.Subscribe(x => handler(x.Printer, x.ViewManager));
        public IDisposable SubscribeOnOrderStorning(Action<IOrder> handler) => OrderStorning.Subscribe(handler);
        public IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler) => AddHook(cashChequePrinting, handler);
        public IDisposable SubscribeOnBillChequePrinting(Func<Guid, BillCheque> handler) => AddHook(billChequePrinting, handler);

        private static IDisposable AddHook<T>(List<T> hooks, T handler)
        {
            hooks.Add(handler);
            return new Unregister(() => hooks.Remove(handler));
        }

        public IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter> action) => AddButtonHook(caption, action);
        public IDisposable AddButtonOnClosedOrderView(string caption, Action<IOrder, ICashRegisterInfo, IViewManager> action) => AddButtonHook("closed order: " + caption, action);
        public IDisposable AddButtonOnPastOrderView(string caption, Action<Guid, ICashRegisterInfo, IViewManager> action) => AddButtonHook("past order: " + caption, action);

        private IDisposable AddButtonHook(string caption, Delegate action)
        {
            Buttons[caption] = action;
            return new Unregister(() => Buttons.Remove(caption));
        }

        /// <summary>The host drops what a plug-in refused by the licence hooked in before the refusal.</summary>
        public void ReleasePluginHooks()
        {
            CafeSessionOpening = new Subject<(IReceiptPrinter, IViewManager)>();
            CafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();
            OrderStorning = new Subject<IOrder>();
            cashChequePrinting.Clear();
            billChequePrinting.Clear();
            Buttons.Clear();
        }

        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem, bool canProcessPaymentsWithoutOrder) => Register(paymentSystem);

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Users.FirstOrDefault(u => !string.IsNullOrEmpty(pin) && u.Pin == pin);
            if (user == null)
                throw new AuthenticationException("No user has this PIN.");
            return new Credentials { User = user };
        }

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found.");

        public IReadOnlyList<IOrder> GetOrders() => Orders;

        public IPaymentType TryGetPaymentTypeById(Guid paymentTypeId) => PaymentTypes.FirstOrDefault(p => p.Id == paymentTypeId);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            // A new list: what the plug-in got of the order before stays as it was (the host hands out order snapshots).
            ((Order)order).Payments = ((Order)order).Payments.Where(p => p != paymentItem).ToList();
            Output.WriteLine($"[host] order {order.Number}: payment {paymentItem.Type.Name} {paymentItem.Sum} deleted");
        }

        public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? processedSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            ((PaymentItem)paymentItem).Sum = sum;
            Output.WriteLine($"[host] order {order.Number}: payment {paymentItem.Type.Name} sum set to {sum}");
        }

        public IReadOnlyList<IAppliedDiscountItem> GetOrderAppliedDiscounts(IOrder order) => ((Order)order).Discounts;

        public IPrinterRef TryGetReceiptChequePrinter(bool checkStatus = false) => new PrinterRef();

        public void Print(IPrinterRef printer, Document document) => Output.WriteLine($"[print]{Environment.NewLine}{document.Markup}");

        public void AddNotificationMessage(string message, string source) => AddMessage("Notification", message);

        public void AddNotificationMessage(string message, string source, TimeSpan timeout) => AddMessage("Notification", message);

        public void AddErrorMessage(string message, string source) => AddMessage("Error", message);

        // The host's steps of an external payment, as the host takes them with the payment system's processor.

        /// <summary>The cashier takes the order to payment (its bill is printed) and picks the payment type: the processor
        /// collects its data, the host adds the payment.</summary>
        public PaymentItem AddExternalPayment(IExternalPaymentProcessor processor, Order order, PaymentType type)
        {
            order.BillTime = order.BillTime ?? DateTime.Now;
            order.Status = OrderStatus.Bill;
            var context = new PaymentDataContext(new ExternalPaymentItemAdditionalData());
            processor.CollectData(order.Id, type.Id, Users.FirstOrDefault(), ReceiptPrinter, ViewManager, context);
            var payment = new PaymentItem { Type = type, Sum = order.ResultSum - order.Payments.Sum(p => p.Sum), AdditionalData = context.Data };
            order.Payments.Add(payment);
            processor.OnPaymentAdded(order, payment, Users.FirstOrDefault(), this, ReceiptPrinter, ViewManager, context);
            return payment;
        }

        /// <summary>The cashier closes the order: each external payment is paid, then the cheque is printed.</summary>
        public void CloseOrder(IExternalPaymentProcessor processor, Order order)
        {
            foreach (var payment in order.Payments.Where(p => p.AdditionalData is ExternalPaymentItemAdditionalData).ToList())
                processor.Pay(payment.Sum, order, payment.Type.Id, Guid.NewGuid(), PointOfSale, Users.FirstOrDefault(), this, ReceiptPrinter, ViewManager,
                    new PaymentDataContext((ExternalPaymentItemAdditionalData)payment.AdditionalData));
            order.Status = OrderStatus.Closed;
            PrintCashCheque(order);
        }

        /// <summary>The cheque of a closed order with what the plug-ins add before it.</summary>
        public void PrintCashCheque(Order order)
        {
            var doc = new XElement("doc", cashChequePrinting.Select(h => h(order.Id)?.BeforeCheque).Where(x => x != null));
            doc.Add(order.ProductItems.Select(i => new XElement("pair", new XAttribute("left", $"{i.Product.Name} x{i.Amount}"), new XAttribute("right", i.ResultSum))));
            doc.Add(new XElement("pair", new XAttribute("left", "TOTAL"), new XAttribute("right", order.ResultSum)));
            doc.Add(order.Payments.Select(p => new XElement("pair", new XAttribute("left", p.Type.Name), new XAttribute("right", p.Sum))));
            Output.WriteLine($"[cash cheque, order {order.Number}]{Environment.NewLine}{doc}");
        }

        /// <summary>The cashier stornos a closed order: the plug-ins are told, then each external payment is returned.</summary>
        public void StornoOrder(IExternalPaymentProcessor processor, Order order)
        {
            OrderStorning.OnNext(order);
            foreach (var payment in order.Payments.Where(p => p.AdditionalData is ExternalPaymentItemAdditionalData).ToList())
                processor.ReturnPayment(payment.Sum, order.Id, payment.Type.Id, Guid.NewGuid(), PointOfSale, Users.FirstOrDefault(), ReceiptPrinter, ViewManager,
                    new PaymentDataContext((ExternalPaymentItemAdditionalData)payment.AdditionalData));
            order.Status = OrderStatus.Deleted;
            Output.WriteLine($"[host] order {order.Number} stornoed");
        }
    }

    /// <summary>Older form of the payment system interface (part 003).</summary>
    public interface IExternalPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public partial interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    [Serializable]
    public partial class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public partial interface IPaymentItem
    {
        bool IsPrepay { get; }
        IPaymentType Type { get; }
        PaymentItemAdditionalData AdditionalData { get; }
    }

    public partial class PaymentItem : IPaymentItem
    {
        public bool IsPrepay { get; set; }
        public PaymentType Type { get; set; }
        IPaymentType IPaymentItem.Type => Type;
        public PaymentItemAdditionalData AdditionalData { get; set; }
    }

    [Serializable]
    public class PaymentItemAdditionalData { }

    [Serializable]
    public class ExternalPaymentItemAdditionalData : PaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    /// <summary>The data a payment system keeps with its payment: XML-serialised into the payment's CustomData.</summary>
    public partial interface IPaymentDataContext
    {
        T GetCustomData<T>();
        void SetCustomData<T>(T data);
    }

    public sealed class PaymentDataContext : MarshalByRefObject, IPaymentDataContext
    {
        public PaymentDataContext(ExternalPaymentItemAdditionalData data) { Data = data; }
        public ExternalPaymentItemAdditionalData Data { get; }

        public T GetCustomData<T>()
        {
            if (string.IsNullOrEmpty(Data.CustomData))
                return default(T);
            try
            {
                using (var reader = new StringReader(Data.CustomData))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (InvalidOperationException)
            {
                return default(T); // data of another type
            }
        }

        public void SetCustomData<T>(T data)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, data);
                Data.CustomData = writer.ToString();
            }
        }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public partial interface IOrder
    {
        DateTime OpenTime { get; }
        DateTime? BillTime { get; }
        decimal FullSum { get; }
        bool WasPrepaid { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
    }

    public partial class Order
    {
        public DateTime OpenTime { get; set; }
        public DateTime? BillTime { get; set; }
        public decimal FullSum { get; set; }
        public bool WasPrepaid { get; set; }
        public List<OrderProductItem> ProductItems { get; set; } = new List<OrderProductItem>();
        public List<OrderCompoundItem> CompoundItems { get; set; } = new List<OrderCompoundItem>();
        IReadOnlyList<IOrderRootItem> IOrder.Items => ProductItems.Cast<IOrderRootItem>().Concat(CompoundItems).ToList();
        public List<AppliedDiscountItem> Discounts { get; set; } = new List<AppliedDiscountItem>();
    }

    public interface IOrderRootItem { }

    public interface IOrderProductItem : IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IRestaurantSection Kitchen { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IRestaurantSection Kitchen { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        bool Deleted { get; }
        IRestaurantSection Kitchen { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    [Serializable]
    public class OrderModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; }
        public bool Deleted { get; set; }
        public Product Product { get; set; }
        IProduct IOrderModifierItem.Product => Product;
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent { get; set; }
        public RestaurantSection Kitchen { get; set; }
        IRestaurantSection IOrderModifierItem.Kitchen => Kitchen;
    }

    [Serializable]
    public class OrderProductItem : OrderModifierItem, IOrderProductItem
    {
        IProduct IOrderProductItem.Product => Product;
        IRestaurantSection IOrderProductItem.Kitchen => Kitchen;
        public List<OrderModifierItem> AssignedModifiers { get; set; } = new List<OrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;
    }

    [Serializable]
    public class OrderCompoundItemComponent : OrderModifierItem, IOrderCompoundItemComponent
    {
        IProduct IOrderCompoundItemComponent.Product => Product;
        public List<OrderModifierItem> Modifiers { get; set; } = new List<OrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    [Serializable]
    public class OrderCompoundItem : IOrderCompoundItem
    {
        public bool Deleted { get; set; }
        public RestaurantSection Kitchen { get; set; }
        IRestaurantSection IOrderCompoundItem.Kitchen => Kitchen;
        public OrderCompoundItemComponent PrimaryComponent { get; set; }
        IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
        public OrderCompoundItemComponent SecondaryComponent { get; set; }
        IOrderCompoundItemComponent IOrderCompoundItem.SecondaryComponent => SecondaryComponent;
        public List<OrderModifierItem> CommonModifiers { get; set; } = new List<OrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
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

    public partial interface IDiscountType
    {
        string Name { get; }
    }

    [Serializable]
    public class AppliedDiscountItem : IAppliedDiscountItem, IDiscountItem, IDiscountType
    {
        public string Name { get; set; }
        public decimal DiscountSum { get; set; }
        IDiscountItem IAppliedDiscountItem.Discount => this;
        IDiscountType IDiscountItem.DiscountType => this;
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public partial interface IPointOfSale
    {
        string Name { get; }
    }

    [Serializable]
    public partial class PointOfSale : IPointOfSale
    {
        public string Name { get; set; }
    }

    public partial interface IRestaurantSection
    {
        string Name { get; }
    }

    [Serializable]
    public partial class RestaurantSection : IRestaurantSection
    {
        public string Name { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public partial interface ICredentials { }

    [Serializable]
    public sealed class Credentials : ICredentials
    {
        public User User { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public partial interface ICashRegisterInfo { }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    [Serializable]
    public partial class CashCheque
    {
        public XElement BeforeCheque { get; set; }
    }

    [Serializable]
    public partial class BillCheque { }

    [Serializable]
    public partial class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public partial interface IPrinterRef { }

    [Serializable]
    public sealed class PrinterRef : IPrinterRef { }

    [Serializable]
    public partial class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum InputDialogTypes { Number }

    public abstract class InputDialogResult { }

    public sealed class NumberInputDialogResult : InputDialogResult
    {
        public decimal Number { get; set; }
    }
}

namespace Brarovo.Front.Api.UI
{
    public partial interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    /// <summary>The host's receipt printer: writes the document markup out.</summary>
    public sealed class TextReceiptPrinter : MarshalByRefObject, IReceiptPrinter
    {
        private readonly TextWriter output;
        public TextReceiptPrinter(TextWriter output) { this.output = output; }
        public void Print(ReceiptSlip slip) => output.WriteLine($"[print receipt]{Environment.NewLine}{slip.Doc}");
    }

    public partial interface IViewManager
    {
        T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default(T));
        string ShowKeyboard(string caption, string initialText = null, bool isMultiline = false, int maxTextLength = int.MaxValue, bool hideText = false);
        InputDialogResult ShowInputDialog(string caption, InputDialogTypes type);
        bool ShowYesNoPopup(string title, string message);
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string message);
    }

    public sealed partial class TextViewManager
    {
        /// <summary>One answer line; null at the end of the answers.</summary>
        private string Ask(string question)
        {
            Output.WriteLine(question);
            var answer = Input.ReadLine();
            Output.WriteLine("> " + (answer ?? "(no answer)"));
            return answer;
        }

        /// <summary>Answer: the item's number; empty or none cancels.</summary>
        public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default(T))
        {
            var question = "[choose] " + title + string.Concat(items.Select((item, i) => $"{Environment.NewLine}  {i + 1}. {textGetter(item)}"));
            return int.TryParse(Ask(question), out var n) && n >= 1 && n <= items.Count ? items[n - 1] : default(T);
        }

        /// <summary>Answer: the text; empty keeps the initial text, none cancels.</summary>
        public string ShowKeyboard(string caption, string initialText = null, bool isMultiline = false, int maxTextLength = int.MaxValue, bool hideText = false)
        {
            var answer = Ask($"[keyboard] {caption}" + (string.IsNullOrEmpty(initialText) || hideText ? "" : $" ({initialText})"));
            return answer == null ? null : answer.Length == 0 ? initialText ?? "" : answer.Length > maxTextLength ? answer.Substring(0, maxTextLength) : answer;
        }

        public InputDialogResult ShowInputDialog(string caption, InputDialogTypes type) =>
            decimal.TryParse(Ask("[input] " + caption), out var number) ? new NumberInputDialogResult { Number = number } : null;

        /// <summary>Answer: y for yes.</summary>
        public bool ShowYesNoPopup(string title, string message) =>
            (Ask($"[yes/no] {title}: {message}") ?? "").Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);

        public void ShowOkPopup(string title, string message) => Output.WriteLine($"[ok] {title}: {message}");

        public void ShowErrorPopup(string message) => Output.WriteLine($"[error popup] {message}");
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    [Serializable]
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException() { }
        public PaymentActionFailedException(string message) : base(message) { }
    }

    [Serializable]
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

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

    [Serializable]
    public class CannotCreateEntityException : Exception
    {
        public CannotCreateEntityException(string message) : base(message) { }
    }
}

// Namespaces the part's usings name but whose members it does not call.
namespace Brarovo.Front.Api.Extensions { internal static class NamespaceOfTheHostApi { } }
namespace Brarovo.Front.Api.Data.Light { internal static class NamespaceOfTheHostApi { } }
namespace Brarovo.Front.Api.Attributes.JetBrains { internal static class NamespaceOfTheHostApi { } }
