/*
 * Describes the JSON body of a cash point closing export for Newtonsoft.Json: the request carries
 * a head, a cash statement and a transaction list. The cash statement splits into business cases
 * with amounts per VAT id and a payment breakdown by currency and payment type. JsonProperty names
 * give the snake_case wire names, and some optional fields are dropped when null or default. A few
 * members are in-memory counts marked JsonIgnore, and two are written only when
 * PluginHelpers.JsonIgnore returns true, through ShouldSerialize methods. DecimalFormatConverter
 * offers write-only decimal output with five fixed places.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    /// <summary>
    /// Writes a decimal as a raw, unquoted JSON number with five decimal places in invariant
    /// culture, e.g. 12.5 becomes 12.50000 and 1.234567 becomes 1.23457.
    /// </summary>
    public class DecimalFormatConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(decimal);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteRawValue(FormattableString.Invariant($"{value:0.00000}"));
        }

        /// <summary>
        /// CanRead false tells Newtonsoft not to use this converter when reading, so ReadJson is
        /// not reached through normal deserialization.
        /// </summary>
        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    public class DCashPointClosingsRequest
    {
        [JsonProperty("client_id")]
        public Guid ClientId { get; set; }

        [JsonProperty("cash_point_closing_export_id")]
        public int CashPointClosingExportId { get; set; }

        [JsonProperty("head")]
        public DHead Head { get; set; }

        [JsonProperty("cash_statement")]
        public DCashStatement CashStatement { get; set; }

        [JsonProperty("transactions")]
        public List<DTransaction> Transactions { get; set; }

        [JsonProperty("sign_api_version")]
        public int SignApiVersion { get; set; }
    }

    public class DHead
    {
        [JsonProperty("export_creation_date")]
        public long ExportCreationDate { get; set; }

        [JsonProperty("first_transaction_export_id")]
        public string FirstTransactionExportId { get; set; }

        [JsonProperty("last_transaction_export_id")]
        public string LastTransactionExportId { get; set; }

        [JsonProperty("business_date")]
        public string BusinessDate { get; set; }
    }

    public class DCashStatement
    {
        [JsonProperty("business_cases")]
        public List<DBusinessCase> BusinessCases { get; set; }

        [JsonProperty("payment")]
        public DPayment Payment { get; set; }
    }

    public class DBusinessCase
    {
        [JsonProperty("type", ItemConverterType = typeof(StringEnumConverter))]
        public EnumBusinessCasesType Type { get; set; }

        [JsonProperty("amounts_per_vat_id")]
        public List<DAmountsPerVatId> AmountsPerVatIds { get; set; }

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>
        /// DefaultValueHandling.Ignore drops the field when it is Guid.Empty; NullValueHandling has
        /// no effect on a non-nullable Guid.
        /// </summary>
        [JsonProperty("purchaser_agency_id", NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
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
        /// Newtonsoft calls ShouldSerialize&lt;Property&gt; before writing, so TaxPercent appears
        /// in the JSON only when PluginHelpers.JsonIgnore returns true.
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
        /// Kept only in memory; JsonIgnore keeps it out of the request.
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
        /// Same switch as TaxPercent: payment_types_to_print is written only when
        /// PluginHelpers.JsonIgnore returns true.
        /// </summary>
        public bool ShouldSerializePaymentTypesToPrint()
        {
            return PluginHelpers.JsonIgnore;
        }

    }

    public class DCashAmountsByCurrency
    {
        private const string defaultCurrency = "EUR";

        /// <summary>
        /// Include writes currency_code even when it equals the declared EUR default; the
        /// DefaultValue attribute does not assign the property, so an unset code is written as
        /// null.
        /// </summary>
        [JsonProperty("currency_code", DefaultValueHandling = DefaultValueHandling.Include)]
        [DefaultValue(defaultCurrency)]
        public string CurrencyCode { get; set; }

        [JsonProperty("amount", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Inherits currency_code and amount, so each payment type carries its own currency and amount
    /// alongside its type and name.
    /// </summary>
    public class DPaymentType : DCashAmountsByCurrency
    {
        /// <summary>
        /// In-memory count, excluded from the JSON.
        /// </summary>
        [JsonIgnore]
        public int PaymentCount;

        [JsonProperty("type", ItemConverterType = typeof(StringEnumConverter))]
        public EnumPaymentTypes Type { get; set; }

        [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>
        /// Omitted from the JSON when null.
        /// </summary>
        [JsonProperty("foreign_amount", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore, ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal? ForeignAmount { get; set; }
    }
}
