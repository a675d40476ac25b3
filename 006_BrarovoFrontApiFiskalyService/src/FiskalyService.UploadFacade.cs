/*
 * Thin wrappers that fix the sync flag of the receipt, order and update calls. The Sync variants
 * pass true and return the TransactionFinishedResult, while the others pass false and discard any
 * result.
 */
namespace Brarovo.Front.Api.FiskalyService
{
    using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
    using System;
    using System.Collections.Generic;

    internal partial class FiskalyService
    {
        private TransactionFinishedResult StartReceiptIfRequiredSync(Guid orderId)
        {
            return StartReceiptIfRequired(orderId, sync: true);
        }

        private void StartReceiptIfRequired(Guid orderId)
        {
            StartReceiptIfRequired(orderId, sync: false);
        }

        private TransactionFinishedResult StartOrderIfRequiredSync(Guid orderId)
        {
            return StartOrderIfRequired(orderId, sync: true);
        }

        private void StartOrderIfRequired(Guid orderId)
        {
            StartOrderIfRequired(orderId, sync: false);
        }

        private TransactionFinishedResult UpdateOrderSync(Guid orderId, List<Transaction.LineItem> items)
        {
            return UpdateOrder(orderId, items, sync: true);
        }

        private void UpdateOrder(Guid orderId, List<Transaction.LineItem> items)
        {
            UpdateOrder(orderId, items, sync: false);
        }
    }
}
