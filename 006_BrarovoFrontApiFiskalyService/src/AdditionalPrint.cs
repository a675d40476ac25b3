/*
 * Inserts a fixed block of print lines into a receipt layout and returns the same element. The
 * block is a `left` element built from `*` separator lines, `f0` text lines, `f2` groups of three
 * `_` lines and blank lines. Together they form a German form where the guest fills in who was
 * entertained, the occasion, the amount including tip, and a signature. A null input is returned
 * unchanged.
 */
using System.Linq;
using System.Xml.Linq;

namespace Brarovo.Front.Api.FiskalyService
{
	public static class AdditionalPrint
	{
		#region RefubrishData

		public static XElement RefubrishData(XElement xElement)
		{
			if (xElement == null)
			{
				return xElement;
			}

			var left = new XElement("left");
			left.Add(new XElement("line", new XAttribute("symbols", "*")));
			left.Add(new XElement("f0",$"Für unsere Freunde aus der Buchhaltung"));
			left.Add(new XElement("f0",$"Bewirtungsaufwand-Angaben"));
			left.Add(new XElement("f0",$"(Par.4 Abs.5 Ziff.2 EstG)"));
			left.Add(new XElement("line", new XAttribute("symbols", "*")));
			left.Add(new XElement("f0", $"Wer war dabei? (Bewirtete Personen)"));
			left.Add(new XElement("f2",
				new XElement("line", new XAttribute("symbols", "_")),
				new XElement("line", new XAttribute("symbols", "_")),
				new XElement("line", new XAttribute("symbols", "_"))));
			left.Add(new XElement("f0", $"Was gab's zu feieren (Anlass d. Bewirtung)"));
			left.Add(new XElement("f2",
				new XElement("line", new XAttribute("symbols", "_")),
				new XElement("line", new XAttribute("symbols", "_")),
				new XElement("line", new XAttribute("symbols", "_"))));
			left.Add(new XElement("f0", $"Aufwendungen inkl. Trinkgeld"));
			left.Add(new XElement("line", new XAttribute("symbols", " ")));
			left.Add(new XElement("line", new XAttribute("symbols", " ")));
			left.Add(new XElement("line", new XAttribute("symbols", " ")));
			left.Add(new XElement("line", new XAttribute("symbols", "_")));
			left.Add(new XElement("f0", $"Unterschrift des Gastes"));
			left.Add(new XElement("line", new XAttribute("symbols", "*")));

			left.Add(new XElement("np"));

			// Descendants are listed in document order, so LastOrDefault picks the final `np`. The
			// block ends with its own `np`, so the layout still finishes with one after the
			// insert.
			var np = xElement.Descendants("np").LastOrDefault();
			np.AddAfterSelf(left);

			return xElement;
		}
		#endregion
	}
}
