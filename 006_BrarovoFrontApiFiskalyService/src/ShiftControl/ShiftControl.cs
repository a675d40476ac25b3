/*
 * Defines the JSON shapes exchanged with a remote service for a cash point: payment totals for a
 * shift, transactions, and the closing response that comes back. A DTransaction nests a
 * TransactionHead, a DTransactionData and a TransactionSecurity. The data part holds payment
 * types, amounts per VAT id and lines, and each line carries an item that may have sub-items. Some
 * properties are local bookkeeping. Those marked JsonIgnore are never written or read. Those
 * paired with a ShouldSerialize method are written only while PluginHelpers.JsonIgnore is true, so
 * that one switch decides whether they appear in the payload.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Brarovo.Front.Api.Data.Hall;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    /// <summary>
    /// Payment totals: the overall and cash amounts, cash split by currency, and the per-type
    /// breakdown.
    /// </summary>
    public class DPayment
    {

        [JsonProperty("full_amount", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal FullAmount { get; set; }
        [JsonProperty("cash_amount", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal CashAmount { get; set; }

        /// <summary>
        /// Kept only in memory; JsonIgnore keeps it out of both serialization and deserialization.
        /// </summary>
        [JsonIgnore]
        public int CashAmountCount { get; set; }

        [JsonProperty("cash_amounts_by_currency")]
        public List<DCashAmountsByCurrency> CashAmountsByCurrency { get; set; }

        [JsonProperty("payment_types")]
        public List<DPaymentType> PaymentTypes { get; set; }

        [JsonProperty("payment_types_to_print")]
        public List<DPaymentType> PaymentTypesToPrint { get; set; }

        /// <summary>
        /// Json.NET finds this method by its ShouldSerialize&lt;Property&gt; name and writes
        /// payment_types_to_print only when it returns true, that is, while
        /// PluginHelpers.JsonIgnore is true.
        /// </summary>
        public bool ShouldSerializePaymentTypesToPrint() { return PluginHelpers.JsonIgnore; }
    }

    /// <summary>
    /// A currency code with an amount; DPaymentType inherits from it, so every payment type also
    /// carries currency_code and amount.
    /// </summary>
    public class DCashAmountsByCurrency
    {
        private const string defaultCurrency = "EUR";
        /// <summary>
        /// DefaultValueHandling.Include writes currency_code even when it equals the declared
        /// default. Nothing here assigns that default, so a code that is never set stays null.
        /// </summary>
        [JsonProperty("currency_code", DefaultValueHandling = DefaultValueHandling.Include)]
        [DefaultValue(defaultCurrency)]
        public string CurrencyCode { get; set; }
        [JsonProperty("amount", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// One payment type entry; used both in DPayment totals and in a single transaction's data.
    /// </summary>
    public class DPaymentType : DCashAmountsByCurrency
    {
        /// <summary>
        /// Local counter; JsonIgnore keeps it out of the JSON.
        /// </summary>
        [JsonIgnore]
        public int PaymentCount;
        [JsonProperty("type", ItemConverterType = typeof(StringEnumConverter))]
        public EnumPaymentTypes Type { get; set; }
        /// <summary>
        /// Omitted from the output when null.
        /// </summary>
        [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>
        /// Omitted when null; as a nullable, its default value is null, so a foreign amount of 0 is
        /// still written.
        /// </summary>
        [JsonProperty("foreign_amount", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal? ForeignAmount { get; set; }
    }

    /// <summary>
    /// One transaction as sent: head, data and security block.
    /// </summary>
    public class DTransaction
    {

        [JsonProperty("DeliveryType", ItemConverterType = typeof(StringEnumConverter))]
        public EnumDeliveryType DeliveryType { get; set; }

        /// <summary>
        /// delivery_type is written only while PluginHelpers.JsonIgnore is true, by the same
        /// ShouldSerialize convention.
        /// </summary>
        public bool ShouldSerializeDeliveryType() { return PluginHelpers.JsonIgnore; }

        [JsonProperty("head")]
        public TransactionHead Head { get; set; }
        [JsonProperty("data")]
        public DTransactionData Data { get; set; }
        [JsonProperty("security")]
        public TransactionSecurity Security { get; set; }
    }

    /// <summary>
    /// Identifying and timing data of a transaction, with the user and buyer it belongs to.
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

        /// <summary>
        /// The JSON name is guest_in_order, which differs from the property name. The property is
        /// written only while PluginHelpers.JsonIgnore is true.
        /// </summary>
        [DefaultValue(0)]
        [JsonProperty("guest_in_order")]
        public int GuestsInOrder { get; set; }

        public bool ShouldSerializeGuestsInOrder() { return PluginHelpers.JsonIgnore; }

        [JsonProperty("storno")]
        public bool Storno { get; set; }

        [JsonProperty("number")]
        public long Number { get; set; }

        [JsonProperty("timestamp_start")]
        public long TimestampStart { get; set; }

        /// <summary>
        /// Nullable, with no NullValueHandling of its own, so whether a null end time is written
        /// depends on the serializer settings in use.
        /// </summary>
        [JsonProperty("timestamp_end")]
        public long? TimestampEnd { get; set; }

        [JsonProperty("user")]
        public TransactionHeadUser User { get; set; }

        [JsonProperty("buyer")]
        public TransactionHeadBuyer Buyer { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Buyer of the transaction, named and typed, with its export id.
    /// </summary>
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
    /// Monetary content of a transaction: the gross total, payments, VAT split and lines.
    /// </summary>
    public class DTransactionData
    {
        [JsonProperty("full_amount_incl_vat", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal FullAmountInclVat { get; set; }

        [JsonProperty("DiscountSum", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal DiscountSum { get; set; }

        /// <summary>
        /// DiscountSum is written only while PluginHelpers.JsonIgnore is true.
        /// </summary>
        public bool ShouldSerializeDiscountSum() { return PluginHelpers.JsonIgnore; }

        [JsonProperty("payment_types")]
        public List<DPaymentType> PaymentTypes { get; set; }

        [JsonProperty("amounts_per_vat_id")]
        public List<DAmountsPerVatId> AmountsPerVatIds { get; set; }

        [JsonProperty("lines")]
        public List<TransactionDataLine> Lines { get; set; }
    }

    /// <summary>
    /// One receipt line: the business case, a storno flag, the text and the sold item. in_house is
    /// nullable, so it can be left unset.
    /// </summary>
    public class TransactionDataLine
    {
        public TransactionDataLine() { }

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
    /// The sold article of a line, with quantity, unit price and optional grouping.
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
        /// For strings the default is null, so DefaultValueHandling.Ignore drops these three fields
        /// when they are unset; an empty string is still written.
        /// </summary>
        [JsonProperty("quantity_measure", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string QuantityMeasure { get; set; }

        [JsonProperty("group_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string GroupId { get; set; }

        [JsonProperty("group_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string GroupName { get; set; }

        /// <summary>
        /// Dropped only when null; an empty list is written as [].
        /// </summary>
        [JsonProperty("sub_items", NullValueHandling = NullValueHandling.Ignore)]
        public List<TransactionDataLineItemSubItem> SubItems { get; set; }

        [JsonProperty("PaymentType", ItemConverterType = typeof(StringEnumConverter))]
        public EnumPaymentTypes PaymentType { get; set; }

        /// <summary>
        /// PaymentType stays internal unless PluginHelpers.JsonIgnore is true.
        /// </summary>
        public bool ShouldSerializePaymentType() { return PluginHelpers.JsonIgnore; }
    }

    /// <summary>
    /// A component of an item, carrying its own quantity and VAT amount.
    /// </summary>
    public class TransactionDataLineItemSubItem
    {
        public TransactionDataLineItemSubItem() { }

        /// <summary>
        /// Has no JsonProperty, so if it is written it appears under the name FullSum. That happens
        /// only when ShouldSerializeFullSum returns true.
        /// </summary>
        public decimal FullSum { get; set; }

        public bool ShouldSerializeFullSum() { return PluginHelpers.JsonIgnore; }

        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// Json.NET does not enforce MaxLength; the 60-character limit applies only where data
        /// annotations are validated.
        /// </summary>
        [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [MaxLength(60)]
        public string Name { get; set; }

        [JsonProperty("quantity", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal Quantity { get; set; }

        [JsonProperty("amount_per_vat_id")]
        public DAmountsPerVatId AmountPerVatId { get; set; }

        /// <summary>
        /// Unlike the item-level field, this one has no ignore handling, so an unset measure is
        /// written as null unless the serializer settings drop nulls.
        /// </summary>
        [JsonProperty("quantity_measure")]
        public string QuantityMeasure { get; set; }

        [JsonProperty("group_id", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string GroupId { get; set; }

        [JsonProperty("group_name", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string GroupName { get; set; }
    }

    /// <summary>
    /// Security block that links the transaction to its id at the TSS.
    /// </summary>
    public class TransactionSecurity
    {
        [JsonProperty("tss_tx_id")]
        public Guid TssTxId { get; set; }
    }

    /// <summary>
    /// Result of a cash point closing as returned by the service: its state, an optional error, the
    /// export id range and the totals.
    /// </summary>
    public class DCashPointClosingResponse
    {
        [JsonProperty("closing_id")]
        public Guid ClosingId { get; set; }

        [JsonProperty("cash_point_closing_export_id")]
        public int CashPointClosingExportId { get; set; }

        [JsonProperty("state", ItemConverterType = typeof(StringEnumConverter))]
        public EnumCashPointClosingState State { get; set; }

        /// <summary>
        /// Absent when the closing has no error, and dropped again when this object is serialized
        /// with a null Error.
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
        public long ExportCreationDate { get; set; }

        [JsonProperty("full_amount")]
        public decimal FullAmount { get; set; }

        [JsonProperty("cash_amount")]
        public decimal CashAmount { get; set; }

        [JsonProperty("time_creation")]
        public long TimeCreation { get; set; }

        [JsonProperty("time_update")]
        public long TimeUpdate { get; set; }

        [JsonProperty("_type")]
        public string Type { get; set; }

        [JsonProperty("_env")]
        public string Env { get; set; }

        [JsonProperty("_version")]
        public string Version { get; set; }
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
}
