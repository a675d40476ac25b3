/*
 * Holds an order's discounts, each identified only by a type Guid; the constructor starts the list
 * empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public class OrderItemEntity
    {
        public OrderItemEntity()
        {
            Discounts = new List<Discount>();
        }

        public List<Discount> Discounts { get; set; }
    }

    public class Discount
    {
        public Guid TypeId { get; set; }
    }

}
