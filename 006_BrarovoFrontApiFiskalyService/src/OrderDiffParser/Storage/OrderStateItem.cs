/*
 * One order line with sale-line id, name, quantity and unit price. == and != are overloaded as
 * value equality over all four, so the diff can tell changed lines from unchanged ones.
 */
using System;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage
{
    public class OrderStateItem
    {
        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public Guid SaleLineId { get; set; }

        [Column(CanBeNull = false)]
        public string Name { get; set; }

        public decimal Quantity { get; set; }

        public decimal Price { get; set; }

        /// <summary>
        /// The first argument becomes SaleLineId.
        /// </summary>
        public OrderStateItem(Guid braratroId, string name, decimal quantity, decimal price)
        {
            Name = name;
            Quantity = quantity;
            Price = price;
            SaleLineId = braratroId;
        }

        public static bool operator ==(OrderStateItem item, OrderStateItem orderItem)
        {
            // Two null references compare equal. A single null compares unequal to any instance.
            if (ReferenceEquals(item, orderItem)) return true;
            if (ReferenceEquals(item, null) || ReferenceEquals(orderItem, null))
                return false;
            return item.SaleLineId == orderItem.SaleLineId && item.Name.Equals(orderItem.Name) && item.Price == orderItem.Price &&
                   item.Quantity == orderItem.Quantity;
        }

        public static bool operator !=(OrderStateItem item, OrderStateItem orderItem)
        {
            return !(item == orderItem);
        }
    }
}
