// Stand-in for the members of the point-of-sale host program's plug-in API that part 006+007 (FiskalyService) calls,
// written for this project: notifications the host side raises, operations on the orders, points of sale, cafe
// sessions and receipt printer a run was given, order external data, PIN authentication, dialogs on the text view
// manager, and the data members the part reads. Called members only. Members part 008 (MealVoucher) calls as well are
// held here once, in the form that serves both parts' calls; Host.MealVoucher.cs adds only what 008 alone calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public static partial class PluginContext
    {
        public static void Shutdown(string reason)
        {
            Log.Warn("Plug-in shutdown: " + reason);
            Shutdown();
        }
    }

    public partial interface INotificationService
    {
        IObservable<(IOrder order, IOperationService os, IViewManager vm)> BeforeDeleteOrder { get; }
        IObservable<(IOrder order, IOperationService os, IViewManager vm)> ServiceChequePrinted { get; }
        IObservable<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> BeforeDoCheque { get; }
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        ResolvingNotification<(IOrder order, IOperationService os), IPointOfSale> BillChequePosResolving { get; }
    }

    /// <summary>A notification whose subscribers answer: the host takes the first answer that is not null.</summary>
    public sealed class ResolvingNotification<TArgs, TResult> where TResult : class
    {
        private readonly List<Func<TArgs, TResult>> resolvers = new List<Func<TArgs, TResult>>();

        public IDisposable Subscribe(Func<TArgs, TResult> resolver)
        {
            resolvers.Add(resolver);
            return Disposable.Create(() => resolvers.Remove(resolver));
        }

        public TResult Resolve(TArgs args) => resolvers.Select(r => r(args)).FirstOrDefault(r => r != null);
    }

    public partial interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        ICredentials AuthenticateByPin(string pin);
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();
        IPointOfSale GetPointOfSaleById(Guid id);
        IPointOfSale TryGetPointOfSaleById(Guid id);
        ICashRegisterInfo GetCashRegisterInfoById(Guid cashRegisterId);
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);
        IReceiptPrinter TryGetReceiptChequePrinter(bool onlyWorking);
        bool Print(IPrinterRef printer, Document document, bool throwOnError = false);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        (Guid buttonId, IDisposable subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool iconOnly,
            Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        void AddErrorMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
    }

    public partial interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetApplicationVersion();
    }

    public sealed partial class HostStandIn : INotificationService
    {
        public Subject<(IOrder, IOperationService, IViewManager)> BeforeDeleteOrderSubject { get; } = new Subject<(IOrder, IOperationService, IViewManager)>();
        public Subject<(IOrder, IOperationService, IViewManager)> ServiceChequePrintedSubject { get; } = new Subject<(IOrder, IOperationService, IViewManager)>();
        public Subject<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> BeforeDoCheque { get; } = new Subject<(IOrder, IOperationService, IViewManager)>();
        public Subject<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; } =
            new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public ResolvingNotification<(IOrder order, IOperationService os), IPointOfSale> BillChequePosResolving { get; } = new ResolvingNotification<(IOrder order, IOperationService os), IPointOfSale>();

        IObservable<(IOrder order, IOperationService os, IViewManager vm)> INotificationService.BeforeDeleteOrder => BeforeDeleteOrderSubject;
        IObservable<(IOrder order, IOperationService os, IViewManager vm)> INotificationService.ServiceChequePrinted => ServiceChequePrintedSubject;
        IObservable<(IOrder Order, IOperationService OperationService, IViewManager ViewManager)> INotificationService.BeforeDoCheque => BeforeDoCheque;
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> INotificationService.NavigatingToPaymentScreen => NavigatingToPaymentScreen;

        /// <summary>The dialog answers of a run (standard input unless a test hands in its own).</summary>
        public TextReader Input { get; set; } = Console.In;
        public List<PointOfSale> PointsOfSale { get; } = new List<PointOfSale>();
        /// <summary>The points of sale of the other terminals of the restaurant.</summary>
        public List<PointOfSale> OtherPointsOfSale { get; } = new List<PointOfSale>();
        public List<CafeSession> CafeSessions { get; } = new List<CafeSession>();
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
        public string ApplicationVersion { get; set; } = "8.0";
        public CashRegisterCloseEncashmentSetup CloseEncashmentSetup { get; set; } = CashRegisterCloseEncashmentSetup.None;
        /// <summary>The receipt printer the terminal has; null when it has none.</summary>
        public ReceiptPrinter ReceiptPrinter { get; set; } = new ReceiptPrinter { Id = Guid.NewGuid(), Name = "Receipt printer" };
        /// <summary>Every document printed, as markup.</summary>
        public List<XElement> Printed { get; } = new List<XElement>();
        public Dictionary<(Guid orderId, string key), string> OrderExternalData { get; } = new Dictionary<(Guid, string), string>();
        public Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> PluginsMenuButtons { get; } = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();
        public Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> PaymentScreenButtons { get; } = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();

        public TextViewManager ViewManager => new TextViewManager(Input, Output);

        /// <summary>The order as the host hands it out: a copy whose lists do not change under the plug-in's loops.</summary>
        public IOrder GetOrderById(Guid orderId) =>
            LiveOrder(orderId)?.Snapshot() ?? throw new EntityNotFoundException($"Order {orderId} not found.");

        private Order LiveOrder(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            order != null && OrderExternalData.TryGetValue((order.Id, key), out var value) ? value : null;

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            if (credentials == null)
                throw new AuthenticationException("No credentials.");
            OrderExternalData[(order.Id, key)] = value;
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Users.FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("Wrong PIN.");
            return new Credentials { User = user };
        }

        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => PointsOfSale;

        public IPointOfSale GetPointOfSaleById(Guid id) =>
            TryGetPointOfSaleById(id) ?? throw new EntityNotFoundException($"Point of sale {id} not found.");

        public IPointOfSale TryGetPointOfSaleById(Guid id) => PointsOfSale.Concat(OtherPointsOfSale).FirstOrDefault(p => p.Id == id);

        public ICashRegisterInfo GetCashRegisterInfoById(Guid cashRegisterId) =>
            new CashRegisterInfo { Id = cashRegisterId, CloseEncashmentSetup = CloseEncashmentSetup };

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) =>
            CafeSessions.LastOrDefault(s => s.CloseTime == null);

        public IReceiptPrinter TryGetReceiptChequePrinter(bool onlyWorking) => ReceiptPrinter;

        public bool Print(IPrinterRef printer, Document document, bool throwOnError = false)
        {
            Printed.Add(document.Markup);
            Output.WriteLine($"[Print {(printer as IReceiptPrinter)?.Name}]");
            Output.WriteLine(document.Markup);
            return true;
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            PluginsMenuButtons[caption] = x => callback(x);
            return Disposable.Create(() => PluginsMenuButtons.Remove(caption));
        }

        public (Guid buttonId, IDisposable subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool iconOnly,
            Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
        {
            PaymentScreenButtons[caption] = x => callback(x);
            return (Guid.NewGuid(), Disposable.Create(() => PaymentScreenButtons.Remove(caption)));
        }

        public void AddErrorMessage(string message, string source) => AddMessage("Error", message);

        public void AddNotificationMessage(string message, string source) => AddMessage("Notification", message);

        public string GetConfigsDirectoryPath() => Directory.CreateDirectory(Path.Combine(DataDirectory, "Configs")).FullName;

        public string GetApplicationVersion() => ApplicationVersion;
    }

    public partial interface IHostTerminalSettings
    {
        CultureInfo Culture { get; }
    }
}

