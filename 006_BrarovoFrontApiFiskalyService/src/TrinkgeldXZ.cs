/*
 * Three mutable data classes with no logic of their own. TrinkgeldXZ pairs a name with a sum, both
 * set through its constructor. VatItemsXZ holds one VAT breakdown per percentage, and ZusatzInfo
 * adds a name and a count to the same three amounts.
 */
namespace Brarovo.Front.Api.FiskalyService
{
    internal class TrinkgeldXZ
    {
        public string Name
        {
            get;
            set;
        }

        public decimal Sum
        {
            get;
            set;
        }

        public TrinkgeldXZ(string n, decimal s)
        {
            Name = n;
            Sum = s;
        }
    }

    internal class VatItemsXZ
    {
        public decimal Percentage
        {
            get; // Vat
            set;
        }

        public decimal Netto
        {
            get;
            set;
        }

        /// <summary>
        /// The setters do not check that Netto plus Steuer equals Brutto; whoever fills a row must
        /// keep the three consistent.
        /// </summary>
        public decimal Steuer
        {
            get;
            set;
        }//vat value(Mwst)

        public decimal Brutto
        {
            get;
            set;
        }
    }
    internal class ZusatzInfo
    {
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// A plain integer count kept next to the amounts; nothing here derives it from them.
        /// </summary>
        public int AnzRE
        {
            get;
            set;
        }

        public decimal Netto
        {
            get;
            set;
        }

        public decimal Steuer
        {
            get;
            set;
        }

        public decimal Brutto
        {
            get;
            set;
        }
    }
}
