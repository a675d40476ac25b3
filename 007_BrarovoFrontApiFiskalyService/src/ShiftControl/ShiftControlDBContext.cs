/*
 * Keeps a per-device SQL Server Compact (.sdf) file of cash-register shifts, their transactions
 * and prepayments through a LINQ to SQL DataContext, and offers shift lifecycle, cash-total and
 * transaction operations over it. CreateDB must run first: it builds the connection string, stores
 * the singleton from GetInstance in PluginHelpers.DBContent and creates the schema when the file
 * is absent. The instance methods query the static _instance, and each wraps its work in
 * ExecuteDatabaseOperation, which serializes callers on one lock and turns any failure into a
 * generic exception after logging. A shift counts as open while Closed is null, and the open row
 * with the highest Id is the current one. Transactions are stored per shift as UTF-8 JSON of a
 * DTransaction in the Text column.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{

    /// <summary>
    /// Database context.
    /// </summary>
    public class ShiftControlDBContext : DataContext
    {
        /// <summary>
        /// Singleton set once by GetInstance. Instance methods read and write through this field
        /// rather than this, so they act on the singleton whichever instance they are called on. It
        /// is volatile so the unlocked first check in GetInstance sees a fully published reference.
        /// </summary>
        private static volatile ShiftControlDBContext _instance;
        /// <summary>
        /// File name inside the per-device folder; also used in log lines and in the text of the
        /// generic exceptions.
        /// </summary>
        private static readonly string dbName = "dsfinvk_006.sdf";
        private static readonly object _lock = new object();

        /// <summary>
        /// Mapping taken from the attributes on the entity classes; the one-argument constructors
        /// use it.
        /// </summary>
        private static MappingSource mappingSource = new AttributeMappingSource();

        /// <summary>
        /// Resolves the folder as storage path / deviceId / dsfinvk_006.sdf and creates that folder
        /// if needed. Every other member depends on the singleton this sets up, so this must be
        /// called before any of them.
        /// </summary>
        public static void CreateDB(Guid deviceId)
        {
            var d2dStoragePath = PluginContext.Integration.GetDataStorageDirectoryPath();
            var dbDir = Path.Combine(SQL40.EnsureStoragePath(d2dStoragePath), deviceId.ToString());

            Directory.CreateDirectory(dbDir);

            var databasePath = Path.Combine(dbDir, dbName);

            PluginContext.Log.Info("Database path : " + databasePath);

            // SQL Server Compact settings: a maximum size of 2048 MB, a default lock wait of
            // 300000 ms (5 minutes) and a flush to disk every 1 second.
            var connectionString = "Persist Security Info = False; " +
                                         "Data Source = \"" + databasePath + "\"; " +
                                         "File Mode = 'Read Write'; " +
                                         "Max Database Size = 2048; " +
                                         "SSCE:Default Lock Timeout=300000; " +
                                         "Flush interval = 1";


            // Once the singleton exists, GetInstance ignores the connection string built here and
            // returns the earlier instance, so a second call only logs the new path.
            PluginHelpers.DBContent = ShiftControlDBContext.GetInstance(connectionString);

            try
            {
                // CreateDatabase builds the tables from the attribute mapping. Any failure in the
                // check or the creation is rethrown as CannotCreateEntityException carrying only
                // the original message.
                if (!PluginHelpers.DBContent.DatabaseExists())
                {
                    PluginHelpers.DBContent.CreateDatabase();
                    PluginHelpers.DBContent.SubmitChanges();
                    PluginContext.Log.Info("Database " + dbName + " v.006 not found and created successful.");
                }
                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception e)
            {
                throw new CannotCreateEntityException(e.Message);
            }
        }

        /// <summary>
        /// Guards every ExecuteDatabaseOperation call. Monitor locks are re-entrant, so nested
        /// operations on the same thread (for example PayInOutDSFinVKTransaction calling
        /// GetOpenShift) do not deadlock.
        /// </summary>
        private object lockShiftControlDBContext = new object();

        /// <summary>
        /// The one-argument constructors use the static attribute mapping; the two-argument ones
        /// use the mapping source passed in.
        /// </summary>
        public ShiftControlDBContext(string connection) : base(connection, mappingSource)
        {
        }
        public ShiftControlDBContext(System.Data.IDbConnection connection) : base(connection, mappingSource)
        {
        }
        public ShiftControlDBContext(string connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }
        public ShiftControlDBContext(System.Data.IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }


        /// <summary>
        /// The Prepayments, Shifts and Transactions accessors each return the LINQ to SQL table for
        /// their mapped entity type; queries against them run when enumerated.
        /// </summary>
        public Table<Prepayments> Prepayments
        {
            get
            {
                return GetTable<Prepayments>();
            }
        }

        public Table<Shifts> Shifts
        {
            get
            {
                return GetTable<Shifts>();
            }
        }

        public Table<Transactions> Transactions
        {
            get
            {
                return GetTable<Transactions>();
            }
        }
         // int shiftIsOpen
        public int ShiftIsOpen()
        {
            // Returns 1 when the newest open shift was opened less than 24 hours ago by local
            // time. Otherwise it returns 2, whether no shift is open or the open one is older.
            // Example: a shift opened 25 hours ago gives 2. Unlike GetOpenShift, this never
            // creates a shift.
            return ExecuteDatabaseOperation(() =>
            {
                var shiftRow = _instance.Shifts.OrderByDescending(d => d.Id)
                   .FirstOrDefault(shift => shift.Closed == null);

                if (shiftRow != null && shiftRow.Opened > DateTime.Now.AddHours(-24))
                    return 1;

                return 2;
            });
        }

        public Shifts GetOpenShift(EnumBusinessCasesType? businessCasesType = null)
        {
            // Has a side effect: when no shift is open, it inserts one, except for Geldtransit,
            // which falls back first to the newest closed shift. With no shifts at all, both paths
            // end up opening a new shift, so the result is normally non-null.
            return ExecuteDatabaseOperation(() =>
            {
                var shiftRow = _instance.Shifts.OrderByDescending(d => d.Id)
                   .FirstOrDefault(shift => shift.Closed == null);

                if (shiftRow == null && businessCasesType == EnumBusinessCasesType.Geldtransit)
                {
                    PluginContext.Log.Info("GetOpenShift :: Geldtransit. Find last closed shift.");
                    shiftRow = _instance.GetLastClosedShift(); //geldtansit was in closed session. Find sum.
                    
                    if(shiftRow == null)
                        shiftRow = GetOpenShift(); //open geldtrantsit impossible (no one shift prior this operation). We must geldtransit open nonetheless.
                }
                else //Opens shift directly
                {
                    if (shiftRow == null)
                    {
                        PluginContext.Log.Info("GetOpenShift :: No find open shifts. Opens shift directly.");
                        // OpenShift checks again for an open row under the same lock, and the
                        // recursive call then returns the row it just inserted, with CashSum 0.
                        _instance.OpenShift(cashSum: 0);
                        shiftRow = _instance.GetOpenShift();
                    }
                }
                return shiftRow;
            });
        }

        /// <summary>
        /// Deletes closed shifts which are older than 35 days.
        /// </summary>
        public void DeleteShiftMoreThan20Days()
        {
            // The cutoff is midnight at the start of the day 35 days ago. If today is day D, a
            // shift closed at 23:00 on D-36 is deleted, while one closed at 09:00 on D-35 is kept.
            // Shifts that are still open are never matched.
            ExecuteDatabaseOperation(() =>
            {
                var oldShifts = _instance.Shifts.Where(sid => !sid.Closed.Equals(null) && sid.Closed <= DateTime.Now.AddDays(-35).Date);
                if (oldShifts.Any())
                {
                    PluginHelpers.Debug(PluginContext.Log, $"DeleteShiftMoreThan20Days() Found some old shifts. Delete this one.");
                    _instance.Shifts.DeleteAllOnSubmit(oldShifts);
                    _instance.SubmitChanges();
                }
            });
        }

        /// <summary>
        /// Strictly after GetOpenShifts return null. Finds sum in last closed shift.
        /// Additional check open shifts.
        /// </summary>
        /// <returns>Shift or null.</returns>
        public Shifts GetLastClosedShift()
        {
            // Means newest by Id, not by Closed time. Returns null only when no shift has ever
            // been closed.
            return ExecuteDatabaseOperation(() =>
            {
                Shifts findShift = null;
                    findShift = _instance.Shifts.OrderByDescending(d => d.Id)
                       .FirstOrDefault(sh => sh.Closed != null); // find last closed shift

                    if (findShift != null)
                        PluginHelpers.Debug(PluginContext.Log, $"GetCashSumFromLastClosedShift() Found sum ({findShift.CashSum.GetValueOrDefault()}) from previous shift.");
                return  findShift; //shift not opened and not closed too.
            });
        }

        public void OpenShift(decimal cashSum = 0)
        {
            // Does nothing if any shift is open. Otherwise it inserts a row with a new GUID string
            // as ClosingId, the current local time and the given opening cash, and submits it at
            // once.
            ExecuteDatabaseOperation(() =>
            {

                 var shiftRow = _instance.Shifts.OrderByDescending(d => d.Id)
                      .FirstOrDefault(sh => sh.Closed == null); //Don't open if shift already opened.

                    if (shiftRow == null)
                    {
                        // PluginHelpers.DBContent refers to the same singleton set in CreateDB, so
                        // this insert goes through the same context as _instance.SubmitChanges.
                        var shiftId = Guid.NewGuid().ToString();
                        PluginHelpers.DBContent.Shifts.InsertOnSubmit(new Shifts { ClosingId = shiftId, Opened = DateTime.Now, CashSum = cashSum });
                        _instance.SubmitChanges();
                        PluginContext.Log.Info($"DSFinVK add open shift no. { shiftId } successful.");
                    }
                    else
                    {
                        PluginContext.Log.Info($"DSFinVK shift no. { shiftRow.ClosingId } already opened.");
                    }
            });
        }

        public void CloseAllOpenedShiftsBeforeOpeningSession()
        {
            // Stamps every open shift with the current local time, evaluated per row, and submits
            // all of them together. The extra Count query only feeds the warning.
            ExecuteDatabaseOperation(() =>
                {
                    var openedShiftsRow = _instance.Shifts.Where(sh => sh.Closed == null);
                    if (openedShiftsRow.Any())
                    {
                        PluginContext.Log.Warn($"Found in {dbName} a {openedShiftsRow.Count()} non-closing shift(s)");
                        openedShiftsRow.ToList().ForEach(shift => shift.Closed = DateTime.Now);

                        _instance.SubmitChanges();
                    }
                }
            );
        }

        public void CloseOpenedShift()
        {
            ExecuteDatabaseOperation(() =>
                {
                    // GetOpenShift opens a shift when none exists, so this check and the second
                    // call both find a row. The second call returns that same newest open row,
                    // which is the one stamped closed.
                    if (_instance.GetOpenShift() != null)
                    {
                        _instance.GetOpenShift().Closed = DateTime.Now;
                        _instance.SubmitChanges();
                    }
                }
            );
        }

        static ILog Log => Brarovo.Front.Api.PluginContext.Log;

        /// <summary>
        /// Holds the instance lock for the whole delegate. Any exception is logged with its full
        /// chain and replaced by a plain Exception that names only the database, so callers lose
        /// the original type and stack. Nested operations wrap again, so an inner failure is logged
        /// twice.
        /// </summary>
        public T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            try
            {
                lock(lockShiftControlDBContext)
                    return func();
            }
            catch (Exception ex)
            {
                Log.Error($"Database {dbName} operation failed:  {ex.Message}  {ExceptionMessages(ex)}");
                throw new Exception($"Database {dbName} Error");
            }
        }

        /// <summary>
        /// Same locking and exception replacement as the generic overload, for operations without a
        /// result.
        /// </summary>
        public void ExecuteDatabaseOperation(Action action)
        {
            try
            {
                lock(lockShiftControlDBContext)
                    action();
            }
            catch (Exception ex)
            {
                Log.Error($"Database {dbName} operation failed: {ex.Message} {ExceptionMessages(ex)}");
                throw new Exception($"Database {dbName} Error");
            }
        }

        /// <summary>
        /// Joins ToString of each exception down the InnerException chain. Exception.ToString
        /// already includes inner exceptions, so inner text can appear more than once in the log.
        /// </summary>
        private static string ExceptionMessages(Exception ex)
        {
            if (ex.InnerException == null)
            {
                return ex.ToString();
            }

            return ex.ToString() + "  " + ExceptionMessages(ex.InnerException);
        }

        /// <summary>
        /// Double-checked locking: only the first call creates the context, and the connection
        /// argument of later calls is ignored.
        /// </summary>
        public static ShiftControlDBContext GetInstance(string connection)
        {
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

        public void PayInOutDSFinVKTransaction(EnumBusinessCasesType businessCasesType, decimal sum, IUser cashier, string clientId, Guid OrderDataId, Guid transactionId, bool isPayOut = false)
        {
            // Sign applied to every amount: a pay-out stores the sum negated and marks the head as
            // Storno.
            int exp = isPayOut ? -1 : 1;

            ExecuteDatabaseOperation(() =>
            {
                // Passing businessCasesType lets a Geldtransit attach to the newest closed shift
                // when none is open.
                var shiftRow = GetOpenShift(businessCasesType);
                // Numbering continues from the highest row Id within this shift, with 0 standing
                // in when the shift has no transactions. Example: if the last Id is 41, both
                // Head.Number and OrderNumber become 42.
                var transRow = shiftRow.Transactions.OrderByDescending(s => s.Id).FirstOrDefault();

                if (transRow == null)
                {
                    transRow = new Transactions { Id = 0 };
                }

                // Start and end share one timestamp, taken from the current UTC time via
                // ToUnixTime.
                var time = DateTime.Now.ToUniversalTime().ToUnixTime();

                var transData = new DTransaction
                {
                    DeliveryType = EnumDeliveryType.Unknown,
                    Head = new TransactionHead
                    {
                        ClosingClientId = Guid.Parse(clientId),
                        Number = transRow.Id + 1,
                        Storno = isPayOut,
                        TimestampStart = time,
                        TimestampEnd = time,
                        TransactionExportId = OrderDataId,
                        TxId = transactionId,
                        Name = $"{businessCasesType} sum : {sum}",
                        Type = EnumTransactionHeadsType.Beleg,
                        User = new TransactionHeadUser
                        {
                            Name = cashier.Name,
                            UserExportId = cashier.Id,
                        },
                        Buyer = new TransactionHeadBuyer
                        {
                            BuyerExportId = cashier.Id,
                            Name = cashier.Name,
                            Type = EnumBuyerType.Mitarbeiter,
                        },
                    },
                    Data = new DTransactionData
                    {
                        AmountsPerVatIds = new List<DAmountsPerVatId> {
                                new DAmountsPerVatId
                                {
                                    // Tax is always zero here, so the excl. and incl. amounts are
                                    // equal. Example: sum 50 as a pay-out gives -50 for ExclVat,
                                    // InclVat, FullAmountInclVat, PricePerUnit and the payment
                                    // Amount.
                                    Vat = exp * 0.0M,
                                    ExclVat = exp * sum,
                                    InclVat = exp * sum,
                                    VatDefinitionExportId = 5
                                } },
                        FullAmountInclVat = exp * sum,
                        Lines = new List<TransactionDataLine>
                        {
                            new TransactionDataLine
                            {
                                 // A single line with quantity 1 carries the whole amount, under
                                 // the business-case name as item number and text.
                                 LineitemExportId = "1",
                                 Storno = false,
                                 Item = new TransactionDataLineItem { Quantity = 1, Number = $"{businessCasesType}", PricePerUnit = exp * sum },
                                 Text = $"{businessCasesType}",
                                 BusinessCase = new DBusinessCase
                                 {
                                     Type = businessCasesType,
                                     Name = $"{businessCasesType}",
                                     AmountsPerVatIds = new List<DAmountsPerVatId> { new DAmountsPerVatId { VatDefinitionExportId = 5, ExclVat = exp * sum, InclVat = exp * sum, Vat = 0 } }
                                 },
                                 InHouse = true,
                            }
                        },
                        PaymentTypes = new List<DPaymentType> {
                            new DPaymentType {
                                // Recorded as one cash payment in EUR for the signed amount.
                                Amount = exp * sum,
                                Type = EnumPaymentTypes.Bar,
                                Name = $"{EnumPaymentTypes.Bar}",
                                CurrencyCode = "EUR",
                        } }
                    },
                    Security = new TransactionSecurity { TssTxId = transactionId, }
                };

                // The row keeps only the order id, the TSS transaction id and the number;
                // everything else lives in the JSON in Text.
                var newRow = new Transactions
                {
                    OrderId = OrderDataId.ToString(),   //Id Заказа
                    TransactionId = transactionId.ToString(),
                    OrderNumber = transRow.Id + 1,
                    Text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(transData))
                };

                // If adding or submitting the row fails, the pending insert is withdrawn from the
                // shared context and the error reaches ExecuteDatabaseOperation.
                try
                {
                    shiftRow.Transactions.Add(newRow);

                    _instance.SubmitChanges();
                }
                catch
                {
                    shiftRow.Transactions.Remove(newRow);
                    // Without this, the shared singleton context would keep the failed row pending
                    // and retry it on the next SubmitChanges from any caller.
                    if (_instance.GetChangeSet().Inserts.Contains(newRow))
                        _instance.Transactions.DeleteOnSubmit(newRow);
                    throw;
                }
            });
        }

        public void UpdateTransactionByOrderId(Guid orderId, DTransaction dTransaction)
        {
            // Looks only in the current open shift, at the newest row with that order id, and
            // replaces its whole JSON. A missing row is only logged and raises no exception.
            ExecuteDatabaseOperation(() =>
            {
                var transaction = new DTransaction();

                var shiftRow = _instance.GetOpenShift();
                if (shiftRow == null)
                {
                    PluginContext.Log.Error($"UpdateTransactionByOrderId.DBError: No open shift.");
                    return;
                }

                var transRow = shiftRow.Transactions.OrderByDescending(i => i.Id).FirstOrDefault(tr => tr.OrderId.Equals(orderId.ToString()));
                if (transRow == null)
                {
                    PluginContext.Log.Error($"UpdateTransactionByOrderId.DBError: Order {orderId} not found in DB.");
                }
                else
                {
                    transRow.Text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dTransaction));
                    _instance.SubmitChanges();
                }
            });
        }

        public void UpdateTransactionByOrderId(int Id, DTransaction dTransaction)
        {
            // Same as the order-id overload, but it matches the row Id exactly, and only within
            // the current open shift.
            ExecuteDatabaseOperation(() =>
            {
                var transaction = new DTransaction();

                var shiftRow = _instance.GetOpenShift();
                if (shiftRow == null)
                {
                    PluginContext.Log.Error($"UpdateTransactionByOrderId.DBError: No open shift.");
                    return;
                }

                var transRow = shiftRow.Transactions.FirstOrDefault(i => i.Id==Id);
                if (transRow == null)
                {
                    PluginContext.Log.Error($"UpdateTransactionByOrderId.DBError: ID {Id} not found in DB.");
                }
                else
                {
                    transRow.Text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dTransaction));
                    _instance.SubmitChanges();
                }
            });
        }

        public DTransaction GetTransactionByOrderId(Guid orderId)
        {
            // Returns an empty new DTransaction, not null, when nothing matches, so callers cannot
            // detect absence by a null check. When an order has several rows, the newest by Id
            // wins.
            return ExecuteDatabaseOperation(() =>
               {
                   var transaction = new DTransaction();

                   var shiftRow = _instance.GetOpenShift();
                   if (shiftRow == null)
                   {
                       return transaction;
                   }

                   var transRow = shiftRow.Transactions.OrderByDescending(i => i.Id).FirstOrDefault(tr => tr.OrderId.Equals(orderId.ToString()));
                   if (transRow != null)
                   {
                       transaction = JsonConvert.DeserializeObject<DTransaction>(Encoding.UTF8.GetString(transRow.Text.ToArray()));
                   }

                   return transaction;
               }
           );
        }

        public Dictionary<int, DTransaction> GetAllTransactionByOrderId(Guid orderId)
        {
            // Collects every row of the order in the current open shift, keyed by row Id, with
            // each Text deserialized. Returns an empty dictionary when none match.
            return ExecuteDatabaseOperation(() =>
            {
                var dictTransactions = new Dictionary<int, DTransaction>();

                var shiftRow = _instance.GetOpenShift();
                if (shiftRow == null)
                {
                    return dictTransactions;
                }

                var transRow = shiftRow.Transactions.OrderByDescending(i => i.Id).Where(tr => tr.OrderId.Equals(orderId.ToString()));
                if (transRow.Any())
                {
                    transRow.ToList().ForEach(trn =>
                    {
                        var transaction = JsonConvert.DeserializeObject<DTransaction>(Encoding.UTF8.GetString(trn.Text.ToArray()));
                        dictTransactions.Add(trn.Id, transaction);
                    });
                }

                return dictTransactions;
            }
           );
        }

        /// <summary>
        /// Updates a DSFinvK BusinessCase by Order.
        /// </summary>
        /// <param name="orderData">IOrder object Brarovo.</param>
        /// <param name="transactionId">Transaction UUID.</param>
        /// <param name="clientId">Fiscal module ID.</param>
        /// <returns>DTransaction with data and the Id of its database row.</returns>
        public (DTransaction dTransaction, int sequenceValue) UpdateDSFinVKTransaction(IOrder orderData, Guid transactionId, string clientId, ChequeTask chequeTask, bool isReturnGoods)
        {
            return ExecuteDatabaseOperation(() =>
            {
                // Any order rows already in other shifts are not considered; only the current open
                // shift is searched.
                var shiftRow = GetOpenShift();

                if (shiftRow != null)
                {
                    // SingleOrDefault throws when more than one row matches, and that error
                    // reaches the caller as the generic database exception.
                    var transRow = shiftRow.Transactions.SingleOrDefault(order => order.OrderId == orderData.Id.ToString() && order.Text==null);
                    if (transRow != null)
                    {
                        return (JsonConvert.DeserializeObject<DTransaction>(Encoding.UTF8.GetString(transRow.Text.ToArray())), transRow.Id);
                    }

                    // Returned goods negate the amounts. DiscountSum is ResultSum minus FullSum:
                    // full 100 and result 90 give -10, or 10 for a return.
                    int exp = isReturnGoods ? -1 : 1;
                 
                   var updatedTransaction = new DTransaction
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
                            User = new TransactionHeadUser
                            {
                                Name = chequeTask.CashierName,
                                UserExportId = chequeTask.CashierId,
                            },
                            Buyer = new TransactionHeadBuyer
                            {
                                BuyerExportId = orderData.Guests[0].Id,
                                Name = orderData.Guests[0].Name,
                                Type = EnumBuyerType.Kunde,
                            },
                        },
                        Data = new DTransactionData
                        {
                            AmountsPerVatIds = new List<DAmountsPerVatId> { },
                            FullAmountInclVat = exp * orderData.ResultSum,
                            DiscountSum = exp * (orderData.ResultSum - orderData.FullSum),
                            Lines = new List<TransactionDataLine> { },
                            PaymentTypes = new List<DPaymentType> { }
                        },
                        Security = new TransactionSecurity { TssTxId = transactionId }
                    };

                    // OrderNumber comes from the order itself, while Head.Number comes from
                    // chequeTask.OrderNumber, so the two can differ.
                    shiftRow.Transactions.Add(new Transactions
                    {
                        OrderId = orderData.Id.ToString(),   //Id Заказа
                        TransactionId = transactionId.ToString(),
                        OrderNumber = orderData.Number,

                        Text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(updatedTransaction))
                    });

                    _instance.SubmitChanges();

                    // Relies on the just-added row being the last in the shift's collection and on
                    // SubmitChanges having filled in its Id.
                    return (updatedTransaction, shiftRow.Transactions.Last().Id);
                }
                else
                {
                    // Reached only if GetOpenShift returns null.
                    throw new Exception($"Database { dbName } Error: Session not opened in DB.");
                }
            });
        }

        public (decimal?, decimal?, int?) GetOpenShiftCRR()
        {
            // Read-only fallback chain that, unlike GetOpenShift, never inserts a shift: the
            // newest open shift, else the newest closed one, else (0, 0, 1). The tuple holds
            // CashSum, TotalIncomeSum and shift Id.
            var openShift = ExecuteDatabaseOperation(() =>
            {
                var Shift = _instance.Shifts.OrderByDescending(s => s.Id).FirstOrDefault(i => i.Closed == null);

                if (Shift == null)
                {
                    Shift = _instance.Shifts.OrderByDescending(s => s.Id).FirstOrDefault(i => i.Closed != null);
                    if (Shift == null)
                    {
                        return (0, 0, 1);
                    }
                }

                return (Shift.CashSum, Shift.TotalIncomeSum, Shift.Id);
            });

            return (openShift.Item1, openShift.Item2, openShift.Item3);
        }

        public void IncreaseOpenShiftCRR(decimal? cashSum = null, decimal? totalIncomeSum = null, EnumBusinessCasesType? businessCasesType = null)
        {
            ExecuteDatabaseOperation(() =>
            {
                // For Geldtransit this may be the last closed shift, so the totals of a closed
                // shift can change.
                var shiftRow = GetOpenShift(businessCasesType);
                if (shiftRow != null)
                {
                    if (cashSum != null)
                    {
                        // Adding to a null decimal? leaves it null, so a null column is set to
                        // zero first. Example: a null CashSum plus 20 becomes 20. Arguments passed
                        // as null leave their column untouched.
                        if (shiftRow.CashSum == null)
                            shiftRow.CashSum = decimal.Zero;

                        shiftRow.CashSum += cashSum;
                    }

                    if (totalIncomeSum != null)
                    {
                        if (shiftRow.TotalIncomeSum == null)
                            shiftRow.TotalIncomeSum = decimal.Zero;

                        shiftRow.TotalIncomeSum += totalIncomeSum;
                    }

                    _instance.SubmitChanges();
                }
                else
                {
                    throw new Exception($"Database { dbName } Error: Session not opened in DB.");
                }
            });
        }


        public void DecreaseOpenShiftCRR(decimal? cashSum = null, decimal? totalIncomeSum = null, EnumBusinessCasesType? enumBusinessCasesType = null)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Mirrors IncreaseOpenShiftCRR with subtraction. Example: CashSum 100 minus 30
                // gives 70; nothing stops a total from going negative.
                var shiftRow = GetOpenShift(enumBusinessCasesType);

                if (shiftRow != null)
                {
                    if (cashSum != null)
                    {
                        // Set to zero first so the subtraction gives a value: a null CashSum minus
                        // 30 becomes -30.
                        if (shiftRow.CashSum == null)
                            shiftRow.CashSum = decimal.Zero;

                        shiftRow.CashSum -= cashSum;
                    }

                    if (totalIncomeSum != null)
                    {
                        if (shiftRow.TotalIncomeSum == null)
                            shiftRow.TotalIncomeSum = decimal.Zero;

                        shiftRow.TotalIncomeSum -= totalIncomeSum;
                    }

                    _instance.SubmitChanges();
                }
                else
                {
                    throw new Exception($"Database { dbName } Error: Session not opened in DB.");
                }
            });
        }
    }
}
