// Stand-in for the point-of-sale host program's API as part 008 (MealVoucher payment) calls it, written for this project:
// payment processors and their data context, payment and discount types, order items and payments, edit sessions,
// the notifications the part subscribes to, screens, printing, the restaurant and the terminal culture. Called members
// only; the host side keeps the data of the run and edits it as asked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public static partial class PluginContext
    {
        public static void Shutdown(string reason)
        {
            Log.Warn("Shutdown: " + reason);
            Shutdown();
        }
    }

    public partial interface INotificationService
    {
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        IObservable<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> BeforeDoCheque { get; }
        IObservable<(string barcode, IOrder order, IOperationService os, IViewManager vm)> OrderEditBarcodeScanned { get; }
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; }
    }

    public partial interface IHostTerminalSettings
    {
        CultureInfo Culture { get; }
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    /// <summary>A cheque task processor; part 008 has one but nothing registers it, so the host calls none of its members.</summary>
    public interface IChequeTaskProcessor { }

    public partial interface IOperationService
    {
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IReadOnlyList<IProduct> GetActiveProducts();
        IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
        IRestaurant GetHostRestaurant();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isCombined);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
        void AddErrorMessage(string message, string source);
        void AddNotificationMessage(string message, string source, TimeSpan duration);
        IOrder GetOrderById(Guid orderId);
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> edit);
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession session);
        ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession session);
        void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? changeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void ProcessPrepay(ICredentials credentials, IOrder order, IPaymentItem paymentItem);
        IPrinterRef TryGetReceiptChequePrinter(bool isCheque = false);
        bool Print(IPrinterRef printer, Document document);
    }

    public sealed partial class HostStandIn : INotificationService, IReceiptPrinter, IPrinterRef
    {
        public TextReader Input { get; set; } = Console.In;
        public IViewManager ViewManager => new TextViewManager(Input, Output);
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<DiscountType> DiscountTypes { get; } = new List<DiscountType>();
        public List<RemovalType> RemovalTypes { get; } = new List<RemovalType>();
        public Restaurant Restaurant { get; set; } = new Restaurant();
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
        /// <summary>The order open on the order edit screen.</summary>
        public Guid? CurrentOrderId { get; set; }
        /// <summary>Every document printed, as markup.</summary>
        public List<XElement> Printed { get; } = new List<XElement>();

        public Subject<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public Subject<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public Subject<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; } =
            new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public Subject<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> BeforeDoCheque { get; } = new Subject<(IOrder, IOperationService, IViewManager)>();
        public Subject<(string barcode, IOrder order, IOperationService os, IViewManager vm)> OrderEditBarcodeScanned { get; } = new Subject<(string, IOrder, IOperationService, IViewManager)>();
        public Subject<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; } = new Subject<(CultureInfo, CultureInfo)>();
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionOpening => CafeSessionOpening;
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionClosing => CafeSessionClosing;
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> INotificationService.NavigatingToPaymentScreen => NavigatingToPaymentScreen;
        IObservable<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> INotificationService.BeforeDoCheque => BeforeDoCheque;
        IObservable<(string barcode, IOrder order, IOperationService os, IViewManager vm)> INotificationService.OrderEditBarcodeScanned => OrderEditBarcodeScanned;
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> INotificationService.CurrentCultureChanged => CurrentCultureChanged;

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;
        public string GetPaymentSystemKey(IPaymentType paymentType) => ((PaymentType)paymentType).PaymentSystemKey;
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;
        public IReadOnlyList<IProduct> GetActiveProducts() => Products;
        public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => RemovalTypes;
        public IRestaurant GetHostRestaurant() => Restaurant;
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isCombined) => Register(paymentProcessor);
        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor) => Register(chequeTaskProcessor);
        public void AddErrorMessage(string message, string source) => AddMessage("Error", message);
        public void AddNotificationMessage(string message, string source, TimeSpan duration) => AddMessage("Notification", message);

        /// <summary>The order as the host hands it out: a copy whose lists do not change under the plug-in's loops.</summary>
        public IOrder GetOrderById(Guid orderId) =>
            LiveOrder(orderId)?.Snapshot() ?? throw new EntityNotFoundException($"Order {orderId} not found.");

        private Order LiveOrder(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> edit)
        {
            if (CurrentOrderId.HasValue)
                edit((GetOrderById(CurrentOrderId.Value), this, ViewManager));
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Users.FirstOrDefault(u => u.Pin == pin);
            if (user == null)
                throw new AuthenticationException("No user has this PIN.");
            return new Credentials { User = user };
        }

        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntities SubmitChanges(IEditSession session) => ((EditSession)session).Apply(this);

        public ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession session)
        {
            if (!(credentials is Credentials c) || !Users.Contains(c.User))
                throw new AuthenticationException("Credentials are not valid.");
            return SubmitChanges(session);
        }

        public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? changeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            SubmitChanges(credentials, new EditSession(host => ((PaymentItem)paymentItem).Sum = sum));

        /// <summary>Accepts an external payment item: it counts as paid from now on.</summary>
        public void ProcessPrepay(ICredentials credentials, IOrder order, IPaymentItem paymentItem) =>
            SubmitChanges(credentials, new EditSession(host => ((PaymentItem)paymentItem).IsProcessed = true));

        public IPrinterRef TryGetReceiptChequePrinter(bool isCheque = false) => this;

        public bool Print(IPrinterRef printer, Document document) => Print(document.Markup);

        public bool Print(ReceiptSlip slip) => Print(slip.Doc);

        private bool Print(XElement markup)
        {
            Printed.Add(markup);
            Output.WriteLine("[Print]");
            Output.WriteLine(markup);
            return true;
        }

        private sealed class Credentials : ICredentials
        {
            public User User { get; set; }
        }

        /// <summary>An edit session: the changes asked for, applied to the host's orders on submit.</summary>
        private sealed class EditSession : IEditSession, ISubmittedEntities
        {
            private readonly List<Action<HostStandIn>> changes = new List<Action<HostStandIn>>();
            private readonly Dictionary<object, object> created = new Dictionary<object, object>();

            public EditSession(params Action<HostStandIn>[] changes) { this.changes.AddRange(changes); }

            public bool HasChanges => changes.Count > 0;

            internal ISubmittedEntities Apply(HostStandIn host)
            {
                changes.ForEach(change => change(host));
                changes.Clear();
                return this;
            }

            private void Change(IOrder order, Action<Order> change) => changes.Add(host => change(host.LiveOrder(order.Id)));

            public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order) =>
                Change(order, o => o.Discounts.Add(new DiscountItem { DiscountType = (DiscountType)discountType, Sum = sum }));

            public INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest)
            {
                var stub = new NewItemStub();
                var item = new OrderProductItem { Id = Guid.NewGuid(), Product = (Product)product, Amount = amount, Guest = (Guest)guest };
                Change(order, o => { o.Items.Add(item); created[stub] = item; });
                return stub;
            }

            public void SetOpenPrice(decimal price, INewOrderProductItemStub item, IOrder order) =>
                Change(order, o => ((OrderProductItem)created[item]).Price = price);

            public void DeleteOrderItem(IOrder order, IOrderRootItem item) => Change(order, o => o.Items.Remove((OrderProductItem)item));

            public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items) =>
                Change(order, o => items.Cast<OrderProductItem>().ToList().ForEach(i => i.Deleted = true));

            public INewPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, object externalData, IPaymentType paymentType, IOrder order)
            {
                var stub = new NewItemStub();
                var item = new PaymentItem { Id = Guid.NewGuid(), Sum = sum, IsExternal = true, IsProcessed = isProcessed, Type = (PaymentType)paymentType };
                Change(order, o => { o.Payments.Add(item); created[stub] = item; });
                return stub;
            }

            public void DeleteExternalPaymentItem(IPaymentItem item, IOrder order) => DeletePaymentItem(item, order);

            public void DeletePaymentItem(IPaymentItem item, IOrder order) => Change(order, o => o.Payments.Remove((PaymentItem)item));

            public IOrderProductItem Get(INewOrderProductItemStub stub) => (IOrderProductItem)created[stub];

            public IPaymentItem Get(INewPaymentItemStub stub) => (IPaymentItem)created[stub];

            private sealed class NewItemStub : INewOrderProductItemStub, INewPaymentItemStub { }
        }
    }

    public partial interface IPaymentDataContext
    {
        T GetCustomData<T>();
        void SetCustomData<T>(T data);
    }
}

