/*
 * Maps the VAT data of a receipt task onto the transaction model's rate categories, and merges
 * per-rate and per-payment amounts. RecoverTaxId first tries to resolve a rate through a sale's
 * TaxId and DefaultTaxItems, then falls back to looking the percentage up in predefinedVatRates,
 * so both tables must hold the same percentages. CompressVats and CompressPayments parse the
 * amount strings with the invariant culture and sum them per rate or per payment type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Timers;
using System.Windows;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using Brarovo.Front.Api.FiskalyService.Resources;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Brarovo.Front.Api.UI;
using System.Windows.Input;
using Microsoft.Win32;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage;

namespace Brarovo.Front.Api.FiskalyService
{
    /// <summary>
    /// Плагин фискального регистратора, работающий с облачной фискальной кассой https://fiskaly.com/ . 
    /// В UI Front-office под него желательно выделить отдельный регистратор.
    /// </summary>
    internal partial class FiskalyService : ICashRegister
    {
        /// <summary>
        /// Resolves the rate category for a sum from its percentage, and the task must be a
        /// BillTask. Example: taxPercent 7 with a sale whose Vat is 7 and whose TaxId is "2" maps
        /// through DefaultTaxItems to 7.0m, and from there to Reduced1.
        /// </summary>
        private Transaction.AmountPerVat RecoverTaxId(ChequeTask task, decimal? taxPercent, decimal sum)
        {
            string taxId = null;
            // When several sales share the percentage, only the first matching sale supplies the
            // TaxId.
            if (((BillTask)task).Sales.Any(sale => sale.Vat == taxPercent))
            {
                taxId = ((BillTask)task).Sales.First(sale => sale.Vat == taxPercent).TaxId;
            }

            Transaction.VatRate vatRate;
            if (!string.IsNullOrWhiteSpace(taxId))
            {
                // Single throws if the TaxId is not in DefaultTaxItems, or if its percentage is
                // not in predefinedVatRates.
                decimal mappedTaxPercent = DefaultTaxItems.Single(item => item.TaxId == taxId).TaxPercent;
                vatRate = predefinedVatRates.Single(pair => pair.Value == mappedTaxPercent).Key;
            }
            else if (predefinedVatRates.ContainsValue(taxPercent ?? 0))
            {
                // With no usable TaxId, a null percentage is treated as 0 and resolves to
                // VatRate.Null.
                vatRate = predefinedVatRates.Single(pair => pair.Value == (taxPercent ?? 0)).Key;
            }
            else
            {
                // Logs the unmatched percentage and TaxId before throwing, so the failing values
                // are recorded.
                PluginContext.Log.Error($"DoCheque unknown VAT: {taxPercent}, TaxId: {taxId}");
                throw new Exception(string.Format(Language.ErrorUnknownVat, taxPercent));
            }

            return new Transaction.AmountPerVat(vatRate, sum);
        }

        /// <summary>
        /// Percentages for each rate category. The values must stay distinct, because RecoverTaxId
        /// looks them up by value with Single.
        /// </summary>
        public static readonly Dictionary<Transaction.VatRate, decimal> predefinedVatRates = new
            Dictionary<Transaction.VatRate, decimal>
            {
                {Transaction.VatRate.Normal, 19},
                {Transaction.VatRate.Reduced1, 7},
                {Transaction.VatRate.Null, 0},
            };

        public static readonly Dictionary<decimal, string> predefinedVatLetters = new Dictionary<decimal, string>
        {
            { 19, "A" },
            { 7, "B" },
            { 0, "E" }
        };

        public static ClientConfiguration fiskalyConfiguration = new ClientConfiguration()
        {
            ClientTimeout = 120000,
            SmaersTimeout = 120000
        };

        /// <summary>
        /// Every percentage listed here must also appear in predefinedVatRates, because
        /// RecoverTaxId goes from a TaxId to its percentage and then looks that percentage up
        /// there.
        /// </summary>
        public static readonly List<FiscalRegisterTaxItem> DefaultTaxItems = new List<FiscalRegisterTaxItem>
        {
            new FiscalRegisterTaxItem("1", true, false, 19.0m, "Vat 19"),
            new FiscalRegisterTaxItem("2", true, false, 7.0m,  "Vat 7"),
            new FiscalRegisterTaxItem("5", true, false, 0.0m,  "Vat 0")
        };

        private class Terminal
        {
            public Guid Id { get; set; }
        }

        internal static int DigitsAfterComma = 5;

        /// <summary>
        /// Example: Normal "10.00", Normal "5.50" and Reduced1 "3" give Normal 15.50 and Reduced1
        /// 3. Zero amounts are kept here, unlike in CompressPayments.
        /// </summary>
        private List<Transaction.AmountPerVat> CompressVats(List<Transaction.AmountPerVat> taxesList)
        {
            var taxDictionary = new Dictionary<Transaction.VatRate, decimal>();
            foreach (var tax in taxesList)
            {
                if(taxDictionary.ContainsKey(tax.VatRate))
                {
                    taxDictionary[tax.VatRate] += decimal.Parse(tax.Amount, CultureInfo.InvariantCulture);
                }
                else
                {
                    taxDictionary.Add(tax.VatRate, decimal.Parse(tax.Amount, CultureInfo.InvariantCulture));
                }
            }
            var result = new List<Transaction.AmountPerVat>();
            result.AddRange(taxDictionary.Select(pair => new Transaction.AmountPerVat(pair.Key, pair.Value)));
            return result;
        }

        private List<Transaction.AmountPerPayment> CompressPayments(List<Transaction.AmountPerPayment> paymentsList)
        {
            var paymentsDictionary = new Dictionary<Transaction.PaymentType, decimal>();
            foreach (var payment in paymentsList)
            {
                // Zero amounts are skipped before grouping, so a payment type that has only zero
                // entries produces no output. Non-zero entries that cancel out, such as 5 and -5,
                // still produce an entry of 0.
                if(decimal.Parse(payment.Amount, CultureInfo.InvariantCulture) != 0)
                {
                    if(paymentsDictionary.ContainsKey(payment.Type))
                    {
                        paymentsDictionary[payment.Type] += decimal.Parse(payment.Amount, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        paymentsDictionary.Add(payment.Type, decimal.Parse(payment.Amount, CultureInfo.InvariantCulture));
                    }
                }
            }
            var result = new List<Transaction.AmountPerPayment>();
            // Each merged payment is built with an empty string as its third argument.
            result.AddRange(paymentsDictionary.Select(pair => new Transaction.AmountPerPayment(pair.Key, pair.Value, string.Empty)));
            return result;
        }
    }
}
