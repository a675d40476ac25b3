/*
 * Flattens orders into line items keyed by SaleLineId and computes the signed difference between
 * two snapshots of one order. Convert expands each order item, its modifiers and any compound
 * components into OrderStateItem entries and builds the list eagerly. GetOrderDiff is a lazy
 * iterator: it pairs new and old entries by SaleLineId and yields added lines, reversed removed
 * lines, and quantity or price changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage;

namespace Brarovo.Front.Api.FiskalyService.OrderDiffParser
{
    public class FiskalyOrderParser : IOrderParser
    {
        public IEnumerable<OrderStateItem> GetOrderDiff(OrderState lastOrder, OrderState newOrder)
        {
            // Snapshots of different orders yield an empty sequence rather than an error.
            if(lastOrder.OrderId != newOrder.OrderId) yield break;
            // Works on copies, so the removals below never touch the callers' collections.
            var newOrderItems = new List<OrderStateItem>(newOrder.Items);
            var oldOrderItems = new List<OrderStateItem>(lastOrder.Items);
            while (newOrderItems.Any())
            {
                var newItem = newOrderItems.First();
                if (oldOrderItems.Any(item => item.SaleLineId == newItem.SaleLineId))
                {
                    var oldItem = oldOrderItems.First(item => item.SaleLineId == newItem.SaleLineId);
                    // Uses OrderStateItem's overloaded != over id, name, price and quantity, so an
                    // identical pair yields nothing.
                    if (newItem != oldItem)
                    {
                        // On a price change the old line is reversed in full and the new one added
                        // in full: old 2 at 5.00 and new 3 at 6.00 yield -2 at 5.00 and +3 at
                        // 6.00.
                        if (newItem.Price != oldItem.Price)
                        {
                            yield return new OrderStateItem(newItem.SaleLineId, oldItem.Name, -oldItem.Quantity,
                                oldItem.Price);
                            yield return new OrderStateItem(newItem.SaleLineId, newItem.Name, newItem.Quantity,
                                newItem.Price);
                        }
                        else
                        {
                            // At the same price only the quantity delta is yielded: old 2 and new
                            // 5 give +3. A change of name alone yields a line with quantity 0.
                            yield return new OrderStateItem(newItem.SaleLineId, newItem.Name,
                                newItem.Quantity - oldItem.Quantity, newItem.Price);
                        }
                    }

                    // Dropping the matched old entry means that whatever remains after the loop is
                    // gone from the new order.
                    oldOrderItems.RemoveAt(oldOrderItems.FindIndex(item => item.SaleLineId == newItem.SaleLineId));
                    newOrderItems.RemoveAt(0);
                }
                else
                {
                    // A line with no old counterpart passes through as is.
                    yield return newItem;
                    newOrderItems.RemoveAt(0);
                }
            }

            if (oldOrderItems.Any())
            {
                foreach (var oldItem in oldOrderItems)
                {
                    // Each removed line is yielded with its quantity negated, at its old price.
                    yield return new OrderStateItem(oldItem.SaleLineId, oldItem.Name, -oldItem.Quantity, oldItem.Price);
                }
            }
        }

        /// <summary>
        /// Items is built into a List here, so the conversion runs once, when Convert is called.
        /// </summary>
        public OrderState Convert(IOrder order)
        {
            return new OrderState
            {
                OrderId = order.Id,
                Items = new List<OrderStateItem>(order.Items.SelectMany(ConvertProducts))
            };
        }

        private IEnumerable<OrderStateItem> ConvertProducts(IOrderRootItem item)
        {
            // A deleted root item contributes no lines, and neither do its modifiers.
            if (item.Deleted)
                yield break;

            if (item is IOrderProductItem)
            {
                var productItem = (IOrderProductItem) item;
                // Price is per unit, ResultSum / Amount: a sum of 10 over 4 gives 2.5. An Amount
                // of 0 throws DivideByZeroException.
                yield return new OrderStateItem(item.Id, productItem.Product.Name, productItem.Amount,
                    productItem.ResultSum / productItem.Amount);
                foreach (var modifier in productItem.AssignedModifiers)
                {
                    yield return new OrderStateItem(modifier.Id, modifier.Product.Name, modifier.Amount,
                         modifier.ResultSum / modifier.Amount);
                }
            }
            else if (item is IOrderCompoundItem)
            {
                var compoundItem = (IOrderCompoundItem) item;
                var primaryItem = compoundItem.PrimaryComponent;
                // With a secondary component each half gets half the amount. For amount 2, the
                // primary and secondary each get 1, priced at their own ResultSum divided by 1.
                var commonAmount = compoundItem.SecondaryComponent != null
                    ? compoundItem.Amount * 0.5m
                    : compoundItem.Amount;
                yield return new OrderStateItem(primaryItem.Id, primaryItem.Product.Name, commonAmount,
                    primaryItem.ResultSum / commonAmount);
                foreach (var productItem in compoundItem.CommonModifiers)
                {
                    yield return new OrderStateItem(productItem.Id, productItem.Product.Name, productItem.Amount,
                        productItem.ResultSum / productItem.Amount);
                }

                // Only component modifiers are filtered for Deleted. AssignedModifiers and
                // CommonModifiers are taken as they are.
                foreach (var modifier in primaryItem.Modifiers.Where(modifierItem => !modifierItem.Deleted))
                {
                    yield return new OrderStateItem(modifier.Id, modifier.Product.Name, modifier.Amount,
                         modifier.ResultSum / modifier.Amount);
                }

                if (compoundItem.SecondaryComponent != null)
                {
                    var secondaryItem = compoundItem.SecondaryComponent;
                    yield return new OrderStateItem(secondaryItem.Id, secondaryItem.Product.Name, commonAmount,
                         secondaryItem.ResultSum / commonAmount);
                    foreach (var modifier in secondaryItem.Modifiers.Where(modifierItem => !modifierItem.Deleted))
                    {
                        yield return new OrderStateItem(modifier.Id, modifier.Product.Name, modifier.Amount,
                            modifier.ResultSum / modifier.Amount);
                    }
                }
            }
        }
    }
}
