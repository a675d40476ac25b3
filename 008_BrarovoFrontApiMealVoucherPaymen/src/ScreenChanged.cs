/*
 * Watches screen changes and, when the order edit screen opens, removes the meal-voucher dish from
 * the current order and refunds the hand-entered vouchers stored for it. OnNext passes the order,
 * operation service and view manager to TryEditCurrentOrder. That method first deletes the
 * matching dish items through edit sessions. Only then, if the voucher store still holds vouchers
 * for the order id, does it call RemoveAllVouchersFromOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.MealVoucherPaymentPlugin.Resources;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public class ScreenChanged : IObserver<IScreen>
    {
        public void OnCompleted()
        {
            PluginContext.Log.Debug("ScreenChanged.OnCompleted");
        }

        /// <summary>
        /// Stream errors are only logged, with the message at error level and the full exception at
        /// debug level; no order is touched.
        /// </summary>
        public void OnError(Exception error)
        {
            PluginContext.Log.Error("ScreenChanged.OnError : " + error.Message);
            PluginContext.Log.Debug(error, "OnError");
        }

        public void OnNext(IScreen screen)
        {
            PluginContext.Log.Debug($"ScreenChanged.OnNext {screen.GetType()}");

            // Other screen types are ignored. The lambda unpacks the order and the services that
            // may change it.
            if (screen is IOrderEditScreen)
                PluginContext.Operations.TryEditCurrentOrder(x => {
                    TryEditCurrentOrder(x.Item1, x.Item2, x.Item3);
                });
        }

        /// <summary>
        /// Удаляет из заказа блюдо ваучера и возвращает использованные ваучеры.
        /// </summary>
        private void TryEditCurrentOrder(IOrder order, IOperationService operationService, IViewManager viewManager)
        {
            // The dish is looked up once and compared by product id against every item, so every
            // voucher dish in the order is found.
            var mealVoucherTransDish = MealVoucherPaymentProcessor.GetAdditionalDishToMealVoucher();
            foreach (var item in order.Items)
            {
                if (!item.Deleted)
                {
                    if(item is IOrderProductItem product)
                    {
                        if(product.Product.Id.Equals(mealVoucherTransDish.Id))
                        {
                            // Each matching item gets its own edit session and its own submit. For
                            // example, an order with one added and one printed voucher dish is
                            // changed by two separate submits.
                            var editSession = operationService.CreateEditSession();
                            PluginContext.Log.Debug("TryEditCurrentOrder :: Find " + product.Product.Name);
                            // Если блюдо не распечатанное, то его можно просто удалить
                            if(product.Status.Equals(OrderItemStatus.Added))
                            {
                                editSession.DeleteOrderItem(operationService.GetOrderById(order.Id), product);
                                PluginContext.Log.Debug(string.Format("TryEditCurrentOrder ::  OrderId : {0} delete {1} {2}", order.Id, product.Product.Id, product.Product.Name));
                            }
                            else  //если распечатанное, то сначала списываем
                            {
                                // A printed item is removed with the first active removal type
                                // whose write-off type is None, so no write-off is made.
                                var removalType = operationService.GetActiveRemovalTypes().FirstOrDefault(s => s.WriteoffType == WriteoffType.None);

                                // If no such removal type exists, the printed dish stays in the
                                // order and only an error is logged; the voucher refund below
                                // still runs.
                                if (removalType == null)
                                    PluginContext.Log.Error("TryEditCurrentOrder :: No active removal type without write-off found.");
                                else if (removalType.WriteoffType.Equals(WriteoffType.None))
                                    editSession.DeletePrintedOrderItems(String.Empty, WriteoffOptions.WithoutWriteoff(removalType), operationService.GetOrderById(order.Id), new List<IOrderRootItem> { product });
                                else
                                    throw new NotSupportedException($"TryEditCurrentOrder :: Write-off type '{removalType.WriteoffType}' is not supported.");
                                PluginContext.Log.Debug(string.Format("RecalculateAddons ::  OrderId : {0} delete (D) {1} {2}", order.Id, product.Product.Id, product.Product.Name));
                            }
                            // A printed dish with no usable removal type leaves the session
                            // unchanged, so nothing is submitted for it.
                            if (editSession.HasChanges)
                                operationService.SubmitChanges(editSession);
                        }
                    }
                }
            }

            if(PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id).Any())
                RemoveAllVouchersFromOrder(order, viewManager);
        }

        /// <summary>
        /// Удаление всех ваучеров
        /// </summary>
        private void RemoveAllVouchersFromOrder(IOrder order, IViewManager viewManager)
        {
            // Only hand-entered vouchers are refunded here; other voucher types stay in the order.
            var vouchersInOrder = PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id)?.Where(c => c.Type == (int)EnumPagamentoTypology.VoucherHand);
            
            if (!vouchersInOrder.Any())
                return;

            foreach (var item in vouchersInOrder)
            {
                // A voucher without a card number is skipped; later vouchers are still refunded.
                if (string.IsNullOrEmpty(item.CardVoucher))
                    continue;

                var stateChange = EnumVoucherState.RefundSent;
                // Each voucher is marked as an online refund, with the current local time and the
                // cashier name, or an empty string when there is no cashier.
                if (PluginHelpers.DBVoucher.DelVoucherInOrder(order.Id, EnumAuthType.Online, item.CardVoucher, stateChange, DateTime.Now, order?.Cashier?.Name ?? string.Empty))
                {
                    // The notification appears only when the store reports that the removal
                    // succeeded; a false result shows nothing.
                    PluginContext.Operations.AddNotificationMessage(string.Format(Language.Voucher0HasRefundedWithState1, item.CardVoucher, stateChange), "MealVoucher Payment", TimeSpan.FromSeconds(4));
                }
            }
        }
    }
}
