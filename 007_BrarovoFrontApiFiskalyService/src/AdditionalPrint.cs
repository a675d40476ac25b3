/*
 * Builds a fixed German hospitality-expense form as receipt markup and inserts it into a receipt
 * document. RefubrishData takes the document root and creates one "left" element. That element
 * holds f0 text lines, separator lines drawn with a given symbol, f2 groups of blank write-in
 * lines and a closing np element. It places the form in the document and returns the same root it
 * was given.
 */
using System.Linq;
using System.Xml.Linq;

namespace Brarovo.Front.Api.FiskalyService
{
    public static class AdditionalPrint
    {
        public static XElement RefubrishData(XElement xElement)
        {
            // A null document is handed straight back, so the caller gets null instead of an
            // exception.
            if (xElement == null)
            {
                return xElement;
            }

            // The form ends with its own np element, so a later call on the same document finds
            // that np as the last one and places the next form directly after this one.
            var newNode = new XElement("left",
                new XElement("line", new XAttribute("symbols", "*")),
                new XElement("f0", "Für unsere Freunde aus der Buchhaltung"),
                new XElement("f0", "Bewirtungsaufwand-Angaben"),
                new XElement("f0", "(Par.4 Abs.5 Ziff.2 EstG)"),
                new XElement("line", new XAttribute("symbols", "*")),
                new XElement("f0", "Wer war dabei? (Bewirtete Personen)"),
                new XElement("f2",
                    new XElement("line", new XAttribute("symbols", "_")),
                    new XElement("line", new XAttribute("symbols", "_")),
                    new XElement("line", new XAttribute("symbols", "_"))),
                new XElement("f0", "Was gab's zu feieren (Anlass d. Bewirtung)"),
                new XElement("f2",
                    new XElement("line", new XAttribute("symbols", "_")),
                    new XElement("line", new XAttribute("symbols", "_")),
                    new XElement("line", new XAttribute("symbols", "_"))),
                new XElement("f0", "Aufwendungen inkl. Trinkgeld"),
                new XElement("line", new XAttribute("symbols", " ")),
                new XElement("line", new XAttribute("symbols", " ")),
                new XElement("line", new XAttribute("symbols", " ")),
                new XElement("line", new XAttribute("symbols", "_")),
                new XElement("f0", "Unterschrift des Gastes"),
                new XElement("line", new XAttribute("symbols", "*")),
                new XElement("np"));

            // The form goes after the last "np" element in the document; if the document has none,
            // the form is appended at the end of the document.
            var lastNp = xElement
            .Descendants("np")
            .LastOrDefault();
            if (lastNp != null)
            {
                lastNp.AddAfterSelf(newNode);
            }
            else
            {
                xElement.Add(newNode);
            }
            // The input tree is changed in place; the return value is the same object, not a copy.
            return xElement;
        }
    }
}
