using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage;

namespace Brarovo.Front.Api.FiskalyService.OrderDiffParser
{
    /// <summary>
    /// Takes snapshots of an order and tells what changed between two of them.
    /// </summary>
    public interface IOrderParser
    {
        IEnumerable<OrderStateItem> GetOrderDiff(OrderState lastOrder, OrderState newOrder);

        OrderState Convert(IOrder order);
    }
}
