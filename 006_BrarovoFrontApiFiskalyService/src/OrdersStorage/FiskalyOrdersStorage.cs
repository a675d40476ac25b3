/*
 * Keeps a local SQL Server Compact database per device that holds order and receipt transaction
 * rows, prepayment rows with their payment and VAT lists stored as JSON, and a queue of
 * transactions waiting to be sent. CreateDB builds the connection string, gets the shared context
 * through GetInstance and creates the database file when it is absent, so it has to run before the
 * data methods are used. Each query and update method runs its work through
 * ExecuteDatabaseOperation, which holds one static lock, logs start and finish in debug mode, and
 * on any exception logs the whole chain, rolls back pending changes and rethrows a generic error.
 * The lambdas read and write through the static _instance, so all callers share one change
 * tracker.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;

namespace Brarovo.Front.Api.FiskalyService.OrdersStorage
{
    public class FiskalyOrdersStorage : DataContext
    {
        /// <summary>
        /// File name inside the device folder. CreateDB only creates the database when no file with
        /// this name exists, so a different name starts with a new empty database.
        /// </summary>
        private static readonly string dbName = "fiskalyorders_007.sdf";
        /// <summary>
        /// Attribute-based mapping for the constructors that take none, so the [Table] and [Column]
        /// attributes on the entity classes define the schema that CreateDatabase builds.
        /// </summary>
        private static MappingSource mappingSource = new AttributeMappingSource();
        /// <summary>
        /// Static, so SetDebug on any instance turns the start and finish log lines of
        /// ExecuteDatabaseOperation on or off for every caller.
        /// </summary>
        private static bool debugMode;
        /// <summary>
        /// The single shared context. It is volatile so the unlocked null check in GetInstance
        /// reads the latest assignment made by another thread.
        /// </summary>
        private static volatile FiskalyOrdersStorage _instance;
        /// <summary>
        /// Held by both ExecuteDatabaseOperation overloads around the callback and around the
        /// rollback after a failure.
        /// </summary>
        private static object lockShiftControlDBContext = new object();
        /// <summary>
        /// Used only to guard creation of _instance in GetInstance, apart from the operation lock.
        /// </summary>
        private static readonly object _lock = new object();
        private static ILog Log => PluginContext.Log;

        private object lockShiftControlDBContext1 = new object();

        /// <summary>
        /// Builds the path &lt;storage dir&gt;/&lt;deviceId&gt;/fiskalyorders_007.sdf, creating the
        /// device folder if needed. Once an instance exists, GetInstance returns it and ignores the
        /// new connection string. A failure in the existence check or in creation surfaces as
        /// CannotCreateEntityException that carries only the message.
        /// </summary>
        public static void CreateDB(Guid deviceId)
        {
            var dataStorageDirectoryPath = SQL40.EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath());

            var devicePath = Path.Combine(dataStorageDirectoryPath, deviceId.ToString());

            Directory.CreateDirectory(devicePath);

            var fullPath = Path.Combine(devicePath, dbName);

            PluginContext.Log.Info("Database path : " + fullPath);

            // In the SQL Server Compact connection string, Max Database Size is in megabytes, the
            // lock timeout is in milliseconds (300000 is five minutes), and Flush interval 1
            // writes committed data to disk every second.
            var connection = "Persist Security Info = False; Data Source = \"" +
                             fullPath + "\"; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";

            // Publishes the shared context through PluginHelpers, so other code uses the same
            // instance that these methods lock around.
            PluginHelpers.FiskalyOrdersStorage = GetInstance(connection);
            try
            {
                if (!PluginHelpers.FiskalyOrdersStorage.DatabaseExists())
                {
                    // Creates the database file and the tables for the three mapped entity types.
                    PluginHelpers.FiskalyOrdersStorage.CreateDatabase();
                    PluginHelpers.FiskalyOrdersStorage.SubmitChanges();
                    PluginContext.Log.Info("Database " + dbName + " v.007 not found and created successful.");
                }
                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception ex)
            {
                throw new CannotCreateEntityException(ex.Message);
            }

        }

        /// <summary>
        /// The constructors only pass their arguments to DataContext. In this file the context is
        /// created through GetInstance with a connection string.
        /// </summary>
        public FiskalyOrdersStorage(string connection) : base(connection, mappingSource)
        {

        }

        public FiskalyOrdersStorage(IDbConnection connection) : base(connection, mappingSource)
        {

        }

        public FiskalyOrdersStorage(string connection, MappingSource mappingSource) : base(connection, mappingSource)
        {

        }

        public FiskalyOrdersStorage(IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource)
        {

        }

        /// <summary>
        /// Each accessor returns this context's table for the entity, so rows queried through it
        /// are tracked by this context.
        /// </summary>
        public Table<FiskalyOrderEntityItem> FiskalyOrderEntityItem => GetTable<FiskalyOrderEntityItem>();

        public Table<FiskalyQueueEntityItem> FiskalyQueueEntityItem => GetTable<FiskalyQueueEntityItem>();

        public Table<PrepaymentEntityItem> PrepaymentEntityItem => GetTable<PrepaymentEntityItem>();

        public void SetDebug(bool debug)
        {
            debugMode = debug;
        }

        #region Order Transactions DB table management
      
        /// <summary>
        /// Inserts an Active Order row for the external order id and commits it at once. Nothing
        /// here checks for an existing Order row, and RetrieveOrderId, FinishOrderTransaction and
        /// OrderFinished use Single, which throws when there is more than one.
        /// </summary>
        public FiskalyOrderEntityItem StartOrder(Guid iikoOrderId, int transactionCounter = 1)
        {
            return ExecuteDatabaseOperation(() =>
            {
                var item = new FiskalyOrderEntityItem(iikoOrderId, FiskalyTransactionType.Order, transactionCounter, FiskalyTransactionState.Active);
                _instance.FiskalyOrderEntityItem.InsertOnSubmit(item);
                SubmitChanges();
                return item;
            });
        }

        /// <summary>
        /// Same as StartOrder but for a Receipt row. Keep one Receipt row per order id, because the
        /// receipt lookups below use Single.
        /// </summary>
        public FiskalyOrderEntityItem StartReceipt(Guid iikoOrderId, int transactionCounter = 1)
        {
            return ExecuteDatabaseOperation(() =>
            {
                var item = new FiskalyOrderEntityItem(iikoOrderId, FiskalyTransactionType.Receipt, transactionCounter, FiskalyTransactionState.Active);
                _instance.FiskalyOrderEntityItem.InsertOnSubmit(item);
                SubmitChanges();
                return item;
            });
        }

        /// <summary>
        /// Single throws when there is no Receipt row or more than one. The wrapper then logs and
        /// throws, so the initial Guid.Empty is never returned for a missing row.
        /// </summary>
        public Guid RetrieveReceiptId(Guid iikoOrderId)
        {
            Guid receiptId = new Guid();
            ExecuteDatabaseOperation(() =>
            {
                var currOrder = _instance.FiskalyOrderEntityItem.Single(item => item.BraratroOrderId == iikoOrderId && item.TransactionType == (int)FiskalyTransactionType.Receipt);
                receiptId = currOrder.Id;
            });
            return receiptId;
        }

        /// <summary>
        /// Same lookup as RetrieveReceiptId for the Order row. It throws rather than returning
        /// Guid.Empty when the row is missing.
        /// </summary>
        public Guid RetrieveOrderId(Guid iikoOrderId)
        {
            Guid orderId = new Guid();
            ExecuteDatabaseOperation(() =>
            {
                var currOrder = _instance.FiskalyOrderEntityItem.Single(item => item.BraratroOrderId == iikoOrderId && item.TransactionType == (int)FiskalyTransactionType.Order);
                orderId = currOrder.Id;
            });
            return orderId;
        }

        /// <summary>
        /// Finds the row by its own Id, which is the value StartOrder or StartReceipt returned, not
        /// by the external order id.
        /// </summary>
        public void SetTransactionCounter(Guid fiskalyOrderId, int counter)
        {
            ExecuteDatabaseOperation(() =>
            {
                var currOrder = _instance.FiskalyOrderEntityItem.Single(item => item.Id == fiskalyOrderId);
                currOrder.TransactionCounter = counter;
                SubmitChanges();
            });          
        }

        /// <summary>
        /// Marks the Receipt row Finished. Finished rows are removed by RemoveFinishedOrders.
        /// </summary>
        public void FinishReceiptTransaction(Guid iikoOrderId)
        {
            
            ExecuteDatabaseOperation(() =>
            {
                var currOrder = _instance.FiskalyOrderEntityItem.Single(item => item.BraratroOrderId == iikoOrderId && item.TransactionType == (int)FiskalyTransactionType.Receipt);
                currOrder.TransactionState = (int)FiskalyTransactionState.Finished;
                SubmitChanges();
            });
        }

        /// <summary>
        /// Marks the Order row Finished. It throws when the order has no Order row.
        /// </summary>
        public void FinishOrderTransaction(Guid iikoOrderId)
        {
            
            ExecuteDatabaseOperation(() => 
            {
                var currOrder = _instance.FiskalyOrderEntityItem.Single(item => item.BraratroOrderId == iikoOrderId && item.TransactionType == (int)FiskalyTransactionType.Order);
                currOrder.TransactionState = (int)FiskalyTransactionState.Finished;
                SubmitChanges();
            } );
        }

        /// <summary>
        /// Unlike the other lookups, a missing row is not an error. The counter then falls back to
        /// 1, the same default StartOrder and StartReceipt use.
        /// </summary>
        public int GetTransactionCounter(Guid fiskalyOrderId)
        {
            int counter = 1;
            ExecuteDatabaseOperation(() =>
            {
                var currOrder = _instance.FiskalyOrderEntityItem.FirstOrDefault(item => item.Id == fiskalyOrderId);             
                counter = currOrder?.TransactionCounter ?? 1;
            });
            return counter;
        }

        /// <summary>
        /// Any tolerates zero or many rows, so this check can run before the Single-based methods,
        /// which throw when there is no row.
        /// </summary>
        public bool OrderStarted(Guid iikoOrderId)
        {
            bool orderExists = false;
            ExecuteDatabaseOperation(() =>
            {
                orderExists = _instance.FiskalyOrderEntityItem.Any(item => item.BraratroOrderId == iikoOrderId && item.TransactionType == (int)FiskalyTransactionType.Order);
            });
            return orderExists;
        }

        public bool ReceiptStarted(Guid iikoOrderId)
        {
            bool orderExists = false;
            ExecuteDatabaseOperation(() =>
            {
                orderExists = _instance.FiskalyOrderEntityItem.Any(item => item.BraratroOrderId == iikoOrderId && item.TransactionType == (int)FiskalyTransactionType.Receipt);
            });
            return orderExists;
        }

        /// <summary>
        /// Treats every state other than Active as finished. It throws when the order has no Order
        /// row.
        /// </summary>
        public bool OrderFinished(Guid iikoOrderId)
        {
            bool orderFinished = false;
            ExecuteDatabaseOperation(() =>
            {
                var currOrder = _instance.FiskalyOrderEntityItem.Single(item => item.BraratroOrderId == iikoOrderId && item.TransactionType == (int)FiskalyTransactionType.Order);
                orderFinished = currOrder.TransactionState != (int)FiskalyTransactionState.Active;
            });
            return orderFinished;
        }

        public bool ReceiptFinished(Guid iikoOrderId)
        {
            bool orderFinished = false;
            ExecuteDatabaseOperation(() =>
            {
                var currOrder = _instance.FiskalyOrderEntityItem.Single(item => item.BraratroOrderId == iikoOrderId && item.TransactionType == (int)FiskalyTransactionType.Receipt);
                orderFinished = currOrder.TransactionState != (int)FiskalyTransactionState.Active;
            });
            return orderFinished;
        }

        /// <summary>
        /// Deletes every non-Active row of both types in one SubmitChanges. The Any check skips the
        /// query and submit when nothing qualifies.
        /// </summary>
        public void RemoveFinishedOrders()
        {
            ExecuteDatabaseOperation(() => {
                if (_instance.FiskalyOrderEntityItem.Any(item => item.TransactionState != (int)FiskalyTransactionState.Active))
                {
                    foreach (var item in _instance.FiskalyOrderEntityItem.Where(item => item.TransactionState != (int)FiskalyTransactionState.Active))
                    {
                        _instance.FiskalyOrderEntityItem.DeleteOnSubmit(item);
                    }
                    SubmitChanges();

                }
            } );
        }

        #endregion

        #region Prepayment Orders management

        /// <summary>
        /// Both lists are serialized to JSON strings for the entity. The readers below decode the
        /// stored bytes as UTF-8 JSON, so whatever is stored must round-trip that way.
        /// </summary>
        public void AddPrepayment(Guid iikoOrderId, Guid prepaymentId, List<Transaction.AmountPerPayment> paymentsList, List<Transaction.AmountPerVat> vatList)
        {
            ExecuteDatabaseOperation(() =>
            {
                var item = new PrepaymentEntityItem(prepaymentId, iikoOrderId, JsonConvert.SerializeObject(paymentsList), JsonConvert.SerializeObject(vatList));
                _instance.PrepaymentEntityItem.InsertOnSubmit(item);
                SubmitChanges();
            } );
        }

        /// <summary>
        /// Flattens the payment lists of every prepayment linked to the order, whatever its state.
        /// For example, two rows with 2 and 1 entries give a list of 3. The inner ToList fetches
        /// the rows under the lock, but SelectMany is lazy, so the JSON is decoded by the outer
        /// ToList after the lock has been released.
        /// </summary>
        public List<Transaction.AmountPerPayment> GetPrepayments(Guid iikoOrderId)
        {
            return ExecuteDatabaseOperation<IEnumerable<Transaction.AmountPerPayment>>(() =>
            {
                var prepaymentRow = _instance.PrepaymentEntityItem.Where(item => item.BraratroOrderId == iikoOrderId).ToList();
                return prepaymentRow.SelectMany((item) => JsonConvert.DeserializeObject<List<Transaction.AmountPerPayment>>(
                                Encoding.UTF8.GetString(item.PrepaymentData.ToArray()
                            )));
                }).ToList();
        }

        /// <summary>
        /// Same lookup as RetrieveOrderId or RetrieveReceiptId, chosen by the type argument and
        /// defaulting to Order. It throws on zero or many matching rows.
        /// </summary>
        public Guid GetTransactionId(Guid orderId, FiskalyTransactionType fiskalyTransactionType = FiskalyTransactionType.Order)
        {
            return ExecuteDatabaseOperation(() =>
            {
                return _instance.FiskalyOrderEntityItem.Single(item => item.BraratroOrderId == orderId && item.TransactionType == (int)fiskalyTransactionType).Id;
            });
        }

        /// <summary>
        /// Reads one prepayment by its own id and decodes both JSON columns inside the lock. Single
        /// throws when the id is absent.
        /// </summary>
        public (List<Transaction.AmountPerPayment> paymentData, List<Transaction.AmountPerVat> vatData) GetPrepaymentData(Guid prepaymentId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                var prepaymentRow = _instance.PrepaymentEntityItem.Single(item => item.PrepaymentId == prepaymentId);
                return (JsonConvert.DeserializeObject<List<Transaction.AmountPerPayment>>(
                    Encoding.UTF8.GetString(
                        prepaymentRow.PrepaymentData.ToArray()
                    )),
                    JsonConvert.DeserializeObject<List<Transaction.AmountPerVat>>(
                    Encoding.UTF8.GetString(
                        prepaymentRow.PrepaymentVatData.ToArray()
                    )));
            });
        }

        /// <summary>
        /// VAT counterpart of GetPrepayments. The rows are fetched under the lock, and decoding and
        /// flattening happen in the outer ToList.
        /// </summary>
        public List<Transaction.AmountPerVat> GetPrepaymentTaxes(Guid iikoOrderId)
        {
            return ExecuteDatabaseOperation<IEnumerable<Transaction.AmountPerVat>>(() =>
            {
                var prepaymentRow = _instance.PrepaymentEntityItem.Where(item => item.BraratroOrderId == iikoOrderId).ToList();
                return prepaymentRow.SelectMany((item) => JsonConvert.DeserializeObject<List<Transaction.AmountPerVat>>(
                                Encoding.UTF8.GetString(item.PrepaymentVatData.ToArray()
                            )));
            }).ToList();
        }

        /// <summary>
        /// True for a stored prepayment in any state.
        /// </summary>
        public bool HavePrepayment(Guid prepaymentId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                return _instance.PrepaymentEntityItem.Any(item => item.PrepaymentId == prepaymentId);
            });
        }

        /// <summary>
        /// For an existing id, this check and HaveNonActivePrepayment are complements. When the id
        /// is absent both return false, so HavePrepayment is needed to tell an absent prepayment
        /// from an inactive one.
        /// </summary>
        public bool HaveActivePrepayment(Guid prepaymentId)
        {
            return ExecuteDatabaseOperation(() =>
                {
                    return _instance.PrepaymentEntityItem.Any(item => item.PrepaymentId == prepaymentId && item.State == (int)PrepaymentOrderState.OrderActive);
                }
            );
        }

        public bool HaveNonActivePrepayment(Guid prepaymentId)
        {
            return ExecuteDatabaseOperation(() =>
                {
                    return _instance.PrepaymentEntityItem.Any(item => item.PrepaymentId == prepaymentId && item.State != (int)PrepaymentOrderState.OrderActive);
                }
            );
        }

        /// <summary>
        /// Looks up by order id rather than prepayment id, and is true if any linked prepayment is
        /// still Active.
        /// </summary>
        public bool HaveActivePrepayments(Guid iikoOrderId)
        {
            return ExecuteDatabaseOperation(() =>
                {
                    return _instance.PrepaymentEntityItem.Any(item => item.BraratroOrderId == iikoOrderId && item.State == (int)PrepaymentOrderState.OrderActive);
                }
            );
        }

        /// <summary>
        /// An unknown prepayment id is ignored without an error, and nothing is submitted.
        /// </summary>
        private void SetPrepaymentState(Guid prepaymentId, PrepaymentOrderState state)
        {
            ExecuteDatabaseOperation(() =>
            {
                var prepaymentRow = _instance.PrepaymentEntityItem.FirstOrDefault(entityItem => entityItem.PrepaymentId == prepaymentId);
                if (prepaymentRow != null)
                {
                    prepaymentRow.State = (int) state;
                    SubmitChanges();
                }
            } );
        }

        public void SetFinishedPrepayment(Guid prepaymentId)
        {
            SetPrepaymentState(prepaymentId, PrepaymentOrderState.OrderFinished);
        }

        public void SetMovedToOtherOrderPrepayment(Guid prepaymentId)
        {
            SetPrepaymentState(prepaymentId, PrepaymentOrderState.MovedToNewOrder);
        }

        /// <summary>
        /// Reactivates a prepayment and relinks it to newOrderId in one submit. Like
        /// SetPrepaymentState, it ignores an unknown id.
        /// </summary>
        public void SetActiveOrderPrepayment(Guid prepaymentId, Guid newOrderId)
        {
            ExecuteDatabaseOperation(() =>
                {
                    var prepaymentRow = _instance.PrepaymentEntityItem.FirstOrDefault(entityItem => entityItem.PrepaymentId == prepaymentId);
                    if (prepaymentRow != null)
                    {
                        prepaymentRow.State = (int) PrepaymentOrderState.OrderActive;
                        prepaymentRow.BraratroOrderId = newOrderId;
                        SubmitChanges();
                    }
                }
            );
        }

        public void SetReturnOrderPrepayment(Guid prepaymentId)
        {
            SetPrepaymentState(prepaymentId, PrepaymentOrderState.OrderReturned);
        }

        /// <summary>
        /// Sets every prepayment linked to the order to Finished, whatever its current state. This
        /// includes rows marked MovedToNewOrder that have not been relinked yet. It submits even
        /// when no rows match.
        /// </summary>
        public void SetFinishedOrderPrepayments(Guid iikoOrderId)
        {
            ExecuteDatabaseOperation(() =>
            {
                foreach (var item in _instance.PrepaymentEntityItem.Where(item => item.BraratroOrderId == iikoOrderId))
                {
                    item.State = (int) PrepaymentOrderState.OrderFinished;
                }
                SubmitChanges();
            } );
        }

        /// <summary>
        /// Deletes the row whatever its state. An unknown id is ignored.
        /// </summary>
        public void RemovePrepayment(Guid prepaymentId)
        {
            ExecuteDatabaseOperation(() =>
            {
                var prepaymentRow = _instance.PrepaymentEntityItem.FirstOrDefault(entityItem => entityItem.PrepaymentId == prepaymentId);
                if (prepaymentRow != null)
                {
                    _instance.PrepaymentEntityItem.DeleteOnSubmit(prepaymentRow);
                    SubmitChanges();
                }
            } );
        }

        /// <summary>
        /// Deletes every prepayment not in OrderActive state, across all orders, in one submit.
        /// </summary>
        public void RemoveNonActivePrepayments()
        {
            ExecuteDatabaseOperation(() => {
                foreach (var item in _instance.PrepaymentEntityItem.Where(item => item.State != (int)PrepaymentOrderState.OrderActive))
                {
                    _instance.PrepaymentEntityItem.DeleteOnSubmit(item);
                }
                SubmitChanges();
            } );
        }
        
        #endregion

        #region FailedTransactionManagement

        /// <summary>
        /// The time is stored in UTC, so ordering by TransactionDateTime in
        /// GetFirstUnsentTransaction is not affected by local clock offsets. The entry gets its own
        /// new Id, apart from transactionId, and MarkFailed and RemoveQueuedTransaction expect that
        /// Id.
        /// </summary>
        public void AddToQueue(Guid transactionId, Transaction.RootTransaction data)
        {   
            ExecuteDatabaseOperation(() =>
            {
                FiskalyQueueEntityItem item = new FiskalyQueueEntityItem(DateTime.Now.ToUniversalTime(), transactionId,
                    JsonConvert.SerializeObject(data));
                _instance.FiskalyQueueEntityItem.InsertOnSubmit(item);
                SubmitChanges();
            });
        }

        /// <summary>
        /// Counts only entries not marked failed. Failed entries stay in the table but no longer
        /// count as pending.
        /// </summary>
        public int GetQueueCount()
        {
            int transactionsCount = 0;
            ExecuteDatabaseOperation(() =>
            {
                transactionsCount = _instance.FiskalyQueueEntityItem.Count(item => !item.Failed);
            });
            return transactionsCount;
        }

        /// <summary>
        /// Returns the oldest entry not marked failed, or null when there is none. The JSON is
        /// decoded after the wrapper returns, so an exception from decoding is not logged or turned
        /// into the generic error there.
        /// </summary>
        public QueuedTransaction GetFirstUnsentTransaction()
        {
            FiskalyQueueEntityItem transaction = null;
            ExecuteDatabaseOperation(() =>
            {
                transaction = _instance.FiskalyQueueEntityItem.OrderBy(item => item.TransactionDateTime).FirstOrDefault(item => !item.Failed);
            });
            if (transaction == null)
            {
                return null;
            }
            else
            {
                // The queue entry's own Id comes first. That is the value MarkFailed and
                // RemoveQueuedTransaction take.
                return new QueuedTransaction(transaction.Id, transaction.TransactionId, JsonConvert.DeserializeObject<Transaction.RootTransaction>(Encoding.UTF8.GetString(transaction.TransactionData.ToArray())));
            }
        }

        /// <summary>
        /// Takes the queue entry Id. From then on the entry is skipped by GetQueueCount and
        /// GetFirstUnsentTransaction. An unknown id is ignored.
        /// </summary>
        public void MarkFailed(Guid transactionId)
        {
           
            ExecuteDatabaseOperation(() =>
            {
                var item = _instance.FiskalyQueueEntityItem.FirstOrDefault(entityItem => entityItem.Id == transactionId);
                if (item != null)
                {
                    item.Failed = true;
                    SubmitChanges();
                }
            } );
        }

        /// <summary>
        /// Deletes only an entry that is not marked failed. Failed entries remain stored, and an
        /// unknown or failed id leaves the table unchanged.
        /// </summary>
        public void RemoveQueuedTransaction(Guid transactionId)
        {
           
            ExecuteDatabaseOperation(() =>
            {
                var item = _instance.FiskalyQueueEntityItem.FirstOrDefault(entityItem => entityItem.Id == transactionId && !entityItem.Failed);
                if (item != null)
                {
                    _instance.FiskalyQueueEntityItem.DeleteOnSubmit(item);
                    SubmitChanges();
                }
            } );
        }
        #endregion


        // This ensures that no more than one query will be processed at a time
        private static T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            // Frame 1 is the method that called the wrapper, such as StartOrder. Its name is used
            // only to label the log lines.
            var methodName = new StackTrace().GetFrame(1).GetMethod().Name;
            try
            {
                // The lock spans the whole callback, including its SubmitChanges, so its queries
                // and submit do not interleave with another wrapped operation.
                lock (lockShiftControlDBContext)
                {
                    PluginHelpers.Debug(Log, "Func."+ methodName + "  :: started.", debugMode);                   
                    var returned = func.Invoke();
                    PluginHelpers.Debug(Log, "Func." + methodName + "  :: finished.", debugMode);
                    return returned;
                }
            }
            catch (Exception e)
            {
                // Logs the full exception chain, then discards the pending changes under the same
                // lock so a later SubmitChanges does not replay the failed insert, update or
                // delete. The caller sees only a generic Database Error, and the details are in
                // the log.
                Log.Error("Func."+ methodName + " :: Database operation failed: " + ExceptionMessages(e));
                lock (lockShiftControlDBContext)
                {
                    _instance?.DiscardPendingChanges();
                }
                throw new Exception("Database Error.");
            }
        }

        private static void ExecuteDatabaseOperation(Action action)
        {
            // Same flow as the generic overload, for callbacks without a result.
            var methodName = new StackTrace().GetFrame(1).GetMethod().Name;
            try
            {
                lock (lockShiftControlDBContext)
                {
                    PluginHelpers.Debug(Log, "Action."+ methodName + "  :: started.", debugMode);                  
                    action.Invoke();
                    PluginHelpers.Debug(Log, "Action." + methodName + "  :: finished.", debugMode);
                }
            }
            catch (Exception e)
            {
                Log.Error("Action."+ methodName + " :: Database operation failed: " + ExceptionMessages(e));
                lock (lockShiftControlDBContext)
                {
                    _instance?.DiscardPendingChanges();
                }
                throw new Exception("Database Error.");
            }
        }

        /// <summary>
        /// Recursively appends the text of each inner exception. Since ex.ToString() already
        /// contains the inner exceptions, nested details can appear more than once in the log.
        /// </summary>
        private static string ExceptionMessages(Exception ex) =>
            ex.InnerException == null ? ex.ToString() : ex + "  " + ExceptionMessages(ex.InnerException);

        /// <summary>
        /// Drops pending inserts and deletes and reloads pending updates, so a failed operation
        /// does not carry its changes into later saves.
        /// </summary>
        private void DiscardPendingChanges()
        {
            // The change set mixes entities from all three tables, so each entity's table is
            // looked up by its runtime type. Pending inserts are reversed with DeleteOnSubmit and
            // pending deletes with InsertOnSubmit.
            var changes = GetChangeSet();
            foreach (var item in changes.Inserts)
            {
                GetTable(item.GetType()).DeleteOnSubmit(item);
            }
            foreach (var item in changes.Deletes)
            {
                GetTable(item.GetType()).InsertOnSubmit(item);
            }
            try
            {
                // A failure here is only logged, so the wrapper can still throw its own Database
                // Error instead of this exception.
                Refresh(RefreshMode.OverwriteCurrentValues, changes.Updates);
            }
            catch (Exception e)
            {
                Log.Error("Reloading pending updates failed: " + ExceptionMessages(e));
            }
        }

        /// <summary>
        /// Double-checked creation under _lock. The first connection string wins, and later
        /// arguments are ignored once the instance exists.
        /// </summary>
        public static FiskalyOrdersStorage GetInstance(string connection)
        {

            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new FiskalyOrdersStorage(connection);
                    }
                }
            }

            return _instance;

        }

    }
}
