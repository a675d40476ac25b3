/*
 * Helper types for the fiscal cash register service that compute per-VAT-rate amounts, hold one
 * captured value for predicates over payments, VAT entries and delivery info, and write VAT and
 * tip totals for a closing report. ae.oh rounds an item and appends a copy to its vat list; af, ag
 * and ak each keep a value that their predicates compare against; al collects VatItemsXZ and
 * TrinkgeldXZ entries and writes VAT rows into parentElement1; aq is an XElement enumerator whose
 * progress lives in qk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.FiskalyService
{
    internal partial class FiskalyService : ICashRegister
    {
        private sealed partial class ae
        {
            /// <summary>
            /// Rounds the gross first and derives net and tax from that rounded gross, e.g. 11.90
            /// at 19% gives ExclVat 11.90/1.19 = 10.00 and Vat 1.90. itemQ itself is changed as
            /// well as copied.
            /// </summary>
            internal void oh(ShiftControl.DAmountsPerVatId itemQ)
            {
                itemQ.InclVat = decimal.Round(itemQ.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                itemQ.ExclVat = decimal.Round(itemQ.InclVat / (decimal.One + (itemQ.TaxPercent / new decimal(100))), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                // Vat is rounded on its own from the unrounded quotient, so ExclVat + Vat is not
                // forced to equal InclVat.
                itemQ.Vat = decimal.Round(itemQ.InclVat - (itemQ.InclVat / (decimal.One + (itemQ.TaxPercent / new decimal(100)))), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                // A new object is added, so later changes to itemQ do not reach the list; rounding
                // values that are already rounded leaves them unchanged.
                vat.Add(new ShiftControl.DAmountsPerVatId { InclVat = decimal.Round(itemQ.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven), ExclVat = decimal.Round(itemQ.ExclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven), Vat = decimal.Round(itemQ.Vat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven), VatDefinitionExportId = itemQ.VatDefinitionExportId, TaxPercent = itemQ.TaxPercent });
            }
        }

        private sealed class af
        {
            public ShiftControl.DAmountsPerVatId itemV;

            public af()
            {
            }

            /// <summary>
            /// Matches on VatDefinitionExportId alone; amounts and TaxPercent are ignored.
            /// </summary>
            internal bool oi(ShiftControl.DAmountsPerVatId vat) => vat.VatDefinitionExportId.Equals(itemV.VatDefinitionExportId);
        }

        private sealed class ag
        {
            public ShiftControl.DPaymentType payment;

            public ag()
            {
            }

            /// <summary>
            /// Type, Name and CurrencyCode must all match; Name and CurrencyCode of pt must be
            /// non-null, or the Equals call throws.
            /// </summary>
            internal bool oj(ShiftControl.DPaymentType pt) => pt.Type == payment.Type && pt.Name.Equals(payment.Name) && pt.CurrencyCode.Equals(payment.CurrencyCode);

            /// <summary>
            /// Same test as oj, but Type is compared with Equals instead of ==.
            /// </summary>
            internal bool ok(ShiftControl.DPaymentType pt) => pt.Type.Equals(payment.Type) && pt.Name.Equals(payment.Name) && pt.CurrencyCode.Equals(payment.CurrencyCode);
        }

        private sealed class ak
        {
            public ShiftControl.DTransaction tr;

            public ak()
            {
            }

            /// <summary>
            /// Compares against the string form of the transaction's DeliveryType.
            /// </summary>
            internal bool op(ZusatzInfo sa) => sa.Name.Equals(tr.DeliveryType.ToString());
        }

        private sealed class al
        {
            public List<VatItemsXZ> vats;
            public XElement parentElement1;
            public List<TrinkgeldXZ> trinkgeldXZs;
            public Action<ShiftControl.DAmountsPerVatId> oq;
            public Action<ShiftControl.TransactionDataLine> ou;
            public al()
            {

            }

            internal void ov(ShiftControl.DAmountsPerVatId vat)
            {
                var vatPercentage = default(decimal);
                // When the id has no predefined rate, TryGetValue leaves 0, so Netto equals Brutto
                // and Steuer is zero.
                FiskalyService.predefinedVatRates.TryGetValue((Transaction.VatRate)vat.VatDefinitionExportId, out vatPercentage);

                // E.g. InclVat 10.70 at 7% gives Netto 10.70/1.07 = 10.00.
                var vatNetto = decimal.Round(vat.InclVat / (decimal.One + (vatPercentage / new decimal(100))), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                // Steuer is gross minus the rounded net, so Netto + Steuer always equals Brutto.
                vats.Add(new VatItemsXZ { Percentage = vatPercentage, Brutto = vat.InclVat, Netto = vatNetto, Steuer = vat.InclVat - vatNetto });
            }


            internal void ow(VatItemsXZ vat)
            {
                // Rates with zero gross write nothing; others append four ct elements in the order
                // label, net, tax, gross.
                if (vat.Brutto != decimal.Zero)
                {
                    parentElement1.Add(new XElement("ct", $@"MwSt {vat.Percentage}%"));
                    parentElement1.Add(new XElement("ct", $@"{vat.Netto.Round2()}"));
                    parentElement1.Add(new XElement("ct", $@"{vat.Steuer.Round2()}"));
                    parentElement1.Add(new XElement("ct", $@"{vat.Brutto.Round2()}"));
                }
            }

            internal void ox(ShiftControl.TransactionDataLine lst)
            {
                // Tips are grouped by line text: the first line creates an entry and later lines
                // add to its Sum. Only PricePerUnit is added, without any quantity.
                var vatT = trinkgeldXZs.FirstOrDefault(ss => ss.Name.Equals(lst.Text));
                if (vatT == null)
                    trinkgeldXZs.Add(new TrinkgeldXZ(lst.Text, lst.Item.PricePerUnit));
                else
                    vatT.Sum += lst.Item.PricePerUnit;
            }
        }

        private sealed partial class aq : IEnumerable<XElement>, IEnumerable, IEnumerator<XElement>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Enumerator state, set by the constructor and moved to -2 by Dispose.
            /// </summary>
            private int qk;
            private XElement ql;
            private int qm;
            private bool z;
            public bool qn;

            private int? CafeSessionNumber;
            public int? qo;

            private DateTime? Opened;
            public DateTime? qp;

            private DateTime? Closed;
            public DateTime? qq;

            private ShiftControl.DCashPointClosingsRequest dCashPointClosing;
            public ShiftControl.DCashPointClosingsRequest qr;
            private al qs;

            private decimal cashSum;
            public decimal qt;

            private Guid? ClientId;
            public Guid? qu;

            private List<ZusatzInfo> qv;
            private decimal qw;
            private decimal qx;
            private IEnumerator<TrinkgeldXZ> qy;

            [DebuggerHidden]
            public aq(int a)
            {
                qk = a;
                // Records the creating thread's id.
                qm = Environment.CurrentManagedThreadId;
            }
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                var a = qk;
                // Cleanup through qz runs only in states -3 and 25, placed in a finally block.
                if (a == -3 || a == 25)
                {
                    try
                    {
                    }
                    finally
                    {
                        qz();
                    }
                }
                // Drops references to the collector, the info list and the tip enumerator before
                // marking the enumerator finished.
                qs = null;
                qv = null;
                qy = null;
                qk = -2;
            }
        }
    }
}
