/*
 * Builds the JSON body for an electronic receipt request from an order and a transaction record.
 * The EReceiptRequestData constructor reads the totals and applied discounts from the IOrder, and
 * the payment types, VAT breakdown and lines from the DTransaction. It hands each element to the
 * small DTO classes below, whose constructors turn decimals into two-decimal invariant strings
 * through Str2. JsonProperty maps each property to a snake_case key, and several optional fields
 * are left out of the output when null. EReceiptRequestHead carries the receipt id, number,
 * cashier and timestamp apart from the body.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brarovo.Front.Api.FiskalyService.Dto
{
    public class EReceiptRequestData
    {
        /// <summary>
        /// Neither constructor changes this default, so every body built here says EUR unless a
        /// caller overwrites it.
        /// </summary>
        [JsonProperty("currency")]
        public string Currency { get; set; } = "EUR";

        /// <summary>
        /// Stays null, and so is left out of the JSON, when the order has no applied discounts.
        /// </summary>
        [JsonProperty("discounts", NullValueHandling = NullValueHandling.Ignore)]
        public List<EReceiptRequestDataDiscount> Discounts { get; set; }

        [JsonProperty("full_amount_incl_vat")]
        public string FullAmountInclVat { get; set; }

        [JsonProperty("full_amount_incl_vat_before_discount", NullValueHandling = NullValueHandling.Ignore)]
        public string FullAmountInclVatBeforeDiscount { get; set; }

        [JsonProperty("lines")]
        public List<EReceiptRequestDataLine> Lines { get; set; }

        [JsonProperty("payment_types")]
        public List<EReceiptRequestDataPaymentType> PaymentTypes { get; set; }

        /// <summary>
        /// No constructor here sets this, so it is omitted from the JSON unless a caller assigns
        /// it.
        /// </summary>
        [JsonProperty("total_discount_value", NullValueHandling = NullValueHandling.Ignore)]
        public string TotalDiscountValue { get; set; }

        [JsonProperty("vat_amounts")]
        public List<EReceiptRequestDataVatAmount> VatAmounts { get; set; }

        public EReceiptRequestData()
        {
            
        }

        /// <summary>
        /// Needs order, dTransaction and dTransaction.Data to be non-null. PaymentTypes, VatAmounts
        /// and Lines always end up as lists, empty if the source has none, so they serialize as []
        /// rather than being dropped.
        /// </summary>
        public EReceiptRequestData(IOrder order, DTransaction dTransaction) : this()
        {
            // Str2 rounds both totals, e.g. 12.345m becomes "12.35".
            this.FullAmountInclVat = order.ResultSum.Str2();
            this.FullAmountInclVatBeforeDiscount = order.FullSum.Str2();

            this.PaymentTypes = new List<EReceiptRequestDataPaymentType>();
            if (dTransaction.Data.PaymentTypes != null && dTransaction.Data.PaymentTypes.Any())
            {
                foreach (var item in dTransaction.Data.PaymentTypes)
                {
                    // Only Bar and Kreditkarte get their own codes; every other payment type
                    // becomes "OTHER".
                    var typeBrarovo = "OTHER";
                    switch (item.Type)
                    {
                        case EnumPaymentTypes.Bar:
                            typeBrarovo = "CASH";
                            break;
                        case EnumPaymentTypes.Kreditkarte:
                            typeBrarovo = "CARD";
                            break;
                    }

                    // Change is passed as 0 and so serializes as "0.00"; item.Name goes to
                    // display_name and the mapped code to name.
                    this.PaymentTypes.Add(new EReceiptRequestDataPaymentType(item.Amount, 0, item.Name, typeBrarovo));
                }
            }

            if (order.AppliedDiscounts != null && order.AppliedDiscounts.Any())
            {
                this.Discounts = new List<EReceiptRequestDataDiscount>();

                // Sorting by discount type name fixes the output order; sortOrder is null, so
                // sort_order is omitted for each discount.
                order.AppliedDiscounts.OrderBy(d=>d.Discount.DiscountType.Name).ToList().ForEach(discountItem =>
                {
                    this.Discounts.Add(new EReceiptRequestDataDiscount(discountItem.DiscountSum, discountItem.Discount.DiscountType.Name, null));
                });
            }

            this.VatAmounts = new List<EReceiptRequestDataVatAmount>();
            if (dTransaction.Data.AmountsPerVatIds != null && dTransaction.Data.AmountsPerVatIds.Any())
            {
                dTransaction.Data.AmountsPerVatIds.ForEach(vatItem =>
                {
                    this.VatAmounts.Add(new EReceiptRequestDataVatAmount(vatItem.ExclVat, vatItem.InclVat, vatItem.TaxPercent, vatItem.Vat));
                });
            }

            // Each line's sub-items are added right after their parent, so a line with two
            // sub-items gives three consecutive entries; line.Item must be non-null for the
            // SubItems check.
            this.Lines = new List<EReceiptRequestDataLine>();
            if (dTransaction.Data.Lines != null && dTransaction.Data.Lines.Any())
            {
                dTransaction.Data.Lines.ForEach(line =>
                {
                    this.Lines.Add(new EReceiptRequestDataLine(line));

                    if (line.Item.SubItems != null && line.Item.SubItems.Any())
                    {
                        line.Item.SubItems.ForEach(subLine =>
                        {
                            this.Lines.Add(new EReceiptRequestDataLine(subLine));
                        });
                    }
                });
            }
        }
    }

    public class EReceiptRequestDataLine
    {
        [JsonProperty("additional_text", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> AdditionalText { get; set; }

        [JsonProperty("item")]
        public EReceiptRequestDataLineItem Item { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("vat_amounts", NullValueHandling = NullValueHandling.Ignore)]
        public List<EReceiptRequestDataVatAmount> VatAmounts { get; set; }

        [JsonProperty("sort_order", NullValueHandling = NullValueHandling.Ignore)]
        public int? SortOrder { get; set; }

        public EReceiptRequestDataLine()
        {
            
        }

        /// <summary>
        /// Price per unit is derived as FullSum / Quantity, e.g. 6 and 3 give "2.00"; a Quantity of
        /// 0 throws DivideByZeroException. AmountPerVatId must be non-null, since it always yields
        /// exactly one VAT entry.
        /// </summary>
        public EReceiptRequestDataLine(TransactionDataLineItemSubItem line) : this()
        {
            Text = line.Name;
            Item = new EReceiptRequestDataLineItem(line.FullSum, line.Number, line.FullSum / line.Quantity, line.Quantity, line.QuantityMeasure, null);
            VatAmounts = new List<EReceiptRequestDataVatAmount>
            {
                new EReceiptRequestDataVatAmount(line.AmountPerVatId.ExclVat, line.AmountPerVatId.InclVat, line.AmountPerVatId.TaxPercent, line.AmountPerVatId.Vat)
            };
        }

        /// <summary>
        /// The full amount is computed as PricePerUnit * Quantity, e.g. 2.50 × 3 gives "7.50".
        /// VatAmounts stays null, and is omitted, when the business case has no VAT entries.
        /// </summary>
        public EReceiptRequestDataLine(TransactionDataLine line) : this()
        {
            Text = line.Text;
            Item = new EReceiptRequestDataLineItem(line.Item.PricePerUnit * line.Item.Quantity, line.Item.Number, line.Item.PricePerUnit, line.Item.Quantity, line.Item.QuantityMeasure, null);
            if (line.BusinessCase.AmountsPerVatIds != null && line.BusinessCase.AmountsPerVatIds.Any())
            {
                VatAmounts = new List<EReceiptRequestDataVatAmount>();
                line.BusinessCase.AmountsPerVatIds.ForEach(vatItem =>
                {
                    VatAmounts.Add(new EReceiptRequestDataVatAmount(vatItem.ExclVat, vatItem.InclVat, vatItem.TaxPercent, vatItem.Vat));
                });
            }
        }
    }

    /// <summary>
    /// Quantity also goes through Str2, so 1 becomes "1.00" and 0.125 becomes "0.13".
    /// </summary>
    public class EReceiptRequestDataLineItem
    {
        [JsonProperty("full_amount")]
        public string FullAmount { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("price_per_unit")]
        public string PricePerUnit { get; set; }

        [JsonProperty("quantity")]
        public string Quantity { get; set; }

        [JsonProperty("quantity_measure")]
        public string QuantityMeasure { get; set; }

        [JsonProperty("sort_order", NullValueHandling = NullValueHandling.Ignore)]
        public int? SortOrder { get; set; }

        public EReceiptRequestDataLineItem()
        {
        }

        public EReceiptRequestDataLineItem(decimal fullAmount, string number, decimal pricePerUnit, decimal quantity, string quantityMeasure, int? sortOrder = null)
        {
            FullAmount = fullAmount.Str2();
            Number = number;
            PricePerUnit = pricePerUnit.Str2();
            Quantity = quantity.Str2();
            QuantityMeasure = quantityMeasure;
            SortOrder = sortOrder;
        }
    }

    /// <summary>
    /// Each field is dropped from the JSON when null, but the decimal constructor always fills all
    /// four.
    /// </summary>
    public class EReceiptRequestDataVatAmount
    {
        [JsonProperty("excl_vat", NullValueHandling = NullValueHandling.Ignore)]
        public string ExclVat { get; set; }

        [JsonProperty("incl_vat", NullValueHandling = NullValueHandling.Ignore)]
        public string InclVat { get; set; }

        [JsonProperty("percentage", NullValueHandling = NullValueHandling.Ignore)]
        public string Percentage { get; set; }

        [JsonProperty("vat", NullValueHandling = NullValueHandling.Ignore)]
        public string Vat { get; set; }

        public EReceiptRequestDataVatAmount()
        {
        }

        /// <summary>
        /// Percentage is formatted like the amounts, so 19 becomes "19.00".
        /// </summary>
        public EReceiptRequestDataVatAmount(decimal exclVat, decimal inclVat, decimal percentage, decimal vat) : this()
        {
            ExclVat = exclVat.Str2();
            InclVat = inclVat.Str2();
            Percentage = percentage.Str2();
            Vat = vat.Str2();
        }
    }

    /// <summary>
    /// Amounts are strings in Str2 format, not JSON numbers.
    /// </summary>
    public class EReceiptRequestDataPaymentType
    {
        [JsonProperty("amount")]
        public string Amount { get; set; }

        [JsonProperty("change")]
        public string Change { get; set; }

        [JsonProperty("display_name")]
        public string DisplayName { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("sort_order", NullValueHandling = NullValueHandling.Ignore)]
        public int? SortOrder { get; set; }

        public EReceiptRequestDataPaymentType()
        {
             
        }

        public EReceiptRequestDataPaymentType(decimal amount, decimal change, string displayName, string name) : this()
        {
            Amount = amount.Str2();
            Change = change.Str2();
            DisplayName = displayName;
            Name = name;
        }
    }

    public class EReceiptRequestDataDiscount
    {
        [JsonProperty("discount_value")]
        public string DiscountValue { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("sort_order", NullValueHandling = NullValueHandling.Ignore)]
        public int? SortOrder { get; set; }

        public EReceiptRequestDataDiscount()
        {
        }

        /// <summary>
        /// Callers here pass null for sortOrder, so sort_order is omitted.
        /// </summary>
        public EReceiptRequestDataDiscount(decimal discountSum, string name, int? sortOrder = null) : this()
        {
            DiscountValue = discountSum.Str2();
            Name = name;
            SortOrder = sortOrder;
        }
    }

    /// <summary>
    /// Cash register and store number are not set by either constructor and are omitted unless
    /// assigned.
    /// </summary>
    public class EReceiptRequestHead
    {
        [JsonProperty("_id")]
        public string Id { get; set; }

        [JsonProperty("cash_register_number", NullValueHandling = NullValueHandling.Ignore)]
        public string CashRegisterNumber { get; set; }

        [JsonProperty("cashier_name", NullValueHandling = NullValueHandling.Ignore)]
        public string CashierName { get; set; }

        [JsonProperty("date")]
        public long Date { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("store_number", NullValueHandling = NullValueHandling.Ignore)]
        public string StoreNumber { get; set; }

        public EReceiptRequestHead()
        {
        }

        /// <summary>
        /// TimestampEnd is nullable, and .Value throws InvalidOperationException when it is empty;
        /// Head.User must be non-null for the cashier name.
        /// </summary>
        public EReceiptRequestHead(DTransaction transaction)
        {
            Id = $"{transaction.Head.TxId}";
            Date = transaction.Head.TimestampEnd.Value;
            Number = $"{transaction.Head.Number}";
            CashierName = transaction.Head.User.Name;
        }
    }

    /// <summary>
    /// Shared formatting helper for every monetary and quantity string in these DTOs.
    /// </summary>
    internal static class ERecieptExtensions
    {
        /// <summary>
        /// Rounds to two places with midpoints away from zero, then formats with the invariant
        /// culture, so the separator is always "." whatever the machine locale: 2.005 gives "2.01",
        /// -2.005 gives "-2.01", and 3 gives "3.00".
        /// </summary>
        public static string Str2(this decimal dec)
        {
            return decimal.Round(dec, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
