/*
 * Lazily yields, in print order, the printer-markup XML elements of a German fiscal receipt: a
 * header, a table of sold items, the payments, a VAT breakdown and the TSE signature block. Item
 * VAT comes from the sale, the default tax items or the product lookup. The VAT table is built
 * from the caller's per-rate totals rather than from the items. Because this is an iterator,
 * nothing is read or logged until the caller enumerates the result. Each table is filled
 * completely before it is yielded. A null receiptData adds a leading notice, drops the TSE block
 * and writes an error log entry instead.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Payments;

namespace Brarovo.Front.Api.FiskalyService
{
	partial class FiskalyService : ICashRegister
	{
		static IEnumerable<XElement> GenerateReceiptDocElements(FiskalyUploader.TransactionFinishedResult receiptData, ChequeTask task, List<Transaction.AmountPerPayment> payments, List<Transaction.AmountPerVat> vats, int fontWidth)
		{
			// A null receiptData does not stop the receipt; only the notice here and the
			// TSE-specific lines further down depend on it.
			if (receiptData == null)
			{
				yield return new XElement("center", "Keine Verbindung zum TSE");
			}

			yield return new XElement("np");
			yield return new XElement("line", new XAttribute("symbols", "-"));

			if (!string.IsNullOrEmpty(task.TextBeforeCheque))
			{
				yield return new XElement("center", new XElement("f0", task.TextBeforeCheque), new XElement("np"));
			}

			yield return new XElement("pair", new XAttribute("left", "Datum:"), new XAttribute("right", DateTime.Now.ToString("dd.MM.yyyy")));
			yield return new XElement("pair", new XAttribute("left", "Zeit:"), new XAttribute("right", DateTime.Now.ToString("HH:mm")));
			// StandardName is the standard-time name of the local zone, so it does not change
			// during daylight saving time.
			yield return new XElement("pair", new XAttribute("left", "Zeitzone:"), new XAttribute("right", TimeZone.CurrentTimeZone.StandardName));

			// Offset added to the order number; it stays 0 when the LastCheque setting is not
			// defined, so the receipt number then equals the order number.
			int startTransactionNumber = 0;

			try
			{
				startTransactionNumber = FiskalyPlugin.pluginSettings.LastCheque;
			}
			catch (System.Configuration.SettingsPropertyNotFoundException)
			{

			}

			// E.g. LastCheque 1000 and order number 15 print "Beleg Nr.: 1015".
			yield return new XElement("pair", new XAttribute("left", "Beleg Nr.:"), new XAttribute("right", task.OrderNumber + startTransactionNumber));
			yield return new XElement("pair", new XAttribute("left", "Kassierer:"), new XAttribute("right", task.CashierName));
			if (receiptData != null)
			{
				yield return new XElement("center", "KassenID:" + receiptData.ClientId);
			}

			yield return new XElement("np");
			yield return new XElement("np");

			string orderStatus = "KASSENBELEG";

			// Cancellations and refunds get the same heading; if both flags are set, the result is
			// unchanged.
			if (task.IsCancellation)
			{
				orderStatus = "KASSENBELEG STORNO";
			}
			if (task.IsRefund)
			{
				orderStatus = "KASSENBELEG STORNO";
			}
			yield return new XElement("center", orderStatus);
			yield return new XElement("np");

			//Artikelname Anzahl Preis MWST
			yield return new XElement("center", "Bonpositionen");

			XElement resultingOrderTable = new XElement(
				"table",
				new XElement("columns",
					new XElement("column", new XAttribute("align", "left")),
					new XElement("column", new XAttribute("align", "center"), new XAttribute("width", 9)),
					new XElement("column", new XAttribute("align", "center"), new XAttribute("width", 9)),
					new XElement("column", new XAttribute("align", "center"), new XAttribute("width", 9))
				)
			);

			resultingOrderTable.Add(new XElement("cells",
				new XElement("ct", "Artikel"),
				new XElement("ct", "Anzahl"),
				new XElement("ct", "EUR"),
				new XElement("ct", "MwSt"),
				new XElement("linecell", new XAttribute("symbols", "-"))));

			// The header's cells element is the only one in the table, so every item row is
			// appended to it, four ct cells per row.
			var tableAppender = resultingOrderTable.Descendants("cells").LastOrDefault();

			foreach (var saleItem in task.Sales)
			{
				Decimal VatPercent = saleItem.Vat ?? 0;

				String measuringUnitName = string.Empty;
				// Product and tax lookups are skipped when GetPrepaymentId(0) returns a Guid; the
				// VAT then stays at saleItem.Vat (or 0) and no unit name is shown.
				if (!((task.PrepaymentIds).GetPrepaymentId(0) is Guid))
				{
					// Without a TaxId the product's tax percent wins. With one, the default tax
					// items are tried first, then the product. A missing product keeps the earlier
					// VAT value.
					if (string.IsNullOrEmpty(saleItem.TaxId))
					{
						var productItem = PluginContext.Operations.TryGetProductById(saleItem.ProductId);
						if (productItem != null)
						{
							measuringUnitName = productItem.MeasuringUnitName;
							VatPercent = productItem.TaxPercent ?? 0;
						}
					}
					else
					{
						var taxItem = DefaultTaxItems.FirstOrDefault(sd => sd.TaxId.Equals(saleItem.TaxId));

						if (taxItem != null)
						{
							VatPercent = taxItem.TaxPercent;
						}
						else
						{
							var productItem = PluginContext.Operations.TryGetProductById(saleItem.ProductId);
							if (productItem != null)
							{
								measuringUnitName = productItem.MeasuringUnitName;
								VatPercent = productItem.TaxPercent ?? 0;
							}
						}
					}
				}

				// Rates without a predefined letter are printed with "A".
				if (!predefinedVatLetters.TryGetValue(VatPercent, out string vatLetter))
				{
					vatLetter = "A";
				}

				// The name spans all four columns on its own row, and the next four cells hold an
				// empty first column, quantity, gross sum and VAT share.
				tableAppender.Add(new XElement("ct", new XAttribute("colspan", 4), new XAttribute("formatter", "wrap"), new XElement("left", saleItem.Name)));
				tableAppender.Add(new XElement("ct", string.Empty));
				// Quantity is followed by the unit name, or "x" when none was found, e.g. "2 x".
				tableAppender.Add(new XElement("ct", string.Format("{0} {1}", saleItem.Amount, string.IsNullOrEmpty(measuringUnitName) ? "x" : measuringUnitName ?? "")));
				tableAppender.Add(new XElement("ct", new XElement("center", ((decimal)saleItem.Sum).ToString("F"))));
				// VAT contained in the gross sum, rounded half-to-even to cents, e.g. 11.90 at 19
				// % gives 11.90 - 10.00 = 1.90.
				tableAppender.Add(new XElement("ct", new XElement("right", decimal.Round((decimal)saleItem.Sum - ((decimal)saleItem.Sum) / (decimal.One + VatPercent / new decimal(100)), 2, MidpointRounding.ToEven).ToString("F") + " " + vatLetter)));

				// If Price or Amount is null, itemSum is null, so the discount row is added
				// whenever Sum is non-null; below, the nulls count as 0.
				decimal? itemSum = (saleItem.Price * saleItem.Amount);
				if (itemSum != saleItem.Sum)
				{
					tableAppender.Add(new XElement("ct", new XAttribute("colspan", 4), new XAttribute("formatter", "wrap"), new XElement("left", "Rabatt")));

					// E.g. price 5.00, amount 2, sum 9.00 gives -1.00 and, at 19 %, a VAT of
					// -0.16.
					decimal sum = (saleItem.Sum ?? 0) - ((saleItem.Price ?? 0) * (saleItem.Amount ?? 0));
					decimal vatSum = sum - sum / (decimal.One + VatPercent / new decimal(100));
					tableAppender.Add(new XElement("ct", string.Empty));
					tableAppender.Add(new XElement("ct", string.Empty));
					// Only positive values get an explicit "+"; negative ones already carry their
					// minus sign.
					tableAppender.Add(new XElement("ct", new XElement("center", string.Format("{0}{1:F}", sum > decimal.Zero ? "+" : "", sum))));
					tableAppender.Add(new XElement("ct", new XElement("right", string.Format("{0}{1:F} {2}", vatSum > decimal.Zero ? "+" : "", vatSum, vatLetter))));
				}
			}
			tableAppender.Add(new XElement("linecell", new XAttribute("symbols", "-")));
			yield return resultingOrderTable;

			yield return new XElement("np");

			//Zahlungsarten
			yield return new XElement("center", "Zahlungsarten");
			// The invoice total comes from task.ResultSum, independent of the item rows above.
			yield return new XElement("pair", new XAttribute("left", "Rechnungsbetrag"), new XAttribute("right", task.ResultSum.ToString("F")));
			foreach (var payment in payments)
			{
				// Cash lines print task.CashPayment instead of the payment's own amount. Other
				// amounts are strings with every "-" removed, so refunds print unsigned.
				yield return new XElement("pair", new XAttribute("left", (payment.Type == Transaction.PaymentType.Cash) ? "Bar gegeben" : payment.PaymentName), new XAttribute("right", payment.Currency + " " + ((payment.Type == Transaction.PaymentType.Cash) ? task.CashPayment.ToString("F") : payment.Amount.Replace("-", ""))));
			}

			// Money handed over is the cash plus card payments whose PaymentRegisterId is "0".
			// Card payments with register "1" are taken off the amount due, as are the
			// ConsiderationSum and CreditSum.
			decimal totalPaymentSum = task.CashPayment + (task.CardPayments?.Where(wh => wh.PaymentRegisterId.Equals(0.ToString())).Sum(cp => cp.Sum) ?? 0);
			decimal considerationSum = task.ResultSum - (task.CardPayments?.Where(wh => wh.PaymentRegisterId.Equals(1.ToString())).Sum(cp => cp.Sum) ?? 0);
			// E.g. cash 50, no cards, ResultSum 42.50, ConsiderationSum and CreditSum 0 give
			// change 7.50. Only a positive result is printed, using the decimal's default
			// formatting rather than "F".
			decimal change = totalPaymentSum - (considerationSum - task.ConsiderationSum - task.CreditSum);
			if (change > 0)
			{
				yield return new XElement("pair", new XAttribute("left", "Rückgeld"), new XAttribute("right", $"EUR {change}"));
			}

			// Tips are the order's donation sums. A missing order or donation list counts as 0.
			decimal tips = PluginContext.Operations.TryGetOrderById(task.OrderId)?.Donations?.Sum(s => s.Sum) ?? 0;
			if (tips != decimal.Zero)
			{
				yield return new XElement("pair", new XAttribute("left", "Trinkgeld"), new XAttribute("right", $"EUR {tips}"));
			}

			yield return new XElement("np");

			//Umsatzsteuer
			yield return new XElement("center", "Umsatzsteuer");

			XElement vatTable = new XElement(
				"table",
				new XElement("columns",
					new XElement("column", new XAttribute("align", "left")),
					new XElement("column", new XAttribute("align", "center"), new XAttribute("width", 9)),
					new XElement("column", new XAttribute("align", "center"), new XAttribute("width", 9)),
					new XElement("column", new XAttribute("align", "center"), new XAttribute("width", 9))
				)
			);

			vatTable.Add(new XElement("cells",
				new XElement("ct", string.Empty), new XElement("ct", "MwSt.EUR"),
				new XElement("ct", "Netto"),
				new XElement("ct", "Brutto"),
				new XElement("linecell", new XAttribute("symbols", "-"))));

			decimal allVatSum = 0;
			decimal allNetSum = 0;
			decimal allBruttoSum = 0;

			XElement tableVatAppender = vatTable.Descendants("cells").LastOrDefault();

			// Rows are ordered by the integer value of VatRate.
			foreach (var vat in vats.OrderBy(s => (int)s.VatRate))
			{
				// An unknown rate leaves vatRate at 0, so net equals gross and the VAT share is 0.
				predefinedVatRates.TryGetValue(vat.VatRate, out decimal vatRate);

				// Amounts are parsed with the invariant culture. An unparsable amount becomes 0
				// and yields a row of zeros.
				decimal.TryParse(vat.Amount, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal dVatAmount);

				if (!predefinedVatLetters.TryGetValue(vatRate, out string vatLetter))
				{
					vatLetter = "A";
				}
				tableVatAppender.Add(new XElement("ct", string.Format("{0} {1} %", vatLetter, vatRate)));
				// Net is rounded half-to-even to cents, and VAT is gross minus that rounded net,
				// so net plus VAT always equals gross per row, e.g. 11.90 at 19 % gives net 10.00
				// and VAT 1.90.
				allNetSum += decimal.Round(dVatAmount / (decimal.One + vatRate / new decimal(100)), 2, MidpointRounding.ToEven);
				allBruttoSum += dVatAmount;
				allVatSum += dVatAmount - decimal.Round(dVatAmount / (decimal.One + vatRate / new decimal(100)), 2, MidpointRounding.ToEven);

				// Math.Abs prints refund rows (negative amounts) as positive values. The signed
				// totals are accumulated above and are made absolute only when printed.
				tableVatAppender.Add(new XElement("ct", Math.Abs(dVatAmount - decimal.Round(dVatAmount / (decimal.One + vatRate / new decimal(100)), 2, MidpointRounding.ToEven)).ToString("F")));
				tableVatAppender.Add(new XElement("ct", Math.Abs(decimal.Round(dVatAmount / (decimal.One + vatRate / new decimal(100)), 2, MidpointRounding.ToEven)).ToString("F")));
				tableVatAppender.Add(new XElement("ct", Math.Abs(dVatAmount).ToString("F")));
			}

			tableVatAppender.Add(new XElement("linecell", new XAttribute("symbols", "-")));
			tableVatAppender.Add(new XElement("ct", "Gesamt"));
			tableVatAppender.Add(new XElement("ct", Math.Abs(allVatSum).ToString("F")));
			tableVatAppender.Add(new XElement("ct", Math.Abs(allNetSum).ToString("F")));
			tableVatAppender.Add(new XElement("ct", Math.Abs(allBruttoSum).ToString("F")));

			yield return vatTable;

			yield return new XElement("np");

			if (!string.IsNullOrEmpty(task.TextAfterCheque))
			{
				yield return new XElement("center", new XElement("f0", task.TextAfterCheque), new XElement("np"));
			}

			if (receiptData != null)
			{
				yield return new XElement("pair", new XAttribute("left", "TSE-Transaktionsnr."), new XAttribute("right", receiptData.Number));
				// Start and finish are Unix timestamps, printed in the sortable "s" pattern, e.g.
				// 2000-01-31T12:30:00.
				yield return new XElement("pair", new XAttribute("left", "TSE-Start"), new XAttribute("right", UnixTimeStampToDateTime(receiptData.StartTime).ToString("s", System.Globalization.CultureInfo.InvariantCulture)));
				yield return new XElement("pair", new XAttribute("left", "TSE-Finish"), new XAttribute("right", UnixTimeStampToDateTime(receiptData.FinishTime).ToString("s", System.Globalization.CultureInfo.InvariantCulture)));

				// Long values are passed with fontWidth to GetTablePairElements, and every element
				// it yields is forwarded in order.
				foreach (var item in GetTablePairElements("TSE-Seriennummer", receiptData.CertificateSerial, fontWidth))
				{
					yield return item;
				}

				foreach (var item in GetTablePairElements("TSE-Signaturcount", receiptData.Signature, fontWidth))
				{
					yield return item;
				}

				yield return new XElement("pair", new XAttribute("left", "TSE-Zeitformat"), new XAttribute("right", receiptData.TimeFormat));
				yield return new XElement("pair", new XAttribute("left", "TSE-Algorithmus"), new XAttribute("right", receiptData.SignatureAlgorithm));

				foreach (var item in GetTablePairElements("TSE-PublicKey", receiptData.PublicKey, fontWidth))
				{
					yield return item;
				}

				// The QR code is added only when PrintQrCode is enabled.
				if (PluginHelpers.PrintQrCode)
				{
					yield return new XElement("qrcode", receiptData.QrCode);
				}
			}
			else
			{
				// This entry is written only when enumeration reaches the end of the sequence.
				PluginContext.Log.Error(string.Format($"TSE not found for {task.OrderId} / {task.OrderNumber} / {task.ResultSum}"));
			}
		}
	}
}
