using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Runtime.Serialization;
using System.Linq;
using System.Globalization;

namespace Brarovo.Front.Api.FiskalyService
{
    /// <summary>
    /// An outer container for the request and response types of the fiskaly signing service; it has
    /// no members of its own.
    /// </summary>
    public class Transaction
    {
        /// <summary>
        /// Callers use only the nested types; this constructor exists only so the container can be
        /// created.
        /// </summary>
        public Transaction() { }

        #region PUT /api/v2/tss/<tss_id>/client/<client_id>/tx/<tx_id> and POST /api/v2/tss/<tss_id>/client/<client_id>/tx/<tx_id>/import

        /// <summary>
        /// Body for active transaction requests (PUT/POST)
        /// </summary>
        public class RetrievedTransaction
        {
            public RetrievedTransaction()
            {
                // State must be set here because the property is Required.Always; without it
                // serialization would still send the enum's first member, but setting it makes the
                // starting state explicit.
                State = TransactionState.Active;
            }

            /// <summary>
            /// Transaction status
            /// </summary>
            [JsonProperty("state", Required = Required.Always, DefaultValueHandling = DefaultValueHandling.Include)]
            [DefaultValue(TransactionState.Active)]
            public TransactionState State { get; set; }

            /// <summary>
            /// Type of transaction (see supported types)
            /// </summary>
            [JsonProperty("type")]
            public string Type { get; set; }

            /// <summary>
            /// Must be filled starting from 2nd revision of transaction
            /// </summary>
            [JsonProperty("latest_revision")]
            public string LatestRevision { get; set; }
        }
        #endregion

        #region PUT /api/v2/tss/<tss_id>/tx/<tx_id>

        /// <summary>
        /// Body for root transaction requests (PUT)
        /// </summary>
        public class RootTransaction
        {
            public RootTransaction()
            {
                // A root transaction also starts as ACTIVE; Required.Always makes serialization
                // fail if the value were ever missing on reading.
                State = TransactionState.Active;
            }

            /// <summary>
            /// Transaction status
            /// </summary>
            [JsonProperty("state", Required = Required.Always, DefaultValueHandling = DefaultValueHandling.Include)]
            [DefaultValue(TransactionState.Active)]
            public TransactionState State { get; set; }

            /// <summary>
            /// Client id
            /// </summary>
            [JsonProperty("client_id", Required = Required.Always, ItemConverterType = typeof(GuidConverter))]
            public Guid ClientId { get; set; }

