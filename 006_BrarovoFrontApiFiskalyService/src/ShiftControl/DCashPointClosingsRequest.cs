/*
 * Data shapes for a cash point closing request, serialized with Newtonsoft.Json under the names in
 * the attributes and nested as request, head, cash statement (business cases with per-VAT amounts,
 * plus payment) and transactions. DecimalFormatConverter is a write-only converter that prints
 * decimals as raw invariant numbers with five fractional digits. DAmountsPerVatId.FromSum turns
 * one gross sum into rounded gross, net and VAT amounts. MergeInto folds such an entry into a list
 * keyed by VatDefinitionExportId, so amounts for the same VAT definition accumulate in a single
 * entry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
	public class DecimalFormatConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(Decimal);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			// Writes the number unquoted, with exactly five decimals and a dot separator, e.g.
			// 12.5m as 12.50000 and 3m as 3.00000.
			writer.WriteRawValue(FormattableString.Invariant($"{value:0.00000}"));
		}

		/// <summary>
		/// With CanRead false, Newtonsoft reads decimals itself and does not call ReadJson;
		/// ReadJson throws if it is reached anyway.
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

		/// <summary>
		/// Omitted when null, as is PurchaserAgencyId below when it equals Guid.Empty, so unset
		/// optional fields are left out of the JSON.
		/// </summary>
		[JsonProperty("name", NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Name { get; set; }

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
		/// Follows Newtonsoft's ShouldSerialize convention: TaxPercent is written only while
		/// PluginHelpers.JsonIgnore is true. It is still always filled, because MergeInto needs it
		/// to split amounts.
		/// </summary>
		public bool ShouldSerializeTaxPercent() { return PluginHelpers.JsonIgnore; }

		/// <summary>
		/// k makes return goods negative. With sum 119 and taxPercent 19, taxFactor is 1.19, giving
		/// InclVat 119, ExclVat 100 and Vat 19; as a return these are -119, -100 and -19. Each
		/// field is rounded separately to DigitsAfterComma places with banker's rounding, so
		/// ExclVat plus Vat can differ from InclVat in the last digit.
		/// </summary>
		public static DAmountsPerVatId FromSum(int vatId, decimal sum, decimal taxPercent, bool isReturnGoods)
		{
			var k = isReturnGoods ? -1 : 1;
			var amount = k * sum;

			var taxFactor = decimal.One + taxPercent / new decimal(100);

			return new DAmountsPerVatId
			{
				VatDefinitionExportId = vatId,
				TaxPercent = taxPercent,
				InclVat = decimal.Round(amount, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
				ExclVat = decimal.Round(amount / taxFactor, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
				Vat = decimal.Round(amount - (amount / taxFactor), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven)
			};
		}

		/// <summary>
		/// Net and VAT are recomputed from this entry's InclVat and TaxPercent, not taken from its
		/// own ExclVat and Vat. A target entry with the same VatDefinitionExportId is increased in
		/// place and keeps its TaxPercent; otherwise a new copy is added, so this instance itself
		/// never goes into the list. For example, 119 at 19% merged into an entry of 238/200/38
		/// gives 357/300/57.
		/// </summary>
		public void MergeInto(IList<DAmountsPerVatId> target)
		{
			var taxFactor = decimal.One + TaxPercent / new decimal(100);
			var newInclVat = decimal.Round(InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
			var newExclVat = decimal.Round(InclVat / taxFactor, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
			var newVat = decimal.Round(InclVat - (InclVat / taxFactor), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);

			var item = target.FirstOrDefault(v => v.VatDefinitionExportId == this.VatDefinitionExportId);
			if (item == null)
			{
				target.Add(new DAmountsPerVatId
				{
					VatDefinitionExportId = this.VatDefinitionExportId,
					TaxPercent = this.TaxPercent,
					InclVat = newInclVat,
					ExclVat = newExclVat,
					Vat = newVat
				});

				return;
			}

			item.InclVat += newInclVat;
			item.ExclVat += newExclVat;
			item.Vat += newVat;
		}
	}
}
