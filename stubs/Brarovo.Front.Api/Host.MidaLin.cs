// Stand-in for the host program's payment API and the members part 004 (MidaLin loyalty points) calls: payment
// processors and their data context, notifications (order changes, cheque printing, shift close), messages, the
// plug-ins menu, dialogs, receipt printing. Written for this project: called members only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public static partial class PluginContext
    {
        public static INotificationService Notifications => HostStandIn.Current;

        public static void Shutdown(string reason)
        {
            Log.Warn("Plug-in shutdown: " + reason);
            Shutdown();
        }
    }

    public partial interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor);
        IReadOnlyList<IOrder> GetOrders(bool openOnly, bool currentSessionOnly);
        void AddErrorMessage(string message, string source, TimeSpan duration);
        void AddWarningMessage(string message, string source, TimeSpan duration);
        void AddNotificationMessage(string message, string source, TimeSpan duration);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> action);
    }

    public partial interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
        CashChequePrintingNotification CashChequePrinting { get; }
    }

    /// <summary>Before a cheque of an order is printed the host asks each subscriber for text to add to it.</summary>
    public sealed class CashChequePrintingNotification
    {
        private readonly List<Func<Guid, CashCheque>> handlers = new List<Func<Guid, CashCheque>>();

        public IDisposable Subscribe(Func<Guid, CashCheque> handler)
        {
            lock (handlers) handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (handlers) handlers.Remove(handler); });
        }

        /// <summary>The host's side: the cheques the subscribers return for the order (nulls left out).</summary>
        public List<CashCheque> Raise(Guid orderId)
        {
            List<Func<Guid, CashCheque>> current;
            lock (handlers) current = handlers.ToList();
            return current.Select(h => h(orderId)).Where(c => c != null).ToList();
        }
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    /// <summary>Prints a document's markup to the run's output.</summary>
    public sealed class TextReceiptPrinter : MarshalByRefObject, IReceiptPrinter
    {
        public TextReceiptPrinter(TextWriter output) { Output = output; }
        public TextWriter Output { get; }
        public void Print(ReceiptSlip slip) => Output.WriteLine("[print] " + slip.Doc);
    }

    public interface IPaymentDataContext
    {
        T GetRollbackData<T>();
        void SetRollbackData<T>(T data);
        void SetInfoForReports(string info, string paymentSystemName);
    }

    /// <summary>What one payment keeps between CollectData and Pay, and what it gives the host's reports.</summary>
    public sealed class PaymentDataContext : MarshalByRefObject, IPaymentDataContext
    {
        public object RollbackData { get; set; }
        public string InfoForReports { get; set; }
        public string PaymentSystemName { get; set; }
        public T GetRollbackData<T>() => (T)RollbackData;
        public void SetRollbackData<T>(T data) => RollbackData = data;
        public void SetInfoForReports(string info, string paymentSystemName) { InfoForReports = info; PaymentSystemName = paymentSystemName; }
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
    }

    public sealed partial class HostStandIn : INotificationService
    {
        public Subject<EntityChangedEventArgs<IOrder>> OrderChangedSubject { get; } = new Subject<EntityChangedEventArgs<IOrder>>();
        public Subject<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosingSubject { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public CashChequePrintingNotification CashChequePrinting { get; } = new CashChequePrintingNotification();
        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChangedSubject;
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionClosing => CafeSessionClosingSubject;

        public List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Action)> PluginsMenu { get; } = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor) => Register(processor);

        public IReadOnlyList<IOrder> GetOrders(bool openOnly, bool currentSessionOnly) =>
            Orders.Where(o => !openOnly || o.Status != OrderStatus.Closed && o.Status != OrderStatus.Deleted).ToList();

        public void AddErrorMessage(string message, string source, TimeSpan duration) => AddMessage("Error", message);
        public void AddWarningMessage(string message, string source, TimeSpan duration) => AddMessage("Warning", message);
        public void AddNotificationMessage(string message, string source, TimeSpan duration) => AddMessage("Notification", message);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> action)
        {
            var button = (caption, action);
            PluginsMenu.Add(button);
            return new Unregister(() => PluginsMenu.Remove(button));
        }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs() { }
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public partial interface IOrder
    {
        OrderStatus Status { get; }
        decimal ResultSum { get; }
    }

    public partial class Order
    {
        public OrderStatus Status { get; set; }
        public decimal ResultSum { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public interface IPaymentItem { }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IPointOfSale { }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    /// <summary>A document to print (markup: doc, center, pair, np, ...).</summary>
    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }

    /// <summary>What a plug-in adds to an order's cheque.</summary>
    public class CashCheque
    {
        public XElement BeforeCheque { get; set; }
        public XElement AfterCheque { get; set; }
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
}

namespace Brarovo.Front.Api.Data.View
{
    public enum InputDialogTypes { Number, PinCode, String }

    public enum NumericInputMode { Standard, Money, Amount }

    public class ExtendedInputDialogSettings
    {
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
    }

    public interface IInputDialogResult { }

    public class StringInputDialogResult : IInputDialogResult
    {
        public string Result { get; set; }
    }

    public class NumberInputDialogResult : IInputDialogResult
    {
        public long Number { get; set; }
    }
}

namespace Brarovo.Front.Api.UI
{
    public partial interface IViewManager
    {
        T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> getItemText, T selectedItem);
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes type);
        IInputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings);
        void ChangeProgressBarMessage(string message);
    }

    public sealed partial class TextViewManager
    {
        /// <summary>Prints the numbered items and reads the number of the chosen one; anything else cancels (default).</summary>
        public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> getItemText, T selectedItem)
        {
            Output.WriteLine($"[choose] {title}");
            for (var i = 0; i < items.Count; i++)
                Output.WriteLine($"  {i + 1}. {getItemText(items[i])}");
            var line = Input.ReadLine()?.Trim();
            Output.WriteLine($"  > {line}");
            return int.TryParse(line, out var n) && n >= 1 && n <= items.Count ? items[n - 1] : default(T);
        }

        /// <summary>Reads a number (a PIN too); an empty or non-numeric answer cancels (null).</summary>
        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes type)
        {
            Output.WriteLine($"[input {type}] {title}");
            var line = Input.ReadLine()?.Trim();
            Output.WriteLine("  > " + (type == InputDialogTypes.PinCode ? new string('*', line?.Length ?? 0) : line));
            if (type == InputDialogTypes.String)
                return string.IsNullOrEmpty(line) ? null : new StringInputDialogResult { Result = line };
            return long.TryParse(line, out var number) ? new NumberInputDialogResult { Number = number } : null;
        }

        /// <summary>Reads a text; an empty answer cancels (null).</summary>
        public IInputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings)
        {
            Output.WriteLine($"[input] {title}: {subtitle}");
            var line = Input.ReadLine()?.Trim();
            Output.WriteLine($"  > {line}");
            return string.IsNullOrEmpty(line) ? null : new StringInputDialogResult { Result = line };
        }

        public void ChangeProgressBarMessage(string message) => Output.WriteLine($"[progress] {message}");
    }
}

namespace Brarovo.Front.Api.Extensions
{
    public static class ViewManagerExtensions
    {
        /// <summary>The chooser with no item selected at start.</summary>
        public static T ShowChooserPopup<T>(this IViewManager viewManager, string title, IReadOnlyList<T> items, Func<T, string> getItemText) =>
            viewManager.ShowChooserPopup(title, items, getItemText, default(T));
    }
}
