// Stand-in for the host program's API members part 004 (MidaLin loyalty points) calls, written for this project:
// registration of a payment processor, the payment data context (data kept from CollectData to Pay, info for the
// reports), the cheque printing notification, all orders, messages with a display time, the plug-ins menu and the
// dialogs. Called members only.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders(bool openOnly, bool currentSessionOnly);
        void AddErrorMessage(string message, string source, TimeSpan duration);
    }

    public partial interface INotificationService
    {
        CashChequePrintingNotification CashChequePrinting { get; }
    }

    /// <summary>Before an order's cheque is printed the host asks each subscriber what to print with it.</summary>
    public sealed class CashChequePrintingNotification
    {
        private readonly List<Func<Guid, CashCheque>> handlers = new List<Func<Guid, CashCheque>>();

        public IDisposable Subscribe(Func<Guid, CashCheque> handler)
        {
            lock (handlers) handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (handlers) handlers.Remove(handler); });
        }

        /// <summary>The host's side: what the subscribers answer for the order (nulls left out).</summary>
        public List<CashCheque> Raise(Guid orderId)
        {
            List<Func<Guid, CashCheque>> current;
            lock (handlers) current = handlers.ToList();
            return current.Select(h => h(orderId)).Where(c => c != null).ToList();
        }
    }

    public partial interface IPaymentDataContext
    {
        T GetRollbackData<T>();
        void SetRollbackData<T>(T data);
        void SetInfoForReports(string info, string paymentSystemName);
    }

    /// <summary>What one payment keeps between CollectData and Pay, and what it gives the host's reports.</summary>
    public class PaymentDataContext : MarshalByRefObject, IPaymentDataContext
    {
        public object RollbackData { get; set; }
        public object CustomData { get; set; }
        public string InfoForReports { get; set; }
        public string PaymentSystemName { get; set; }
        public T GetRollbackData<T>() => (T)RollbackData;
        public void SetRollbackData<T>(T data) => RollbackData = data;
        public virtual T GetCustomData<T>() => (T)CustomData;
        public virtual void SetCustomData<T>(T data) => CustomData = data;
        public void SetInfoForReports(string info, string paymentSystemName) { InfoForReports = info; PaymentSystemName = paymentSystemName; }
    }

    public sealed partial class HostStandIn
    {
        public CashChequePrintingNotification CashChequePrinting { get; } = new CashChequePrintingNotification();

        public IReadOnlyList<IOrder> GetOrders(bool openOnly, bool currentSessionOnly) =>
            Orders.Where(o => !openOnly || o.Status != OrderStatus.Closed && o.Status != OrderStatus.Deleted).ToList();

        public void AddErrorMessage(string message, string source, TimeSpan duration) => AddMessage("Error", message);
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    /// <summary>What a plug-in adds to an order's cheque.</summary>
    public partial class CashCheque
    {
        public System.Xml.Linq.XElement AfterCheque { get; set; }
    }
}

namespace Brarovo.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>A payment system that is not combined with others.</summary>
        public static IDisposable RegisterPaymentSystem(this IOperationService operations, IPaymentProcessor processor) =>
            operations.RegisterPaymentSystem(processor, false);
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum NumericInputMode { Standard, Money, Amount }

    public class ExtendedInputDialogSettings
    {
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public string Result { get; set; }
    }
}

namespace Brarovo.Front.Api.UI
{
    public partial interface IViewManager
    {
        IInputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings);
    }

    public sealed partial class TextViewManager
    {
        /// <summary>Answer: a text; an empty line cancels the dialog.</summary>
        public IInputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings)
        {
            Output.WriteLine($"[Input] {title}: {subtitle}");
            var answer = Input.ReadLine()?.Trim();
            Output.WriteLine($"< {answer}");
            return string.IsNullOrEmpty(answer) ? null : new StringInputDialogResult { Result = answer };
        }
    }
}
