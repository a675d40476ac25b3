/*
 * Persists order snapshots through a LINQ to SQL DataContext in a SQL Server Compact file, one row
 * per order, with the item list stored as JSON. CreateDB must run first. It builds a per-device
 * folder, creates the singleton through GetInstance, stores it in PluginHelpers.OrderStateStorage,
 * and creates the database when missing. The save, get and remove methods act on the static
 * _instance. They run under one shared lock through ExecuteDatabaseOperation, which logs every
 * failure and rethrows it as a generic exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Exceptions;
using DataLinq = System.Data.Linq;

namespace Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage
{
    public class OrderStateStorage : DataLinq.DataContext
    {
        /// <summary>
        /// File name inside the per-device folder that CreateDB builds.
        /// </summary>
        static readonly string dbName = "orderstatestorage_007.sdf";
        /// <summary>
        /// One attribute-based mapping, read from the [Table] and [Column] attributes, is shared by
        /// every instance built without an explicit mapping source.
        /// </summary>
        static DataLinq.Mapping.MappingSource mappingSource = new DataLinq.Mapping.AttributeMappingSource();

        /// <summary>
        /// Static, so SetDebug on any instance switches debug logging for all of them.
        /// </summary>
        private static bool debugMode = false;
        /// <summary>
        /// Serializes every database operation, reads included.
        /// </summary>
        private static object lockShiftControlDBContext1 = new object();
        /// <summary>
        /// Volatile so the double-checked read in GetInstance sees a fully published instance.
        /// </summary>
        private static volatile OrderStateStorage _instance;
        private static readonly object _lock = new object();

        public static void CreateDB(Guid deviceId)
        {
            // The path is storage dir / deviceId / file name. CreateDirectory does nothing when
            // the folder already exists.
            string pathToDatabase = System.IO.Path.Combine(SQL40.EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath()), deviceId.ToString());
            System.IO.Directory.CreateDirectory(pathToDatabase);
            pathToDatabase = System.IO.Path.Combine(pathToDatabase, dbName);

            PluginContext.Log.Info("Database path : " + pathToDatabase);
            // GetInstance returns any existing instance, so a later call with another deviceId
            // keeps the first connection. The string sets the lock timeout in ms, the maximum size
            // in MB and the flush interval in seconds.
            PluginHelpers.OrderStateStorage = GetInstance(
                $"Persist Security Info = False; Data Source = \"{pathToDatabase}\"; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1");
            try
            {
                if (!PluginHelpers.OrderStateStorage.DatabaseExists())
                {
                    PluginHelpers.OrderStateStorage.CreateDatabase();
                    PluginHelpers.OrderStateStorage.SubmitChanges();
                    PluginContext.Log.Info("Database " + dbName + " v.007 not found and created successful.");
                }
                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception ex)
            {
                // Any failure here, including in DatabaseExists, is rethrown carrying only the
                // original message.
                throw new CannotCreateEntityException(ex.Message);
            }
        }

        public OrderStateStorage(string connection) : base(connection, mappingSource)
        {
        }

        public OrderStateStorage(IDbConnection connection) : base(connection, mappingSource)
        {
        }

        public OrderStateStorage(string connection, DataLinq.Mapping.MappingSource mappingSource) : base(connection,
            mappingSource)
        {
        }

        public OrderStateStorage(IDbConnection connection, DataLinq.Mapping.MappingSource mappingSource) : base(
            connection, mappingSource)
        {
        }

        public Table<OrderStateDataEntity> OrderStateDataEntity
        {
            get { return GetTable<OrderStateDataEntity>(); }
        }

        public void SetDebug(bool debug)
        {
            debugMode = debug;
        }

        public void SaveOrUpdateOrder(OrderState order)
        {
            ExecuteDatabaseOperation(() =>
            {
                // OrderId is the primary key, so there is at most one row. An existing row gets
                // only its blob replaced, and the one SubmitChanges then writes either the update
                // or the insert.
                var existing = _instance.OrderStateDataEntity.SingleOrDefault(entity => entity.OrderId == order.OrderId);
                if (existing != null)
                {
                    // Only Items is serialized, since OrderId is already the row key.
                    existing.OrderData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(order.Items));
                }
                else
                {
                    _instance.OrderStateDataEntity.InsertOnSubmit(
                        new OrderStateDataEntity(order.OrderId, JsonConvert.SerializeObject(order.Items))
                        );
                }
                _instance.SubmitChanges();
            });
        }

        public OrderState GetOrder(Guid braratroOrderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                var item = _instance.OrderStateDataEntity.FirstOrDefault(entity => entity.OrderId == braratroOrderId);
                // An unknown order id returns null rather than an empty state.
                if (item == null) return null;
                return new OrderState
                {
                    OrderId = item.OrderId,
                    Items =
                        JsonConvert.DeserializeObject<List<OrderStateItem>>(
                            Encoding.UTF8.GetString(item.OrderData.ToArray()))
                };
            });
        }

        public void RemoveOrder(Guid braratroOrderId)
        {
            ExecuteDatabaseOperation(() =>
            {
                var item = _instance.OrderStateDataEntity.FirstOrDefault(entity => entity.OrderId == braratroOrderId);
                // An unknown id deletes nothing, and SubmitChanges then has no pending changes to
                // write.
                if (item != null)
                    _instance.OrderStateDataEntity.DeleteOnSubmit(item);
                _instance.SubmitChanges();
            });
        }

        /// <summary>
        /// Frame 1 of the stack is the calling method, whose name is used for log lines. Any
        /// exception is logged with its inner chain and replaced by a plain "Database Error.", so
        /// callers never see the original type.
        /// </summary>
        T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            string methodName = new StackTrace().GetFrame(1).GetMethod().Name;
            try
            {
                lock (lockShiftControlDBContext1)
                {
                    PluginHelpers.Debug(Log, "Func." + methodName + "  :: started.", debugMode);
                    T result = func.Invoke();
                    PluginHelpers.Debug(Log, result, debugMode);
                    PluginHelpers.Debug(Log, "Func." + methodName + "  :: finished.", debugMode);
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Func." + methodName + " :: Database operation failed: " + ExceptionMessages(ex));
                throw new Exception("Database Error.");
            }
        }

        /// <summary>
        /// Same as the generic overload but without a result. SaveOrUpdateOrder and RemoveOrder
        /// bind here because their lambdas return nothing.
        /// </summary>
        static void ExecuteDatabaseOperation(Action action)
        {
            string methodName = new StackTrace().GetFrame(1).GetMethod().Name;
            try
            {
                lock (lockShiftControlDBContext1)
                {
                    PluginHelpers.Debug(Log, "Action." + methodName + "  :: started.", debugMode);
                    action.Invoke();
                    PluginHelpers.Debug(Log, "Action." + methodName + "  :: finished.", debugMode);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Action." + methodName + " :: Database operation failed: " + ExceptionMessages(ex));
                throw new Exception("Database Error.");
            }
        }

        /// <summary>
        /// Appends the text of each nested inner exception, recursing until InnerException is null.
        /// </summary>
        static string ExceptionMessages(Exception ex)
        {
            return ex.InnerException == null
                ? ex.ToString()
                : ex.ToString() + "  " + ExceptionMessages(ex.InnerException);
        }

        static ILog Log
        {
            get { return PluginContext.Log; }
        }

        /// <summary>
        /// Double-checked locking. After the first call the connection argument is ignored.
        /// </summary>
        public static OrderStateStorage GetInstance(string connection)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new OrderStateStorage(connection);
                    }
                }
            }

            return _instance;
        }
    }
}
