/*
 * JSON models for a transaction (head, data and security) plus constructors that compute signed,
 * rounded VAT amounts for each line. The TransactionDataLine constructor creates one VAT bucket
 * from the line's own sum, then merges each sub-item's bucket into the entry with the same
 * VatDefinitionExportId or appends a new one. DeliveryType, DiscountSum and PaymentType use
 * Newtonsoft's ShouldSerialize convention, so they are written only when PluginHelpers.JsonIgnore
 * is true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    public class DTransaction
    {
        [JsonProperty("DeliveryType", ItemConverterType = typeof(StringEnumConverter))]
        public EnumDeliveryType DeliveryType { get; set; }

        /// <summary>
        /// Newtonsoft calls ShouldSerialize&lt;PropertyName&gt; before writing, so DeliveryType
        /// appears in the JSON only while the flag is true.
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
        public long Number { get; set; }

        [JsonProperty("timestamp_start")]
        public long TimestampStart { get; set; }

        /// <summary>
        /// Nullable, and with the default null handling a missing end time is written as null
        /// rather than omitted.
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

    public class DTransactionData
    {
        [JsonProperty("full_amount_incl_vat", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal FullAmountInclVat { get; set; }

        [JsonProperty("DiscountSum", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal DiscountSum { get; set; }

        /// <summary>
        /// Controls DiscountSum the same way, through the shared PluginHelpers.JsonIgnore flag.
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

    public class TransactionDataLine
    {
        public TransactionDataLine()
        {
        }

        /// <summary>
        /// isReturnGoods flips the sign of every amount and of the unit price, while Quantity stays
        /// positive. For sum 119, taxPercent 19, amount 2 and no return, the results are ExclVat
        /// 119/1.19 = 100, Vat 19, InclVat 119 and PricePerUnit 59.5. For a return, the amounts
        /// become -100, -19, -119 and the price -59.5. Each value is rounded on its own with
        /// banker's rounding to DigitsAfterComma, so ExclVat + Vat is not forced to equal InclVat.
        /// An amount of 0 throws DivideByZeroException.
        /// </summary>
        public TransactionDataLine(EnumBusinessCasesType businessCasesType,
            int vatId,
            string lineitemExportId,
            bool isReturnGoods,
            string name,
            string number,
            decimal sum,
            decimal amount,
            decimal taxPercent,
            string measuringName,
            List<TransactionDataLineItemSubItem> subItems,
            bool inhouse = true,
            EnumPaymentTypes paymentType = EnumPaymentTypes.Keine)
        {
            var isStorno = isReturnGoods ? -1 : 1;
            BusinessCase = new DBusinessCase
            {
                AmountsPerVatIds = new List<DAmountsPerVatId>
                {
                    new DAmountsPerVatId
                    {
                        ExclVat = Math.Round(isStorno * sum / (decimal.One + taxPercent / 100), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                        InclVat = Math.Round(isStorno * sum, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                        Vat = Math.Round(isStorno * (sum - sum / (decimal.One + taxPercent / 100)), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                        VatDefinitionExportId = vatId,
                        TaxPercent = taxPercent
                    }
                },
                Type = businessCasesType,
            };
            InHouse = inhouse;
            Text = name;
            LineitemExportId = lineitemExportId;
            Storno = isReturnGoods;
            Item = new TransactionDataLineItem
            {
                PricePerUnit = isStorno * Math.Round(sum / amount, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                Number = number,
                Quantity = amount,
                PaymentType = paymentType
            };
            // With no measure name, QuantityMeasure stays null and DefaultValueHandling.Ignore
            // leaves it out of the JSON.
            if (!string.IsNullOrEmpty(measuringName))
            {
                Item.QuantityMeasure = measuringName;
            }
            // A null or empty list leaves SubItems null, so the sub_items field is omitted.
            if (subItems != null && subItems.Any())
            {
                Item.SubItems = subItems;
                // Each sub-item must have AmountPerVatId set, as its parameterized constructor
                // does; a null one throws here. The sub-item's own isReturnGoods, not the line's,
                // decides the sign of its amounts.
                foreach (var item in subItems.Select(sub => sub.AmountPerVatId).Where(nz => !nz.Equals(0)))
                {
                    // Buckets are matched by VatDefinitionExportId. Take a line bucket for id 1 at
                    // 119, and a sub-item for id 1 with InclVat 11.90 at 19%: the bucket becomes
                    // InclVat 130.90, ExclVat 110.00, Vat 20.90. A sub-item with a different id
                    // adds a separate bucket.
                    var findVatId = BusinessCase.AmountsPerVatIds.FirstOrDefault(av => av.VatDefinitionExportId.Equals(item.VatDefinitionExportId));
                    if (findVatId == null)
                    {
                        BusinessCase.AmountsPerVatIds.Add(new DAmountsPerVatId
                        {
                            InclVat = Math.Round(item.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                            ExclVat = Math.Round(item.InclVat / (decimal.One + item.TaxPercent / 100), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                            Vat = Math.Round(item.InclVat - item.InclVat / (decimal.One + item.TaxPercent / 100), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                            VatDefinitionExportId = item.VatDefinitionExportId
                        });
                    }
                    else
                    {
                        findVatId.InclVat += Math.Round(item.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                        // ExclVat and Vat are recomputed from the sub-item's rounded InclVat and
                        // its TaxPercent rather than copied, then added to the running totals.
                        findVatId.ExclVat += Math.Round(item.InclVat / (decimal.One + item.TaxPercent / 100), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                        findVatId.Vat += Math.Round(item.InclVat - item.InclVat / (decimal.One + item.TaxPercent / 100), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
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

    public class TransactionDataLineItem
    {
        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("quantity", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal Quantity { get; set; }

        [JsonProperty("price_per_unit", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal PricePerUnit { get; set; }

        [JsonProperty("quantity_measure", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string QuantityMeasure { get; set; }

        [JsonProperty("group_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string GroupId { get; set; }

        [JsonProperty("group_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string GroupName { get; set; }

        /// <summary>
        /// Null sub-item lists are dropped from the output instead of being written as null.
        /// </summary>
        [JsonProperty("sub_items", NullValueHandling = NullValueHandling.Ignore)]
        public List<TransactionDataLineItemSubItem> SubItems { get; set; }

        [JsonProperty("PaymentType", ItemConverterType = typeof(StringEnumConverter))]
        public EnumPaymentTypes PaymentType { get; set; }

        /// <summary>
        /// PaymentType is serialized only while PluginHelpers.JsonIgnore is true, like the other
        /// flagged fields.
        /// </summary>
        public bool ShouldSerializePaymentType()
        {
            return PluginHelpers.JsonIgnore;
        }
    }

    public class TransactionDataLineItemSubItem
    {
        public TransactionDataLineItemSubItem()
        {
        }

        /// <summary>
        /// Uses the same signed, independently rounded VAT split as a line, but computes no unit
        /// price. With sum 11.90, taxPercent 19 and a return, the amounts are ExclVat -10.00, Vat
        /// -1.90, InclVat -11.90.
        /// </summary>
        public TransactionDataLineItemSubItem(int vatId, bool isReturnGoods, string name, string number, decimal sum,
            decimal amount, decimal taxPercent, string measuringName)
        {
            var isStorno = isReturnGoods ? -1 : 1;

            AmountPerVatId = new DAmountsPerVatId
            {
                ExclVat = Math.Round(isStorno * sum / (decimal.One + taxPercent / 100), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                Vat = Math.Round(isStorno * (sum - sum / (decimal.One + taxPercent / 100)), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                InclVat = Math.Round(isStorno * sum, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                VatDefinitionExportId = vatId,
                TaxPercent = taxPercent
            };
            Name = name;
            Number = number;
            Quantity = amount;
            QuantityMeasure = measuringName;
        }

        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// MaxLength is a DataAnnotations attribute and Newtonsoft does not check it, so a longer
        /// name is still serialized unless a validator runs first.
        /// </summary>
        [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [MaxLength(60)]
        public string Name { get; set; }

        [JsonProperty("quantity", ItemConverterType = typeof(DecimalFormatConverter))]
        public decimal Quantity { get; set; }

        [JsonProperty("amount_per_vat_id")]
        public DAmountsPerVatId AmountPerVatId { get; set; }

        /// <summary>
        /// Unlike the line item's measure, this field has no ignore setting, so a null measure is
        /// written as null.
        /// </summary>
        [JsonProperty("quantity_measure")]
        public string QuantityMeasure { get; set; }

        [JsonProperty("group_id", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string GroupId { get; set; }

        [JsonProperty("group_name", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string GroupName { get; set; }
    }

    public class TransactionSecurity
    {
        [JsonProperty("tss_tx_id")]
        public Guid TssTxId { get; set; }
    }
}
