/*
 * Merges transaction amounts that share a key and holds fixed tax and client settings for the cash
 * register service. The two merge helpers parse each amount string with the invariant culture, sum
 * the amounts per VAT rate or per payment type, and return one entry per key. The static tables
 * map VAT rate kinds to percentages and percentages to letters, and list default tax items. The
 * client timeouts and the digit count are also static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.FiskalyService.RestClientV2;





namespace Brarovo.Front.Api.FiskalyService
{

  partial class FiskalyService : ICashRegister, IDevice
  {
    #region Utility

    /// <summary>
    /// Sums amounts that share a VAT rate. For example, "1.50" and "2.25" under Normal become one
    /// Normal entry of 3.75. An amount string that is not numeric makes decimal.Parse throw.
    /// </summary>
    private List<Transaction.AmountPerVat> CompressVats(List<Transaction.AmountPerVat> taxesList)
    {
      Dictionary<Transaction.VatRate, decimal> vatAdjusted = new Dictionary<Transaction.VatRate, decimal>();

      foreach (Transaction.AmountPerVat apv in taxesList)
      {
        if (vatAdjusted.ContainsKey(apv.VatRate))
        {
          vatAdjusted[apv.VatRate] += decimal.Parse(apv.Amount, CultureInfo.InvariantCulture);
        } else {
          vatAdjusted.Add(apv.VatRate, decimal.Parse(apv.Amount, CultureInfo.InvariantCulture));
        }
      }

      List<Transaction.AmountPerVat> apvs = new List<Transaction.AmountPerVat>();
      apvs.AddRange(
          vatAdjusted.Select(pair => new Transaction.AmountPerVat(pair.Key, pair.Value))
      );
      return apvs;
    }

    private List<Transaction.AmountPerPayment> CompressPayments(List<Transaction.AmountPerPayment> paymentsList)
    {
      //key: payment type value: money/payment name
      Dictionary<Transaction.PaymentType, (decimal, string)> paymentsCompressed = new Dictionary<Transaction.PaymentType, (decimal, string)>();

      foreach (Transaction.AmountPerPayment apv in paymentsList)
      {
        // Zero amounts are skipped before grouping, so a payment type whose amounts are all zero
        // gets no entry, unlike in CompressVats.
        if (decimal.Parse(apv.Amount, CultureInfo.InvariantCulture) == 0.0m) continue;
        if (paymentsCompressed.ContainsKey(apv.Type))
        {
          // The name stored with the first nonzero entry of a type is kept, and names on later
          // entries of that type are ignored.
          paymentsCompressed[apv.Type] = (paymentsCompressed[apv.Type].Item1 + decimal.Parse(apv.Amount, CultureInfo.InvariantCulture), paymentsCompressed[apv.Type].Item2);
        } else {
          paymentsCompressed.Add(apv.Type, (decimal.Parse(apv.Amount, CultureInfo.InvariantCulture), apv.PaymentName));
        }
      }

      List<Transaction.AmountPerPayment> apvs = new List<Transaction.AmountPerPayment>();
      apvs.AddRange(
          paymentsCompressed.Select(pair => new Transaction.AmountPerPayment(pair.Key, pair.Value.Item1, pair.Value.Item2))
      );
      return apvs;
    }
    #endregion

    /// <summary>
    /// Every percentage here is a key of predefinedVatLetters, so each rate kind can be turned into
    /// a letter, e.g. Reduced1 gives 7, which gives "B".
    /// </summary>
    public static readonly Dictionary<Transaction.VatRate, decimal> predefinedVatRates = new Dictionary<Transaction.VatRate, decimal>() {
      { Transaction.VatRate.Normal, 19 },
      { Transaction.VatRate.Reduced1, 7 },
      { Transaction.VatRate.Null, 0 }
    };

    public static readonly Dictionary<decimal, string> predefinedVatLetters = new Dictionary<decimal, string>() {
      { 19, "A" },
      { 7, "B" },
      { 0, "E" }
    };

    class Terminal
    {
      public Guid Id { get; set; }
    }

    /// <summary>
    /// This field is neither readonly nor per instance, so any assignment to it affects every user
    /// of the configuration.
    /// </summary>
    public static ClientConfiguration fiskalyConfiguration = new ClientConfiguration {
      ClientTimeout = 120 * 1000,
      SmaersTimeout = 120 * 1000
    };

    public static readonly List<FiscalRegisterTaxItem> DefaultTaxItems =
      new List<FiscalRegisterTaxItem>
      {
          new FiscalRegisterTaxItem("1", true, false, 19, "Vat 19"),
          new FiscalRegisterTaxItem("2", true, false, 7, "Vat 7"),
          new FiscalRegisterTaxItem("5", true, false, 0, "Vat 0")
      };

    /// <summary>
    /// It is static and not readonly, so changing it affects every instance.
    /// </summary>
    internal static int DigitsAfterComma = 5;
  }
}
