/*
 * Holds one ticket read from the XML elements performance, seatinfo, price and id. It compares by
 * value over all four fields. GetInfo formats the ticket as a single display line.
 */
using System.Xml.Serialization;
using PluginResources = Brarovo.Front.Api.RenleVex.Resources.WelleVikLocalResources;

namespace Brarovo.Front.Api.RenleVex.Data
{
    public sealed class TicketItem
    {
        [XmlElement("performance")]
        public string MovieInfo;

        [XmlElement("seatinfo")]
        public string SeatInfo;

        /// <summary>
        /// XmlSerializer parses the price text as a decimal, so a non-numeric price makes
        /// deserialization fail.
        /// </summary>
        [XmlElement("price")]
        public decimal Sum;

        [XmlElement("id")]
        public string Id;

        private bool Equals(TicketItem other)
        {
            // Equality compares MovieInfo, SeatInfo, Sum and Id, matching the fields used in GetHashCode.
            return string.Equals(MovieInfo, other.MovieInfo) && string.Equals(SeatInfo, other.SeatInfo) &&
                   (Sum == other.Sum) && string.Equals(Id, other.Id);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Null strings add 0. The unchecked block lets the multiply wrap on overflow
                // instead of throwing.
                var hashCode = MovieInfo != null ? MovieInfo.GetHashCode() : 0;
                // GetHashCode mixes the same fields that Equals compares.
                hashCode = (hashCode*397) ^ (SeatInfo != null ? SeatInfo.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ Sum.GetHashCode();
                hashCode = (hashCode*397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        public override bool Equals(object obj)
        {
            // For null or another type, this falls back to object.Equals, which is false in both
            // cases.
            var ticket = obj as TicketItem;
            return ticket != null ? Equals(ticket) : base.Equals(obj);
        }

        public string GetInfo()
        {
            // The arguments go in the order Sum, SeatInfo, MovieInfo, so the resource format's
            // placeholders {0} to {2} must follow that order.
            return string.Format(PluginResources.DetailMovieInfoFormat, Sum, SeatInfo, MovieInfo);
        }
    }
}
