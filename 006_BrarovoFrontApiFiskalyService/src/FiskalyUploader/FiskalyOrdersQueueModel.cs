/*
 * Adapts the queue interface to a shared storage object: each method forwards straight to
 * PluginHelpers.FiskalyOrdersStorage and keeps no state of its own. Where a QueuedTransaction is
 * passed in, only its Id reaches the storage. Queue order, failure marks and per-order counters
 * therefore all live in that storage. QueuedTransaction pairs that entry Id with a transaction id
 * and its payload.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Brarovo.Front.Api.FiskalyService.Transaction;
using RestSharp;

namespace Brarovo.Front.Api.FiskalyService.FiskalyUploader
{
    class FiskalyOrdersQueueModel : IQueueModel
    {
        public QueuedTransaction GetFirstUnsentTransaction()
        {
            return PluginHelpers.FiskalyOrdersStorage.GetFirstUnsentTransaction();
        }

        public void RemoveQueuedTransaction(QueuedTransaction transaction)
        {
            // Removal goes by the queue entry Id, not by TransactionId.
            PluginHelpers.FiskalyOrdersStorage.RemoveQueuedTransaction(transaction.Id);
        }

        public void AddToQueue(Guid transactionId, RootTransaction data)
        {
            PluginHelpers.FiskalyOrdersStorage.AddToQueue(transactionId, data);
        }

        public void MarkFailed(QueuedTransaction transaction)
        {
            PluginHelpers.FiskalyOrdersStorage.MarkFailed(transaction.Id);
        }

        /// <summary>
        /// Reads the counter stored for one order id. SetTransactionCounter writes the value this
        /// returns.
        /// </summary>
        public int LastTransactionCounter(Guid fiskalyOrderId)
        {
            return PluginHelpers.FiskalyOrdersStorage.GetTransactionCounter(fiskalyOrderId);
        }

        public void SetTransactionCounter(Guid fiskalyOrderId, int transactionCounter)
        {
            PluginHelpers.FiskalyOrdersStorage.SetTransactionCounter(fiskalyOrderId, transactionCounter);
        }

        public int GetQueueCount() {
            return PluginHelpers.FiskalyOrdersStorage.GetQueueCount();
        }
    }

    /// <summary>
    /// Id is the key that removal and MarkFailed use. TransactionId and Data are the payload that
    /// AddToQueue stored.
    /// </summary>
    public class QueuedTransaction
    {
        public Guid Id;
        public Guid TransactionId;
        public RootTransaction Data;

        public QueuedTransaction(Guid id, Guid transactionId, RootTransaction data)
        {
            Id = id;
            TransactionId = transactionId;
            Data = data;
        }
    }
}