namespace Brarovo.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface ICredentials { }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IPointOfSale { }

    public interface IRestaurant
    {
        string CompanyName { get; }
        string Name { get; }
        string Address { get; }
    }

    [Serializable]
    public class Restaurant : IRestaurant
    {
        public string CompanyName { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
    }

}

namespace Brarovo.Front.Api.Data.Assortment
{
    public enum ProductType { Dish, Service }

    public partial interface IProduct
    {
        bool CanSetOpenPrice { get; }
        ProductType Type { get; }
    }

    public partial class Product
    {
        public bool CanSetOpenPrice { get; set; }
        public ProductType Type { get; set; }
    }

    public enum WriteoffType { None }

    public interface IRemovalType
    {
        WriteoffType WriteoffType { get; }
    }

    [Serializable]
    public class RemovalType : IRemovalType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public WriteoffType WriteoffType { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Terminal }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    [Serializable]
    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        /// <summary>The key of the payment system the type is bound to (host configuration).</summary>
        public string PaymentSystemKey { get; set; }
    }

    public enum PaymentStatus { New, Deleted, Voided }

    public partial interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        PaymentStatus Status { get; }
        bool IsExternal { get; }
        bool IsPrepay { get; }
    }

    public partial class PaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public PaymentType Type { get; set; }
        IPaymentType IPaymentItem.Type => Type;
        public PaymentStatus Status { get; set; }
        public bool IsExternal { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsProcessed { get; set; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
    }

    [Serializable]
    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderItemStatus { Added, Printed }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        OrderItemStatus Status { get; }
        decimal ResultSum { get; }
    }

    [Serializable]
    public class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Product Product { get; set; }
        IProduct IOrderProductItem.Product => Product;
        public decimal Amount { get; set; } = 1;
        /// <summary>The open price set for the item; otherwise the product's price.</summary>
        public decimal? Price { get; set; }
        public Guest Guest { get; set; }
        public OrderItemStatus Status { get; set; }
        public bool Deleted { get; set; }
        public decimal ResultSum => (Price ?? Product.Price) * Amount;
    }

    [Serializable]
    public class DiscountItem
    {
        public DiscountType DiscountType { get; set; }
        public decimal Sum { get; set; }
    }

    public partial interface IOrder
    {
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IUser Cashier { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
    }

    public partial class Order
    {
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public User Cashier { get; set; }
        IUser IOrder.Cashier => Cashier;
        public List<OrderProductItem> Items { get; set; } = new List<OrderProductItem>();
        IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
        public List<DiscountItem> Discounts { get; set; } = new List<DiscountItem>();
        /// <summary>The sum of the items left in the order, less the discounts.</summary>
        public decimal ResultSum => Items.Where(i => !i.Deleted).Sum(i => i.ResultSum) - Discounts.Sum(d => d.Sum);

        internal Order Snapshot()
        {
            var copy = (Order)MemberwiseClone();
            copy.Items = Items.ToList();
            copy.Payments = Payments.ToList();
            copy.Discounts = Discounts.ToList();
            return copy;
        }
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IOrderEditScreen : IScreen { }

    public sealed class OrderEditScreen : IOrderEditScreen { }
}

namespace Brarovo.Front.Api.Data.Print
{
    public interface IPrinterRef { }

    [Serializable]
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public interface IReceiptPrinter
    {
        bool Print(ReceiptSlip slip);
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    [Serializable]
    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Brarovo.Front.Api.Editors.Stubs
{
    public interface INewOrderProductItemStub { }

    public interface INewPaymentItemStub { }
}

namespace Brarovo.Front.Api.Editors
{
    public interface IEditSession
    {
        bool HasChanges { get; }
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order);
        INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest);
        void SetOpenPrice(decimal price, INewOrderProductItemStub item, IOrder order);
        void DeleteOrderItem(IOrder order, IOrderRootItem item);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items);
        INewPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, object externalData, IPaymentType paymentType, IOrder order);
        void DeleteExternalPaymentItem(IPaymentItem item, IOrder order);
        void DeletePaymentItem(IPaymentItem item, IOrder order);
    }

    public interface ISubmittedEntities
    {
        IOrderProductItem Get(INewOrderProductItemStub stub);
        IPaymentItem Get(INewPaymentItemStub stub);
    }

    public sealed class WriteoffOptions
    {
        private WriteoffOptions(IRemovalType removalType) { RemovalType = removalType; }
        public IRemovalType RemovalType { get; }
        public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new WriteoffOptions(removalType);
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum InputDialogTypes { Integral, PinCode }

    public interface IInputDialogResult { }

    public sealed class NumberInputDialogResult : IInputDialogResult
    {
        public int Number { get; set; }
    }
}

