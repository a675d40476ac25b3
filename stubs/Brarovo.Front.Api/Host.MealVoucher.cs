// Stand-in for the point-of-sale host program's API as part 008 (MealVoucher payment) calls it, written for this project:
// payment processors and their data context, payment and discount types, order items and payments, edit sessions,
// the notifications the part subscribes to, screens, printing, the restaurant and the terminal culture. Called members
// only; the host side keeps the data of the run and edits it as asked. Members part 007 (FiskalyService) calls as well
// (notifications before the cheque and to the payment screen, orders and their items, payments, printing, popups,
// PIN authentication, exceptions) are held once in Host.Fiskaly.cs; this file adds what 008 alone calls.
using System;
using System.Collections.Generic;
using System.Globalization;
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
    public partial interface INotificationService
    {
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
        IObservable<(string barcode, IOrder order, IOperationService os, IViewManager vm)> OrderEditBarcodeScanned { get; }
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; }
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
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> edit);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession session);
        ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession session);
        void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? changeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void ProcessPrepay(ICredentials credentials, IOrder order, IPaymentItem paymentItem);
    }

    public sealed partial class HostStandIn : INotificationService
    {
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<DiscountType> DiscountTypes { get; } = new List<DiscountType>();
        public List<RemovalType> RemovalTypes { get; } = new List<RemovalType>();
        public Restaurant Restaurant { get; set; } = new Restaurant();
        /// <summary>The order open on the order edit screen.</summary>
        public Guid? CurrentOrderId { get; set; }

        public Subject<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public Subject<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public Subject<(string barcode, IOrder order, IOperationService os, IViewManager vm)> OrderEditBarcodeScanned { get; } = new Subject<(string, IOrder, IOperationService, IViewManager)>();
        public Subject<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; } = new Subject<(CultureInfo, CultureInfo)>();
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionOpening => CafeSessionOpening;
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionClosing => CafeSessionClosing;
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

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> edit)
        {
            if (CurrentOrderId.HasValue)
                edit((GetOrderById(CurrentOrderId.Value), this, ViewManager));
        }

        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntities SubmitChanges(IEditSession session) => ((EditSession)session).Apply(this);

        public ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession session)
        {
            if (!(credentials is Credentials c) || !Users.Contains(c.User as User))
                throw new AuthenticationException("Credentials are not valid.");
            return SubmitChanges(session);
        }

        public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? changeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            SubmitChanges(credentials, new EditSession(host => ((PaymentItem)paymentItem).Sum = sum));

        /// <summary>Accepts an external payment item: it counts as paid from now on.</summary>
        public void ProcessPrepay(ICredentials credentials, IOrder order, IPaymentItem paymentItem) =>
            SubmitChanges(credentials, new EditSession(host => ((PaymentItem)paymentItem).IsProcessed = true));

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

namespace Brarovo.Front.Api.Data.Organization
{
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
    public partial class PaymentType
    {
        /// <summary>The key of the payment system the type is bound to (host configuration).</summary>
        public string PaymentSystemKey { get; set; }
    }

    public partial interface IPaymentItem
    {
        bool IsExternal { get; }
    }

    public partial class PaymentItem
    {
        public bool IsExternal { get; set; }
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

    public partial interface IOrderProductItem
    {
        OrderItemStatus Status { get; }
    }

    public partial class OrderProductItem
    {
        public Guest Guest { get; set; }
        public OrderItemStatus Status { get; set; }
    }

    [Serializable]
    public class DiscountItem
    {
        public DiscountType DiscountType { get; set; }
        public decimal Sum { get; set; }
    }

    public partial interface IOrder
    {
        IUser Cashier { get; }
    }

    public partial class Order
    {
        public User Cashier { get; set; }
        IUser IOrder.Cashier => Cashier;
        public List<DiscountItem> Discounts { get; set; } = new List<DiscountItem>();
        /// <summary>The sum of the items left in the order (with their modifiers), the product items' sums less their shares of
        /// the discounts.</summary>
        public decimal ResultSum => Items.Where(i => !i.Deleted).Sum(i => i.ResultSum + i.AssignedModifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum))
            + CompoundItems.Where(i => !i.Deleted).Sum(i => i.ResultSum);
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IOrderEditScreen : IScreen { }

    public sealed class OrderEditScreen : IOrderEditScreen { }
}

namespace Brarovo.Front.Api.Data.Common
{
    public partial interface IReceiptPrinter
    {
        bool Print(ReceiptSlip slip);
    }

    public partial class ReceiptPrinter
    {
        public bool Print(ReceiptSlip slip) => HostStandIn.Current.Print(this, new Document { Markup = slip.Doc });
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
    /// <summary>Number is the name older host versions gave to Integral.</summary>
    public enum InputDialogTypes { Integral, PinCode, Number = Integral }

    public interface IInputDialogResult { }

    public sealed class NumberInputDialogResult : IInputDialogResult
    {
        public int Number { get; set; }
    }
}

namespace Brarovo.Front.Api.UI
{
    public partial interface IViewManager
    {
        void ShowErrorPopup(string message);
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes type);
    }

    public sealed partial class TextViewManager
    {
        public void ShowErrorPopup(string message) => Output.WriteLine($"[Error popup] {message}");

        /// <summary>Answer: a whole number; an empty line cancels the dialog.</summary>
        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes type) =>
            int.TryParse(Ask($"[Input {type}] {title}"), out var number) ? new NumberInputDialogResult { Number = number } : null;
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
    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException() : base("Payment cancelled.") { }
    }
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