            /// <summary>
            /// Transaction data
            /// </summary>
            [JsonProperty("schema", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
            public TransactionData Transaction { get; set; }

            /// <summary>
            /// Metadata info
            /// </summary>
            [JsonProperty("metadata", NullValueHandling = NullValueHandling.Ignore)]
            public IDictionary<string, string> MetadataDictionary;
        }

        /// <summary>
        /// Transaction data
        /// </summary>
        public class TransactionData
        {
            /// <summary>
            /// Ignore leaves this key out when it is null, so a request carries only the schema
            /// that was filled in.
            /// </summary>
            [JsonProperty("standard_v1", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public StandardV1Data StandartData { get; set; }

            /// <summary>
            /// Raw data is left out when null, just like standard_v1, so only one of the two has to
            /// be set.
            /// </summary>
            [JsonProperty("raw", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public RawData BinaryData { get; set; }
        }

        /// <summary>
        /// Alpha data transmitted to fiskaly
        /// </summary>
        public class RawData
        {
            /// <summary>
            /// Type of binary transaction (SALE, STARTUP, PROTOCOL)
            /// </summary>
            [JsonProperty("process_type", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string ProcessType { get; set; }

            /// <summary>
            /// Base64 of binary transaction
            /// </summary>
            [JsonProperty("process_data", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string ProcessData { get; set; }
        }

        /// <summary>
        /// Either member may be null and is then left out, because both use
        /// DefaultValueHandling.Ignore.
        /// </summary>
        public class StandardV1Data
        {
            /// <summary>
            /// Receipt data
            /// </summary>
            [JsonProperty("receipt", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public V1Receipt Receipt { get; set; }

            /// <summary>
            /// Order details
            /// </summary>
            [JsonProperty("order", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public V1Order Order { get; set; }
        }

        /// <summary>
        /// The amounts are pre-formatted strings built by the AmountPerVat and AmountPerPayment
        /// constructors, so their number format is fixed when they are created.
        /// </summary>
        public class V1Receipt
        {
            /// <summary>
            /// Receipt type
            /// </summary>
            [JsonProperty("receipt_type", ItemConverterType = typeof(StringEnumConverter))]
            public ReceiptType Type { get; set; }

            /// <summary>
            /// List of amounts per VAT
            /// </summary>
            [JsonProperty("amounts_per_vat_rate")]
            public IList<AmountPerVat> AmountsPerVatRate { get; set; }

            /// <summary>
            /// List of amounts per payment type
            /// </summary>
            [JsonProperty("amounts_per_payment_type")]
            public IList<AmountPerPayment> AmountsPerPaymentType { get; set; }
        }

        /// <summary>
        /// Each line item holds quantity and price as strings that were formatted when the item was
        /// built.
        /// </summary>
        public class V1Order
        {
            /// <summary>
            /// List of items
            /// </summary>
            [JsonProperty("line_items")]
            public IList<LineItem> LineItems { get; set; }
        }

        /// <summary>
        /// Data schema for standard_v2 request
        /// </summary>
        public class AoSchemaData
        {
            /// <summary>
            /// Receipt type
            /// </summary>
            [JsonProperty("receipt_type", ItemConverterType = typeof(StringEnumConverter))]
            public ReceiptType Type { get; set; }

            /// <summary>
            /// List of items, REQUIRED for standart_v2
            /// </summary>
            [JsonProperty("line_items")]
            public IList<LineItem> LineItems { get; set; }

            /// <summary>
            /// List of amounts per VAT, REQUIRED for standart_v2
            /// </summary>
            [JsonProperty("amounts_per_vat_rate")]
            public IList<AmountPerVat> AmountsPerVatRate { get; set; }

            /// <summary>
            /// List of payment results
            /// </summary>
            [JsonProperty("amounts_per_payment_type")]
            public IList<AmountPerPayment> AmountsPerPaymentType { get; set; }
        }        

        /// <summary>
        /// Transaction payment details
        /// </summary>
        public class AmountPerPayment
        {
            /// <summary>
            /// Every payment built by the constructor is in this currency; there is no parameter to
            /// set another.
            /// </summary>
            private const string DefaultCurrency = "EUR";

            /// <summary>
            /// The only constructor takes arguments, so Newtonsoft.Json must bind these parameters
            /// by name when it reads a payment.
            /// </summary>
            public AmountPerPayment(PaymentType type, decimal amount, string paymentName)
            {
                Type = type;
                // "#0.00#" gives at least two and at most three fractional digits with a dot
                // separator whatever the thread culture, so 12.5m becomes "12.50", 3.14159m
                // becomes "3.142", and 0m becomes "0.00".
                Amount = amount.ToString("#0.00#", CultureInfo.InvariantCulture);
                // The currency is always written because of DefaultValueHandling.Include, even
                // when it equals the default.
                Currency = DefaultCurrency;

                // Kept only in memory; JsonIgnore keeps it out of the request body.
                PaymentName = paymentName;
            }

            /// <summary>
            /// Payment name required to deserialize export data
            /// </summary>
            [JsonIgnore]
            public string PaymentName { get; set; }

            /// <summary>
            /// Type of payment
            /// </summary>
            [JsonProperty("payment_type", ItemConverterType = typeof(StringEnumConverter))]
            public PaymentType Type { get; set; }

            /// <summary>
            /// Amount for particular payment type
            /// </summary>
            [JsonProperty("amount")]
            public string Amount { get; set; }

            /// <summary>
            /// Currency code
            /// </summary>
            [JsonProperty("currency_code", DefaultValueHandling = DefaultValueHandling.Include)]
            [DefaultValue(DefaultCurrency)]
            public string Currency { get; set; }
        }

        /// <summary>
        /// Transaction VAT amounts details
        /// </summary>
        public class AmountPerVat
        {
            /// <summary>
            /// There is no parameterless constructor, so reading JSON relies on parameter names
            /// that match the properties.
            /// </summary>
            public AmountPerVat(VatRate vatRate, decimal amount)
            {
                VatRate = vatRate;
                // The VAT amount is formatted once here and kept as a string, so a later change to
                // the decimal has no effect; 7m is sent as "7.00".
                Amount = amount.ToString("#0.00#", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Vat rate
            /// </summary>
            [JsonProperty("vat_rate", ItemConverterType = typeof(StringEnumConverter))]
            public VatRate VatRate { get; set; }

            /// <summary>
            /// Amount
            /// </summary>
            [JsonProperty("amount")]
            public string Amount { get; set; }
        }

        /// <summary>
        /// Quantity and price are kept as the formatted strings that the service receives.
        /// </summary>
        public class LineItem
        {
            /// <summary>
            /// A null name is kept as it is and serialized as a null text value.
            /// </summary>
            public LineItem(string name, decimal quantity, decimal pricePerUnit)
            {
                Text = name;
                // Quantity keeps one to three fractional digits: 2m becomes "2.0", 0.125m stays
                // "0.125", and 1.23456m rounds to "1.235", all with an invariant dot separator.
                Quantity = quantity.ToString("#0.0##", CultureInfo.InvariantCulture);
                // Same money format as the payment and VAT amounts, so 9.9m is sent as "9.90"
                // whatever the culture of the machine.
                PricePerUnit = pricePerUnit.ToString("#0.00#", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Needed so that line items can be read back from JSON without going through the
            /// formatting constructor.
            /// </summary>
            public LineItem()
            {
            }

            /// <summary>
            /// Quantity
            /// </summary>
            [JsonProperty("quantity")]
            public string Quantity { get; set; }

            /// <summary>
            /// Position text
            /// </summary>
            [JsonProperty("text")]
            public string Text { get; set; }

            /// <summary>
            /// Price per unit
            /// </summary>
            [JsonProperty("price_per_unit")]
            public string PricePerUnit { get; set; }
        }
        #endregion

        #region Response from fiskaly for PUT /api/v2/tss/<tss_id>/client/<client_id>/tx and for PUT /api/v2/tss/<tss_id>/tx/<tx_id>

        /// <summary>
        /// The timestamp fields are plain long values, read as the service sends them without any
        /// conversion.
        /// </summary>
        public class EditTransactionResponse
        {
            /// <summary>
            /// Transaction number
            /// </summary>
            [JsonProperty("number")]
            public long Number { get; set; }

            /// <summary>
            /// Transaction start timestamp
            /// </summary>
            [JsonProperty("time_start")]
            public long TimeStartTimestamp { get; set; }

            /// <summary>
            /// Transaction end timestamp
            /// </summary>
            [JsonProperty("time_end")]
            public long TimeEndTimestamp { get; set; }
            
            /// <summary>
            /// Device serial number
            /// </summary>
            [JsonProperty("client_serial_number")]
            public string ClientSerialNumber { get; set; }

            /// <summary>
            /// Private key serial number
            /// </summary>
            [JsonProperty("tss_serial_number")]
            public string CertificateSerial { get; set; }

            /// <summary>
            /// The type of the transaction (SALE, TRAINING, etc)
            /// </summary>
            [JsonProperty("type", DefaultValueHandling = DefaultValueHandling.Populate)]
            public string Type { get; set; }

            /// <summary>
            /// The state of this transaction (part of lifecycle)
            /// </summary>
            [JsonProperty("state", ItemConverterType = typeof(StringEnumConverter))]
            public TransactionState State { get; set; }

            /// <summary>
            /// The id of the client this transaction was requested for
            /// </summary>
            [JsonProperty("client_id")]
            public Guid ClientId { get; set; }

            /// <summary>
            /// Transaction schema
            /// </summary>
            [JsonProperty("schema")]
            public TransactionData Transaction { get; set; }

            /// <summary>
            /// Data for QR code check
            /// </summary>
            [JsonProperty("qr_code_data")]
            public string QrCodeData { get; set; }

            /// <summary>
            /// StartTransaction/UpdateTransaction revision (R1, R2,...)
            /// </summary>
            [JsonProperty("revision")]
            [DefaultValue(1)]
            public long Revision { get; set; }

            /// <summary>
            /// Latest revision number in linked transactions chain
            /// </summary>
            [JsonProperty("latest_revision")]
            [DefaultValue(1)]
            public ulong LatestRevision { get; set; }

            /// <summary>
            /// Logging data from TSE
            /// </summary>
            [JsonProperty("log")]
            public LogData Log { get; set; }

            /// <summary>
            /// Signature
            /// </summary>
            [JsonProperty("signature")]
            public SignatureData Signature { get; set; }

            /// <summary>
            /// TSE indentifier
            /// </summary>
            [JsonProperty("tss_id")]
            public Guid TssId { get; set; }

            /// <summary>
            /// Metadata dictionary to provide human readable information for external entities
            /// </summary>
            [JsonProperty("metadata")]
            public MetainfoData Metadata { get; set; }

            /// <summary>
            /// Type of document (Entity)
            /// </summary>
            [JsonProperty("_type")]
            public string TypeExt { get; set; }

            /// <summary>
            /// Transaction identifier
            /// </summary>
            [JsonProperty("_id")]
            public Guid Id { get; set; }

            /// <summary>
            /// Environment identifier TEST/LIVE
            /// </summary>
            [JsonProperty("_env", ItemConverterType = typeof(StringEnumConverter))]
            public EnvironmentType Environment { get; set; }

            /// <summary>
            /// Fiskaly protocol version
            /// </summary>
            [JsonProperty("_version")]
            public string ProtocolVersion { get; set; }
        }

        /// <summary>
        /// Logging data from TSE
        /// </summary>
        public class LogData
        {
            /// <summary>
            /// The wire names come from the EnumMember values of OperationType, such as
            /// "StartTransaction".
            /// </summary>
            [JsonProperty("operation", ItemConverterType = typeof(StringEnumConverter))]
            public OperationType Operation { get; set; }

            /// <summary>
            /// Unsigned, so a negative timestamp in the reply fails to read instead of wrapping
            /// around.
            /// </summary>
            [JsonProperty("timestamp")]
            public ulong Timestamp { get; set; }

            [JsonProperty("timestamp_format")]
            public string TimestampFormat
            {
                // The value is fixed and the property has no setter, so a timestamp_format value
                // in the reply is not stored and every instance reports "utcTime".
                get { return "utcTime"; }
            }
        }

        /// <summary>
        /// Signature metainfo
        /// </summary>
        public class SignatureData
        {
            /// <summary>
            /// Actual value of digital sign
            /// </summary>
            [JsonProperty("value")]
            public string Value { get; set; }

            /// <summary>
            /// Used algorythm
            /// </summary>
            [JsonProperty("algorithm")]
            public string Algorithm
            {
                // The value is fixed with no setter, so any algorithm name in the reply is ignored
                // and every instance reports this one.
                get { return "ecdsa-plain-SHA256"; }
            }

            /// <summary>
            /// Transaction identificator
            /// </summary>
            [JsonProperty("counter")]
            public ulong Counter { get; set; }

            /// <summary>
            /// Key with which the sign was created
            /// </summary>
            [JsonProperty("public_key")]
            public string PublicKey { get; set; }
        }

        /// <summary>
        /// Error
        /// </summary>
        public class ErrorResult
        {
            /// <summary>
            /// Status
            /// </summary>
            [JsonProperty("status_code")]
            public int StatusCode { get; set; }

            /// <summary>
            /// Error name
            /// </summary>
            [JsonProperty("error")]
            public string Error { get; set; }

            /// <summary>
            /// Brief description of what occurred
            /// </summary>
            [JsonProperty("code")]
            public string Code { get; set; }

            /// <summary>
            /// Error message
            /// </summary>
            [JsonProperty("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Type of link`s method
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum MethodType
        {
            /// <summary>
            /// Wire names are upper case HTTP verbs; the enum-level StringEnumConverter takes them
            /// from the EnumMember values.
            /// </summary>
            [EnumMember(Value = "GET")]
            Get,

            [EnumMember(Value = "PUT")]
            Put,

            [EnumMember(Value = "POST")]
            Post,

            [EnumMember(Value = "DELETE")]
            Delete
        }

        /// <summary>
        /// Link data
        /// </summary>
        public class LinkData
        {
            /// <summary>
            /// Type of link`s method
            /// </summary>
            [JsonProperty("method", DefaultValueHandling = DefaultValueHandling.Include, ItemConverterType = typeof(StringEnumConverter))]
            [DefaultValue(MethodType.Get)]
            public MethodType Method;

            /// <summary>
            /// Link name
            /// </summary>
            [JsonProperty("rel", DefaultValueHandling = DefaultValueHandling.Include)]
            public string Rel { get; set; }

            /// <summary>
            /// Link itself
            /// </summary>
            [JsonProperty("href", DefaultValueHandling = DefaultValueHandling.Include)]
            public string Href { get; set; }

            /// <summary>
            /// Link title
            /// </summary>
            [JsonProperty("title")]
            public string Title { get; set; }

            /// <summary>
            /// Link description
            /// </summary>
            [JsonProperty("description")]
            public string Description { get; set; }
        }

        /// <summary>
        /// Metadata dictionary to provide human readable information for external entities
        /// </summary>
        public class MetainfoData
        {
            /// <summary>
            /// No name is given, so the key is the C# name "MetadataDictionary"; the dictionary
            /// starts empty rather than null, so it is written as {} unless it is set to null.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IDictionary<string, string> MetadataDictionary { get; set; } = new Dictionary<string, string>();
        }
        #endregion

        #region Custom JSON converters

        /// <summary>
        /// Decimal with up to five fractional digits format converter
        /// </summary>
        public class DecimalFormatConverter : JsonConverter
        {
            /// <summary>
            /// Only the decimal type itself is matched, so nullable decimals fall back to the
            /// default serializer.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(decimal);
            }

            /// <summary>
            /// The value is boxed decimal; string.Format uses the invariant culture.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // "{0:0.#####}" keeps at least one integer digit and uses the invariant culture,
                // so 0.5m is written as "0.5", 0m as "0", and the separator is always a dot,
                // giving "1.25" on every machine.
                writer.WriteValue(string.Format(CultureInfo.InvariantCulture, "{0:0.#####}", value));
            }

            public override bool CanRead
            {
                // The converter only writes; CanRead is false, so Newtonsoft.Json never calls
                // ReadJson and deserializes the value by its default rules instead.
                get { return false; }
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Reached only if something calls the converter directly, because CanRead is
                // false.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Converting a guids in lower registry converter
        /// </summary>
        public class GuidConverter : JsonConverter
        {
            /// <summary>
            /// Used through ItemConverterType on client_id; this only affects collection items, so
            /// a plain Guid property is written by default serialization.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                // The check is reversed from the usual form: it accepts the target types Guid can
                // be assigned to, which include object and the interfaces Guid implements, not
                // only Guid itself.
                return objectType.IsAssignableFrom(typeof(Guid));
            }

            /// <summary>
            /// Only writes; the serializer's own rules produce the guid string.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // A null value is written as Guid.Empty rather than as JSON null, so an unset
                // identifier still appears as the all-zero guid.
                serializer.Serialize(writer, value ?? Guid.Empty);
            }

            public override bool CanRead
            {
                // Reading falls back to default guid parsing, so incoming identifiers are not
                // changed by this converter.
                get { return false; }
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
        #endregion

        #region GET /api/v2/export/tss/<tss_id>/client/<client_id>

        /// <summary>
        /// Export version 1 schema
        /// </summary>
        public class ExportV1
        {
            /// <summary>
            /// Taxation client identifier, MANDATORY
            /// </summary>
            [JsonProperty("client_id")]
            public string ClientId { get; set; }

            /// <summary>
            /// Number of transaction
            /// </summary>
            [JsonProperty("transaction_number")]
            public string TransactionNumber { get; set; }

            /// <summary>
            /// Number of transaction to start export from, mutually exclusive with start/end time, MANDATORY
            /// </summary>
            [JsonProperty("start_transaction_number")]
            public string StartTransactionNumber { get; set; }

            /// <summary>
            /// Number of transaction to end export with, mutually exclusive with start/end time, MANDATORY
            /// </summary>
            [JsonProperty("end_transaction_number")]
            public string EndTransactionNumber { get; set; }

            /// <summary>
            /// Start time of export, format: Unix epoch millis
            /// </summary>
            [JsonProperty("start_date")]
            public long StartDate { get; set; }

            /// <summary>
            /// End time of export, format: Unix epoch millis
            /// </summary>
            [JsonProperty("end_date")]
            public long EndDate { get; set; }
        }
        #endregion

        #region GET /api/v2/tss
        /// <summary>
        /// Fiscal memory data transfer body
        /// </summary>
        public class TssData
        {
            /// <summary>
            /// PIN for device unlock on first use, Base64-encoded PUK
            /// </summary>
            [JsonProperty("admin_puk")]
            public string AdminPuk { get; set; }

            /// <summary>
            /// The state of the TSS (part of lifecycle)
            /// </summary>
            [JsonProperty("state", ItemConverterType = typeof(StringEnumConverter))]
            public TssState State { get; set; }

            /// <summary>
            /// TSS identifier
            /// </summary>
            [JsonProperty("_id")]
            public Guid Id { get; set; }
            
            /// <summary>
            /// Description of TSS
            /// </summary>
            [JsonProperty("description")]
            public string Description { get; set; }

            /// <summary>
            /// Creation timestamp, UTC
            /// </summary>
            [JsonProperty("time_creation")]
            public long TimeCreation { get; set; }
        }

        /// <summary>
        /// Wire names are the upper-case values; any other value in a reply fails to read.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum EnvironmentType
        {
            [EnumMember(Value = "TEST")]
            Test,

            [EnumMember(Value = "LIVE")]
            Live,
        }

        /// <summary>
        /// Represents status of the TSS object
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum TssState
        {
            /// <summary>
            /// Enum values that are not listed here fail to read with StringEnumConverter.
            /// </summary>
            [EnumMember(Value = "CREATED")]
            Created,

            [EnumMember(Value = "UNINITIALIZED")]
            Uninitialized,

            [EnumMember(Value = "INITIALIZED")]
            Initialized,

            [EnumMember(Value = "DISABLED")]
            Disabled,

            [EnumMember(Value = "DELETED")]
            Deleted,

            [EnumMember(Value = "DEFECTIVE")]
            Defective,
        }

        /// <summary>
        /// Response model for multiple entities
        /// </summary>
        public class TssList
        {
            /// <summary>
            /// Count is read separately from the service and is not worked out from the number of
            /// items in Data.
            /// </summary>
            [JsonProperty("data")]
            public IList<TssData> Data { get; set; }

            /// <summary>
            /// This is the count the service reports, which may differ from Data.Count when results
            /// come in pages.
            /// </summary>
            [JsonProperty("count")]
            public int Count { get; set; }

            /// <summary>
            /// The entity type name as reported by the service.
            /// </summary>
            [JsonProperty("_type")]
            public string TypeExt { get; set; }

            /// <summary>
            /// Any value other than TEST or LIVE fails to read.
            /// </summary>
            [JsonProperty("_env", ItemConverterType = typeof(StringEnumConverter))]
            public EnvironmentType Environment { get; set; }
        }
        #endregion

        #region GET api/v2/clients?page=<n>&limit=<integer>&order=<field>&dir=<desc|asc>&sort=<field>&filter=<field:filter>
        /// <summary>
        /// Device data transfer body
        /// </summary>
        public class ClientData
        {
            /// <summary>
            /// Privat key serial number
            /// </summary>
            [JsonProperty("serial_number")]
            public string SerialNumber { get; set; }
            
            /// <summary>
            /// TSE identifier
            /// </summary>
            [JsonProperty("tss_id")]
            public Guid TssId { get; set; }

            /// <summary>
            /// Metadata dictionary to provide human readable information for external entities
            /// </summary>
            [JsonProperty("metadata")]
            public MetainfoData Metadata { get; set; }

            /// <summary>
            /// Client identifier
            /// </summary>
            [JsonProperty("_id")]
            public Guid Id { get; set; }

            /// <summary>
            /// Type of document (Entity)
            /// </summary>
            [JsonProperty("_type")]
            public string Type { get; set; }

            /// <summary>
            /// Environment identifier TEST/LIVE
            /// </summary>
            [JsonProperty("_env", ItemConverterType = typeof(StringEnumConverter))]
            public EnvironmentType Environment { get; set; }

            /// <summary>
            /// Creation timestamp, UTC
            /// </summary>
            [JsonProperty("time_creation")]
            public long TimeCreation { get; set; }

            /// <summary>
            /// Update timestamp, UTC
            /// </summary>
            [JsonProperty("time_update")]
            public long TimeUpdate { get; set; }
        }
        #endregion

        #region GET /api/v2/tss/<tss_id>/client/<client_id>/tx/<tx_id>?latest_revision=<n>

        /// <summary>
        /// The wire names are upper case; note the spelling difference for the cancelled state.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum TransactionState
        {
            /// <summary>
            /// The default member, so an unset state is sent as ACTIVE.
            /// </summary>
            [EnumMember(Value = "ACTIVE")]
            Active,

            /// <summary>
            /// The C# name has one "l" but the value sent and expected on the wire is "CANCELLED".
            /// </summary>
            [EnumMember(Value = "CANCELLED")]
            Canceled,

            [EnumMember(Value = "FINISHED")]
            Finished,
        }

        /// <summary>
        /// Log operation type
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum OperationType
        {
            /// <summary>
            /// The C# names are shortened; the wire uses the full operation names.
            /// </summary>
            [EnumMember(Value = "StartTransaction")]
            Start,

            [EnumMember(Value = "UpdateTransaction")]
            Update,

            [EnumMember(Value = "FinishTransaction")]
            Finish,
        }

        /// <summary>
        /// Receipt types of Standard V2 schema
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum ReceiptType
        {
            /// <summary>
            /// Upper case is used on the wire, taken from the EnumMember values.
            /// </summary>
            [EnumMember(Value = "RECEIPT")]
            Receipt,

            [EnumMember(Value = "ORDER")]
            Order,

            [EnumMember(Value = "TRAINING")]
            Training,

            [EnumMember(Value = "CANCELLATION")]
            Cancellation,

            [EnumMember(Value = "INVOICE")]
            Invoice,

            [EnumMember(Value = "OTHER")]
            Other,
        }

        /// <summary>
        /// Payment types of Standard V2 schema
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum PaymentType
        {
            /// <summary>
            /// Only two payment kinds are modelled, and anything else fails to read.
            /// </summary>
            [EnumMember(Value = "CASH")]
            Cash,
            
            /// <summary>
            /// The underscore in the wire name comes from the EnumMember value, not from the C#
            /// name.
            /// </summary>
            [EnumMember(Value = "NON_CASH")]
            NonCash,
        }

        /// <summary>
        /// VAT types of Standard V2 schema
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum VatRate
        {
            /// <summary>
            /// Numbering starts at 1, so default(VatRate) is 0, which matches no member; an
            /// AmountPerVat left with an unset rate has no named value to send.
            /// </summary>
            [EnumMember(Value = "NORMAL")]
            Normal = 1,

            [EnumMember(Value = "REDUCED_1")]
            Reduced1,

            [EnumMember(Value = "SPECIAL_RATE_1")]
            Special1,

            [EnumMember(Value = "SPECIAL_RATE_2")]
            Special2,

            /// <summary>
            /// NULL is the zero-percent category in the service's vocabulary, not a missing value.
            /// </summary>
            [EnumMember(Value = "NULL")]
            Null
        }
        #endregion
    }
}