namespace Brarovo.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute { }
}

namespace Brarovo.Front.Api.Exceptions
{
    public partial class DeviceException
    {
        public DeviceException(int internalErrorCode, string message) : base(message) { InternalErrorCode = internalErrorCode; }
        public DeviceException(string format, params object[] args) : base(string.Format(format, args)) { }
        public int InternalErrorCode { get; }
    }

    /// <summary>Internal error codes of device exceptions, as the part's HTTP client produces them.</summary>
    public static class InternalError
    {
        /// <summary>The request timed out (no answer from the server).</summary>
        public const int CONNECTION_EXCEPTION = -1;
        /// <summary>HTTP 405: the transaction revision sent is not the next one.</summary>
        public const int INTERMEDIATE_TRANSACTION_PROVIDED = 405;
        /// <summary>HTTP 423: the transaction is finished or cancelled and takes no more revisions.</summary>
        public const int TRANSACTION_IN_TERMINAL_STATE = 423;
    }

    [Serializable]
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    [Serializable]
    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    [Serializable]
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    [Serializable]
    public class CannotCreateEntityException : Exception
    {
        public CannotCreateEntityException(string message) : base(message) { }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public enum EntityEventType { Inserted, Updated, Removed }

    public partial class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType) : this(entity) { EventType = eventType; }
        public EntityEventType EventType { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface ICredentials { IUser User { get; } }

    public sealed class Credentials : ICredentials
    {
        public IUser User { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
        Guid Id { get; }
        string Name { get; }
    }

    [Serializable]
    public class PointOfSale : IPointOfSale
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    /// <summary>In Data.Common, where both parts' files see it (part 008's processor imports Data.Common, not Data.Print).</summary>
    public partial interface IReceiptPrinter : IPrinterRef
    {
        Guid Id { get; }
        string Name { get; }
    }

    public partial class ReceiptPrinter : IReceiptPrinter
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public interface IPrinterRef { }

    /// <summary>A document in the host's printer markup.</summary>
    [Serializable]
    public class Document
    {
        public System.Xml.Linq.XElement Markup { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum ButtonWidth { Normal, Collapsed, Wide }
}

namespace Brarovo.Front.Api.UI
{
    public partial interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        bool ShowYesNoPopup(string title, string message);
        T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.Normal);
        void ChangeProgressBarMessage(string message);
    }

    public sealed partial class TextViewManager
    {
        public void ShowOkPopup(string title, string message) => Output.WriteLine($"[Popup] {title}: {message}");

        /// <summary>Yes is an answer starting with y or j (ja), or 1; anything else is no.</summary>
        public bool ShowYesNoPopup(string title, string message)
        {
            var answer = Ask($"[Yes/No] {title}: {message}") ?? "";
            return answer.StartsWith("y") || answer.StartsWith("j") || answer == "1";
        }

        /// <summary>Answer: the item's number (1..n); anything else (an empty line) closes the chooser with nothing chosen.</summary>
        public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.Normal)
        {
            Output.WriteLine($"[Choose] {title}");
            for (var i = 0; i < items.Count; i++)
                Output.WriteLine($"  {i + 1}. {textGetter(items[i])}");
            return int.TryParse(Ask("> number"), out var n) && n >= 1 && n <= items.Count ? items[n - 1] : default;
        }

        private string Ask(string question)
        {
            Output.WriteLine(question);
            var answer = Input.ReadLine()?.Trim().ToLowerInvariant();
            Output.WriteLine($"< {answer}");
            return answer;
        }

        public void ChangeProgressBarMessage(string message) => Output.WriteLine($"[Progress] {message}");
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, Credit, Writeoff, Voucher, External, Terminal }

    /// <summary>Payment states; Normal and Refund are the names older host versions gave to Paid and Refunded.</summary>
    public enum PaymentStatus { New, Paid, Refunded, Deleted, Voided, Normal = Paid, Refund = Refunded }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    [Serializable]
    public partial class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
    }

