/*
 * Contract for a disposable uploader. UpdateTransaction returns nothing, while
 * UpdateTransactionSync returns a TransactionFinishedResult. ExportKassensich reports its outcome
 * as a bool.
 */
using System;

namespace Brarovo.Front.Api.FiskalyService.FiskalyUploader
{
    interface IUploader : IDisposable
    {
        Transaction.ClientData ClientData { get; }

        void InitClient();

        void UpdateTransaction(Guid transactionId, Transaction.RootTransaction data);

        TransactionFinishedResult UpdateTransactionSync(Guid transactionId, Transaction.RootTransaction data);

        bool ExportKassensich(Guid exportId);
    }
}
