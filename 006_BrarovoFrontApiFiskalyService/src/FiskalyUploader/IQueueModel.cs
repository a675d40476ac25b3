/*
 * Contract for a queue of transactions: callers add them by id, take the first unsent one, then
 * remove it or mark it failed. It also keeps a transaction counter for each order id.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.FiskalyService.FiskalyUploader
{
    public interface IQueueModel
    {
        int GetQueueCount();

        QueuedTransaction GetFirstUnsentTransaction();

        void RemoveQueuedTransaction(QueuedTransaction transaction);

        void AddToQueue(Guid transactionId, Transaction.RootTransaction data);

        void MarkFailed(QueuedTransaction transaction);

        int LastTransactionCounter(Guid fiskalyOrderId);

        void SetTransactionCounter(Guid fiskalyOrderId, int transactionCounter);
    }
}
