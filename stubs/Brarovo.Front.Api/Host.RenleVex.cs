// Stand-in for the host API members part 002 (RenleVex) calls, written for this project: the terminal's UI culture,
// the screen and order notifications (subjects the host side raises) and the order's payments, sum and status.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;

namespace Brarovo.Front.Api
{
    public partial interface IHostTerminalSettings
    {
        CultureInfo UICulture { get; }
    }

    public partial interface IOperationService
    {
        IHostTerminalSettings GetHostTerminalSettings();
    }

    public partial interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }


    public sealed partial class HostStandIn : INotificationService, IHostTerminalSettings
    {
        public CultureInfo UICulture { get; set; } = CultureInfo.CurrentUICulture;
        public IHostTerminalSettings GetHostTerminalSettings() => this;

        public Subject<IScreen> ScreenChanged { get; } = new Subject<IScreen>();
        public Subject<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new Subject<EntityChangedEventArgs<IOrder>>();
        IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;
        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public partial class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public partial interface IScreen
    {
    }

    public partial interface IScreenWithOrder : IScreen
    {
        IOrder Order { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public partial interface IPaymentItem
    {
        decimal Sum { get; }
    }

    [Serializable]
    public partial class PaymentItem : IPaymentItem
    {
        public decimal Sum { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public partial interface IOrder
    {
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal ResultSum { get; }
        OrderStatus Status { get; }
    }

    public partial class Order
    {
        public List<PaymentItem> Payments { get; set; } = new List<PaymentItem>();
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
        public OrderStatus Status { get; set; }
    }
}
