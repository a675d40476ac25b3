/*
 * Builds the printable layout of an X or Z shift report as a lazily produced sequence of
 * XElements. The sequence runs from a header, first and last booking times and gross sales to a
 * per-VAT-rate table, a payment-type table, the cash-in-drawer value, cancellations, discounts, a
 * per-delivery-type breakdown, tips and, when Closed is set, a footer. GenerateRecieptDocXZ reads
 * dCashPointClosing, cashSum, Opened, Closed, CafeSessionNumber and ClientId from the surrounding
 * class. Because it is an iterator, those values are read only when the caller enumerates the
 * result, and each new enumeration rebuilds every element. The delivery-type totals are gathered
 * near the top because the customer count and the per-customer average depend on them, while their
 * table is emitted near the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.Facade;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Brarovo.Front.Api.FiskalyService.ShiftControl.CollectedData;
using Brarovo.Front.Api.Services;
using Brarovo.Front.Api.FiskalyService.Http;
using System.Xml.Linq;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.FiskalyService.Forms;
using Brarovo.Front.Api.FiskalyService.Forms.Receipts;
using Brarovo.Front.Api.FiskalyService.Forms.Receipts.Cash;
using Brarovo.Front.Api.Scripting;
using Brarovo.Front.Model.Entity;
using Brarovo.Front.Model.Data;
using Brarovo.Front.Api.FiskalyService.Forms.Receipts.XZBericht;
using Brarovo.Front.Api.FiskalyService.Forms.Receipts.XZBericht.Components;
using System.Windows.Controls;
using Brarovo.Front.Api.FiskalyService.Util;

namespace Brarovo.Front.Api.FiskalyService
{
    /// <remarks>Реализация интерфейса кассы</remarks>
    internal partial class FiskalyService : ICashRegister
    {
        /// <summary>
        /// Emits the report block by block; isZReport only changes the title and whether a
        /// report-number line appears. Every section that needs dCashPointClosing is skipped when
        /// it is null, leaving the header, booking times, gross sales and customer figures, plus
        /// the footer when Closed is set.
        /// </summary>
        private IEnumerable<XElement> GenerateRecieptDocXZ(bool isZReport)
        {
            // borders
            yield return new XElement("center",
                                new XElement("np"),
                                new XElement("line", new XAttribute("symbols", "-")),
                                new XElement("f0", $"Transaktionen <{((!isZReport) ? "X" : "Z-bericht")}>"),
                                (!isZReport) ? new XElement("np") : new XElement("f0", $"Berichtsnummer <{CafeSessionNumber}>"),
                                new XElement("line", new XAttribute("symbols", "-"))
                                );

            // Opened is dereferenced through Value without a check, so it must hold a value before
            // the sequence is enumerated.
            yield return new XElement("pair", new XAttribute("left", "Erste Buchung"), new XAttribute("right", Opened.Value.ToString("dd.MM.yyyy HH:mm")));
            // When Closed has no value, the right side is an empty string rather than a date.
            yield return new XElement("pair", new XAttribute("left", "Letzte Buchung"), new XAttribute("right", !Closed.HasValue ? "" : Closed.Value.ToString("dd.MM.yyyy HH:mm")));

            // LINE
            yield return new XElement("line", new XAttribute("symbols", "-"));

            // Takes only the first Umsatz business case and sums its gross amounts across VAT ids.
            // Any null link along the chain yields 0 instead of throwing.
            var bruttoAmount = dCashPointClosing?.CashStatement?.BusinessCases?.FirstOrDefault(x => x.Type == EnumBusinessCasesType.Umsatz)?.AmountsPerVatIds?.Sum(x => x.AmountInclVat) ?? 0;
            yield return new XElement("pair", new XAttribute("left", "Umsatz Brutto"), new XAttribute("right", $"{bruttoAmount:F}"));

            #region ZusatzInfo
            // Running totals per delivery type, keyed by DeliveryType.ToString(). They feed the
            // Kunden count, the per-customer average and the Zusatz info table printed near the
            // end.
            List<ZusatzInfo> zusatzInfoXZs = new List<ZusatzInfo>();
            if(dCashPointClosing?.Transactions != null)
            {
                // Only Beleg transactions are counted here, so cancellations and other head types
                // add neither guests nor amounts to this breakdown.
                foreach (var transaction in dCashPointClosing.Transactions.Where(x => x.Head.Type == EnumTransactionHeadsType.Beleg))
                {
                    // The count added per receipt is its GuestsInOrder, not 1, so AnzRE totals
                    // guests. Example: two receipts with 2 and 3 guests give AnzRE 5.
                    int counter = (transaction.Head.Type == EnumTransactionHeadsType.Beleg ? 1 : -1) * transaction.Head.GuestsInOrder;
                    // This is a linear search by name, so the first transaction of a delivery type
                    // creates its entry and later ones add to it.
                    var fZusatzZ = zusatzInfoXZs.FirstOrDefault(x => x.Name == transaction.DeliveryType.ToString());
                    if (fZusatzZ == null)
                    {
                        // Netto, Steuer and Brutto are the transaction's amounts summed across all
                        // its VAT ids.
                        zusatzInfoXZs.Add(new ZusatzInfo { Name = transaction.DeliveryType.ToString(), AnzRE = counter, 
                                                           Netto = transaction.Data.AmountsPerVatIds.Sum(x => x.AmountExcludingVat),
                                                           Steuer = transaction.Data.AmountsPerVatIds.Sum(x => x.Vat), 
                                                           Brutto = transaction.Data.AmountsPerVatIds.Sum(x => x.AmountInclVat) });
                    }
                    else
                    {
                        // Example: receipts of one delivery type with gross 10.00 and 5.00 merge
                        // into a single row with Brutto 15.00.
                        fZusatzZ.AnzRE += counter;
                        fZusatzZ.Netto += transaction.Data.AmountsPerVatIds.Sum(x => x.AmountExcludingVat);
                        fZusatzZ.Steuer += transaction.Data.AmountsPerVatIds.Sum(x => x.Vat);
                        fZusatzZ.Brutto += transaction.Data.AmountsPerVatIds.Sum(x => x.AmountInclVat);
                    }
                }
            }
            #endregion

            // Kunden is the total guest count over all delivery types.
            yield return new XElement("pair", new XAttribute("left", "Kunden"), new XAttribute("right", string.Format("{0}", zusatzInfoXZs?.Sum(x => x.AnzRE) ?? 0)));

            decimal k = zusatzInfoXZs?.Sum(x => x.AnzRE) ?? 0;
            decimal bk = 0;
            if (k != 0)
            {
                // Average gross per guest, rounded to two places with banker's rounding. Example:
                // 10.00 over 3 guests is 3.333… and prints as 3.33, and a midpoint such as 2.125
                // becomes 2.12. The k check avoids dividing by zero, so zero guests prints 0.
                bk = Decimal.Round(zusatzInfoXZs.Sum(x => x.Brutto) / zusatzInfoXZs.Sum(x => x.AnzRE), 2, MidpointRounding.ToEven);
            }
            yield return new XElement("pair", new XAttribute("left", "Umsatz pro Kunde"), new XAttribute("right", string.Format("{0}", bk.Round2())));

            // Inside this block, CashStatement with its BusinessCases and Payment, and also
            // Transactions, are dereferenced directly. They must therefore be non-null whenever
            // dCashPointClosing is.
            if (dCashPointClosing != null)
            {
                #region ZUSAZEN
                yield return new XElement("left",
                            new XElement("np"),
                            new XElement("f0", "STEUERN"),
                            new XElement("line", new XAttribute("symbols", "-")));

                // Four columns: a left-aligned rate label and three right-aligned amount columns,
                // each 9 wide.
                XElement er = new XElement("table",
                                  new XElement("columns",
                                       new XElement("column", new XAttribute("align", "left")),
                                       new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 9)),
                                       new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 9)),
                                       new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 9))));

                // header
                er.Add(new XElement("cells", new XElement("ct", "Rate"), new XElement("ct", "Netto"), new XElement("ct", "Steuer"), new XElement("ct", "Brutto")));

                // data rows
                XElement parentElement1 = er.Descendants("cells").LastOrDefault();

                // Data cells are added to the same cells element as the header, four per row, so
                // their order must match the column order. The rows merge all Umsatz business
                // cases by VatPercent.
                List<VatItemsXZ> vats = new List<VatItemsXZ>();
                foreach (var businessCase in dCashPointClosing.CashStatement.BusinessCases.Where(x => x.Type == EnumBusinessCasesType.Umsatz))
                {
                    // Sorting by VatId only sets the order in which new rates are first inserted,
                    // because the printed order is set again below.
                    businessCase.AmountsPerVatIds.OrderBy(x => x.VatId).ToList().ForEach(v =>
                    {
                        // check if in list
                        var vv = vats.FirstOrDefault(x => x.mwst == v.VatPercent);
                        if (vv == null)
                        {
                            vats.Add(new VatItemsXZ { mwst = v.VatPercent, Netto = v.AmountExcludingVat, Steuer = v.Vat, Brutto = v.AmountInclVat });
                        }
                        else
                        {
                            // Example: two business cases each carrying a 19% row with Netto 10.00
                            // end up as one 19% row with Netto 20.00.
                            vv.Netto += v.AmountExcludingVat;
                            vv.Steuer += v.Vat;
                            vv.Brutto += v.AmountInclVat;
                        }
                    });
                }
                // Rows are emitted in order of the item's value property rather than insertion
                // order, each as name, net, tax and gross.
                vats.OrderBy(x => x.value).ToList().ForEach(x =>
                {
                    parentElement1.Add(new XElement("ct", x.Name));
                    parentElement1.Add(new XElement("ct", String.Format("{0}", Extensions.Round2(x.Netto))));
                    parentElement1.Add(new XElement("ct", String.Format("{0}", Extensions.Round2(x.Steuer))));
                    parentElement1.Add(new XElement("ct", String.Format("{0}", Extensions.Round2(x.Brutto))));
                });

                yield return er;
                #endregion

                yield return new XElement("np");
                yield return new XElement("left",
                            new XElement("np"),
                            new XElement("f0", "Zahlungsarten"),
                            new XElement("line", new XAttribute("symbols", "-")));

                // Three columns: payment name, count (width 6) and amount (width 10).
                XElement ep = new XElement("table",
                                 new XElement("columns",
                                       new XElement("column", new XAttribute("align", "left")),
                                       new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 6)),
                                       new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 10))));

                // header
                ep.Add(new XElement("cells", new XElement("ct", "Name"), new XElement("ct", "Anz"), new XElement("ct", "Betrag")));

                // data rows
                XElement parentElement12 = ep.Descendants("cells").LastOrDefault();

                #region TRINK
                // Tip totals per payment type name, summed from Gratuity lines across all
                // transactions whatever their head type. They are printed in the Trinkgeld section
                // at the end.
                List<TrinkgeldXZ> trinkgeldXZs = new List<TrinkgeldXZ>();
                foreach (var lines in dCashPointClosing.Transactions.Select(tro => tro.Data.Lines))
                {
                    lines.Where(lin => lin.Type == EnumBusinessCasesType.Gratuity).ToList().ForEach(
                        c =>
                        {
                            // A count below 1 means this payment name has not been seen yet, so a
                            // new entry starts with this line's amount.
                            if (trinkgeldXZs.Where(z => z.Name == c.PaymentType.Name).Count() < 1)
                            {
                                string pName = "";
                                IPaymentData pData = c.PaymentType;
                                pName = pData.Name;
                                trinkgeldXZs.Add(new TrinkgeldXZ { Name = pName, Sum = c.AmountWithoutVAT });
                            }
                            else
                            {
                                // Later lines with the same payment name add their
                                // AmountWithoutVAT to the existing entry.
                                var tgeld = trinkgeldXZs.Where(z => z.Name == c.PaymentType.Name).FirstOrDefault();
                                tgeld.Sum += c.AmountWithoutVAT;
                            }
                        }
                       );
                }
                #endregion

                decimal barInKasse = 0;

                // This sum and the next one are written only to the log. The printed
                // cash-in-drawer value comes from the cashSum field.
                decimal barPaymentToPrintSum = dCashPointClosing?.CashStatement?.Payment?.PaymentTypesToPrint
                        ?.Where(x => x.IsBarInFaktura == true)?.ToList()?.Sum(o => o.Amount) ?? 0;

                decimal barPaymentSum = dCashPointClosing?.CashStatement?.Payment?.PaymentTypes
                        ?.Where(x => x.IsBarInFaktura == true)?.ToList()?.Sum(o => o.Amount) ?? 0;

                barInKasse = cashSum;
                PluginContext.Log.Info($"GenerateRecieptDocXZ :: barPaymentToPrintSum : {barPaymentToPrintSum} / barPaymentSum : {barPaymentSum} / barInKasse :{barInKasse}");

                // Payment types are listed in name order. The entry named PaymentBIKName is
                // skipped here because it is printed on its own line below.
                foreach (var paymentType in dCashPointClosing.CashStatement.Payment.PaymentTypesToPrint.OrderBy(x => x.Name))
                {
                    if (paymentType.Name.Equals(PluginHelpers.PaymentBIKName))
                    {
                        PluginContext.Log.Info($"GenerateRecieptDocXZ :: {PluginHelpers.PaymentBIKName} exist. Continue.");
                        continue;
                    }
                    // Zero or negative amounts are logged but left out of the table.
                    if (paymentType.Amount <= 0)
                    {
                        PluginContext.Log.Info($"GenerateRecieptDocXZ :: <=0 {paymentType.Name} / {paymentType.PaymentCount} / {paymentType.Amount.Round2()}");
                        continue;
                    }
                    parentElement12.Add(new XElement("ct", paymentType.Name ?? ""));
                    parentElement12.Add(new XElement("ct", String.Format("{0}", paymentType.PaymentCount)));
                    parentElement12.Add(new XElement("ct", String.Format("{0}", paymentType.Amount.Round2())));
                    PluginContext.Log.Info($"GenerateRecieptDocXZ :: {paymentType.Name} / {paymentType.PaymentCount} / {paymentType.Amount.Round2()}");
                }
                yield return ep;

                yield return new XElement("np");
                yield return new XElement("left", new XElement("f0", "Gesamt"),
                                            new XElement("line", new XAttribute("symbols", "-")));
                decimal sum = 0;
                // Starts from zero and adds the gross amount of every voided transaction that
                // passes the cash-transit check.
                foreach (var transaction in dCashPointClosing.Transactions)
                {
                    // Voids cover cancelled and aborted receipts. A transaction counts only if its
                    // first line, if any, is not a cash transit.
                    if (transaction.Head.Type == EnumTransactionHeadsType.AVBelegstorno || transaction.Head.Type == EnumTransactionHeadsType.AVBelegabbruch)
                    {
                        if (transaction.Data.Lines.FirstOrDefault()?.BusinessCase.Type != EnumBusinessCasesType.Geldtransit)
                        {
                            sum += transaction.Data.FullAmountInclVat;
                        }
                    }
                }
                // The cash-in-drawer line shows the cashSum value captured above, not a total
                // taken from the payment types.
                yield return new XElement("pair", new XAttribute("left", PluginHelpers.PaymentBIKName), new XAttribute("right", barInKasse.Round2()));
                yield return new XElement("np");
                // Voided amounts are printed as a magnitude. Example: a total of -12.50 prints as
                // 12.50.
                yield return new XElement("pair", new XAttribute("left", "Stornos"), new XAttribute("right", Math.Abs(sum.Round2())));
                yield return new XElement("np");
                // Discounts are summed over every transaction, regardless of head type.
                yield return new XElement("pair",
                                            new XAttribute("left", "Rabatte"),
                                            new XAttribute("right", dCashPointClosing.Transactions.Select(x => x.Data).Sum(y => y.FullAmountDiscount).Round2()));
                yield return new XElement("np");
                yield return new XElement("left", new XElement("f0", "Zusatz info"),
                                            new XElement("line", new XAttribute("symbols", "-")));

                // Five columns: delivery-type name, guest count (width 5) and net, tax and gross
                // (width 8 each).
                XElement zusatzTable = new XElement("table",
                                  new XElement("columns",
                                       new XElement("column", new XAttribute("align", "left")),
                                       new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 5)),
                                       new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 8)),
                                       new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 8)),
                                       new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 8))));

                // header
                zusatzTable.Add(new XElement("cells", new XElement("ct", "Name"), new XElement("ct", "AnzRE"), new XElement("ct", "Netto"), new XElement("ct", "Steuer"), new XElement("ct", "Brutto")));

                // data rows
                XElement parentElement11 = zusatzTable.Descendants("cells").LastOrDefault();
                // Rows appear in the order each delivery type was first seen among the Beleg
                // transactions.
                foreach (var zz in zusatzInfoXZs)
                {
                    parentElement11.Add(new XElement("ct", zz.Name ?? ""));
                    parentElement11.Add(new XElement("ct", String.Format("{0}", zz.AnzRE)));
                    parentElement11.Add(new XElement("ct", String.Format("{0}", zz.Netto.Round2())));
                    parentElement11.Add(new XElement("ct", String.Format("{0}", zz.Steuer.Round2())));
                    parentElement11.Add(new XElement("ct", String.Format("{0}", zz.Brutto.Round2())));
                }
                yield return zusatzTable;

                yield return new XElement("np");
                yield return new XElement("left", new XElement("f0", "Trinkgeld"),
                                        new XElement("line", new XAttribute("symbols", "-")));

                // One name and sum pair per payment type that received tips, sorted by name. With
                // no tips, only the section heading is printed.
                foreach (var t in trinkgeldXZs.OrderBy(x => x.Name))
                {
                    yield return new XElement("pair", new XAttribute("left", t.Name), new XAttribute("right", t.Sum.Round2()));
                }
            }

            // The footer is printed only when Closed has a value. The timestamp is DateTime.Now at
            // enumeration time, not the Closed time.
            if (Closed.HasValue)
            {
                yield return new XElement("np");
                yield return new XElement("left", new XElement("line", new XAttribute("symbols", "-")));
                yield return new XElement("left", $"Kaisse #{ClientId}");
                yield return new XElement("left", "Manager, Cashier");
                yield return new XElement("left", DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            }
        }
    }
}