    public partial interface IPaymentItem
    {
        Guid Id { get; }
        bool IsPrepay { get; }
        PaymentStatus Status { get; }
        IPaymentType Type { get; }
    }

    public partial class PaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool IsPrepay { get; set; }
        public PaymentStatus Status { get; set; } = PaymentStatus.Paid;
        public PaymentType Type { get; set; }
        IPaymentType IPaymentItem.Type => Type;
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderServiceTypes { Common, DeliveryByCourier, DeliveryByClient }

    public interface IOrderType
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    [Serializable]
    public class OrderType : IOrderType
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
        public override string ToString() => Name ?? OrderServiceType.ToString();
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public partial interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        bool Deleted { get; }
    }

    public partial interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public partial interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public partial interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    [Serializable]
    public partial class OrderModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; }
        public Product Product { get; set; }
        IProduct IOrderModifierItem.Product => Product;
        public decimal Amount { get; set; }
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent { get; set; }
        public bool Deleted { get; set; }
    }

    [Serializable]
    public partial class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public Product Product { get; set; }
        IProduct IOrderProductItem.Product => Product;
        public decimal Amount { get; set; } = 1;
        /// <summary>The open price set for the item; otherwise the product's price.</summary>
        public decimal? Price { get; set; }
        public decimal ResultSum => (Price ?? Product.Price) * Amount - DiscountSum;
        public decimal? TaxPercent { get; set; }
        public List<OrderModifierItem> AssignedModifiers { get; set; } = new List<OrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;
    }

    [Serializable]
    public partial class OrderCompoundItemComponent : IOrderCompoundItemComponent
    {
        public Guid Id { get; set; }
        public Product Product { get; set; }
        IProduct IOrderCompoundItemComponent.Product => Product;
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent { get; set; }
        public List<OrderModifierItem> Modifiers { get; set; } = new List<OrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    [Serializable]
    public partial class OrderCompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; }
        public bool Deleted { get; set; }
        public decimal Amount { get; set; }
        public OrderCompoundItemComponent PrimaryComponent { get; set; }
        IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
        public OrderCompoundItemComponent SecondaryComponent { get; set; }
        IOrderCompoundItemComponent IOrderCompoundItem.SecondaryComponent => SecondaryComponent;
        public List<OrderModifierItem> CommonModifiers { get; set; } = new List<OrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
    }

    public partial interface IOrder
    {
        Guid? StornedOrderId { get; }
        decimal FullSum { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IOrderType OrderType { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Donations { get; }
    }

    /// <summary>An order's items are its product items followed by its compound items.</summary>
    public partial class Order
    {
        public Guid? StornedOrderId { get; set; }
        public decimal FullSum { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public OrderType OrderType { get; set; }
        IOrderType IOrder.OrderType => OrderType;
        public List<OrderProductItem> Items { get; set; } = new List<OrderProductItem>();
        public List<OrderCompoundItem> CompoundItems { get; set; } = new List<OrderCompoundItem>();
        IReadOnlyList<IOrderRootItem> IOrder.Items => Items.Cast<IOrderRootItem>().Concat(CompoundItems).ToList();
        public List<PaymentItem> Donations { get; set; } = new List<PaymentItem>();
        IReadOnlyList<IPaymentItem> IOrder.Donations => Donations;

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

namespace Brarovo.Front.Api.Data.Device
{
    public enum CashRegisterCloseEncashmentSetup { None, Manual, Automatic }

    public interface ICashRegisterInfo
    {
        Guid Id { get; }
        CashRegisterCloseEncashmentSetup CloseEncashmentSetup { get; }
    }

    public sealed class CashRegisterInfo : ICashRegisterInfo
    {
        public Guid Id { get; set; }
        public CashRegisterCloseEncashmentSetup CloseEncashmentSetup { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Settings
{
    public partial class DeviceCustomEnumSetting
    {
        public bool IsList { get; set; }
    }

    public partial class FiscalRegisterTaxItem
    {
        public string TaxId => Id;
        public decimal TaxPercent => Rate;
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public partial class CashRegisterStatus
    {
        public string StatusBarInfo { get; set; }
        /// <summary>1 while a shift is open, 2 when none is.</summary>
        public int SessionStatus { get; set; }
        public bool RestaurantMode { get; set; }
    }

    public partial class CashRegisterDriverParameters
    {
        public bool NeedToCheckBillNumber { get; set; }
        public bool IsRegisterStatusSupported { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    [Serializable]
    public class ChequeCashPayment
    {
        public decimal Sum { get; set; }
    }

    public partial class ChequeTask
    {
        public List<ChequeCashPayment> CashPayments { get; set; } = new List<ChequeCashPayment>();
    }

    public partial class ChequeCardPayment
    {
        public bool IsDefaultNonCash { get; set; }
    }

    public static class TaskOrderIdExtensions
    {
        /// <summary>The form part 001 calls on BillTask.OrderId, written for an older host whose OrderId was nullable.</summary>
        public static Guid GetValueOrDefault(this Guid orderId) => orderId;
    }
}
