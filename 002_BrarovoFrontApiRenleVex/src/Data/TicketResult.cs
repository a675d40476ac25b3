/*
 * Deserializes a selection root whose repeated seat elements fill Tickets. It always reports
 * success with code 0 and an empty description, and it gives totals over the tickets.
 */
using System.Linq;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.RenleVex.Data
{
    [XmlRoot("selection")]
    public sealed class TicketResult : IResult
    {
        [XmlElement("seat")]
        public TicketItem[] Tickets;

        private bool Equals(TicketResult other)
        {
            // The two-argument Equals resolves to object.Equals, so results match only when both
            // are null or share the same array instance, not when their contents are equal.
            return other != null && Equals(Tickets, other.Tickets);
        }        

        public override int GetHashCode()
        {
            unchecked
            {
                return ((Tickets != null ? Tickets.GetHashCode() : 0)*397)
                       ^ 0;
            }
        }

        public override bool Equals(object obj)
        {
            var result = obj as TicketResult;
            return result != null ? Equals(result) : base.Equals(obj);
        }

        public int ErrorCode
        {
            get { return 0; }
        }

        public string ErrorDescription
        {
            get { return string.Empty; }
        }

        public decimal GetSum()
        {
            // Prices 5.50 and 4.50 give 10.00. A null array or an empty one gives zero.
            return Tickets != null ? Tickets.Sum(s => s.Sum) : decimal.Zero;
        }

        public int GetTicketsCount()
        {
            return Tickets != null ? Tickets.Length : 0;
        }
    }
}
