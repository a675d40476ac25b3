// Stand-in for the hotel property management system ("CloudHook" EPOS API) that part 003 (CaterBook) charges rooms on,
// written for this project: XML POSTed to http://127.0.0.1:18081/, request types sendrooms and posttransactions. It
// holds one property with its occupied rooms and a folio per booking; posted transactions are booked to the folios.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace StandInServers
{
    public sealed class CloudHookServer : StandInServer
    {
        public const string Provider = "CaterBook";
        public const string Pass = "pms-secret";
        public const string PropertyID = "PROP1";

        public sealed class Room
        {
            public int Id;
            public string RoomID, BookingID, GuestName, Guests, Notes, RoomDescription;
            public DateTime Arrival, Departure;
            public decimal AccountLimit;
        }

        /// <summary>One posted line: value and discount in minor units (cents), negative for refunds.</summary>
        public sealed class FolioLine
        {
            public string RoomID, Description, SaleType, Date, Time;
            public int Value, Discount, Vat;
        }

        private readonly List<Room> rooms = new List<Room>();
        private readonly Dictionary<string, List<FolioLine>> folios = new Dictionary<string, List<FolioLine>>();
        private int lastRoomId;

        public CloudHookServer() : base(18081)
        {
            CheckIn("101", "BK1001", "Ann Smith", 2, "Late checkout");
            CheckIn("102", "BK1002", "John Brown", 1, "");
            CheckIn("201", "BK2001", "Maria Garcia", 3, "Allergic to nuts");
            CheckIn("305", "BK3005", "Li Wei", 2, "");
        }

        /// <summary>A new booking moves into the room (the old one, if any, has checked out).</summary>
        public void CheckIn(string roomId, string bookingId, string guestName, int guests, string notes)
        {
            lock (this)
            {
                rooms.RemoveAll(r => r.RoomID == roomId);
                rooms.Add(new Room
                {
                    Id = ++lastRoomId, RoomID = roomId, BookingID = bookingId, GuestName = guestName, Guests = guests.ToString(), Notes = notes,
                    RoomDescription = "Double room", Arrival = DateTime.Today.AddDays(-2), Departure = DateTime.Today.AddDays(3), AccountLimit = 1000m,
                });
            }
        }

        /// <summary>The lines booked to a booking's folio.</summary>
        public List<FolioLine> Folio(string bookingId)
        {
            lock (this)
                return folios.TryGetValue(bookingId, out var lines) ? lines.ToList() : new List<FolioLine>();
        }

        protected override void Handle(HttpListenerContext context, string body)
        {
            XElement request;
            try { request = XElement.Parse(body); }
            catch (Exception e) { Reply(context, 400, "text/plain", e.Message); return; }
            var errors = new List<string>();
            if ((string)request.Element("provider") != Provider || (string)request.Element("pass") != Pass)
                errors.Add("Authentication failed: unknown provider or wrong pass");
            XElement answer;
            switch (errors.Count == 0 ? (string)request.Element("type") : null)
            {
                case "sendrooms":
                    answer = SendRooms(request, errors);
                    break;
                case "posttransactions":
                    answer = PostTransactions(request, errors);
                    break;
                case null:
                    answer = new XElement("root");
                    break;
                default:
                    errors.Add($"Unknown request type '{(string)request.Element("type")}'");
                    answer = new XElement("root");
                    break;
            }
            answer.Add(errors.Select(e => new XElement("error", e)));
            Reply(context, 200, "text/xml", answer.ToString());
        }

        /// <summary>The occupied rooms of the property, or the one code/roomid names.</summary>
        private XElement SendRooms(XElement request, List<string> errors)
        {
            var answer = new XElement("root");
            if ((string)request.Element("propertyID") != PropertyID)
            {
                errors.Add($"Unknown property '{(string)request.Element("propertyID")}'");
                return answer;
            }
            var roomId = (string)request.Element("code")?.Element("roomid");
            var found = rooms.Where(r => string.IsNullOrEmpty(roomId) || r.RoomID == roomId).OrderBy(r => r.RoomID).ToList();
            if (found.Count == 0)
                errors.Add($"Room '{roomId}' is not occupied");
            answer.Add(found.Select(r => new XElement("item",
                new XElement("id", r.Id), new XElement("PropertyID", PropertyID), new XElement("BookingID", r.BookingID),
                new XElement("RoomID", r.RoomID), new XElement("GuestName", r.GuestName),
                new XElement("Arrival", r.Arrival.ToString("yyyy-MM-dd")), new XElement("Departure", r.Departure.ToString("yyyy-MM-dd")),
                new XElement("AccountLimit", r.AccountLimit.ToString(CultureInfo.InvariantCulture)), new XElement("Guests", r.Guests),
                new XElement("Notes", r.Notes), new XElement("RoomDescription", r.RoomDescription))));
            return answer;
        }

        /// <summary>Books the transactions to the folios of their bookings: all of them, or none when one is wrong.</summary>
        private XElement PostTransactions(XElement request, List<string> errors)
        {
            var lines = request.Element("code")?.Elements("transaction").ToList() ?? new List<XElement>();
            if (lines.Count == 0)
                errors.Add("No transactions");
            foreach (var line in lines)
            {
                var room = rooms.FirstOrDefault(r => r.RoomID == (string)line.Element("RoomID"));
                if ((string)line.Element("PropertyID") != PropertyID)
                    errors.Add($"Unknown property '{(string)line.Element("PropertyID")}'");
                else if (room == null || room.BookingID != (string)line.Element("BookingID"))
                    errors.Add($"Booking '{(string)line.Element("BookingID")}' is not in room '{(string)line.Element("RoomID")}'");
                else if (line.Element("value") == null || !int.TryParse((string)line.Element("value"), out _))
                    errors.Add("Transaction without value");
            }
            if (errors.Count > 0)
                return new XElement("root");
            foreach (var line in lines)
            {
                var bookingId = (string)line.Element("BookingID");
                if (!folios.ContainsKey(bookingId))
                    folios[bookingId] = new List<FolioLine>();
                folios[bookingId].Add(new FolioLine
                {
                    RoomID = (string)line.Element("RoomID"), Description = (string)line.Element("description"), SaleType = (string)line.Element("SaleType"),
                    Date = (string)line.Element("TransactionDate"), Time = (string)line.Element("TransactionTime"),
                    Value = (int)line.Element("value") * ((int?)line.Element("quantity") ?? 1), Discount = (int?)line.Element("Discount") ?? 0, Vat = (int?)line.Element("VAT") ?? 0,
                });
            }
            var balances = lines.Select(l => (string)l.Element("BookingID")).Distinct()
                .Select(b => $"{b}: balance {(folios[b].Sum(l => l.Value) / 100m).ToString("0.00", CultureInfo.InvariantCulture)}");
            var response = $"{lines.Count} transaction(s) posted. " + string.Join(", ", balances);
            Console.WriteLine($"{nameof(CloudHookServer)}: {response}");
            return new XElement("root", new XElement("response", response));
        }
    }
}
