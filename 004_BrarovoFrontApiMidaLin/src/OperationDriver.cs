using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.MidaLin.GetService;
using Brarovo.Front.Api.MidaLin.Properties;
using Brarovo.Front.Api.MidaLin.Storage;

namespace Brarovo.Front.Api.MidaLin
{
    /// <summary>
    /// The plug-in's operations on the loyalty service, all through CftMethods.CallCft. Every
    /// transaction carries its own id, so the service answers a repeated one with 996 instead of
    /// booking it twice. An operation that cannot reach the service is kept in storage and sent
    /// later: payments and earnings as a batch (batchLoad), refunds as a reversal of the earning
    /// (reverse); the caller then gets status -1 ("queued").
    /// </summary>
    internal static class OperationDriver
    {
        private const int QueuedCode = -1;
        private const int DuplicateCode = 996;

        private static readonly ConcurrentQueue<Guid> reverseQueue = new ConcurrentQueue<Guid>();

        public static bool IsSuccess(int code)
        {
            return code == 0 || code == QueuedCode || code == DuplicateCode;
        }

        /// <summary>
        /// Pays the sum with points. Returns the cheque message, or an empty one when the payment
        /// was queued; a refusal of the service throws PaymentActionFailedException.
        /// </summary>
        public static string Pay(decimal sum, string card, string name, string surname, string pin, IOrder order)
        {
            var operation = new BatchOperation
            {
                TransactionId = Guid.NewGuid(), Time = DateTime.Now, Card = card, Name = name, Surname = surname,
                OrderNumber = order.Number, Sum = sum, IsPayment = true
            };
            var request = ToAuthRequest(operation);
            request.pin = pin;

            var response = CallOrQueue(operation, request);
            PluginContext.Log.InfoFormat("Pay order {0}: code {1} '{2}'", order.Number, response.status.code, response.status.description);
            if (!IsSuccess(response.status.code))
            {
                throw new PaymentActionFailedException(response.status.description);
            }
            return response.chequeMessage ?? string.Empty;
        }

        /// <summary>Earns points for the order's sum on the card linked to it.</summary>
        public static AuthResponseData AuthPoints(IOrder order, BonusItem bonusItem)
        {
            var operation = new BatchOperation
            {
                TransactionId = bonusItem.OrigTransId, Time = DateTime.Now, Card = bonusItem.Card, Name = bonusItem.Name,
                Surname = bonusItem.Surname, OrderNumber = order.Number, Sum = order.ResultSum, IsPayment = false
            };
            return CallOrQueue(operation, ToAuthRequest(operation));
        }

        /// <summary>Takes back the points earned for the order; unreachable service: the earning is reversed later.</summary>
        public static RefundResponseData RefundPoints(IOrder order, BonusItem bonusItem)
        {
            var request = new RefundRequestData
            {
                partnerId = Settings.Default.PartnerID, location = Settings.Default.Location, terminal = Settings.Default.Term,
                transactionId = Guid.NewGuid().ToString(), origTransactionId = bonusItem.OrigTransId.ToString(),
                pan = bonusItem.Card, amount = bonusItem.Sum
            };
            try
            {
                // An earning still waiting in the batch is simply not sent, whether the service answers or not.
                return StorageManager.Instance.RemoveBatchOperations(new[] { bonusItem.OrigTransId }) > 0
                    ? new RefundResponseData { status = new ResponseStatus { code = QueuedCode, description = "Dropped from the offline batch" } }
                    : CftMethods.CallCft((client, r) => client.refund(r), request);
            }
            catch (Exception e) when (IsUnreachable(e))
            {
                PluginContext.Log.WarnFormat("Refund for order {0} queued as reversal: {1}", order.Number, e.Message);
                StorageManager.Instance.AddReverseTransaction(bonusItem.OrigTransId);
                reverseQueue.Enqueue(bonusItem.OrigTransId);
                return new RefundResponseData { status = new ResponseStatus { code = QueuedCode, description = e.Message } };
            }
        }

        /// <summary>Timer: sends the queued payments and earnings in one batch.</summary>
        public static void ProcessOfflineBatch()
        {
            try
            {
                var operations = StorageManager.Instance.GetBatchOperations();
                if (operations.Count == 0)
                {
                    return;
                }

                var request = new BatchRequestData
                {
                    partnerId = Settings.Default.PartnerID, location = Settings.Default.Location, terminal = Settings.Default.Term,
                    transactions = operations.Select(ToAuthRequest).ToArray()
                };
                var status = CftMethods.CallCft((client, r) => client.batchLoad(r), request);
                PluginContext.Log.InfoFormat("Offline batch of {0} sent: code {1} '{2}'", operations.Count, status.code, status.description);

                // The service has taken the batch; what it refused can't be mended by sending it again.
                StorageManager.Instance.RemoveBatchOperations(operations.Select(o => o.TransactionId));
            }
            catch (Exception e)
            {
                PluginContext.Log.ErrorFormat("Offline batch not sent: {0}", e.Message);
            }
        }

        /// <summary>Timer: sends the queued reversals in order, until the service can't be reached.</summary>
        public static void ReverseFromQueue()
        {
            try
            {
                while (reverseQueue.TryPeek(out var transactionId))
                {
                    var status = CftMethods.CallCft((client, r) => client.reverse(r), new TransactionData
                    {
                        partnerId = Settings.Default.PartnerID, location = Settings.Default.Location, terminal = Settings.Default.Term,
                        transactionId = transactionId.ToString()
                    });
                    PluginContext.Log.InfoFormat("Reverse {0}: code {1} '{2}'", transactionId, status.code, status.description);

                    reverseQueue.TryDequeue(out _);
                    StorageManager.Instance.RemoveReverseTransaction(transactionId);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.ErrorFormat("Reversal not sent: {0}", e.Message);
            }
        }

        /// <summary>Start: the reversals kept in storage go back into the queue.</summary>
        public static void RestoreReverseTransactionsQuere()
        {
            while (reverseQueue.TryDequeue(out _))
            {
            }
            foreach (var reverse in StorageManager.Instance.GetReverseTransactions())
            {
                reverseQueue.Enqueue(reverse.TransactionId);
            }
            PluginContext.Log.InfoFormat("Reversals to send: {0}", reverseQueue.Count);
        }

        private static AuthResponseData CallOrQueue(BatchOperation operation, AuthRequestData request)
        {
            try
            {
                return CftMethods.CallCft((client, r) => client.authPoints(r), request);
            }
            catch (Exception e) when (IsUnreachable(e))
            {
                PluginContext.Log.WarnFormat("Order {0} queued for the offline batch: {1}", operation.OrderNumber, e.Message);
                StorageManager.Instance.AddBatchOperation(operation);
                return new AuthResponseData { status = new ResponseStatus { code = QueuedCode, description = e.Message } };
            }
        }

        /// <summary>A payment spends points for its sum (redemption); an earning books the sum as a purchase.</summary>
        private static AuthRequestData ToAuthRequest(BatchOperation operation)
        {
            return new AuthRequestData
            {
                partnerId = Settings.Default.PartnerID, location = Settings.Default.Location, terminal = Settings.Default.Term,
                transactionId = operation.TransactionId.ToString(), transactionTime = operation.Time,
                pan = operation.Card, name = operation.Name, surname = operation.Surname,
                orderNumber = operation.OrderNumber.ToString(CultureInfo.InvariantCulture),
                amount = operation.Sum, redemption = operation.IsPayment ? operation.Sum : 0m
            };
        }

        private static bool IsUnreachable(Exception e)
        {
            return e is TimeoutException || e is CommunicationException && !(e is FaultException);
        }
    }
}
