/*
 * Handles non-blocking order events and order deletion according to which terminal owns an order.
 * Payment and cheque events try to set the order's terminal and only log a warning on failure.
 * Deletion refuses an order owned by another terminal, then cancels the fiskaly order and receipt
 * under orderChangeLock.
 */
namespace Brarovo.Front.Api.FiskalyService
{
    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.FiskalyService.Resources;
    using Brarovo.Front.Api.UI;
    using System;

    internal partial class FiskalyService
    {
        private void SetTerminalByNonblockingEvent(IOrder order, IViewManager viewManager, IOperationService nonblockingService, string eventName)
        {
            PluginContext.Log.Info($"SetTerminalByNonblockingEvent Event: {eventName}, nonblockingService order id: {order.Id}");
            try
            {
                CheckAndTrySetOrderTerminal(order, nonblockingService);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"SetTerminalByNonblockingEvent failed with suppressed exception: {ex}");
            }
        }

        private void DeleteOrder(IOrder order, IViewManager viewManager)
        {
            PluginContext.Log.Info($"DeleteOrder order #{order.Number} [{order.Id}]");
            // The ownership check runs before the lock, and its exception is the only one that
            // leaves DeleteOrder; an order with no terminal set may be deleted from any terminal.
            if (IsOrderTerminalSet(order.Id) && !IsOrderForCurrentTerminal(order.Id))
            {
                throw new OperationCanceledException(string.Format(Language.OrderLockedByOtherTerminalError, GetOrderTerminalName(order.Id)));
            }

            lock (orderChangeLock)
            {
                viewManager.ChangeProgressBarMessage(Language.CancellingOrderInProgress);
                try
                {
                    // The stored snapshot is removed only after CancelOrder returns; if
                    // CancelOrder throws, the snapshot and the receipt are left untouched.
                    CancelOrder(order.Id, false);
                    PluginHelpers.OrderStateStorage.RemoveOrder(order.Id);

                    CancelReceipt(order.Id, false);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"DeleteOrder failed with exception (supressed): {ex}");
                }
            }
        }
    }
}
