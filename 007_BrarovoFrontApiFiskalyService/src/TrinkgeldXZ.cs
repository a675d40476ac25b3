/*
 * Three plain data holders with no logic: TrinkgeldXZ pairs a Name with a decimal Sum set through
 * its constructor, VatItemsXZ holds four decimals keyed by Percentage, and ZusatzInfo adds an
 * integer AnzRE. Nothing derives or checks values, so Brutto isn't computed from Netto and Steuer.
 */
namespace Brarovo.Front.Api.FiskalyService
{
    internal class TrinkgeldXZ
    {
        public TrinkgeldXZ(string n, decimal s)
        {
            this.Name = n;
            Sum = s;
        }

        public string Name { get; set; }
        public decimal Sum { get; set; }
    }

    internal class VatItemsXZ
    {
        public decimal Percentage { get; set; }
        public decimal Netto { get; set; }
        public decimal Steuer { get; set; }
        public decimal Brutto { get; set; }
    }

    internal class ZusatzInfo
    {
        public string Name { get; set; }
        public int AnzRE { get; set; }
        public decimal Netto { get; set; }
        public decimal Steuer { get; set; }
        public decimal Brutto { get; set; }
    }
}
