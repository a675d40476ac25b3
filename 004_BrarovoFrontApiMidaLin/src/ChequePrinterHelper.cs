/*
 * Adds loyalty-bonus handling to cash cheque printing. The constructor subscribes to the printing
 * notification, and Dispose ends that subscription. For each printed order that has a stored bonus
 * item not yet processed, it authorises points with the service. It then records a masked report
 * entry and marks the item processed. Only a fully successful response returns extra text printed
 * after the cheque.
 */
using Brarovo.Front.Api.Data.Cheques;
using System;
using System.Xml.Linq;
using Brarovo.Front.Api.MidaLin.Storage;

namespace Brarovo.Front.Api.MidaLin
{
    class ChequePrinterHelper : IDisposable
    {
        /// <summary>
        /// Subscription token returned by Subscribe; disposing it stops the notifications.
        /// </summary>
        private readonly IDisposable disposable;

        public ChequePrinterHelper()
        {
            disposable = PluginContext.Notifications.CashChequePrinting.Subscribe(OnCashRegisterChequePrinted);
        }

        private CashCheque OnCashRegisterChequePrinted(Guid orderId)
        {
            var bonusItem = StorageManager.Instance.TryGetBonusItemById(orderId);
            // The processed flag keeps bonuses from being awarded twice when a cheque for the same
            // order is printed again.
            if (bonusItem == null || bonusItem.IsProcessed)
            {
                return null;
            }

            var correspondingOrder = PluginContext.Operations.TryGetOrderById(orderId);
            if (correspondingOrder == null)
            {
                return null;
            }

            try
            {
                var response = OperationDriver.AuthPoints(correspondingOrder, bonusItem);
                // Only codes 0, -1 and 996 count as accepted; any other code shows the operator an
                // error for one minute and leaves the item unprocessed, so the next print of that
                // order tries again.
                if (response.status.code != 0 && response.status.code != -1 && response.status.code != 996)
                {
                    PluginContext.Log.WarnFormat("Can't process bonus for order {0}: code {1} '{2}'", orderId, response.status.code, response.status.description);
                    PluginContext.Operations.AddErrorMessage($"Ошибка при начислении Аэрофлот-бонусов: '{response.status.description}'", "Garrara Payment", TimeSpan.FromMinutes(1));
                    return null;
                }

                StorageManager.Instance.AddReportItem(CardUtils.MaskCardTrack(bonusItem.Card), correspondingOrder.Number, false, false, correspondingOrder.ResultSum);
                // The result sum is stored together with the processed mark.
                StorageManager.Instance.SetProcessed(orderId, correspondingOrder.ResultSum);

                if (response.status.code == 0) // сообщение печатается только для успешной авторизации
                {
                    // The service's message goes inside a centred element with the "split"
                    // formatter and is printed after the cheque.
                    var cheque = new XElement("center", response.chequeMessage);
                    cheque.SetAttributeValue("formatter", "split");

                    return new CashCheque {AfterCheque = cheque};
                }
                return null;
            }
            catch (Exception e)
            {
                PluginContext.Log.ErrorFormat("Can't process bonus for order {0}: '{1}'", orderId, e);
                return null;
            }
        }

        public void Dispose()
        {
            disposable.Dispose();
        }
    }
}