namespace Brarovo.Front.Api.UI
{
    public enum ButtonWidth { Normal }

    public partial interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string message);
        bool ShowYesNoPopup(string title, string message);
        T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.Normal);
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes type);
    }

    public sealed partial class TextViewManager
    {
        public void ShowOkPopup(string title, string message) => Output.WriteLine($"[Popup] {title}: {message}");

        public void ShowErrorPopup(string message) => Output.WriteLine($"[Error popup] {message}");

        /// <summary>Answer: y / yes for yes, anything else for no.</summary>
        public bool ShowYesNoPopup(string title, string message)
        {
            var answer = Ask($"[Yes/No] {title}: {message}");
            return answer == "y" || answer == "yes";
        }

        /// <summary>Answer: the item's number; an empty line closes the chooser with nothing chosen.</summary>
        public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.Normal)
        {
            Output.WriteLine($"[Choose] {title}");
            for (var i = 0; i < items.Count; i++)
                Output.WriteLine($"  {i + 1}. {textGetter(items[i])}");
            return int.TryParse(Ask("> number"), out var n) && n >= 1 && n <= items.Count ? items[n - 1] : default;
        }

        /// <summary>Answer: a whole number; an empty line cancels the dialog.</summary>
        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes type) =>
            int.TryParse(Ask($"[Input {type}] {title}"), out var number) ? new NumberInputDialogResult { Number = number } : null;

        private string Ask(string question)
        {
            Output.WriteLine(question);
            var answer = Input.ReadLine()?.Trim().ToLowerInvariant();
            Output.WriteLine($"< {answer}");
            return answer;
        }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    [Serializable]
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }

    [Serializable]
    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException() : base("Payment cancelled.") { }
    }

    [Serializable]
    public class CannotCreateEntityException : Exception
    {
        public CannotCreateEntityException(string message) : base(message) { }
    }

    [Serializable]
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    [Serializable]
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public interface ICashRegisterInfo { }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    [Serializable] public class BeforeDoCheckActionResult { }
    [Serializable] public class PostResult { }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    [Serializable] public class CashRegisterChequeExtensions { }
}
