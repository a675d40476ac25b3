/*
 * Builds a printable X or Z shift report as a sequence of printer markup elements (center, left,
 * pair, table, line, np, f0) from a DCashPointClosingsRequest. The cash statement of the closing
 * supplies gross sales, the tax-rate breakdown and the payment types. Its transactions supply
 * receipt counts per delivery type, tips, voids and discounts. Each table's totals are first
 * gathered in a local list (ZusatzInfo, VatItemsXZ, TrinkgeldXZ) and the rows are filled in before
 * the table is yielded, so every table element is already complete when the caller gets it.
 */
using System;
using System.IO.Compression;

using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;

using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using Brarovo.Front.Api.FiskalyService.ShiftControl;

namespace Brarovo.Front.Api.FiskalyService
{
    internal partial class FiskalyService : ICashRegister
    {
	/// <summary>
	/// Yields the X/Z report as printer markup elements; the shift summary sections appear only when
	/// cashClosing is set, and the closing footer only once ZEndNumber (the close time) is set. Being
	/// an iterator, nothing runs until the caller enumerates it.
	/// </summary>
	private IEnumerable<XElement> GenerateRecieptDocXZ(string user_Name, DCashPointClosingsRequest cashClosing, decimal shiftOpenCRR, DateTime ZNumber, DateTime? ZEndNumber, int? CafeSession, Guid ClientId, bool ZReport)
	{
	    // Short aliases for the parameters; z picks the Z wording over the X wording throughout
	    // the header.
	    var (z, CafeSessionNumber, dCashPointClosing) = (ZReport, CafeSession, cashClosing);
	    // ZNumber is non-nullable, so Opened always has a value, while Closed stays null for a
	    // shift that is still open.
	    DateTime? Opened = ZNumber, Closed = ZEndNumber;
            yield return new XElement("center",
                            new XElement("np"),
                            new XElement("line", new XAttribute("symbols", "-")),
			    new XElement("f0", "Transaktionen <" + (!z ? "X" :"Z-bericht") + ">"),
			    !z ? new XElement("np") : new XElement("f0", string.Format("Berichtsnummer <{0}>",CafeSessionNumber)),
			    new XElement("line", new XAttribute("symbols", "-")));

            // The first booking time is the shift start passed in as ZNumber, printed as
            // day.month.year and 24-hour time.
            yield return new XElement("pair", new XAttribute("left", "Erste Buchung"), new XAttribute("right", Opened.Value.ToString("dd.MM.yyyy HH:mm")));
	    // An open shift prints an empty right side instead of a last booking time.
	    yield return new XElement("pair", new XAttribute("left", "Letzte Buchung"), new XAttribute("right", Closed == null ?"":  Closed.Value.ToString("dd.MM.yyyy HH:mm")));
	    yield return new XElement("line", new XAttribute("symbols", "-"));
	    // Only the first Umsatz business case is summed; with no closing data or no such case the
	    // gross total falls back to 0.
	    decimal umsatz = dCashPointClosing?.CashStatement.BusinessCases.FirstOrDefault(l=>l.Type==EnumBusinessCasesType.Umsatz)?.AmountsPerVatIds.Sum(a=>a.InclVat) ?? 0;
	    // The F format gives two decimals, e.g. 1234.5 prints as 1234.50 under the current
	    // culture.
	    yield return new XElement("pair", new XAttribute("left", "Umsatz Brutto"),new XAttribute("right", $"{umsatz:F}"));
	    var zusatzInfos = new List<ZusatzInfo>();
	    // Groups the sales receipts (Beleg with an Umsatz line, not pay in/out slips) by delivery
	    // type into zusatzInfos; this runs before the null check on dCashPointClosing further down, so a
	    // missing closing fails here.
	    foreach (var t in dCashPointClosing.Transactions.Where(dta => dta.Head.Type.Equals(EnumTransactionHeadsType.Beleg) && dta.Data.Lines.Any(l => l.BusinessCase.Type == EnumBusinessCasesType.Umsatz)))
	    {
		// Receipts are keyed by the text of their delivery type, so each delivery type gets one
		// row in the Zusatz info table.
		var zusatzInfo=zusatzInfos.FirstOrDefault(z=> z.Name == t.DeliveryType.ToString());
		var typ = t.Head.Type;
		// A Beleg counts +1 and any other head type -1; since the filter above admits only Beleg,
		// each receipt here adds 1.
		var anz=typ.Equals(EnumTransactionHeadsType.Beleg) ? 1:-1;
		if (zusatzInfo == null)
		    zusatzInfos.Add(new ZusatzInfo()
		    {
			Name = t.DeliveryType.ToString() ,
			    AnzRE=anz,
			    Netto= t.Data.AmountsPerVatIds.Sum(a=>a.ExclVat),
			    Steuer= t.Data.AmountsPerVatIds.Sum(a=>a.Vat),
			    Brutto=t.Data.AmountsPerVatIds.Sum(a=>a.InclVat),
		    }); else {
		    // The running totals add the exclusive, VAT and inclusive amounts of all VAT lines of
		    // the transaction.
		    zusatzInfo.AnzRE+=anz;
		    zusatzInfo.Netto += t.Data.AmountsPerVatIds.Sum(a=>a.ExclVat);
		    zusatzInfo.Steuer += t.Data.AmountsPerVatIds.Sum(a=>a.Vat);
		    zusatzInfo.Brutto += t.Data.AmountsPerVatIds.Sum(a=>a.InclVat);
		}
	    }
	    // The customer count is the number of sales receipts summed over all delivery types.
	    yield return new XElement("pair", new XAttribute("left", "Kunden"),new XAttribute("right", $"{  zusatzInfos?.Sum(z=>z.AnzRE) ?? 0}"));
	    var customers =  zusatzInfos?.Sum(z=>z.AnzRE);
	    // avg first holds the receipt count and is only turned into an average when that count is
	    // not zero, which avoids dividing by zero.
	    decimal avg = (decimal) (customers==null ? 0:customers);
	    if (avg !=0)
		avg = Math.Round( zusatzInfos.Sum(z=> z.Brutto) / zusatzInfos.Sum(z=>z.AnzRE),2,MidpointRounding.ToEven);
	    yield return new XElement("pair", new XAttribute("left", "Umsatz pro Kunde"),new XAttribute("right", $"{avg.Round2()}"));
	    // Everything from the tax table through the tips section is printed only when closing data
	    // is present.
	    if (dCashPointClosing != null) {
		
	    // Steuer
	    var vats = new List<VatItemsXZ>();
	    yield return new XElement("left", new XElement("np"), new XElement("f0", "STEUERN"), new XElement("line", new XAttribute("symbols", "-")));
            var table = new XElement("table", new XElement("columns", 
					new XElement("column", new XAttribute("align", "left")), 
					new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 9)), 
					new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 9)), 
					new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 9)
			      )));
            table.Add(new XElement("cells", new XElement("ct", "Rate"), new XElement("ct", "Netto"), new XElement("ct", "Steuer"), new XElement("ct", "Brutto")));
            // Data cells are appended to the same cells element as the header, so the renderer is
            // left to break them into rows by the column count.
            var parentElement1 = table.Descendants("cells").LastOrDefault();
	    
	    // All Umsatz business cases are merged here, unlike the single-case gross total above.
	    foreach (var statement in dCashPointClosing.CashStatement.BusinessCases.Where( a=>a.Type==EnumBusinessCasesType.Umsatz)) {
		statement.AmountsPerVatIds.OrderBy(a=> a.VatDefinitionExportId).ToList().ForEach(x =>
                    {
			decimal excludedAmount = x.ExclVat;
			decimal vatAmount = x.Vat;
			decimal amount = x.InclVat;
			// Lines are merged by TaxPercent: e.g. two cases each with a 19% line of Netto 10 give
			// one 19% row with Netto 20.
			var vatItem = vats.FirstOrDefault(v => v.Percentage == x.TaxPercent);
			if (vatItem == null)
			{
			    vats.Add(new VatItemsXZ()
			    {
				Percentage = x.TaxPercent,
				    Netto = excludedAmount,
				    Steuer = vatAmount,
				    Brutto = amount,
			    });
			    // Returning from the lambda skips the merge step for a rate that was just added.
			    return;
			}
			vatItem.Netto += excludedAmount;
			vatItem.Steuer += vatAmount;
			vatItem.Brutto += amount;
		    });
	    }
	    vats.OrderBy(v => v.Percentage).ToList().ForEach(v =>
		{
		    // Rows are sorted by rate so the table order does not depend on the order of the
		    // business cases. Four cells per rate, in the grid of the four columns.
		    parentElement1.Add(new XElement("ct", v.Percentage), new XElement("ct", $"{v.Netto:C}"), new XElement("ct", $"{v.Steuer:C}"), new XElement("ct",$" {v.Brutto:C}"));
		});
		    yield return table;
	    yield return new XElement("np");
	    yield return new XElement("left", new XElement("np"), new XElement("f0", "Zahlungsarten"), new XElement("line", new XAttribute("symbols", "-")));
	    var table1 = new XElement("table", new XElement("columns", 
					new XElement("column", new XAttribute("align", "left")), 
					new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 6)), 
					new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 10))));
            table1.Add(new XElement("cells", new XElement("ct", "Name"), new XElement("ct", "Anz"), new XElement("ct", "Betrag")));
            var parentElement2 = table1.Descendants("cells").LastOrDefault();
	    var trinkgeldXZs = new List<TrinkgeldXZ>();
		// Tips are found by their tip business case and are summed per line text (the payment name)
		// across all transactions.
		foreach (var lines in dCashPointClosing.Transactions.Select(s => s.Data.Lines))
		    lines.Where(l => l.BusinessCase.Type == EnumBusinessCasesType.TrinkgeldAG).ToList().ForEach(l =>
		    {
			var amount = l.BusinessCase.AmountsPerVatIds.Sum(a => a.InclVat);
			if (trinkgeldXZs.FirstOrDefault(a => a.Name == l.Text) is TrinkgeldXZ tr)
			    tr.Sum += amount;
			else trinkgeldXZs.Add(new TrinkgeldXZ(l.Text, amount));
		     });
		// Payment types are listed in name order.
		decimal cashInTill = 0;
		foreach (var paymentTypes in dCashPointClosing.CashStatement.Payment.PaymentTypesToPrint.OrderBy(x => x.Name))
			if (paymentTypes.Name.Equals(PluginHelpers.PaymentBIKName) )
			    { if (paymentTypes.Amount > 0) cashInTill=paymentTypes.Amount; }
			    else {
		    	    // Other payment types appear only when their amount is above zero, three cells
		    	    // each: name, count and rounded amount.
		    	    if (paymentTypes.Amount > 0)
				{
				parentElement2.Add(new XElement("ct", $"{paymentTypes.Name}"));
				parentElement2.Add(new XElement("ct", $"{paymentTypes.PaymentCount}"));
				parentElement2.Add(new XElement("ct", $"{paymentTypes.Amount.Round2()}"));
				}
			   }
		yield return table1;
		yield return new XElement("np");
            yield return new XElement("left",
                new XElement("f0", "Gesamt"),
                new XElement("line", new XAttribute("symbols", "-")));    
	    // Voids and aborted receipts add up their full inclusive amount, but not when the first
	    // line is a Geldtransit (money transfer) case.
	    decimal storno = 0;
	    foreach (var t in dCashPointClosing.Transactions)
	    {
		if ((t.Head.Type == EnumTransactionHeadsType.AVBelegstorno || t.Head.Type == EnumTransactionHeadsType.AVBelegabbruch) &&
		    t.Data.Lines.FirstOrDefault()?.BusinessCase.Type != EnumBusinessCasesType.Geldtransit)
		    storno += t.Data.FullAmountInclVat;
	    }
            // The cash line shows the shiftOpenCRR value passed in by the caller, not an amount
            // taken from the payment types.
            yield return new XElement("pair", new XAttribute("left", PluginHelpers.PaymentBIKName),
                new XAttribute("right", shiftOpenCRR.Round2()));
            yield return new XElement("np");
	    // Printed as an absolute value: e.g. voids of -12.50 and -7.50 give storno -20.00, printed
	    // as 20.00.
	    yield return new XElement("pair", new XAttribute("left", "Void"),
                new XAttribute("right", Math.Abs(storno.Round2())));
            yield return new XElement("np");
	    // The discount total is the sum of DiscountSum over the data of every transaction in the
	    // closing.
	    yield return new XElement("pair",
                new XAttribute("left", "Rabatte"),
                new XAttribute("right", dCashPointClosing.Transactions.Select(t => t.Data).Sum(t => t.DiscountSum).Round2()));
            yield return new XElement("np");
            yield return new XElement("left",
                new XElement("f0", "Zusatz info"),
                new XElement("line", new XAttribute("symbols", "-")));
            var table2 = new XElement("table",
                new XElement("columns",
                    new XElement("column", new XAttribute("align", "left")),
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 5)),
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 8)),
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 8)),
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("width", 8))
                    )
                );
            table2.Add(new XElement("cells",
                new XElement("ct", "Name"),
                new XElement("ct", "AnzRE"),
                new XElement("ct", "Netto"),
                new XElement("ct", "Steuer"),
                new XElement("ct", "Brutto")
                ));
            var parentElement3 = table2.Descendants("cells").LastOrDefault();
            // One row of five cells per delivery type, in the order in which each type was first
            // met among the receipts.
            foreach (var zusatzInfo in zusatzInfos)
            {
		parentElement3.Add(new XElement("ct",$"{zusatzInfo.Name}"));
		parentElement3.Add(new XElement("ct",$"{zusatzInfo.AnzRE}"));
		parentElement3.Add(new XElement("ct",$"{zusatzInfo.Netto.Round2()}"));
		parentElement3.Add(new XElement("ct",$"{zusatzInfo.Steuer.Round2()}"));
		parentElement3.Add(new XElement("ct",$"{zusatzInfo.Brutto.Round2()}"));
            }
            yield return table2;
            yield return new XElement("np");
            yield return new XElement("left",
                new XElement("f0", "Trinkgeld"),
                new XElement("line", new XAttribute("symbols", "-")));
            // Tips are printed one pair per payment name, sorted by name.
            foreach (var zusatz in trinkgeldXZs.OrderBy(x => x.Name))
                yield return new XElement("pair",
                    new XAttribute("left", zusatz.Name),
                    new XAttribute("right", zusatz.Sum.Round2()));
        }
	// The closing footer appears only for a closed shift, whether or not closing data was given.
	if (Closed != null) {
            yield return new XElement("np");
            yield return new XElement("left", new XElement("line", new XAttribute("symbols", "-")));
            // The register line shows the ClientId Guid in its default format.
            yield return new XElement("left", $"Kaisse #{ClientId}");
            yield return new XElement("left", "Manager, Cashier");
	    // This is the time at which the caller enumerates this element, not the shift close time.
	    yield return new XElement("left", System.DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
	 }
    }

}
}
