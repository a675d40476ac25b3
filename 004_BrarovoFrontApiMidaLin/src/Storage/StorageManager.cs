using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.MidaLin.Storage
{
    /// <summary>
    /// The plug-in's local store (SQL CE file in the host's data folder). One instance serves all
    /// threads (payments, notifications, timers); every call holds the lock. Close ends it, and the
    /// next use of Instance opens the store again.
    /// </summary>
    internal sealed class StorageManager
    {
        /// <summary>
        /// The file sits in the host's data storage folder and is created on first use if it is
        /// missing.
        /// </summary>
        private const string dbName = "GarraraPayment.sdf";

        /// <summary>
        /// One lock guards both the instance field and the DataContext, which is not meant for use
        /// by several threads at once.
        /// </summary>
        private static readonly object instanceLock = new object();
        private static StorageManager instance;

        private readonly OrderWithInfoDataContext context;

        public static StorageManager Instance
        {
            get
            {
                lock (instanceLock)
                {
                    // The store is created inside the lock, so two threads cannot open the file
                    // twice.
                    return instance ?? (instance = new StorageManager());
                }
            }
        }

        private StorageManager()
        {
            var dbPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), dbName);
            // Max Database Size is in megabytes, so the file may grow up to 2048 MB.
            context = new OrderWithInfoDataContext(@"Persist Security Info = False; Data Source = """ + dbPath + @"""; File Mode = 'Read Write'; Max Database Size = 2048");
            if (!context.DatabaseExists())
            {
                // CreateDatabase builds the file and the tables from the entity mappings.
                context.CreateDatabase();
            }
        }

        public void Close()
        {
            lock (instanceLock)
            {
                context.Dispose();
                // The instance field is cleared only if it still holds this object. A closed old
                // instance then never clears a newer one.
                if (instance == this)
                {
                    instance = null;
                }
            }
        }

        public BonusItem TryGetBonusItemById(Guid orderId)
        {
            lock (instanceLock)
            {
                // This returns null when no card is linked to the order.
                return context.BonusItem.FirstOrDefault(b => b.OrderId == orderId);
            }
        }

        /// <summary>A card linked again to the same order replaces the earlier one.</summary>
        public void AddBonusItem(Guid orderId, string card, string name, string surname, Guid origTransId)
        {
            lock (instanceLock)
            {
                // Looking the row up before inserting keeps one row per order, because OrderId is
                // the key.
                var item = context.BonusItem.FirstOrDefault(b => b.OrderId == orderId);
                if (item == null)
                {
                    item = new BonusItem { OrderId = orderId };
                    context.BonusItem.InsertOnSubmit(item);
                }
                item.Card = card;
                item.Name = name;
                item.Surname = surname;
                item.OrigTransId = origTransId;
                // Linking a card again resets IsProcessed, so the new card earns again. Sum is
                // left as it was.
                item.IsProcessed = false;
                context.SubmitChanges();
            }
        }

        public void SetProcessed(Guid orderId, decimal sum)
        {
            lock (instanceLock)
            {
                // First throws when no card is linked to the order.
                var item = context.BonusItem.First(b => b.OrderId == orderId);
                item.IsProcessed = true;
                item.Sum = sum;
                context.SubmitChanges();
            }
        }

        public void RemoveBonusItem(Guid orderId)
        {
            lock (instanceLock)
            {
                // When no row matches, nothing is deleted and no error is raised.
                context.BonusItem.DeleteAllOnSubmit(context.BonusItem.Where(b => b.OrderId == orderId));
                context.SubmitChanges();
            }
        }

        public void AddReportItem(string card, int orderNumber, bool isCredit, bool isRefund, decimal sum)
        {
            lock (instanceLock)
            {
                context.ReportItem.InsertOnSubmit(new ReportItem
                {
                    Card = card, OrderNumber = orderNumber, IsCredit = isCredit, IsRefund = isRefund, Sum = sum, Time = DateTime.Now
                });
                context.SubmitChanges();
            }
        }

        public List<ReportItem> GetAllTransactions()
        {
            lock (instanceLock)
            {
                return context.ReportItem.OrderBy(r => r.Id).ToList();
            }
        }

        /// <summary>Shift close: the report rows and the cards linked to the shift's orders go; queued sends stay.</summary>
        public void ClearAll()
        {
            lock (instanceLock)
            {
                // LINQ to SQL deletes only tracked entities, so all rows are loaded first.
                context.ReportItem.DeleteAllOnSubmit(context.ReportItem.ToList());
                context.BonusItem.DeleteAllOnSubmit(context.BonusItem.ToList());
                context.SubmitChanges();
            }
        }

        public void AddBatchOperation(BatchOperation operation)
        {
            lock (instanceLock)
            {
                context.BatchOperation.InsertOnSubmit(operation);
                context.SubmitChanges();
            }
        }

        public List<BatchOperation> GetBatchOperations()
        {
            lock (instanceLock)
            {
                // Oldest first, so the batch carries operations in the order they happened.
                return context.BatchOperation.OrderBy(b => b.Time).ToList();
            }
        }

        /// <summary>Returns how many of the operations were still queued.</summary>
        public int RemoveBatchOperations(IEnumerable<Guid> transactionIds)
        {
            lock (instanceLock)
            {
                // The ids are listed once, so a lazy sequence from the caller is read a single
                // time before the query uses it.
                var ids = transactionIds.ToList();
                var operations = context.BatchOperation.Where(b => ids.Contains(b.TransactionId)).ToList();
                context.BatchOperation.DeleteAllOnSubmit(operations);
                context.SubmitChanges();
                // The result is the number of rows found. Zero tells RefundPoints that the earning
                // was no longer queued.
                return operations.Count;
            }
        }

        public void AddReverseTransaction(Guid transactionId)
        {
            lock (instanceLock)
            {
                // TransactionId is the key, so each earning is kept for reversal at most once.
                context.ReverseTransactions.InsertOnSubmit(new ReverseTransaction { TransactionId = transactionId, Time = DateTime.Now });
                context.SubmitChanges();
            }
        }

        public List<ReverseTransaction> GetReverseTransactions()
        {
            lock (instanceLock)
            {
                // Oldest first. ReverseFromQueue sends them in this order.
                return context.ReverseTransactions.OrderBy(r => r.Time).ToList();
            }
        }

        public void RemoveReverseTransaction(Guid transactionId)
        {
            lock (instanceLock)
            {
                context.ReverseTransactions.DeleteAllOnSubmit(context.ReverseTransactions.Where(r => r.TransactionId == transactionId));
                context.SubmitChanges();
            }
        }
    }
}
