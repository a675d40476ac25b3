/*
 * Plain data classes describe a transaction and a cash point closing, and Newtonsoft.Json maps
 * them to and from snake_case JSON. The two line constructors build each sale line and sub-item
 * with signed, rounded amounts per VAT rate, and fold sub-item amounts into the line's per-VAT
 * list. FiskalyChequeArchive is a LINQ to SQL DataContext over a per-device SQL Server Compact
 * file that keeps a local copy of each cheque. CreateDB must run first, because it creates the
 * shared instance that AddCheque and DeleteDataFromDBMoreThan30Days work on. Each database action
 * runs under that instance's lock, and any failure is logged and rethrown as a generic exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using PaymentType = Brarovo.Front.Api.FiskalyService.FiskalyUploader.PaymentType;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{

    /// <summary>
    /// Root object of one transaction: head, data and security blocks, plus a delivery type that is
    /// written only when PluginHelpers.JsonIgnore allows it.
    /// </summary>
    public class DTransaction
    {
        [JsonProperty("DeliveryType", ItemConverterType = typeof(StringEnumConverter))]
        public EnumDeliveryType DeliveryType { get; set; }

        /// <summary>
        /// Newtonsoft calls ShouldSerialize + property name before writing that property, so
        /// DeliveryType appears in the JSON only while PluginHelpers.JsonIgnore is true.
        /// </summary>
        public bool ShouldSerializeDeliveryType()
        {
            return PluginHelpers.JsonIgnore;
        }

        [JsonProperty("head")]
        public TransactionHead Head { get; set; }

        [JsonProperty("data")]
        public DTransactionData Data { get; set; }

        [JsonProperty("security")]
        public TransactionSecurity Security { get; set; }


    }

    /// <summary>
    /// Header of a transaction: its ids, type, storno flag, number, start and end timestamps, and
    /// the user and buyer who were involved.
    /// </summary>
    public class TransactionHead
    {

        [JsonProperty("tx_id")]
        public Guid TxId { get; set; }

        [JsonProperty("transaction_export_id")]
        public Guid TransactionExportId { get; set; }

        [JsonProperty("closing_client_id")]
        public Guid ClosingClientId { get; set; }

        [JsonProperty("type", ItemConverterType = typeof(StringEnumConverter))]
        public EnumTransactionHeadsType Type { get; set; }

        [JsonProperty("storno")]
        public bool Storno { get; set; }

        [JsonProperty("number")]
        public Int64 Number { get; set; }

        [JsonProperty("timestamp_start")]
        public Int64 TimestampStart { get; set; }

        /// <summary>
        /// Nullable, so a transaction that has not finished yet has no end time and is written as
        /// null.
        /// </summary>
        [JsonProperty("timestamp_end")]
        public Int64? TimestampEnd { get; set; }

        [JsonProperty("user")]
        public TransactionHeadUser User { get; set; }

        [JsonProperty("buyer")]
        public TransactionHeadBuyer Buyer { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }



    }

    public class TransactionHeadBuyer
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type", ItemConverterType = typeof(StringEnumConverter))]
        public EnumBuyerType Type { get; set; }
        [JsonProperty("buyer_export_id")]
        public Guid BuyerExportId { get; set; }
    }

    public class TransactionHeadUser
    {
        [JsonProperty("user_export_id")]
        public Guid UserExportId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Money part of a transaction: the gross total, the payment types, the totals per VAT id and
    /// the single lines.
    /// </summary>
    public class DTransactionData
    {
        [JsonProperty("full_amount_incl_vat", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal FullAmountInclVat { get; set; }
        [JsonProperty("DiscountSum", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal DiscountSum { get; set; }

        /// <summary>
        /// Same ShouldSerialize convention: DiscountSum is written only when
        /// PluginHelpers.JsonIgnore is true.
        /// </summary>
        public bool ShouldSerializeDiscountSum()
        {
            return PluginHelpers.JsonIgnore;
        }

        [JsonProperty("payment_types")]
        public List<DPaymentType> PaymentTypes { get; set; }

        [JsonProperty("amounts_per_vat_id")]
        public List<DAmountsPerVatId> AmountsPerVatIds { get; set; }

        [JsonProperty("lines")]
        public List<TransactionDataLine> Lines { get; set; }
    }

    /// <summary>
    /// One sale line. The parameterless constructor lets the deserializer fill the properties, and
    /// the other constructor computes the amounts.
    /// </summary>
    public class TransactionDataLine
    {
        public TransactionDataLine()
        {
        }

        /// <summary>
        /// sum is the gross total of the whole line and amount is its quantity. Every money value
        /// is rounded to FiskalyService.DigitsAfterComma digits with banker's rounding.
        /// </summary>
        public TransactionDataLine(EnumBusinessCasesType businessCasesType, int vatId, string lineitemExportId, bool isReturnGoods,
            string name, string number, decimal sum, decimal amount, decimal taxPercent, string measuringName,
            List<TransactionDataLineItemSubItem> subItems, bool inhouse = true, EnumPaymentTypes paymentType = EnumPaymentTypes.Keine)
        {
            // A return negates every amount of the line, so one factor of -1 flips the net, gross,
            // VAT and unit price together.
            int factor = (isReturnGoods) ? -1 : 1;

            BusinessCase = new DBusinessCase
            {
                AmountsPerVatIds = new List<DAmountsPerVatId>()
                {
                    new DAmountsPerVatId
                    {
                        // The net amount is taken out of the gross: sum 11.90 at 19 % gives 11.90
                        // / 1.19 = 10.00 net, 11.90 gross and 1.90 VAT. With isReturnGoods the
                        // same values come out as -10.00, -11.90 and -1.90.
                        ExclVat = Math.Round(factor*(sum)/(1+taxPercent/100),FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                        InclVat = Math.Round(factor*sum ,FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                        Vat = Math.Round(factor *(sum-sum / (1+taxPercent / 100)),FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                        VatDefinitionExportId=vatId,
                        TaxPercent = taxPercent
                    }
                },
                Type = businessCasesType
            };
            InHouse = inhouse;
            Text = name;

            LineitemExportId = lineitemExportId;
            Storno = isReturnGoods;

            // The unit price is the rounded sum divided by the quantity, e.g. 11.90 / 2 = 5.95. A
            // quantity of zero makes this decimal division throw DivideByZeroException.
            Item = new TransactionDataLineItem(){PricePerUnit = factor * Math.Round(sum / amount, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven), Number = number, Quantity = amount, PaymentType = paymentType};
            // An empty or null measuring name leaves QuantityMeasure null, and the JSON then omits
            // quantity_measure.
            if (!string.IsNullOrEmpty(measuringName)) Item.QuantityMeasure = measuringName;
            // A null or empty sub-item list leaves SubItems null, so sub_items is left out of the
            // JSON.
            if (subItems != null && subItems.Any())
            {
                Item.SubItems = subItems;
                // Each sub-item's AmountPerVatId already carries its sign from the sub-item
                // constructor, so no factor is applied again below.
                var amounts = subItems.Select(sd => sd.AmountPerVatId).Where((nz => !nz.Equals(0)));
                foreach (var item in amounts)
                {
                    // Sub-items are grouped by VAT definition id. A rate the line already has is
                    // added to the existing entry, and a new rate is appended as another entry.
                    var amount1 = BusinessCase.AmountsPerVatIds.FirstOrDefault(av => av.VatDefinitionExportId.Equals(item.VatDefinitionExportId));
                    // A new entry's net and VAT are derived again from the sub-item gross and its
                    // tax percent, the same way as for the line itself.
                    if (amount1 == null) BusinessCase.AmountsPerVatIds.Add(new DAmountsPerVatId
                    {
                        InclVat = Math.Round(item.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                        ExclVat = Math.Round(item.InclVat/(1+item.TaxPercent/100), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                        Vat = Math.Round(item.InclVat-item.InclVat/(1+item.TaxPercent/100), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                        VatDefinitionExportId = item.VatDefinitionExportId
                    });
                    else
                    {
                        // Each part is rounded before it is added. The running net plus VAT can
                        // therefore differ from the running gross by a rounding step.
                        amount1.InclVat+=Math.Round(item.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                        amount1.ExclVat+=Math.Round(item.InclVat/(1 + item.TaxPercent / 100), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                        amount1.Vat +=Math.Round(item.InclVat-item.InclVat /(1 + item.TaxPercent / 100), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                    }
                }
            }
        }

        [JsonProperty("business_case")]
        public DBusinessCase BusinessCase { get; set; }

        [JsonProperty("storno")]
        public bool Storno { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("item")]
        public TransactionDataLineItem Item { get; set; }

        [JsonProperty("in_house")]
        public bool? InHouse { get; set; }

        [JsonProperty("lineitem_export_id")]
        public string LineitemExportId { get; set; }

    }

    /// <summary>
    /// Item details of a line: number, quantity, unit price, optional measure, group and sub-items.
    /// </summary>
    public class TransactionDataLineItem
    {
        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("quantity", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal Quantity { get; set; }

        [JsonProperty("price_per_unit", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal PricePerUnit { get; set; }

        /// <summary>
        /// DefaultValueHandling.Ignore drops the string when it is null, which is its default.
        /// </summary>
        [JsonProperty("quantity_measure", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string QuantityMeasure { get; set; }

        [JsonProperty("group_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string GroupId { get; set; }

        [JsonProperty("group_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string GroupName { get; set; }

        /// <summary>
        /// Null lists are left out, so a line without sub-items has no sub_items key.
        /// </summary>
        [JsonProperty("sub_items", NullValueHandling = NullValueHandling.Ignore)]
        public List<TransactionDataLineItemSubItem> SubItems { get; set; }

        [JsonProperty("PaymentType", ItemConverterType = typeof(StringEnumConverter))]
        public EnumPaymentTypes PaymentType { get; set; }

        /// <summary>
        /// PaymentType is written only when PluginHelpers.JsonIgnore is true.
        /// </summary>
        public bool ShouldSerializePaymentType()
        {
            return PluginHelpers.JsonIgnore;
        }
    }

    /// <summary>
    /// Component of a line item, with its own VAT amounts. The constructor computes them the same
    /// way as TransactionDataLine.
    /// </summary>
    public class TransactionDataLineItemSubItem
    {
        public TransactionDataLineItemSubItem()
        {
        }

        /// <summary>
        /// sum is the gross of the sub-item. quantity is stored but not used in the amount math.
        /// </summary>
        public TransactionDataLineItemSubItem(int vatId, bool isReturnGoods, string name, string number, decimal sum, decimal amount, decimal taxPercent , string measuringName)
        {
            // A return makes all three amounts negative, so they add correctly into a returned
            // parent line.
            int factor = (isReturnGoods) ? -1 : 1;

            // Example: sum 5.35 at 7 % gives 5.00 net, 0.35 VAT and 5.35 gross before the factor
            // is applied.
            AmountPerVatId = new DAmountsPerVatId
            {
                ExclVat =Math.Round( factor*(sum)/(1 + taxPercent / 100),FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                Vat = Math.Round(factor*(sum-(sum)/(1 + taxPercent / 100)),FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                InclVat = Math.Round(factor*(sum),FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                VatDefinitionExportId =  vatId,
                TaxPercent = taxPercent
            };

            Name = name;
            Number = number;
            Quantity = amount;
            // The measure is copied as given. quantity_measure has no ignore setting here, so a
            // null measure is still written as a key.
            QuantityMeasure = measuringName;
        }

        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// Left out of the JSON when null. MaxLength is only a DataAnnotations attribute and is not
        /// applied during serialization.
        /// </summary>
        [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [MaxLength(60)]
        public string Name { get; set; }

        [JsonProperty("quantity", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal Quantity { get; set; }

        [JsonProperty("amount_per_vat_id")]
        public DAmountsPerVatId AmountPerVatId { get; set; }

        [JsonProperty("quantity_measure")]
        public string QuantityMeasure { get; set; }

        [JsonProperty("group_id", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string GroupId { get; set; }

        [JsonProperty("group_name", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string GroupName { get; set; }


    }

    /// <summary>
    /// Links the transaction to the id of its TSS transaction.
    /// </summary>
    public class TransactionSecurity
    {
        [JsonProperty("tss_tx_id")]
        public Guid TssTxId { get; set; }
    }



    /// <summary>
    /// Result of a cash point closing as returned by the service. It holds the state, the export id
    /// range, the totals and the creation and update times.
    /// </summary>
    public class DCashPointClosingResponse
    {
        [JsonProperty("closing_id")]
        public Guid ClosingId { get; set; }
        [JsonProperty("cash_point_closing_export_id")]
        public Int32 CashPointClosingExportId { get; set; }
        [JsonProperty("state", ItemConverterType = typeof(StringEnumConverter))]
        public EnumCashPointClosingState State { get; set; }
        /// <summary>
        /// error is omitted when null and is filled only when the closing reports a failure.
        /// </summary>
        [JsonProperty("error", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public Error Error { get; set; }
        [JsonProperty("client_id")]
        public Guid ClientId { get; set; }
      [JsonProperty("first_transaction_export_id")]
        public string FirstTransactionExportId { get; set; }
        [JsonProperty("last_transaction_export_id")]
        public string LastTransactionExportId { get; set; }
       [JsonProperty("export_creation_date")]
        public Int64 ExportCreationDate { get; set; }
        [JsonProperty("full_amount")]
        public Decimal FullAmount { get; set; }
        [JsonProperty("cash_amount")]
        public Decimal CashAmount { get; set; }
        [JsonProperty("time_creation")]
        public Int64 TimeCreation { get; set; }
        [JsonProperty("time_update")]
        public Int64 TimeUpdate { get; set; }
        [JsonProperty("_type")]
        public String Type { get; set; }
        [JsonProperty("_env")]
        public String Env { get; set; }
        [JsonProperty("_version")]
        public String Version { get; set; }
        
    }

    /// <summary>
    /// Code and message of a failed closing.
    /// </summary>
    public class Error
    {
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// LINQ to SQL context over a SQL Server Compact file. It is kept as one shared instance, and
    /// PluginHelpers.DBArchive holds it.
    /// </summary>
    internal class FiskalyChequeArchive : DataContext
    {
        /// <summary>
        /// The file name carries the schema generation. A different name means a new, empty
        /// database next to any older file.
        /// </summary>
        private static readonly string dbName = "chequearchive_006.sdf";

        /// <summary>
        /// Creates or opens the archive for one device, in a subfolder named after deviceId under
        /// the plugin's data storage directory.
        /// </summary>
        public static void CreateDB(Guid deviceId)
        {
            string pluginDataDir = Path.Combine(SQL40.EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath()), deviceId.ToString());
            // CreateDirectory does nothing when the folder already exists, so calling this
            // repeatedly is harmless.
            Directory.CreateDirectory(pluginDataDir);

            pluginDataDir = Path.Combine(pluginDataDir, dbName);
            PluginContext.Log.Info("Database path : " + pluginDataDir);

            // GetInstance uses this connection string only on its first call. Later calls, even
            // with another deviceId, return the context that already exists. In this connection
            // string, Max Database Size is in megabytes and the lock timeout is 300000 ms, five
            // minutes.
            PluginHelpers.DBArchive = GetInstance("Persist Security Info = False; Data Source = \"" + pluginDataDir + "\"; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1");
            try
            {
                // CreateDatabase builds the tables from the mapping attributes, here the Cheques
                // table.
                if (!PluginHelpers.DBArchive.DatabaseExists())
                {
                    PluginHelpers.DBArchive.CreateDatabase();
                    PluginHelpers.DBArchive.SubmitChanges();

                    PluginContext.Log.Info("Database " + dbName + " v.006 not found and created successful.");
                }
                // This is logged after a new database is created as well.
                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception ex)
            {
                // Only the message is kept. The original exception and its stack are not passed
                // on.
                throw new Exceptions.CannotCreateEntityException(ex.Message);
            }
        }


        /// <summary>
        /// Each access returns the context's table for Cheques, so queries run against the current
        /// database.
        /// </summary>
        public Table<Cheques> Cheques => GetTable<Cheques>();

        /// <summary>
        /// Works on the shared _instance, not on this. It deletes every cheque whose StartTime is
        /// at or before midnight 35 days before today. Rows with a null StartTime do not match.
        /// </summary>
        internal void DeleteDataFromDBMoreThan30Days()
        {
            ExecuteDatabaseOperation(() =>
            {

                var ordersAllBeforeTwoDaysAgo = _instance.Cheques.Where(sid => sid.StartTime <= DateTime.Now.AddDays(-35).Date);
                // Checking Any first avoids a SubmitChanges when nothing is old enough.
                if (ordersAllBeforeTwoDaysAgo.Any())
                {
                    PluginHelpers.Debug(PluginContext.Log, "DeleteDataFromDBMoreThan30Days() Found some old orders. Delete this one.");
                    _instance.Cheques.DeleteAllOnSubmit(ordersAllBeforeTwoDaysAgo);
                    _instance.SubmitChanges();
                }
            });
        }

        /// <summary>
        /// Adding new payout of sale to DB for checking in offline mode.
        /// </summary>
        public void AddCheque(IEnumerable<XElement> document, EnumOperationType operationType, TransactionFinishedResult tr, int orderNumber, decimal sum, bool fromCheque = false)
        {
            // Runs under the context lock. Like the delete, it writes through the shared
            // _instance.
            ExecuteDatabaseOperation(() =>
            {
                var doc = new Document()
                {
                    Markup = new XElement("doc", document),
                };

                // Without a TSS result, a placeholder with number 0 and the current time as both
                // start and end is used.
                if (tr == null)
                {
                    tr = new TransactionFinishedResult(0, Convert.ToInt64(DateTime.Now.ToUnixTime()), Convert.ToInt64(DateTime.Now.ToUnixTime()), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                }
                DateTime startTime;
                DateTime finishTime;
                var lastChequeNumber = 0;

                try
                {
                    // A missing LastCheque setting throws SettingsPropertyNotFoundException. It is
                    // swallowed, and the offset stays 0.
                    lastChequeNumber=FiskalyPlugin.pluginSettings.LastCheque;
                }
                catch (System.Configuration.SettingsPropertyNotFoundException)
                {
                }
                // FromUnixTimeSeconds gives a UTC offset. With fromCheque the stamps are converted
                // to local time. Otherwise the UTC wall time is stored unchanged.
                if (fromCheque)
                {
                    startTime = DateTimeOffset.FromUnixTimeSeconds(tr.StartTime).LocalDateTime;
                    finishTime = DateTimeOffset.FromUnixTimeSeconds(tr.FinishTime).LocalDateTime;
                }
                else
                {
                    startTime = DateTimeOffset.FromUnixTimeSeconds(tr.StartTime).DateTime;
                    finishTime = DateTimeOffset.FromUnixTimeSeconds(tr.FinishTime).DateTime;
                }

                // The stored order number is shifted by LastCheque, e.g. order 12 with LastCheque
                // 1000 is saved as 1012. Text holds the UTF-8 bytes of the <doc> markup.
                _instance.Cheques.InsertOnSubmit(
                    new Cheques()
                    {
                        StartTime = startTime,
                        FinishTime = finishTime,
                        Operation = operationType.ToString(),
                        OrderNumber = orderNumber + lastChequeNumber,
                        TseNumber = $"{tr.Number}",
                        TotalSum = sum,
                        Text = new UTF8Encoding(true).GetBytes(doc.Markup.XmlSerializeToString())
                    }
                );
                _instance.SubmitChanges();

                PluginHelpers.Debug(PluginContext.Log, $"{operationType} saved into DB.");
            });
        }

        /// <summary>
        /// Guards creation of the shared instance in GetInstance.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// volatile lets the first, lock-free check in GetInstance see an instance that another
        /// thread has fully published.
        /// </summary>
        private static volatile FiskalyChequeArchive _instance;
        private static ILog Log => PluginContext.Log;
        /// <summary>
        /// One attribute-based mapping is shared by every context built with the single-argument
        /// constructors.
        /// </summary>
        private static MappingSource mappingSource = new AttributeMappingSource();

        public FiskalyChequeArchive(string connection)
          : base(connection, mappingSource)
        {
        }

        public FiskalyChequeArchive(IDbConnection connection)
          : base(connection, mappingSource)
        {
        }

        public FiskalyChequeArchive(string connection, MappingSource mappingSource)
          : base(connection, mappingSource)
        {
        }

        public FiskalyChequeArchive(IDbConnection connection, MappingSource mappingSource)
          : base(connection, mappingSource)
        {
        }

        /// <summary>
        /// Per-instance lock that makes database operations on one context run one at a time.
        /// DataContext is not thread-safe.
        /// </summary>
        private object lockShiftControlDBContext= new object();


        /// <summary>
        /// Runs func under the context lock and returns its value. The C# lock is reentrant, so an
        /// operation may call another one on the same thread.
        /// </summary>
        public T ExecuteDatabaseOperation<T>(Func<T> func)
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
                // The full exception chain goes only to the log. The caller gets a new Exception
                // that names the database and has no inner exception.
                Log.Error("Database " + dbName + " operation failed:  " + ex.Message + "  " + ExceptionMessages(ex));
                throw new Exception("Database " + dbName + " Error");
            }
        }

        /// <summary>
        /// Same as the generic overload, for actions without a result.
        /// </summary>
        public void ExecuteDatabaseOperation(Action action)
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
                Log.Error("Database " + dbName + " operation failed: " + ex.Message + " " + ExceptionMessages(ex));
                throw new Exception("Database " + dbName + " Error");
            }
        }

        /// <summary>
        /// Joins the ToString text of the exception and of every inner exception, outermost first.
        /// Inner details therefore appear more than once.
        /// </summary>
        private static string ExceptionMessages(Exception ex)
        {
            if (ex.InnerException != null)
            {
                return ex.ToString() + "  " + ExceptionMessages(ex.InnerException);
            }
            return ex.ToString();
        }

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two threads from both creating one.
        /// </summary>
        public static FiskalyChequeArchive GetInstance(string connection)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new FiskalyChequeArchive(connection);
                    }
                }
            }
            return _instance;
        }


    }


    /// <summary>
    /// LINQ to SQL entity for one stored cheque. [Table] without a name maps it to a table named
    /// Cheques.
    /// </summary>
    [Table]
    public class Cheques : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One shared, empty event argument object serves every PropertyChanging notification, so
        /// each change needs no new allocation.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
        private int _Id;
        private System.Nullable<System.DateTime> _StartTime;
        private System.Nullable<System.DateTime> _FinishTime;
        private string _TseNumber;
        private System.Nullable<int> _OrderNumber;
        private string _Operation;
        private System.Nullable<decimal> _TotalSum;
        private Binary _Text;

        public Cheques()
        {
        }
        /// <summary>
        /// Identity key filled by the database. AutoSync.OnInsert reads the generated value back
        /// into Id after SubmitChanges.
        /// </summary>
        [Column(Storage = "_Id", AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                // Notifications are raised only on a real change, so change tracking marks the row
                // dirty only when a value differs.
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        [Column(Storage = "_StartTime", DbType = "DateTime")]
        public System.Nullable<System.DateTime> StartTime
        {
            get
            {
                return this._StartTime;
            }
            set
            {
                if ((this._StartTime != value))
                {
                    this.SendPropertyChanging();
                    this._StartTime = value;
                    this.SendPropertyChanged("StartTime");
                }
            }
        }

        [Column(Storage = "_FinishTime", DbType = "DateTime")]
        public System.Nullable<System.DateTime> FinishTime
        {
            get
            {
                return this._FinishTime;
            }
            set
            {
                if ((this._FinishTime != value))
                {
                    this.SendPropertyChanging();
                    this._FinishTime = value;
                    this.SendPropertyChanged("FinishTime");
                }
            }
        }

        [Column(Storage = "_TseNumber", DbType = "NVarChar(50)")]
        public string TseNumber
        {
            get
            {
                return this._TseNumber;
            }
            set
            {
                if ((this._TseNumber != value))
                {
                    this.SendPropertyChanging();
                    this._TseNumber = value;
                    this.SendPropertyChanged("TseNumber");
                }
            }
        }

        [Column(Storage = "_OrderNumber", DbType = "Int")]
        public System.Nullable<int> OrderNumber
        {
            get
            {
                return this._OrderNumber;
            }
            set
            {
                if ((this._OrderNumber != value))
                {
                    this.SendPropertyChanging();
                    this._OrderNumber = value;
                    this.SendPropertyChanged("OrderNumber");
                }
            }
        }

        [Column(Storage = "_Operation", DbType = "NVarChar(50)")]
        public string Operation
        {
            get
            {
                return this._Operation;
            }
            set
            {
                if ((this._Operation != value))
                {
                    this.SendPropertyChanging();
                    this._Operation = value;
                    this.SendPropertyChanged("Operation");
                }
            }
        }
        /// <summary>
        /// Stored with two decimal places. Values with more digits lose them in the column.
        /// </summary>
        [Column(Storage = "_TotalSum", DbType = "Decimal(18,2)")]
        public System.Nullable<decimal> TotalSum
        {
            get
            {
                return this._TotalSum;
            }
            set
            {
                if ((this._TotalSum != value))
                {
                    this.SendPropertyChanging();
                    this._TotalSum = value;
                    this.SendPropertyChanged("TotalSum");
                }
            }
        }

        /// <summary>
        /// Image column with the serialized document. UpdateCheck.Never leaves it out of the
        /// optimistic concurrency check when a row is updated.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Text", DbType = "Image", CanBeNull = true, UpdateCheck = UpdateCheck.Never)]
        public System.Data.Linq.Binary Text
        {
            get
            {
                return this._Text;
            }
            set
            {
                if ((this._Text != value))
                {
                    this.SendPropertyChanging();
                    this._Text = value;
                    this.SendPropertyChanged("Text");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copying the handler into a local avoids a race in which a subscriber is removed between
        /// the null check and the call.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            PropertyChangingEventHandler handler = this.PropertyChanging;
            if ((handler != null))
            {
                handler(this, emptyChangingEventArgs);
            }
        }

        /// <summary>
        /// Raised after the field is set, with the property name, so listeners can tell which
        /// column changed.
        /// </summary>
        protected virtual void SendPropertyChanged(string propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

}
