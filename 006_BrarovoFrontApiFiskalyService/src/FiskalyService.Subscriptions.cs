/*
 * Reports local order changes to fiskaly and logs device removal. TrackLocalOrderChanges ignores
 * orders of other terminals, and under orderChangeLock it skips finished orders. For the rest it
 * makes sure a receipt and an order transaction are started, then uploads either the full item
 * list or only the difference to the last stored order snapshot. It then stores the new snapshot
 * and applies stored prepayments that are not yet active. Errors inside the lock are logged and
 * suppressed.
 */
namespace Brarovo.Front.Api.FiskalyService
{
    using Brarovo.Front.Api.Data.Common;
    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.FiskalyService.Resources;
    using System;
    using System.Linq;

    internal partial class FiskalyService
    {
        public void RemoveDevice()
        {
            Brarovo.Front.Api.PluginContext.Log.InfoFormat("Device: '{0} ({1})' was removed", DeviceName, deviceId);
        }

        private void TrackLocalOrderChanges(EntityChangedEventArgs<IOrder> orderArgs)
        {
            if (!IsOrderForCurrentTerminal(orderArgs.Entity.Id))
            {
                return;
            }

            PluginContext.Log.Info(
                $"TrackLocalOrderChanges EventType: {orderArgs.EventType}" +
                $" Entity.OrderType: {orderArgs.Entity.OrderType} Entity.Items.Count: {orderArgs.Entity.Items.Count} Entity.Payments.Count: {orderArgs.Entity.Payments.Count}" +
                $" Entity.Id: {orderArgs.Entity.Id}");

            // orderChangeLock is also taken by DeleteOrder, so a deletion cannot run between
            // reading the previous snapshot and saving the new one.
            lock (orderChangeLock)
            {
                if (IsOrderFinished(orderArgs.Entity.Id))
                {
                    PluginContext.Log.Warn($"TrackLocalOrderChanges Order with id: {orderArgs.Entity.Id} is already finished");
                    return;
                }

                try
                {
                    // Only Added and Updated events act; any other event type passes through the
                    // lock without change.
                    if (orderArgs.EventType == EntityEventType.Added || orderArgs.EventType == EntityEventType.Updated)
                    {
                        StartReceiptIfRequired(orderArgs.Entity.Id);

                        StartOrderIfRequired(orderArgs.Entity.Id);

                        var prevState = PluginHelpers.OrderStateStorage.GetOrder(orderArgs.Entity.Id);

                        var orderState = diffParser.Convert(orderArgs.Entity);

                        // The first time an order is seen there is no snapshot, so all converted
                        // items are sent; later events send only the diff, and nothing when the
                        // diff is empty.
                        if (prevState != null)
                        {
                            var diff = diffParser.GetOrderDiff(prevState, orderState).ToList();

                            PluginContext.Log.Info($"TrackLocalOrderChanges diff count: {diff.Count}");

                            if (diff.Any())
                            {
                                UpdateOrder(orderArgs.Entity.Id, PopulateLineItems(diff));
                            }
                        }
                        else
                        {
                            UpdateOrder(orderArgs.Entity.Id, PopulateLineItems(orderState.Items.ToList()));
                        }

                        // The snapshot is saved after UpdateOrder and even when the diff was
                        // empty. If UpdateOrder throws, this line is skipped and the next event is
                        // compared with the older snapshot.
                        PluginHelpers.OrderStateStorage.SaveOrUpdateOrder(orderState);

                        foreach (var item in orderArgs.Entity.Payments.Where(item => item.IsPrepay))
                        {
                            // A stored prepayment is applied to the receipt only when a non-active
                            // one exists for that payment id and no active one does; it is then
                            // marked active against this order.
                            if (!HaveActiveStoredPrepayment(item.Id) && HaveNonActiveStoredPrepayment(item.Id))
                            {
                                var storedPrepayments = GetStoredPrepayment(item.Id).Item1;

                                UpdateReceipt(orderArgs.Entity.Id, storedPrepayments, false);

                                SetActiveStoredPrepayment(item.Id, orderArgs.Entity.Id);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"TrackLocalOrderChanges failed with exception (supressed): {ex}");
                }
            }
        }
    }
}
