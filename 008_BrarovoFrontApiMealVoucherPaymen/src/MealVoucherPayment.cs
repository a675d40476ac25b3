/*
 * Keeps a local SQL Server Compact database of meal vouchers through a single LINQ to SQL context.
 * The data is nested: shifts contain orders, orders contain guests, and guests hold vouchers.
 * CreateDB builds the per-device database path, obtains the shared context through GetInstance and
 * creates the database file if it is absent; the instance methods then query and submit through
 * the static _instance. AddOrGetOrder and OpeShifts insert missing rows on demand, so most lookups
 * may also create an open shift, the order and sometimes the guest. Most operations run inside
 * ExecuteDatabaseOperation, which serializes access under one lock and turns failures into logged,
 * generic exceptions. SQL40.Initialize separately rewrites the system.data provider table so the
 * SQL Server Compact 4.0 factory type is registered.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;

using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using System.Windows;
using System.Windows.Controls;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    /// <summary>
    /// Carries a guest id, emitent code, per-voucher value and voucher count as plain settable
    /// properties.
    /// </summary>
    public class VoucherContext
    {
        public Guid? GuestId { get; set; }
        public string EmitentCode { get; set; }
        public decimal Value { get; set; }
        public int Count { get; set; }
    }
    public class OrderVouchersData
    {
        public OrderVouchersData()
        {
        }

    }
    /// <summary>
    /// Registers the SQL Server Compact 4.0 provider factory in the process's system.data
    /// configuration section.
    /// </summary>
    internal class SQL40
    {
        public static void Initialize()
        {
            try
            {
                // Add data set to system configuration

                string invariant = "Microsoft SQL Server Compact Data Provider 4.0";
                // Used as the InvariantName column value: an existing row with this invariant name
                // is replaced, so the 4.0 factory type is what gets resolved for it.
                string name = "System.Data.SqlServerCe.3.5";
                string desc = ".NET Framework Data Provider for Microsoft SQL Server Compact";
                string type = "System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";

                // When the section is absent or has no tables nothing is registered, but the
                // "connected" message is still logged below.
                System.Data.DataSet ds = System.Configuration.ConfigurationManager.GetSection("system.data") as System.Data.DataSet;
                if (ds != null && ds.Tables.Count > 0)
                {
                    System.Data.DataTable table = ds.Tables[0];
                    foreach (System.Data.DataRow row in table.Rows)
                    {
                        if (row["InvariantName"] as string == name)
                        {
                            // Removing a row while enumerating is tolerated only because the loop
                            // breaks right after, so at most one matching row is removed.
                            table.Rows.Remove(row);
                            break;
                        }
                    }
                    // Values are given in the table's column order: display name, description,
                    // invariant name, factory type.
                    table.Rows.Add(invariant, desc, name, type);
                }
                PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 connected");
            }
            catch (System.Data.ConstraintException)
            {
                // A ConstraintException means a row clashing with the table's unique key is
                // already there; it is logged and swallowed, so Initialize does not throw for it.
                PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 not connected");

                // Provider already registered.
            }
        }
    }
    /// <summary>
    /// LINQ to SQL context over the meal voucher database, used as a process-wide singleton.
    /// </summary>
    public class MealVoucher : System.Data.Linq.DataContext
    {
        #region DB method definer
        /// <summary>
        /// File name of the database inside the per-device storage folder; it also appears in the
        /// error messages of ExecuteDatabaseOperation.
        /// </summary>
        private static readonly string dbName = "mv_017.sdf";
        /// <summary>
        /// One attribute-based mapping source shared by every context built through the
        /// constructors without a mapping argument, so the entity mapping is read once.
        /// </summary>
        private static System.Data.Linq.Mapping.MappingSource mappingSource = new System.Data.Linq.Mapping.AttributeMappingSource();
        public MealVoucher(string connection) :
            base(connection, mappingSource)
        {
        }

        public MealVoucher(System.Data.IDbConnection connection) :
            base(connection, mappingSource)
        {
        }

        public MealVoucher(string connection, System.Data.Linq.Mapping.MappingSource mappingSource) :
            base(connection, mappingSource)
        {
        }

        public MealVoucher(System.Data.IDbConnection connection, System.Data.Linq.Mapping.MappingSource mappingSource) :
            base(connection, mappingSource)
        {
        }
        #endregion

        #region tables
        /// <summary>
        /// Each table property returns the context's table for that entity; queries on it run
        /// against the database when enumerated.
        /// </summary>
        public System.Data.Linq.Table<Guests> Guests
        {
            get
            {
                return this.GetTable<Guests>();
            }
        }
        public System.Data.Linq.Table<Orders> Orders
        {
            get
            {
                return this.GetTable<Orders>();
            }
        }

        public System.Data.Linq.Table<Shifts> Shifts
        {
            get
            {
                return this.GetTable<Shifts>();
            }
        }

        public System.Data.Linq.Table<Vouchers> Vouchers
        {
            get
            {
                return this.GetTable<Vouchers>();
            }
        }
        #endregion

        #region single instantiate

        /// <summary>
        /// Shared context set once by GetInstance; the instance methods work through this field
        /// rather than through this, so every caller shares one change tracker. It is volatile so
        /// the unlocked check in GetInstance sees a fully built object.
        /// </summary>
        private static volatile MealVoucher _instance;

        /// <summary>
        /// Per-instance lock taken by ExecuteDatabaseOperation; since lock is reentrant on the same
        /// thread, nested helpers such as AddGuestInOrder calling GetGuestInOrder calling
        /// AddOrGetOrder do not deadlock.
        /// </summary>
        private readonly object lockShiftControlDBContext = new object();

        /// <summary>
        /// Guards only the creation of _instance.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Removes every voucher of the order that carries the given transaction id, in one submit;
        /// the order, and an open shift, are created first if they were not recorded yet.
        /// </summary>
        internal void DeleteVoucherFromOrderByTransactionId(IOrder iorder, Guid transactionId) => ExecuteDatabaseOperation(() =>
            {
                Extensions.Debug(PluginContext.Log, "DeleteVoucherFromOrderByTransactionId :: started.");

                Orders order = AddOrGetOrder(iorder);
                if (order != null)
                {
                    IEnumerable<Vouchers> voucherFromOrder = order.Vouchers.Where(x => x.TransactionId == transactionId);
                    if (voucherFromOrder != null && voucherFromOrder.Any())
                    {
                        _instance.Vouchers.DeleteAllOnSubmit(voucherFromOrder);
                        _instance.SubmitChanges();
                    }
                }

                Extensions.Debug(PluginContext.Log, "DeleteVoucherFromOrderByTransactionId :: finished.");
            });

        /// <summary>
        /// Looks up the first voucher in the whole table with this card number, not limited to one
        /// order, and stamps it with the transaction id and state; nothing happens if no voucher
        /// matches.
        /// </summary>
        internal void UpdateVouchersState(string cardVoucher, Guid transactionId, EnumVoucherState paySent) => ExecuteDatabaseOperation(delegate
            {
                Vouchers vouchers = _instance.Vouchers.FirstOrDefault((Vouchers vN) => vN.CardVoucher.Equals(cardVoucher));
                if (vouchers != null)
                {

                    vouchers.TransactionId = transactionId;
                    // The enum is stored as its integer value in the nullable State column.
                    vouchers.State = (int?)paySent;
                    _instance.SubmitChanges();
                }
            });

        /// <summary>
        /// Clears all vouchers of the order but keeps the order and its guests; SubmitChanges runs
        /// even when the set is empty.
        /// </summary>
        internal void DeleteAllVouchersFromOrder(IOrder iorder) => ExecuteDatabaseOperation(() =>
        {
            Extensions.Debug(PluginContext.Log, "DeleteAllVouchersFromOrder :: started.");

            EntitySet<Vouchers> voucherFromOrder = AddOrGetOrder(iorder).Vouchers;
            if (voucherFromOrder != null)
            {
                if (voucherFromOrder.Any())
                    _instance.Vouchers.DeleteAllOnSubmit(voucherFromOrder);
                _instance.SubmitChanges();
            }

            Extensions.Debug(PluginContext.Log, "DeleteAllVouchersFromOrder :: finished.");
        });

        internal void DeleteVoucherFromOrder(IOrder iorder, int voucherIdx) => ExecuteDatabaseOperation(() => 
            {
                Extensions.Debug(PluginContext.Log, "DeleteVoucherFromOrder :: started.");

                // voucherIdx is matched against the voucher's Id only within this order, so an id
                // belonging to another order deletes nothing.
                Vouchers voucherFromOrder = AddOrGetOrder(iorder).Vouchers.FirstOrDefault(vIdx => vIdx.Id == voucherIdx);
                if (voucherFromOrder != null)
                {
                    _instance.Vouchers.DeleteOnSubmit(voucherFromOrder);
                    _instance.SubmitChanges();
                }

                Extensions.Debug(PluginContext.Log, "DeleteVoucherFromOrder :: finished.");
            });

        /// <summary>
        /// Returns the tracked order row for iorder.Id within the currently open shift, creating
        /// the shift and the order when missing. Because the lookup goes through
        /// OpeShifts().Orders, an order recorded under an already closed shift is not found and a
        /// new row is added under the open one.
        /// </summary>
        internal Orders AddOrGetOrder(IOrder iorder) => ExecuteDatabaseOperation(() =>
        {
            Extensions.Debug(PluginContext.Log, "AddOrGetOrder :: started.");

            Orders orderFromTable = OpeShifts().Orders.FirstOrDefault(i => i.OrderId == iorder.Id);
            if (orderFromTable == null)
            {
                // A new order takes its number from iorder and its date from BillTime, or the
                // current time when BillTime is null.
                OpeShifts().Orders.Add(new Orders
                {
                    OrderId = iorder.Id,
                    OrderNumber = iorder.Number,
                    Date = iorder.BillTime ?? DateTime.Now
                });
                _instance.SubmitChanges();

                // After the insert the method calls itself once more so the returned row comes
                // from the same lookup with its generated key filled in; that second pass finds
                // the row and does not recurse again.
                return AddOrGetOrder(iorder);
            }

            Extensions.Debug(PluginContext.Log, "AddOrGetOrder :: finished.");

            return orderFromTable;
        });

        internal IEnumerable<Vouchers> GetVouchersInOrder(IOrder iorder, Guid? guestId)
        {
            Extensions.Debug(PluginContext.Log, "GetVouchersInOrder :: running.");

            // Returns null when the guest is not in the order, otherwise only that guest's
            // vouchers whose State is 1001; the Where is deferred, so the filter runs when the
            // caller enumerates it.
            return ExecuteDatabaseOperation(() => GetGuestInOrder(iorder, guestId)?.Vouchers.Where(s => s.State == 1001));
        }

        internal IEnumerable<Guests> GetGuestsInOrder(IOrder iorder)
        {
            Extensions.Debug(PluginContext.Log, "GetGuestsInOrder :: running.");

            // Returns the order's guests, creating the order and open shift first when the order
            // was not recorded.
            return ExecuteDatabaseOperation(() => AddOrGetOrder(iorder).Guests);
        }

        internal void DeleteOrder(IOrder iorder) => ExecuteDatabaseOperation(() =>
        {
            Extensions.Debug(PluginContext.Log, "DeleteOrder :: started.");

            // An order that did not exist is first created by AddOrGetOrder and then deleted.
            Orders order = AddOrGetOrder(iorder);
            _instance.Orders.DeleteOnSubmit(order);
            _instance.SubmitChanges();

            Extensions.Debug(PluginContext.Log, "DeleteOrder :: finished.");
        });

        /// <summary>
        /// Deletes the guest row matching guestId in the order; a guest that is not found leaves
        /// the database unchanged.
        /// </summary>
        internal void DeleteGuestFromOrder(IOrder iorder, Guid? guestId)
        {
            Extensions.Debug(PluginContext.Log, "DeleteGuestFromOrder :: started.");

            Guests guest = GetGuestInOrder(iorder, guestId);
            if (guest != null)
            {
                _instance.Guests.DeleteOnSubmit(guest);
                _instance.SubmitChanges();
            }

            Extensions.Debug(PluginContext.Log, "DeleteGuestFromOrder :: finished.");
        }

        /// <summary>
        /// Get-or-create for a guest: returns the existing row, or adds one to the order, submits,
        /// and re-reads it so the tracked row is returned.
        /// </summary>
        internal Guests AddGuestInOrder(IOrder iorder, Guid? guestId) => ExecuteDatabaseOperation(() 
            =>
        {
            Extensions.Debug(PluginContext.Log, "AddGuestInOrder :: started.");

            Guests guest = GetGuestInOrder(iorder, guestId);
            if (guest == null)
            {
                AddOrGetOrder(iorder).Guests.Add(new Guests { GuestId = guestId });
                _instance.SubmitChanges();
            }
            else
            {
                Extensions.Debug(PluginContext.Log, "AddGuestInOrder :: finished 1.");
                return guest;
            }

            Extensions.Debug(PluginContext.Log, "AddGuestInOrder :: finished 2.");

            return GetGuestInOrder(iorder, guestId);
        });

        internal Guests GetGuestInOrder(IOrder iorder, Guid? guestId) => ExecuteDatabaseOperation(() =>
        {
            Extensions.Debug(PluginContext.Log, "GetGuestInOrder :: started.");

            // The comparison is on nullable values, so a null guestId matches the guest row stored
            // with a null id; an order can therefore hold one guest without an id.
            Guests guests = AddOrGetOrder(iorder).Guests.FirstOrDefault(g => g.GuestId == guestId);

            Extensions.Debug(PluginContext.Log, "GetGuestInOrder :: finished.");

            return guests;
        });

        /// <summary>
        /// Points every voucher of the guest at paymentItemId, creating the order and guest if
        /// absent; for a newly created guest the set is empty and only an empty submit runs.
        /// </summary>
        internal void RefreshPaymentItem(IOrder iorder, Guid paymentItemId, Guid? guestId) => ExecuteDatabaseOperation(() =>
        {
            Extensions.Debug(PluginContext.Log, "RefreshPaymentItem :: started.");

            EntitySet<Vouchers> vouchersFromOrder = AddGuestInOrder(iorder, guestId).Vouchers;
            if (vouchersFromOrder != null)
            {
                foreach (Vouchers v in vouchersFromOrder)
                    v.PaymentItemId = paymentItemId;
                _instance.SubmitChanges();
            }

            Extensions.Debug(PluginContext.Log, "RefreshPaymentItem :: finished.");
        });


        /// <summary>
        /// Returns true when the guest exists and its BCComplete flag is false or unset; a missing
        /// guest, or a flag already set by AddChangeToOrder, gives false.
        /// </summary>
        internal bool GetChangeInOrder(IOrder order, QRCodeClass data) => ExecuteDatabaseOperation(() =>
        {
            Extensions.Debug(PluginContext.Log, "GetChangeInOrder :: started.");

            bool isBackChanges = false;
            Guests guest = GetGuestInOrder(order, data.GuestId);
            if (guest != null)
            {
                if (guest.BCComplete == false || guest.BCComplete == null)
                    isBackChanges = true;
            }

            Extensions.Debug(PluginContext.Log, "GetChangeInOrder :: finished.");

            return isBackChanges;
        });

        /// <summary>
        /// Marks the guest's change as completed and records the order id on it, so
        /// GetChangeInOrder then returns false for that guest; nothing is written if the guest is
        /// not in the order.
        /// </summary>
        internal void AddChangeToOrder(IOrder order, QRCodeClass data) => ExecuteDatabaseOperation(() =>
        {
            Extensions.Debug(PluginContext.Log, "AddChangeToOrder :: started.");

            Guests guest = GetGuestInOrder(order, data.GuestId);
            if (guest != null)
            {
                guest.BCOrderId = order.Id;
                guest.BCComplete = true;
                _instance.SubmitChanges();
            }

            Extensions.Debug(PluginContext.Log, "AddChangeToOrder :: finished.");
        });
        #endregion

        #region Shifts
        /// <summary>
        /// Sets the shared instance through GetInstance and stores it in PluginHelpers.DBVoucher;
        /// the instance methods rely on _instance having been set this way.
        /// </summary>
        public static void CreateDB(Guid? deviceId = null)
        {
            string mapPath;
            if (deviceId.HasValue)
            {
                mapPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), deviceId.ToString());

                // CreateDirectory does nothing when the folder already exists.
                System.IO.Directory.CreateDirectory(mapPath);
            }
            else
            {
                // With a null deviceId, ToString gives an empty string and Path.Combine returns
                // the storage directory itself, so the database file lies directly in it.
                mapPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), deviceId.ToString());

                System.IO.Directory.CreateDirectory(mapPath);
            }

            mapPath = Path.Combine(mapPath, dbName);

            PluginContext.Log.Info("Database path : " + mapPath);

            // GetInstance builds the context only on its first call, so this connection string
            // applies the first time only. The string sets the maximum size to 2048 MB, a default
            // lock timeout of 300000 ms and a flush interval of 1 second.
            PluginHelpers.DBVoucher = GetInstance($@"Persist Security Info = False; Data Source = ""{mapPath}""; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1");
            try
            {
                if (!PluginHelpers.DBVoucher.DatabaseExists())
                {
                    PluginHelpers.DBVoucher.CreateDatabase();
                    PluginHelpers.DBVoucher.SubmitChanges();

                    PluginContext.Log.Info($"Database {dbName} v.017 not found and created successful.");
                }
                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception ex)
            {
                // Any failure while checking or creating the database is rethrown as
                // CannotCreateEntityException carrying only the original message.
                throw new CannotCreateEntityException(ex.Message);
            }
        }


        /// <summary>
        /// Returns null when no shift has that id.
        /// </summary>
        public Shifts GetShiftById(int Id) => ExecuteDatabaseOperation(() =>
        {
            Extensions.Debug(PluginContext.Log, "GetShiftById :: running.");

            return _instance.Shifts.FirstOrDefault(sh => sh.Id == Id);
        });

        /// <summary>
        /// Returns the newest open shift, meaning the highest Id among rows whose Closed is null.
        /// When none exists it inserts one opened now, submits, and calls itself again to read back
        /// the tracked row. The cast selects the Func overload of ExecuteDatabaseOperation.
        /// </summary>
        public Shifts OpeShifts() => ExecuteDatabaseOperation((Func<Shifts>)(() =>
        {
            Extensions.Debug(PluginContext.Log, "GetShiftById :: started.");

            var shift = _instance.Shifts.OrderByDescending(x => x.Id).FirstOrDefault(sh => sh.Closed == null);
            if (shift == null)
            {
                Extensions.Debug(PluginContext.Log, "GetShiftById :: Creating.");

                _instance.Shifts.InsertOnSubmit(new Shifts { Opened = DateTime.Now });

                Extensions.Debug(PluginContext.Log, "GetShiftById :: Insert.");

                _instance.SubmitChanges();

                Extensions.Debug(PluginContext.Log, "GetShiftById :: New shift created.");

                return (OpeShifts());
            }
            else
            {
                Extensions.Debug(PluginContext.Log, "GetOpenShift :: finished.");
                return (shift);
            }
        }));

        /// <summary>
        /// Sets Closed to the current time on every open shift in one submit, so the next OpeShifts
        /// call starts a new shift.
        /// </summary>
        public void CloseShift() => ExecuteDatabaseOperation((Action)(() =>
        {
            Extensions.Debug(PluginContext.Log, "CloseShift :: started.");

            var shifts = _instance.Shifts.Where(sh => sh.Closed == null);
            if (shifts.Any())
            {
                // ToList reads the open shifts into memory before they are changed.
                shifts.ToList().ForEach(sh => { sh.Closed = DateTime.Now; });

                _instance.SubmitChanges();

                PluginContext.Log.Info($"CloseShift :: Closed {shifts.Count()} shift(s).");

                Extensions.Debug(PluginContext.Log, "CloseShift :: finished.");
            }
        }));

        #endregion

        #region MyCode
        /// <summary>
        /// Stores the voucher change on the guest as BCPrice and returns JSON of a QRCodeClass
        /// holding dt, the change, the order id and guestId. A null changeOfVoucher counts as 0,
        /// giving BCPrice 0 and Change 0. If the guest is absent, nothing is written and an empty
        /// string is returned.
        /// </summary>
        public string UpdateOrder(Brarovo.Front.Api.Data.Orders.IOrder iorder, Guid? guestId, decimal? changeOfVoucher, DateTime dt) => ExecuteDatabaseOperation(() =>
        {
            Extensions.Debug(PluginContext.Log, "UpdateOrder :: started.");

            string jsonTextTC = String.Empty;
            Guests guest = GetGuestInOrder(iorder, guestId);
            if (guest != null)
            {
                guest.BCPrice = changeOfVoucher.GetValueOrDefault();
                _instance.SubmitChanges();
                jsonTextTC = JsonConvert.SerializeObject(new QRCodeClass { BeforeAt = dt, Change = changeOfVoucher.GetValueOrDefault(), OrderId = iorder.Id, GuestId = guestId });
            }

            Extensions.Debug(PluginContext.Log, "UpdateOrder :: finished.");

            return jsonTextTC;
        });

        /// <summary>
        /// Moves a guest's vouchers with State 1001 from parentOrder to childOrder. The child order
        /// and guest are created as needed, each voucher's order and guest links are repointed, and
        /// the parent's guest row is deleted, all in one submit. With no such vouchers nothing
        /// changes and the parent guest stays.
        /// </summary>
        public void TransferGuestToNewOrder(IOrder childOrder, IOrder parentOrder, Guid? guestId)
        {
            ExecuteDatabaseOperation(() =>
            {
                Guests parentOrderGuest = GetGuestInOrder(parentOrder, guestId);
                // ToList runs the query now, so the list stays fixed while the loop below changes
                // each voucher's links.
                List<Vouchers> vouchersFromParentOrder = GetVouchersInOrder(parentOrder, guestId)?.ToList();
                if (vouchersFromParentOrder != null && vouchersFromParentOrder.Any())
                {
                    Orders childOrderFromTable = AddOrGetOrder(childOrder);
                    Guests childOrderGuest = AddGuestInOrder(childOrder, guestId);
                    foreach (Vouchers v in vouchersFromParentOrder)
                    {
                        v.Guests = childOrderGuest;
                        v.Orders = childOrderFromTable;
                    }
                    if (parentOrderGuest != null)
                        _instance.Guests.DeleteOnSubmit(parentOrderGuest);
                    _instance.SubmitChanges();
                }
            });
        }

        /// <summary>
        /// Inserts one voucher row for the guest, creating the order and guest first when missing;
        /// voucherNumber is stored as Count and sum is the value of a single voucher.
        /// </summary>
        public void AddVoucherToGuest(Brarovo.Front.Api.Data.Orders.IOrder iorder, int voucherNumber, string voucherSystem, string emitentCode, decimal sum, Guid payGuid, EnumVoucherState state, EnumPagamentoTypology voucherType, string cardNumber = null, string cashier = "", Guid? guestId = null)
        {
            ExecuteDatabaseOperation(() =>
            {
                Extensions.Debug(PluginContext.Log, "AddVoucherToGuest :: started.");
                Orders order = AddOrGetOrder(iorder);
                Guests guest = AddGuestInOrder(iorder, guestId);
                // TotalSum is Count times Sum rounded to two decimals with banker's rounding, e.g.
                // 1 × 2.345 gives 2.34 while 3 × 2.345 = 7.035 gives 7.04; OfflineDateTime and
                // DateTime both take the current time.
                _instance.Vouchers.InsertOnSubmit(new Vouchers
                {
                    State = (int)state,
                    Sum = sum,
                    CardVoucher = cardNumber,
                    Emitent = voucherSystem,
                    EmitentCode = emitentCode,
                    Count = voucherNumber,
                    TotalSum = Math.Round(voucherNumber * sum, 2, MidpointRounding.ToEven),
                    Type = (int)voucherType,
                    Cashier = cashier,
                    OfflineDateTime = DateTime.Now,
                    DateTime = DateTime.Now,        // actual or current datetime
                    Orders = order,
                    Guests = guest,
                    PaymentItemId = payGuid,
                });

                _instance.SubmitChanges();
                Extensions.Debug(PluginContext.Log, $"AddVoucherToGuest :: Voucher {voucherNumber} has been added into order {iorder.Number} ({iorder.Id})");
                Extensions.Debug(PluginContext.Log, "AddVoucherToGuest :: finished.");
            });
        }

        /// <summary>
        /// Collects the State 1000 vouchers of every order in the given shift; a null State counts
        /// as 0 and is skipped, and an unknown shift id yields an empty list rather than null.
        /// </summary>
        public List<Vouchers> GetVouchersInShiftById(int Id) => ExecuteDatabaseOperation(() =>
        {
            Extensions.Debug(PluginContext.Log, "GetVouchersInShiftById :: started.");

            List<Vouchers> resultList = new List<Vouchers>();
            EntitySet<Orders> orders = GetShiftById(Id)?.Orders;
            IEnumerable<EntitySet<Vouchers>> vouchers = orders?.Select(v => v.Vouchers);
            if (vouchers != null && vouchers.Any())
            {
                vouchers.ToList().ForEach(lv => 
                    resultList.AddRange(lv.Where(st => st.State.GetValueOrDefault() == 1000)));

                Extensions.Debug(PluginContext.Log, "GetVouchersInShiftById :: finished.");
            }

            return resultList;
        });

        #endregion

        #region voids
        /// <summary>
        /// Runs func under the instance lock. Any exception is logged with the delegate's method
        /// name and the full chain of messages, then replaced by a plain Exception naming only the
        /// operation, so callers never see the original type. Because operations nest, one failure
        /// is logged and wrapped again at each enclosing level.
        /// </summary>
        internal T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            try
            {
                lock (lockShiftControlDBContext)
                {
                    return func();
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Database func ({func.Method.Name}) {dbName} operation failed:  {e.Message}  {ExceptionMessages(e)}");
                throw new Exception($"Database func ({func.Method.Name}) {dbName} Error");
            }
        }
        /// <summary>
        /// Counterpart of the generic overload for operations that return nothing, with the same
        /// lock and the same logging and wrapping of failures.
        /// </summary>
        internal void ExecuteDatabaseOperation(Action action)
        {
            try
            {
                lock (lockShiftControlDBContext)
                {
                    action();
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Database action ({action.Method.Name}) {dbName} operation failed:  {e.Message}  {ExceptionMessages(e)}");
                throw new Exception($"Database action ({action.Method.Name}) {dbName} Error");
            }
        }
        #endregion
        #region private localmethot

        /// <summary>
        /// Joins ToString of the exception with that of each inner exception, recursing until
        /// InnerException is null.
        /// </summary>
        private static string ExceptionMessages(Exception ex) => ex.InnerException == null ? ex.ToString() : ex + "  " + ExceptionMessages(ex.InnerException);

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the context exists, and the
        /// inner check keeps two racing threads from both constructing it. Only the first call's
        /// connection string is used; later calls return the existing context whatever they pass.
        /// </summary>
        public static MealVoucher GetInstance(string connection)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new MealVoucher(connection);
                    }
                }
            }
            return _instance;
        }
        #endregion

    }
}
