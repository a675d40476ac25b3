/*
 * Keeps a per-device SQL Server Compact database of cash-register shifts and their fiscal
 * transaction records, reached through one shared LINQ to SQL context. CreateDB must run first: it
 * builds the file path, creates the singleton through GetInstance, stores it in
 * PluginHelpers.DBContent and creates the schema if needed. Every public operation runs inside
 * ExecuteDatabaseOperation, which serializes work on a lock, logs the caller by name and turns any
 * failure into a generic "Database Error." exception. The shift methods locate the newest shift
 * without a Closed time, and the transaction methods attach JSON-serialized DTransaction payloads
 * to that shift.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Text;
using static Extensions;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    public class ShiftControlDBContext : DataContext
    {
        /// <summary>
        /// Guards every ExecuteDatabaseOperation call. It is an instance field, but the methods
        /// work through the single shared _instance, so in practice one lock serializes all
        /// database access.
        /// </summary>
        readonly object lockShiftControlDBContext = new object();
        /// <summary>
        /// Static, so SetDebug on any instance switches extended logging for all of them.
        /// </summary>
        static bool debugMode;

        /// <summary>
        /// Fixed file name placed under a per-device folder by CreateDB.
        /// </summary>
        private static readonly string dbName = "dsfinvk_007.sdf";

        /// <summary>
        /// Static attribute-based mapping handed to the base DataContext by the constructors that
        /// take no mapping of their own.
        /// </summary>
        static MappingSource mappingSource = new AttributeMappingSource();

        /// <summary>
        /// Create db and prepare connection
        /// </summary>
        /// <param name="deviceId">Id of current device</param>
        public static void CreateDB(Guid deviceId)
        {
            // Path is the plugin data storage directory, then a folder named after the device id,
            // then dbName.
            var dbStoragePath = Path.Combine(SQL40.EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath()),
                deviceId.ToString());
            // CreateDirectory does nothing if the folder already exists, so repeated calls are
            // harmless.
            Directory.CreateDirectory(dbStoragePath);
            dbStoragePath = Path.Combine(dbStoragePath, dbName);
            PluginContext.Log.Info($"Database path : {dbStoragePath}");
            // GetInstance only uses this connection string when no instance exists yet; a later
            // call, even with another device id, gets back the context built on the first call.
            PluginHelpers.DBContent = GetInstance($"Persist Security Info = False; Data Source = \"{dbStoragePath}\"; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1");

            try
            {
                // The schema is created only when the file is missing, so existing shift and
                // transaction data is kept across restarts.
                if (!PluginHelpers.DBContent.DatabaseExists())
                {
                    PluginHelpers.DBContent.CreateDatabase();
                    PluginHelpers.DBContent.SubmitChanges();
                    PluginContext.Log.Info($"Database {dbName} v.007 not found and created successful.");
                }
                PluginContext.Log.Info($"Database found. Connection successful.");
            }
            catch (Exception e)
            {
                // Only the message of the original exception is carried over, not its type or
                // stack trace.
                throw new CannotCreateEntityException(e.Message);
            }
        }

        /// <summary>
        /// Lock object for the double-checked creation in GetInstance.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Volatile, so a thread that sees a non-null value outside the lock also sees a fully
        /// constructed context.
        /// </summary>
        static volatile ShiftControlDBContext _instance;

        public ShiftControlDBContext(string connection)
            : base(connection, mappingSource)
        {
        }

        public ShiftControlDBContext(IDbConnection connection)
            : base(connection, mappingSource)
        {
        }

        public ShiftControlDBContext(string connection, MappingSource mappingSource)
            : base(connection, mappingSource)
        {
        }

        public ShiftControlDBContext(IDbConnection connection, MappingSource mappingSource)
            : base(connection, mappingSource)
        {
        }

        /// <summary>
        /// Each property calls GetTable on every access, and every query built from it goes through
        /// this same context and its change tracking.
        /// </summary>
        public Table<Prepayments> Prepayments => GetTable<Prepayments>();

        public Table<Shifts> Shifts => GetTable<Shifts>();

        public Table<Transactions> Transactions => GetTable<Transactions>();

        private static ILog Log => PluginContext.Log;

        #region Basic methods

        /// <summary>
        /// Execute code - if any database error will display Exception.
        /// </summary>
        public T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            // Frame 1 is the method that called this wrapper, so log lines name the public
            // operation. When the call is nested inside another operation's lambda, the name is
            // that of the lambda's compiled method.
            var callerFunc = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name;

            try
            {
                // C# lock is re-entrant on the same thread. Operations like
                // PayInOutDSFinVKTransaction can therefore call GetOpenShift, which enters this
                // wrapper again, without deadlocking.
                lock (lockShiftControlDBContext)
                {
                    PluginHelpers.Debug(Log, $"Func.{callerFunc}  :: started.", debugMode);

                    var response = func.Invoke();

                    PluginHelpers.Debug(Log, $"Func.{callerFunc}  :: finished.", debugMode);

                    return response;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Func.{callerFunc} :: Database operation failed: {ExceptionMessages(e)}");
                // The thrown exception has no inner exception, so callers only learn that the
                // operation failed. The details exist only in the error log written just above. In
                // nested calls, each wrapper level logs and replaces the exception again.
                throw new Exception($"Database Error.");
            }
        }

        /// <summary>
        /// Execute code - if any database error will display Exception.
        /// </summary>
        public void ExecuteDatabaseOperation(Action action)
        {
            var callerFunc = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name;

            try
            {
                lock (lockShiftControlDBContext)
                {
                    PluginHelpers.Debug(Log, $"Action.{callerFunc}  :: started.", debugMode);

                    action.Invoke();

                    PluginHelpers.Debug(Log, $"Action.{callerFunc}  :: started.", debugMode);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Action.{callerFunc} :: Database operation failed: {ExceptionMessages(e)}");
                throw new Exception($"Database Error.");
            }
        }

        /// <summary>
        /// Recurses down the InnerException chain and joins the text of every level, from outermost
        /// to innermost, with two spaces.
        /// </summary>
        static string ExceptionMessages(Exception ex)
        {
            if (ex.InnerException == null) return ex.ToString();
            return ex.ToString() + "  " + ExceptionMessages(ex.InnerException);
        }
        #endregion BASIC METHODS

        /// <summary>
        /// Get instance of DBContext
        /// </summary>
        /// <param name="connection">connection string</param>
        /// <returns></returns>
        public static ShiftControlDBContext GetInstance(String connection)
        {
            // Double-checked locking: the outer test avoids taking the lock once the instance
            // exists, and the inner test stops two threads that both passed the outer test from
            // creating two contexts.
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new ShiftControlDBContext(connection);
                    }
                }
            }

            return _instance;
        }

        #region Enhanced methods

        #region Shift and transaction methods

        /// <summary>
        ///  Set debug mode(extended logging)
        /// </summary>
        /// <param name="debug">debug mode</param>
        public void SetDebug(bool debug)
        {
            // Writes the static flag, so the setting applies process-wide and not only to this
            // instance.
            debugMode = debug;
        }

        /// <summary>
        /// Check opened shift
        /// </summary>
        /// <returns>
        /// 0 - no opened shift
        /// 1 - NOT opened last day shift -> open new current shift  
        /// 2 - opened last day shift -> wait for closing
        /// </returns>
        public int ShiftIsOpen()
        {
            return ExecuteDatabaseOperation(() =>
            {
                // The newest shift is the one with the highest Id among those with no Closed time.
                // Only that one is checked, even if older unclosed shifts exist.
                var shift = _instance.Shifts.OrderByDescending(d => d.Id)
                    .FirstOrDefault(shift => shift.Closed == null);

                var result = 0;

                if (shift != null)
                {
                    // Compares against the local clock. A shift opened 30 hours ago fails this
                    // test and yields 1, while one opened 3 hours ago yields 2.
                    var checkCloseOpenedShift = shift.Opened > DateTime.Now.AddHours(-24);

                    // last day shift 
                    if (checkCloseOpenedShift)
                    {
                        result = 2;
                        PluginContext.Log.Info($"XMLRPC Timer. We have opened shift.");
                        return result;
                    }

                    // last day shift was OPENED and NOT CLOSED -> open new current shift 
                    if (!checkCloseOpenedShift)
                    {
                        result = 1;
                        PluginContext.Log.Info($"Found opened in db shift. Closed it.");
                        return result;
                    }
                }

                PluginContext.Log.Info($"XMLRPC Timer. We have NOT opened shift.");
                return result;
            });
        }

        /// <summary>
        /// Get the opened shift
        /// </summary>
        /// <param name="businessCasesType">Geldtransit check</param>
        /// <returns>Open shift or null</returns>
        public Shifts GetOpenShift(EnumBusinessCasesType? businessCasesType = null)
        {
            return ExecuteDatabaseOperation(() =>
            {
                // Same selection rule as ShiftIsOpen: the unclosed shift with the highest Id.
                var shift = _instance.Shifts.OrderByDescending(d => d.Id).FirstOrDefault(shift => shift.Closed == null);

                if (shift == null)
                {
                    // For Geldtransit with no open shift, the result is the most recently closed
                    // shift. Callers that then change it, such as IncreaseOpenShiftCRR, write to a
                    // shift that is already closed.
                    if (businessCasesType == EnumBusinessCasesType.Geldtransit && shift == null)
                    {
                        PluginContext.Log.Info($"GetOpenShift :: Geldtransit. Find last closed shift.");
                        shift = _instance.GetLastClosedShift();

                        if (shift == null)
                        {
                            // Falls back to the no-argument overload, which opens a fresh shift
                            // when none exists.
                            shift = GetOpenShift();
                        }
                    }
                    else // NO OPEN SHIFTS. Opens one directly.
                    {
                        PluginContext.Log.Info($"GetOpenShift :: No find open shifts. Opens shift directly.");
                        // Opens a shift with a cash sum of 0, then queries again so the returned
                        // object is the tracked row. Because of this branch, the no-argument
                        // overload hands back a newly created shift instead of null when nothing
                        // is open.
                        _instance.OpenShift();
                        shift = _instance.GetOpenShift();
                    }

                }

                return shift;
            });
        }

        public void DeleteShiftMoreThan20Days()
        {
            ExecuteDatabaseOperation(() =>
            {
                // Only closed shifts are candidates; open ones never match. The cutoff is the date
                // part (midnight) of now shifted by PluginHelpers.DbLimitDays days, and a shift
                // matches when its Closed time is at or before that cutoff.
                var deleteDaysShifts = _instance.Shifts.Where(sid => sid.Closed.Equals(null) ? false : sid.Closed <= DateTime.Now.AddDays(PluginHelpers.DbLimitDays).Date);

                if (deleteDaysShifts.Any())
                {
                    PluginHelpers.Debug(PluginContext.Log,
                            $"DeleteShiftMoreThan20Days() Found some old shifts. Delete this one.",
                            debugMode);

                    // Deletion happens only at SubmitChanges. What happens to the transactions of
                    // the deleted shifts depends on the mapping and the database.
                    _instance.Shifts.DeleteAllOnSubmit(deleteDaysShifts);
                    _instance.SubmitChanges();
                }
            });
        }

        /// <summary>
        /// Get last closed shift
        /// </summary>
        /// <returns>null or last closed shift</returns>
        public Shifts GetLastClosedShift()
        {
            return ExecuteDatabaseOperation(() =>
            {
                PluginHelpers.Debug(PluginContext.Log,
                $"GetCashSumFromLastClosedShift() Find sum from previous shift.",
                debugMode);

                // Picks the closed shift with the highest Id. GetOpenShift uses this for
                // Geldtransit, and other callers use it to read the previous shift's CashSum.
                var lastClosedShift = _instance.Shifts
                    .OrderByDescending(or => or.Id)
                    .FirstOrDefault(sh => sh.Closed != null);

                if (lastClosedShift != null)
                {
                    PluginHelpers.Debug(PluginContext.Log,
                      $"GetCashSumFromLastClosedShift() Found sum ({lastClosedShift.CashSum ?? 0.00m}) from previous shift.",
                      debugMode);
                }

                return lastClosedShift;
            });
        }

        /// <summary>
        /// Open shift (If docsed not is opened any shifts) - wait for add cashSum, startDateTime = Now.
        /// </summary>
        /// <param name="cashSum">start cash sum of the shift</param>
        public void OpenShift(decimal cashSum = 0.00m)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Inserts a shift only if none is unclosed, so at most one open shift is created
                // through this method. Otherwise it just logs the ClosingId of the existing one.
                var checkOpenShift = _instance.Shifts
                    .OrderByDescending(or => or.Id)
                    .FirstOrDefault(sh => sh.Closed == null);

                if (checkOpenShift == null)
                {
                    var shiftId = Guid.NewGuid().ToString();
                    // PluginHelpers.DBContent was assigned the same singleton in CreateDB, so this
                    // insert is submitted by the _instance.SubmitChanges call below.
                    PluginHelpers.DBContent.Shifts.InsertOnSubmit(new Shifts
                    {
                        ClosingId = shiftId,
                        Opened = DateTime.Now,
                        CashSum = cashSum,
                    });
                    _instance.SubmitChanges();
                    PluginContext.Log.Info($"DSFinVK add open shift no. {shiftId} successful.");
                }
                else
                    PluginContext.Log.Info($"DSFinVK shift no. {checkOpenShift.ClosingId} already opened.");
            });
        }

        public void CloseAllOpenedShiftsBeforeOpeningSession()
        {
            ExecuteDatabaseOperation(() =>
            {
                IQueryable<Shifts> allOpenedShifts =
                _instance.Shifts
                .Where(sh => sh.Closed == null);

                if (allOpenedShifts.Any())
                {
                    PluginContext.Log.Warn($"Found in {dbName} a {allOpenedShifts.Count()} non-closing shift(s)");
                    // Every unclosed shift gets the same local timestamp, and all of them are
                    // written in one SubmitChanges. Count above runs as a separate query before
                    // this.
                    allOpenedShifts.ToList().ForEach(shift => shift.Closed = DateTime.Now);
                    _instance.SubmitChanges();
                }
            });
        }

        /// <summary>
        /// Close the opened shift - date and time
        /// </summary>
        public void CloseOpenedShift()
        {
            ExecuteDatabaseOperation(() =>
            {
                // GetOpenShift opens a shift when none is open, so calling this with nothing open
                // creates a shift and closes it at once.
                var openShift = GetOpenShift();

                if (openShift != null)
                {
                    openShift.Closed = DateTime.Now;
                    _instance.SubmitChanges();
                }
            });
        }

        /// <summary>
        /// Add transaction in db while ordering
        /// </summary>
        /// <param name="businessCasesType">sell,pay_in,pay_out</param>
        /// <param name="sum">order summa</param>
        /// <param name="cashier">cashier</param>
        /// <param name="clientId">client device</param>
        /// <param name="OrderDataId">id of order</param>
        /// <param name="transactionId">id of transaction</param>
        /// <param name="isPayOut">if true: business case payout </param>
        public void PayInOutDSFinVKTransaction(EnumBusinessCasesType businessCasesType,
                decimal sum,
                Brarovo.Front.Api.Data.Security.IUser cashier,
                string clientId,
                Guid OrderDataId,
                Guid transactionId,
                bool isPayOut = false)
        {
            // Sign applied to every amount below. For example, sum 50 with isPayOut true stores
            // -50 in the VAT amounts, the full amount, the line price and the cash payment.
            var minus = isPayOut ? -1 : 1;

            ExecuteDatabaseOperation(() =>
            {
                var shift = GetOpenShift(businessCasesType);

                // The next number is the highest Id among this shift's stored transactions plus
                // one. With no transactions, a placeholder with Id 0 makes the first number 1. For
                // example, a last Id of 41 gives Number and OrderNumber 42.
                var lastTransactionId = shift.Transactions.OrderByDescending(s => s.Id).FirstOrDefault();
                if (lastTransactionId == null)
                {
                    lastTransactionId = new Transactions
                    {
                        Id = 0
                    };
                }
                // The same UTC Unix time is used for both start and end, because a pay-in or
                // pay-out has no duration.
                var time = Extensions.ToUnixTime(DateTime.Now.ToUniversalTime());


                // Builds a single-line record: cash payment in EUR, zero VAT, and the cashier as
                // both user and buyer (buyer type Mitarbeiter). The head is marked Storno and
                // typed Auszahlung for a payout, and Einzahlung otherwise. Guid.Parse throws on a
                // malformed clientId, and the wrapper reports that as a database error.
                var dt = new DTransaction
                {
                    DeliveryType = EnumDeliveryType.Unknown,
                    Head = new TransactionHead
                    {
                        ClosingClientId = Guid.Parse(clientId),
                        Number = lastTransactionId.Id + 1,
                        Storno = isPayOut,
                        TimestampStart = time,
                        TimestampEnd = time,
                        TransactionExportId = OrderDataId,
                        TxId = transactionId,
                        Name = $"{businessCasesType} sum : {sum}",
                        Type = isPayOut ? EnumTransactionHeadsType.Auszahlung : EnumTransactionHeadsType.Einzahlung,
                        GuestsInOrder = 0,
                        User = new TransactionHeadUser
                        {
                            Name = cashier.Name,
                            UserExportId = cashier.Id
                        },
                        Buyer = new TransactionHeadBuyer
                        {
                            BuyerExportId = cashier.Id,
                            Name = string.IsNullOrEmpty(cashier.Name) ? "Buyer" : cashier.Name.Length < 1 ? "Buyer" : cashier.Name,
                            Type = EnumBuyerType.Mitarbeiter
                        }
                    },
                    Data = new DTransactionData
                    {
                        AmountsPerVatIds = new List<DAmountsPerVatId>(1)
                        {
                            new DAmountsPerVatId()
                            {
                                // Both VAT blocks use VatDefinitionExportId 5 with zero tax, so
                                // ExclVat and InclVat carry the same signed sum.
                                Vat = minus*(0.00M),
                                ExclVat = minus*sum,
                                InclVat = minus*sum,
                                VatDefinitionExportId = 5
                            }
                        },
                        FullAmountInclVat = minus * sum,
                        Lines = new List<TransactionDataLine>(1)
                        {
                        new TransactionDataLine
                        {
                            LineitemExportId ="1",
                            Item = new TransactionDataLineItem
                            {
                                Quantity = 1.0m,
                                Number = $"{businessCasesType}",
                                PricePerUnit = minus*sum
                            },
                            Storno = false,
                            Text = $"{businessCasesType}",
                            BusinessCase = new DBusinessCase
                            {
                                Type = businessCasesType,
                                Name = $"{businessCasesType}",
                                AmountsPerVatIds = new List<DAmountsPerVatId>(1)
                                {
                                    new DAmountsPerVatId()
                                    {
                                        VatDefinitionExportId = 5,
                                        ExclVat = minus*sum,
                                        InclVat = minus*sum,
                                        Vat =  0.00M
                                    }
                                }
                            },
                            InHouse = true
                        }
                     },
                        PaymentTypes = new List<DPaymentType>(1)
                        {
                            new DPaymentType
                            {
                                Amount = minus*sum,
                                Type = EnumPaymentTypes.Bar,
                                Name = EnumPaymentTypes.Bar.GetEnumMemberValue(),
                                CurrencyCode = "EUR"
                            }
                        }

                    },
                    Security = new TransactionSecurity()
                    {
                        TssTxId = transactionId
                    },

                };

                // The whole DTransaction is stored as UTF-8 JSON bytes in Text. The read methods
                // below reverse this with Encoding.UTF8 and JsonConvert.
                var transaction = new Transactions
                {
                    OrderId = OrderDataId.ToString(),
                    TransactionId = transactionId.ToString(),
                    OrderNumber = lastTransactionId.Id + 1,
                    Text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dt)),
                };

                // Adding to shift.Transactions, rather than inserting into the table directly,
                // links the new row to the shift through the association.
                try
                {
                    shift.Transactions.Add(transaction);
                    _instance.SubmitChanges();
                }
                catch
                {
                    // Withdraw the pending insert from the shared context and report the failure.
                    shift.Transactions.Remove(transaction);
                    // The context is a long-lived singleton. A failed insert left pending would be
                    // sent again by the next SubmitChanges of any other operation, so it is
                    // detached from the association and from the change set before the exception
                    // is rethrown.
                    if (_instance.GetChangeSet().Inserts.Contains(transaction))
                        _instance.Transactions.DeleteOnSubmit(transaction);
                    throw;
                }
            });
        }

        /// <summary>
        /// Update told transaction from db while disabled fiskaly service with saving (if it is)
        /// </summary>
        /// <param name="orderId">order id</param>
        /// <param name="dTransaction">transaction</param>
        public void UpdateTransactionByOrderId(Guid orderId, DTransaction dTransaction)
        {
            ExecuteDatabaseOperation(() =>
            {
                var shift = GetOpenShift();

                if (shift == null)
                {
                    PluginContext.Log.Error("UpdateTransactionByOrderId.DBError: No open shift.");
                    return;
                }

                // Matches OrderId case-insensitively against the Guid's string form, and only
                // within the open shift. If several rows share the order id, only the one with the
                // highest Id is overwritten.
                var result = shift.Transactions.OrderByDescending(i => i.Id)
                    .FirstOrDefault(tr => tr.OrderId.ToLowerInvariant() == orderId.ToString().ToLowerInvariant());

                if (result == null)
                {
                    PluginContext.Log.Error($"UpdateTransactionByOrderId.DBError: Order {orderId} not found in DB.");
                    return;
                }

                result.Text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dTransaction));

                _instance.SubmitChanges();
            });
        }

        /// <summary>
        /// Update told transaction from db while failed
        /// </summary>
        /// <param name="Id">transaction Id</param>
        /// <param name="dTransaction">transaction</param>
        public void UpdateTransactionByOrderId(int Id, DTransaction dTransaction)
        {
            ExecuteDatabaseOperation(() =>
            {
                var shift = GetOpenShift();

                if (shift == null)
                {
                    PluginContext.Log.Error("UpdateTransactionByOrderId.DBError: No open shift.");
                    return;
                }

                // Looks up by the row Id, but only among the open shift's transactions. An Id that
                // belongs to another shift is reported as not found.
                var result = shift.Transactions.FirstOrDefault(i => i.Id == Id);

                if (result == null)
                {
                    PluginContext.Log.Error($"UpdateTransactionByOrderId.DBError: ID {Id} not found in DB.");
                    return;
                }

                result.Text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dTransaction));

                _instance.SubmitChanges();
            });
        }

        /// <summary>
        /// Delete transaction by order id
        /// </summary>
        /// <param name="orderId">order id</param>
        public void DeleteTransactionByOrderId(Guid orderId)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Unlike the update methods, this searches every shift. It removes only the newest
                // row for the order, so older rows with the same order id stay.
                var result = _instance.Transactions.OrderByDescending(i => i.Id)
                    .FirstOrDefault(tr =>
                                    tr.OrderId.ToLowerInvariant() == orderId.ToString().ToLowerInvariant());

                if (result == null) return;

                _instance.Transactions.DeleteOnSubmit(result);
                _instance.SubmitChanges();
            });
        }

        /// <summary>
        /// Get transaction by order id
        /// </summary>
        /// <param name="orderId">order id</param>
        public DTransaction GetTransactionByOrderId(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                // When nothing matches, callers get an empty DTransaction rather than null, so
                // they must check its contents and not test for null.
                var cancelDirectorsOrder = new DTransaction();
                var shift = GetOpenShift();

                if (shift == null)
                {
                    return cancelDirectorsOrder;
                }

                var result = shift.Transactions.OrderByDescending(i => i.Id)
                    .FirstOrDefault(tr => tr.OrderId.ToLowerInvariant() == orderId.ToString().ToLowerInvariant());

                if (result != null)
                    cancelDirectorsOrder = JsonConvert.DeserializeObject<DTransaction>(Encoding.UTF8.GetString(result.Text.ToArray()));

                return cancelDirectorsOrder;
            });
        }

        /// <summary>
        /// Get all transactions by order id
        /// </summary>
        /// <param name="orderId">order id</param>
        public Dictionary<int, DTransaction> GetAllTransactionByOrderId(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                var result = new Dictionary<int, DTransaction>();
                var shift = GetOpenShift();

                if (shift == null)
                {
                    return result;
                }

                // Every row of the open shift for this order is decoded and keyed by its row Id.
                // The dictionary is filled in descending Id order, but that order is not part of
                // the dictionary's contract.
                var resultList = shift.Transactions.OrderByDescending(i => i.Id)
                    .Where(tr => tr.OrderId.ToLowerInvariant() == orderId.ToString().ToLowerInvariant());

                if (resultList.Any())
                    resultList.ToList().ForEach(trn =>
                    {
                        var xTrans = JsonConvert.DeserializeObject<DTransaction>(Encoding.UTF8.GetString(trn.Text.ToArray()));
                        result.Add(trn.Id, xTrans);
                    });

                return result;
            });
        }

        /// <summary>
        /// Update tax data
        /// </summary>
        /// <param name="orderData">order entity</param>
        /// <param name="transactionId">transaction id</param>
        /// <param name="clientId">client device id</param>
        /// <param name="chequeTask">cheque task</param>
        /// <param name="isReturnGoods">order is return</param>
        public (DTransaction, int) UpdateDSFinVKTransaction(IOrder orderData, Guid transactionId, string clientId, ChequeTask chequeTask, bool isReturnGoods)
        {
            return ExecuteDatabaseOperation(() =>
             {
                 var shift = GetOpenShift();

                 if (shift != null)
                 {
                     // SingleOrDefault throws when more than one row matches both conditions, and
                     // the wrapper turns that into a database error.
                     var order = shift.Transactions.SingleOrDefault(order => order.OrderId.ToLowerInvariant() == orderData.Id.ToString().ToLowerInvariant() && order.Text == null);

                     if (order != null)
                     {
                         return (JsonConvert.DeserializeObject<DTransaction>(Encoding.UTF8.GetString(order.Text.ToArray())), order.Id);
                     }

                     // type order
                     int minus = isReturnGoods ? -1 : 1;
                     // Builds the head and totals for a sale or, with isReturnGoods, a return:
                     // amounts are negated and Storno is set. Timestamps come from the order's
                     // open and close times, and the end stays null while CloseTime is null. The
                     // buyer comes from the first guest, so the order needs at least one guest.
                     // Lines, VAT amounts and payment types start empty. DiscountSum is ResultSum
                     // minus FullSum, signed: FullSum 100 and ResultSum 90 give -10 for a sale and
                     // +10 for a return.
                     var dt = new DTransaction
                     {
                         Head = new TransactionHead
                         {
                             ClosingClientId = Guid.Parse(clientId),
                             Number = chequeTask.OrderNumber,
                             Storno = isReturnGoods,
                             TimestampStart = orderData.OpenTime.ToUnixTime(),
                             TimestampEnd = orderData.CloseTime?.ToUnixTime(),
                             TransactionExportId = orderData.Id,
                             TxId = transactionId,
                             Name = $"Order :{chequeTask.OrderNumber}, Table :{chequeTask.TableNumber}, Guests :{orderData.Guests.Count}",
                             Type = EnumTransactionHeadsType.Beleg,
                             GuestsInOrder = orderData.Guests.Count,
                             User = new TransactionHeadUser
                             {
                                 Name = chequeTask.CashierName,
                                 UserExportId = chequeTask.CashierId
                             },
                             Buyer = new TransactionHeadBuyer
                             {
                                 BuyerExportId = orderData.Guests[0].Id,
                                 Name = string.IsNullOrEmpty(orderData.Guests[0]?.Name) ? "Buyer" : orderData.Guests[0].Name.Length < 1 ? "Buyer" : orderData.Guests[0].Name,
                                 Type = EnumBuyerType.Kunde // ist immer Kunde bei Belegen.
                             }
                         },
                         Data = new DTransactionData
                         {
                             AmountsPerVatIds = new List<DAmountsPerVatId>(),
                             FullAmountInclVat = minus * orderData.ResultSum,
                             DiscountSum = minus * (orderData.ResultSum - orderData.FullSum),
                             Lines = new List<TransactionDataLine>(),
                             PaymentTypes = new List<DPaymentType>()
                         },
                         Security = new TransactionSecurity
                         {
                             TssTxId = transactionId
                         }
                     };

                     // OrderNumber here is the order's own Number, not the Id-based counter that
                     // PayInOutDSFinVKTransaction uses.
                     shift.Transactions.Add(new Transactions
                     {
                         OrderId = orderData.Id.ToString(),
                         TransactionId = transactionId.ToString(),
                         OrderNumber = orderData.Number,
                         Text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dt)),
                     });
                     _instance.SubmitChanges();

                     // The row added above is the last one in the shift's collection. Its Id is
                     // read only after SubmitChanges has written the row, and it is returned with
                     // the payload so callers can update it later through the int overload of
                     // UpdateTransactionByOrderId.
                     return (dt, shift.Transactions.Last().Id);
                 }

                 // Reached only when GetOpenShift returns null. The wrapper logs this message and
                 // rethrows it as the generic "Database Error.".
                 throw new Exception($"Database {dbName} Error: Session not opened in DB.");
             });
        }

        public (decimal?, decimal?, int?) GetOpenShiftCRR()
        {
            var (cashSum, totalIncomeSum, shiftId) = ExecuteDatabaseOperation(() =>
            {
                // Reads the counters without creating anything. This method does not call
                // GetOpenShift, so when nothing is open it falls back to the newest closed shift.
                var shift = _instance.Shifts
                .OrderByDescending(s => s.Id)
                .FirstOrDefault(i => i.Closed == null);

                if (shift == null)
                {
                    shift = _instance.Shifts
                    .OrderByDescending(s => s.Id)
                    .FirstOrDefault(i => i.Closed != null);

                    // An empty database gives cash sum 0, income 0 and shift id 1.
                    if (shift == null)
                        return (0, 0, 1);
                }

                return (shift.CashSum, shift.TotalIncomeSum, shift.Id);
            });

            return (cashSum, totalIncomeSum, shiftId);
        }

        public void IncreaseOpenShiftCRR(decimal? cashSum = null, decimal? totalIncomeSum = null, EnumBusinessCasesType? businessCasesType = null)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Passing Geldtransit lets GetOpenShift return the last closed shift, whose
                // counters are then changed.
                var shift = GetOpenShift(businessCasesType) ?? throw new Exception($"Database {dbName} Error: Session not opened in DB.");

                if (cashSum != null)
                {
                    // A null stored counter is treated as 0 before adding, and a null argument
                    // leaves that counter untouched. For example, stored null plus cashSum 20
                    // gives 20; stored 20 plus 5 gives 25.
                    if (shift.CashSum == null)
                        shift.CashSum = 0.00m;
                    shift.CashSum += (decimal)cashSum;
                }

                if (totalIncomeSum != null)
                {
                    if (shift.TotalIncomeSum == null)
                        shift.TotalIncomeSum = 0.00m;
                    shift.TotalIncomeSum += (decimal)totalIncomeSum;
                }

                _instance.SubmitChanges();
            });
        }

        public void DecreaseOpenShiftCRR(decimal? cashSum = null, decimal? totalIncomeSum = null, EnumBusinessCasesType? enumBusinessCasesType = null)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Mirror of IncreaseOpenShiftCRR: the given amounts are subtracted, and a null
                // stored counter starts at 0. Subtracting 30 from a stored null gives -30, since
                // nothing stops a counter going below zero.
                var shift = GetOpenShift(enumBusinessCasesType) ?? throw new Exception($"Database {dbName} Error: Session not opened in DB.");

                if (cashSum != null)
                {
                    if (shift.CashSum == null)
                        shift.CashSum = 0.00m;
                    shift.CashSum -= (decimal)cashSum;
                }

                if (totalIncomeSum != null)
                {
                    if (shift.TotalIncomeSum == null)
                        shift.TotalIncomeSum = 0.00m;
                    shift.TotalIncomeSum -= (decimal)totalIncomeSum;
                }

                _instance.SubmitChanges();
            });
        }
        #endregion Shift and transaction methods


        #endregion Enhanced methods
    }
}
