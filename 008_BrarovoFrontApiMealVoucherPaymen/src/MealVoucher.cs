/*
 * Stores meal-voucher payments in a local SQL Server Compact database through LINQ to SQL,
 * arranged as shifts that hold orders that hold vouchers. CreateDB builds the file path, gets the
 * single context from GetInstance, creates the schema when the file is absent and publishes the
 * context in PluginHelpers.DBVoucher. Every data method runs its body through
 * ExecuteDatabaseOperation, which serializes access under one lock and turns any failure into a
 * logged generic exception. Most order lookups go through GetOpenShift, which inserts a new shift
 * when none is open, so even reads can write. The bodies query the static _instance rather than
 * this, so they rely on GetInstance having created it.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public class MealVoucher : DataContext
    {
        /// <summary>
        /// File name of the database inside the storage folder; it also appears in every log and
        /// error message.
        /// </summary>
        private static readonly string dbName = "mv_013.sdf";

        /// <summary>
        /// Held by both ExecuteDatabaseOperation overloads. Monitor locks are reentrant, so nested
        /// calls on the same thread, such as GetOpenShift inside AddVoucherInOrder, do not block
        /// themselves.
        /// </summary>
        private readonly object lockShiftControlDBContext = new object();

        /// <summary>
        /// Set once by GetInstance; volatile so the unlocked first check there reads a fully
        /// published reference.
        /// </summary>
        private static volatile MealVoucher _instance;

        /// <summary>
        /// Reused by every constructor that is not given its own mapping source, so the entity
        /// attribute mapping is read from one shared object.
        /// </summary>
        private static MappingSource mappingSource = new AttributeMappingSource();

        /// <summary>
        /// Guards only the creation step in GetInstance, separate from the per-instance data lock.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Directory.CreateDirectory does nothing when the folder already exists, so repeated calls
        /// are harmless. Because GetInstance builds the context only once, a later call with a
        /// different deviceId still gets the first context; only the logged path changes.
        /// </summary>
        public static void CreateDB(Guid? deviceId = null)
        {
            string path = deviceId.HasValue ? Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath().EnsureStoragePath(), deviceId.ToString()) :
              Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath().EnsureStoragePath(), deviceId.ToString());
            Directory.CreateDirectory(path);
            path = Path.Combine(path, dbName);

            PluginContext.Log.Info("Database path : " + path);

            // Connection settings: at most 2048 MB of database, a default lock wait of 300000 ms
            // (five minutes) and a flush every second.
            PluginHelpers.DBVoucher = MealVoucher.GetInstance("Persist Security Info = False; Data Source = \"" + path + "\"; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1");

            try
            {
                // CreateDatabase builds the schema from the mapped entity classes. Any failure
                // here, including a bad path, is rethrown as CannotCreateEntityException carrying
                // only the message text.
                if (!PluginHelpers.DBVoucher.DatabaseExists())
                {
                    PluginHelpers.DBVoucher.CreateDatabase();
                    PluginHelpers.DBVoucher.SubmitChanges();
                    PluginContext.Log.Info("Database " + dbName + " v.013 not found and created successful.");
                }
                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception ex)
            {
                throw new CannotCreateEntityException(ex.Message);
            }
        }

        /// <summary>
        /// Both single-argument constructors use the shared mappingSource; the two-argument ones
        /// take the caller's.
        /// </summary>
        public MealVoucher(string connection) : base(connection, mappingSource) { }

        public MealVoucher(IDbConnection connection) : base(connection, mappingSource) { }

        public MealVoucher(string connection, MappingSource mappingSource) : base(connection, mappingSource) { }

        public MealVoucher(IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource) { }

        /// <summary>
        /// Each access calls GetTable, which hands back the context's table for that entity type;
        /// queries on it run against the database.
        /// </summary>
        public Table<Orders> Orders { get { return this.GetTable<Orders>(); } }

        public Table<Shifts> Shifts { get { return this.GetTable<Shifts>(); } }

        public Table<Vouchers> Vouchers { get { return this.GetTable<Vouchers>(); } }

        /// <summary>
        /// Each voucher in the group is fetched again by Id from _instance so that the tracked row
        /// is the one changed. Ids with no row are skipped. One SubmitChanges at the end writes all
        /// the GroupId changes together. The grouping key itself is not used.
        /// </summary>
        internal void UpdatePaymentItem(IGrouping<Guid?, Vouchers> itemP, Guid paymentItemId)
        {
            ExecuteDatabaseOperation(delegate
            {
                foreach (Vouchers item in itemP)
                {
                    Vouchers vouchers = _instance.Vouchers.FirstOrDefault((Vouchers i) => i.Id == item.Id);
                    if (vouchers != null)
                    {
                        vouchers.GroupId = paymentItemId;
                    }
                }
                _instance.SubmitChanges();
            });
        }

        /// <summary>
        /// Returns true when some order, in any shift, has orderId stored as its BCOrderId, as set
        /// by AddChangeToOrder.
        /// </summary>
        internal bool GetBCOrderId(Guid orderId)
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("GetBCOrderId.");
                bool result = false;
                Orders orders = _instance.Orders.FirstOrDefault((Orders o) => o.BCOrderId == orderId);
                if (orders != null && orders.BCOrderId.HasValue)
                {
                    result = true;
                }
                return result;
            });
        }

        /// <summary>
        /// Clears both BC fields on the first order whose BCOrderId matches, undoing
        /// AddChangeToOrder. Nothing is submitted when no order matches.
        /// </summary>
        internal void RemoveBCOrderId(Guid orderId)
        {
            ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("RemoveBCOrderId.");
                Orders orders = _instance.Orders.FirstOrDefault((Orders o) => o.BCOrderId == orderId);
                if (orders != null)
                {
                    orders.BCOrderId = null;
                    orders.BCPrice = null;
                    _instance.SubmitChanges();
                }
            });
        }

        /// <summary>
        /// Looks up the order by data.OrderId, not by BC id, and reports whether a change has
        /// already been linked to it.
        /// </summary>
        internal bool GetChangeInOrder(QRCodeClass data)
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("GetChangeInOrder.");
                bool result = false;
                Orders orders = _instance.Orders.FirstOrDefault((Orders o) => o.OrderId == data.OrderId);
                if (orders != null && orders.BCOrderId.HasValue)
                {
                    result = true;
                }
                return result;
            });
        }

        /// <summary>
        /// Links change to the order named in data: orderId becomes its BCOrderId and data.Change
        /// its BCPrice. Searches all shifts, unlike the methods that go through GetOpenShift. No-op
        /// when that order is missing.
        /// </summary>
        internal void AddChangeToOrder(Guid orderId, QRCodeClass data)
        {

            ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("AddChangeToOrder.");
                Orders orders = _instance.Orders.FirstOrDefault((Orders o) => o.OrderId == data.OrderId);
                if (orders != null)
                {
                    orders.BCOrderId = orderId;
                    orders.BCPrice = data.Change;
                    _instance.SubmitChanges();
                }
            });
        }

        /// <summary>
        /// Returns null when no voucher has this Id; a returned row stays tracked by the context.
        /// </summary>
        public Vouchers GetVoucherById(int Id)
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("GetVoucherByNumber.");
                return _instance.Vouchers.FirstOrDefault((Vouchers sh) => sh.Id.Equals(Id));
            });
        }

        public Shifts GetShiftById(int Id)
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("GetShiftById.");
                return _instance.Shifts.FirstOrDefault((Shifts sh) => sh.Id.Equals(Id));
            });
        }

        /// <summary>
        /// Picks the newest open shift by highest Id. When none exists it inserts one opened now,
        /// submits and calls itself; the second pass finds the new row, so recursion stops after
        /// one level. Callers therefore always get a shift unless the database fails.
        /// </summary>
        public Shifts GetOpenShift()
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("GetOpenShift started.");
                Shifts shifts = _instance.Shifts.OrderByDescending((Shifts x) => x.Id).FirstOrDefault((Shifts sh) => sh.Closed == null);
                if (shifts == null)
                {
                    PluginContext.Log.Debug("GetOpenShift Creating.");
                    _instance.Shifts.InsertOnSubmit(new Shifts
                    {
                        Opened = DateTime.Now
                    });
                    PluginContext.Log.Debug("GetOpenShift Insert.");
                    _instance.SubmitChanges();
                    PluginContext.Log.Debug("GetOpenShift New shift created.");
                    return GetOpenShift();
                }
                PluginContext.Log.Debug("GetOpenShift finished.");
                return shifts;
            });
        }

        /// <summary>
        /// Stamps the same moment on every open shift in one submit; the next GetOpenShift call
        /// will then create a fresh shift. With no open shift nothing is written.
        /// </summary>
        public void CloseShift()
        {
            ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("CloseShift started.");
                var source = _instance.Shifts.Where((Shifts sh) => sh.Closed == null).ToList();
                if (source.Any())
                {
                    source.ForEach(delegate (Shifts sh)
                    {
                        sh.Closed = DateTime.Now;
                    });
                    _instance.SubmitChanges();
                    PluginContext.Log.Info($"Closed {source.Count()} shift(s).");
                    PluginContext.Log.Debug("CloseShift finished.");
                }
            });
        }

        /// <summary>
        /// Cutoff is midnight at the start of the day 35 days back: if now is 14:00 on day D,
        /// AddDays gives 14:00 on day D−35 and Date drops the time, so shifts opened up to midnight
        /// starting D−35 are deleted. Open shifts are then closed as in CloseShift.
        /// </summary>
        public void DeleteOldestShifts()
        {
            ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("DeleteOldestShifts started.");
                var source = _instance.Shifts.Where((Shifts sid) => sid.Opened <= DateTime.Now.AddDays(-35.0).Date);
                if (source.Any())
                {
                    _instance.Shifts.DeleteAllOnSubmit(source);
                    _instance.SubmitChanges();
                    PluginContext.Log.Debug("DeleteOldestShifts() Found some old shifts. Delete this one.");
                }
                IQueryable<Shifts> queryable = _instance.Shifts.Where((Shifts sh) => sh.Closed == null);
                if (queryable.Any())
                {
                    queryable.ToList().ForEach(delegate (Shifts sh)
                    {
                        sh.Closed = DateTime.Now;
                    });
                    _instance.SubmitChanges();
                    PluginContext.Log.Info($"Closed {queryable.Count()} shift(s).");
                    PluginContext.Log.Debug("DeleteOldestShifts finished.");
                }
            });
        }

        /// <summary>
        /// Searches vouchers in every shift and deletes only the first one with this number, even
        /// if several share it. Returns whether a row was removed.
        /// </summary>
        public bool DeleteVoucher(string voucherNumber)
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("DeleteVoucher started.");
                bool result = false;
                Vouchers vouchers = _instance.Vouchers.FirstOrDefault((Vouchers s1) => s1.CardVoucher.Equals(voucherNumber));
                if (vouchers != null)
                {
                    _instance.Vouchers.DeleteOnSubmit(vouchers);
                    _instance.SubmitChanges();
                    PluginContext.Log.Debug("DeleteVoucher Voucher " + voucherNumber + " has been deleted.");
                    result = true;
                }
                else
                {
                    PluginContext.Log.Debug("DeleteVoucher Voucher " + voucherNumber + " not found.");
                }
                PluginContext.Log.Debug("DeleteVoucher finished.");
                return result;
            });
        }

        /// <summary>
        /// Only the open shift is searched. For Online auth the voucher row is removed. Otherwise
        /// it is kept and marked with status: RefundSent stores refundDatetime in DateTime, any
        /// other status in OfflineDateTime. Returns false when the order or the voucher is missing.
        /// </summary>
        public bool DelVoucherInOrder(Guid orderId, EnumAuthType enumAuthType, string voucherNumber, EnumVoucherState status, DateTime refundDatetime, string cashier = "")
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("DelVoucherInOrder started.");
                bool result = false;
                Orders orders = GetOpenShift().Orders.FirstOrDefault((Orders o) => o.OrderId == orderId);
                if (orders != null)
                {
                    Vouchers vouchers = orders.Vouchers.FirstOrDefault((Vouchers s) => s.CardVoucher.Equals(voucherNumber));
                    if (enumAuthType.Equals(EnumAuthType.Online) && vouchers != null)
                    {
                        _instance.Vouchers.DeleteOnSubmit(vouchers);
                        _instance.SubmitChanges();
                        result = true;
                    }
                    else if (vouchers != null)
                    {
                        vouchers.State = (int)status;
                        if (status == EnumVoucherState.RefundSent)
                        {
                            vouchers.DateTime = refundDatetime;
                        }
                        else
                        {
                            vouchers.OfflineDateTime = refundDatetime;
                        }
                        _instance.SubmitChanges();
                        PluginContext.Log.Debug($"Voucher {voucherNumber} has been {((status != EnumVoucherState.RefundSent) ? "mark to" : "")}deleted from order {orderId} by {cashier}");
                        result = true;
                    }
                }
                else
                {
                    PluginContext.Log.Debug($"Voucher {voucherNumber} not found in order {orderId} by {cashier}");
                }
                PluginContext.Log.Debug("DelVoucherInOrder finished.");
                return result;
            });
        }

        /// <summary>
        /// Builds a JSON QRCodeClass from dt, the change and orderId; no row is written.
        /// changeOfVoucher must have a value: .Value on null throws, and the wrapper turns that
        /// into the generic database error.
        /// </summary>
        public string UpdateOrder(Guid orderId, decimal? changeOfVoucher, DateTime dt)
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("UpdateOrder started.");
                string result = string.Empty;
                if (_instance.Orders.Where((Orders o) => o.OrderId == orderId) != null)
                {
                    result = JsonConvert.SerializeObject(new QRCodeClass
                    {
                        BeforeAt = dt,
                        Change = changeOfVoucher.Value,
                        OrderId = orderId
                    });
                }
                PluginContext.Log.Debug("UpdateOrder finished.");
                return result;
            });
        }

        /// <summary>
        /// Updates the first voucher with this number in any shift, overwriting Sum, DateTime and
        /// State. SubmitChanges runs even when none was found, with no pending change to write.
        /// </summary>
        public void UpdateVoucherStateInOrder(string voucherNumber, decimal sum, DateTime voucherTime, EnumVoucherState state)
        {
            ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("UpdateVoucherStateInOrder started.");
                Vouchers vouchers = _instance.Vouchers.FirstOrDefault((Vouchers st) => st.CardVoucher.Equals(voucherNumber));
                if (vouchers != null)
                {
                    vouchers.Sum = sum;
                    vouchers.DateTime = voucherTime;
                    vouchers.State = (int)state;
                }
                _instance.SubmitChanges();
                PluginContext.Log.Debug("UpdateVoucherStateInOrder finished.");
            });
        }

        /// <summary>
        /// All vouchers of the order that have no GroupId receive one shared new Guid, so they form
        /// a single group; vouchers already grouped keep their group. Returns early when the order
        /// is not in the open shift.
        /// </summary>
        public void AddGroupIdToNullByOrderId(Guid orderId)
        {
            ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug($"AddGroupIdToNullByOrderId {orderId} started.");
                Orders orders = GetOpenShift().Orders.FirstOrDefault((Orders o) => o.OrderId == orderId);
                if (orders == null)
                {
                    return;
                }
                var enumerable = orders.Vouchers.Where((Vouchers v) => !v.GroupId.HasValue);
                if (enumerable.Any())
                {
                    Guid value = Guid.NewGuid();
                    // ToList fixes the set before assigning, so the loop does not run over a lazy
                    // filter on GroupId while changing GroupId.
                    enumerable.ToList().ForEach(delegate (Vouchers v)
                    {
                        v.GroupId = value;
                    });
                    _instance.SubmitChanges();
                }
                PluginContext.Log.Debug($"AddGroupIdToNullByOrderId {orderId} finished.");
            });
        }

        /// <summary>
        /// Adds one voucher row to the order in the open shift, creating the order there first when
        /// missing. Count holds voucherNumber, and TotalSum is Count × sum rounded to 2 places with
        /// banker's rounding: 3 × 2.005 = 6.015 becomes 6.02, since 2 is the even neighbour.
        /// </summary>
        public void AddVoucherInOrder(Guid orderId, int orderNumber, int voucherNumber, string voucherSystem, string emitentCode, decimal sum, DateTime voucherTime, EnumVoucherState state, EnumPagamentoTypology voucherType, string cardNumber = null, string cashier = "")
        {
            ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("AddVoucherInOrder started.");
                Orders orders = GetOpenShift().Orders.FirstOrDefault((Orders o) => o.OrderId == orderId);
                DateTime? value = new DateTime?();
                DateTime? value2 = new DateTime?();
                // Only one timestamp is set: PaySent stores voucherTime in DateTime and leaves
                // OfflineDateTime null; any other state leaves DateTime null and stores the
                // current time in OfflineDateTime.
                if (state == EnumVoucherState.PaySent)
                {
                    value = voucherTime;
                }
                else
                {
                    value2 = DateTime.Now;
                }
                if (orders == null)
                {
                    // This second GetOpenShift call returns the same shift as above, since the
                    // first call already created one if needed.
                    GetOpenShift().Orders.Add(new Orders
                    {
                        Date = voucherTime,
                        OrderId = orderId,
                        OrderNumber = orderNumber,
                        Vouchers = 
                        {
                            new Vouchers
                            {
                                State = (int)EnumVoucherState.PaySent,
                                Sum = sum,
                                CardVoucher = cardNumber,
                                Emitent = voucherSystem,
                                EmitentCode = emitentCode,
                                Count = voucherNumber,
                                TotalSum = Math.Round(voucherNumber * sum, 2, MidpointRounding.ToEven),
                                Type = (int)voucherType,
                                Cashier = cashier,
                                OfflineSum = sum,
                                OfflineDateTime = value2,
                                DateTime = value
                            }
                        }
                    });
                }
                else
                {
                    orders.Vouchers.Add(new Vouchers
                    {
                        State = (int)EnumVoucherState.PaySent,
                        Sum = sum,
                        CardVoucher = cardNumber,
                        Emitent = voucherSystem,
                        EmitentCode = emitentCode,
                        Count = voucherNumber,
                        TotalSum = Math.Round(voucherNumber * sum, 2, MidpointRounding.ToEven),
                        Type = (int)voucherType,
                        OfflineSum = sum,
                        Cashier = cashier,
                        OfflineDateTime = value2,
                        DateTime = value
                    });
                }
                // The new order or voucher is attached through the shift's or order's collection,
                // so this single submit inserts it.
                _instance.SubmitChanges();
                PluginContext.Log.Debug($"Voucher {voucherNumber} has been added into order {orderId}");
                PluginContext.Log.Debug("AddVoucherInOrder finished.");
            });
        }

        /// <summary>
        /// Matches type and voucher number, plus emitent code when one is given; a null
        /// voucherEmitent skips that filter. Vouchers in RefundSent state are ignored, so a
        /// refunded voucher number counts as not existing.
        /// </summary>
        public bool VoucherExists(string voucherNumber, string voucherEmitent = null, EnumPagamentoTypology enumPagamentoTypology = EnumPagamentoTypology.Voucher)
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("VoucherExists started.");
                bool result = false;
                if (((voucherEmitent != null) ? _instance.Vouchers.FirstOrDefault((Vouchers v) => v.EmitentCode.Equals(voucherEmitent) && v.Type == (int)enumPagamentoTypology && v.CardVoucher.Equals(voucherNumber) && v.State != (int)EnumVoucherState.RefundSent) : _instance.Vouchers.FirstOrDefault((Vouchers v) => v.Type == (int)enumPagamentoTypology && v.CardVoucher.Equals(voucherNumber) && v.State != (int)EnumVoucherState.RefundSent)) != null)
                {
                    result = true;
                }
                PluginContext.Log.Debug("VoucherExists finished.");
                return result;
            });
        }

        /// <summary>
        /// Returns null when the order is not in the open shift, otherwise a list, possibly empty,
        /// of its PayUnsent vouchers; callers must tell null from empty.
        /// </summary>
        public List<Vouchers> GetUnsentPayVouchersByOrderId(Guid orderId)
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("GetUnsentPayVouchersByOrderId started.");
                Orders orders = GetOpenShift().Orders.FirstOrDefault((Orders o) => o.OrderId == orderId);
                List<Vouchers> result = ((orders == null) ? null : orders.Vouchers?.Where((Vouchers st) => st.State == (int)EnumVoucherState.PayUnsent)?.ToList())?.ToList();
                PluginContext.Log.Debug("GetUnsentPayVouchersByOrderId finished.");
                return result;
            });
        }

        /// <summary>
        /// Same contract as GetUnsentPayVouchersByOrderId but selects RefundUnsent vouchers.
        /// </summary>
        public List<Vouchers> GetUnsentRefundVouchersByOrderId(Guid orderId)
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("GetUnsentRefundVouchersByOrderId started.");
                Orders orders = GetOpenShift().Orders.FirstOrDefault((Orders o) => o.OrderId == orderId);
                List<Vouchers> result = ((orders == null) ? null : orders.Vouchers?.Where((Vouchers st) => st.State == (int)EnumVoucherState.RefundUnsent)?.ToList())?.ToList();
                PluginContext.Log.Debug("GetUnsentRefundVouchersByOrderId finished.");
                return result;
            });
        }

        /// <summary>
        /// Gathers PaySent vouchers from every order of the shift with this Id. A shift with no
        /// orders yields the empty list.
        /// </summary>
        public List<Vouchers> GetVouchersInShiftById(int Id)
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("GetVouchersInShiftById started.");
                List<Vouchers> resultList = new List<Vouchers>();
                var enumerable = GetShiftById(Id).Orders?.Select((Orders v) => v.Vouchers);
                if (!enumerable.Any())
                {
                    return resultList;
                }
                enumerable.ToList().ForEach(delegate (EntitySet<Vouchers> lv)
                {
                    resultList.AddRange(lv.Where((Vouchers st) => st.State == (int)EnumVoucherState.PaySent));
                });
                PluginContext.Log.Debug("GetVouchersInShiftById finished.");
                return resultList;
            });
        }

        /// <summary>
        /// Keeps PaySent and PayUnsent vouchers. Unlike the unsent getters, it returns an empty
        /// list rather than null when the order is not in the open shift.
        /// </summary>
        public List<Vouchers> GetVouchersByOrderId(Guid orderId)
        {
            return ExecuteDatabaseOperation(delegate
            {
                PluginContext.Log.Debug("ExecuteDatabaseOperation started.");
                Orders orders = GetOpenShift().Orders.FirstOrDefault((Orders o) => o.OrderId == orderId);
                if (orders != null)
                {
                    List<Vouchers> vouchers = orders.Vouchers?.Where((Vouchers st) => st.State == (int)EnumVoucherState.PaySent || st.State == (int)EnumVoucherState.PayUnsent)?.ToList();
                    if (vouchers == null)
                    {
                        vouchers = new List<Vouchers>();
                    }
                    PluginContext.Log.Debug("ExecuteDatabaseOperation return res.");
                    return vouchers;
                }
                PluginContext.Log.Debug("ExecuteDatabaseOperation finished.");
                return new List<Vouchers>();
            });
        }

        /// <summary>
        /// Runs func under the instance lock. Any exception is logged with its full chain and
        /// replaced by a plain Exception naming only the database, so callers cannot see the
        /// original exception type. When calls nest, the inner failure is logged and wrapped, then
        /// logged and wrapped again by the outer call.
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
            catch (Exception ex)
            {
                PluginContext.Log.Error("Database " + dbName + " operation failed:  " + ex.Message + "  " + ExceptionMessages(ex));
                throw new Exception("Database " + dbName + " Error");
            }
        }

        /// <summary>
        /// Same locking and error handling as the generic overload, for bodies with no result.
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
            catch (Exception ex)
            {
                PluginContext.Log.Error("Database " + dbName + " operation failed: " + ex.Message + " " + ExceptionMessages(ex));
                throw new Exception("Database " + dbName + " Error");
            }
        }

        /// <summary>
        /// Joins ToString of the exception with that of each inner exception, recursing down the
        /// InnerException chain until one has none.
        /// </summary>
        private static string ExceptionMessages(Exception ex)
        {
            return (ex.InnerException != null) ? (ex?.ToString() + "  " + ExceptionMessages(ex.InnerException)) : ex.ToString();
        }

        /// <summary>
        /// Double-checked locking: the unlocked check keeps later calls cheap, and the second check
        /// under _lock stops two threads from each creating a context. The connection string is
        /// used only on the first call; later calls return the existing context and ignore it.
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
    }
}
