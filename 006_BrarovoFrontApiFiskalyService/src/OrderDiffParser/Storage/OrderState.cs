/*
 * Snapshot of one order, its id and flattened lines, which the diff compares and the storage
 * persists.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage
{
    public class OrderState
    {
        public Guid OrderId { get; set; }

        public IEnumerable<OrderStateItem> Items { get; set; }
    }
}
