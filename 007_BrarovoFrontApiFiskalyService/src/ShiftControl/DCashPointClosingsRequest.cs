/*
 * Describes the JSON body of a cash point closing request, with Newtonsoft attributes mapping each
 * property to a snake_case name. A request nests a head, a cash statement and transactions. The
 * cash statement holds business cases with amounts per VAT id, plus a payment with cash totals,
 * amounts by currency and payment types. ShouldSerialize methods tied to PluginHelpers.JsonIgnore
 * decide whether the tax percent and the printable payment types are written. Members marked
 * JsonIgnore are never written.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    public class DCashPointClosingsRequest
    {
        [JsonProperty("client_id")] public Guid ClientId { get; set; }

        [JsonProperty("cash_point_closing_export_id")]
        public int CashPointClosingExportId { get; set; }

        [JsonProperty("head")] public DHead Head { get; set; }

        [JsonProperty("cash_statement")] public DCashStatement CashStatement { get; set; }

        [JsonProperty("transactions")] public List<DTransaction> Transactions { get; set; }

        [JsonProperty("sign_api_version")] public int SignApiVersion { get; set; }
    }

    public class DHead
    {
        [JsonProperty("export_creation_date")] public long ExportCreationDate { get; set; }

        [JsonProperty("first_transaction_export_id")]
        public string FirstTransactionExportId { get; set; }

        [JsonProperty("last_transaction_export_id")]
        public string LastTransactionExportId { get; set; }

        [JsonProperty("business_date")] public string BusinessDate { get; set; }
    }

    public class DCashStatement
    {
        [JsonProperty("business_cases")] public List<DBusinessCase> BusinessCases { get; set; }

        [JsonProperty("payment")] public DPayment Payment { get; set; }
    }

    public class DBusinessCase
    {
        [JsonProperty("type", ItemConverterType = typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public EnumBusinessCasesType Type { get; set; }

        [JsonProperty("amounts_per_vat_id")] public List<DAmountsPerVatId> AmountsPerVatIds { get; set; }

        /// <summary>
        /// A null name is left out of the JSON.
        /// </summary>
        [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>
        /// DefaultValueHandling.Ignore leaves the id out while it is Guid.Empty, the default for a
        /// Guid.
        /// </summary>
        [JsonProperty("purchaser_agency_id", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public Guid PurchaserAgencyId { get; set; }
    }

    public class DAmountsPerVatId
    {
        [JsonProperty("vat_definition_export_id")]
        public long VatDefinitionExportId { get; set; }

        [JsonProperty("incl_vat", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal InclVat { get; set; }

        [JsonProperty("excl_vat", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal ExclVat { get; set; }

        [JsonProperty("vat", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal Vat { get; set; }

        [JsonProperty("TaxPercent", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal TaxPercent { get; set; }

        /// <summary>
        /// Newtonsoft calls ShouldSerialize plus the property name, so TaxPercent is written only
        /// while PluginHelpers.JsonIgnore is true.
        /// </summary>
        public bool ShouldSerializeTaxPercent()
        {
            return PluginHelpers.JsonIgnore;
        }
    }

    public class DPayment
    {
        [JsonProperty("full_amount", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal FullAmount { get; set; }

        [JsonProperty("cash_amount", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal CashAmount { get; set; }

        /// <summary>
        /// JsonIgnore keeps this count out of the payload.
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
        /// Uses the same switch as TaxPercent: payment_types_to_print appears only while
        /// PluginHelpers.JsonIgnore is true.
        /// </summary>
        public bool ShouldSerializePaymentTypesToPrint()
        {
            return PluginHelpers.JsonIgnore;
        }
    }

    public class DCashAmountsByCurrency
    {
        private const string DefaultCurrency = "EUR";

        /// <summary>
        /// Include writes currency_code even when it equals "EUR". The DefaultValue attribute does
        /// not assign the property, so an unset code is written as null.
        /// </summary>
        [JsonProperty("currency_code", DefaultValueHandling = DefaultValueHandling.Include)]
        [System.ComponentModel.DefaultValue(DefaultCurrency)]
        public string CurrencyCode { get; set; }

        [JsonProperty("amount", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Inherits currency_code and amount, so each payment type entry carries those next to type,
    /// name and foreign_amount.
    /// </summary>
    public class DPaymentType : DCashAmountsByCurrency
    {
        [JsonProperty("type", ItemConverterType = typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public EnumPaymentTypes Type { get; set; }

        [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>
        /// Left out while null. A value of zero is still written, because the default of a nullable
        /// decimal is null.
        /// </summary>
        [JsonProperty("foreign_amount", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal? ForeignAmount { get; set; }

        [JsonIgnore]
        public int PaymentCount;
    }
}
