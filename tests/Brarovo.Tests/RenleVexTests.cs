using System;
using System.IO;
using System.Text;
using System.Threading;
using Brarovo.Front.Api.RenleVex;
using Brarovo.Front.Api.RenleVex.Data;
using StandInServers;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>
    /// The box-office exchange of part 002. The plug-in class itself, its overlay window and view model are WPF types,
    /// which Mono lacks: these tests use only the classes that name no WPF type.
    /// </summary>
    public class RenleVexTests
    {
        private const string Selection = "<selection>" +
            "<seat><performance>Film A 19:00</performance><seatinfo>Row 3, seat 7</seatinfo><price>8.50</price><id>T1</id></seat>" +
            "<seat><performance>Film A 19:00</performance><seatinfo>Row 3, seat 8</seatinfo><price>6.00</price><id>T2</id></seat>" +
            "</selection>";

        // As the plug-in creates it, with the box office address from the settings; no host window here.
        private static WelleVikService Service() => new WelleVikService(IntPtr.Zero, Brarovo.Front.Api.RenleVex.Properties.Settings.Default.TSHost);

        private static void WaitFor(StringWriter log, string text)
        {
            // Answers arrive on another thread, so this polls up to 100 times at 100 ms, about 10
            // seconds, before the final assert reports the log.
            for (var i = 0; i < 100 && !Read(log).Contains(text); i++)
                Thread.Sleep(100);
            Assert.Contains(text, Read(log));
        }

        private static string Read(StringWriter log)
        {
            // Locks the writer so a read does not interleave with writers that lock the same
            // object.
            lock (log)
                return log.ToString();
        }

        [Fact]
        public void SelectionIsReadFromTheBoxOffice()
        {
            TestHost.Setup();
            using (var server = new BoxOfficeServer())
            {
                server.Start();
                // With no selection at the box office there is no info at all.
                Assert.Null(Service().GetInfo());
                server.Select(Selection);
                var info = Service().GetInfo();
                // 8.50 + 6.00 = 14.50.
                Assert.Equal(14.50m, info.GetSum());
                Assert.Equal(2, info.GetTicketsCount());
                // The price is formatted with the current culture, as the ticket text is, so the
                // expectation holds under any decimal separator.
                Assert.Equal($"Film A 19:00, Row 3, seat 7: {8.5m:0.00}", info.Tickets[0].GetInfo());
            }
        }

        [Fact]
        public void BringingToFrontAndPrintingTicketsAnswerResultCodes()
        {
            var log = new StringWriter();
            TestHost.Setup(log);
            using (var server = new BoxOfficeServer())
            {
                server.Start();
                server.Select(Selection);
                var service = Service();
                service.TabToWelleVikApp();
                WaitFor(log, "<errorcode>0</errorcode>");
                service.PrintTickets();
                WaitFor(log, "2 tickets printed");
                Assert.DoesNotContain("Error answer", Read(log));
                // Printing clears the selection, so a second print finds nothing and answers code
                // 1.
                Assert.Null(service.GetInfo());
                service.PrintTickets();
                WaitFor(log, "Error answer: code '1'");
            }
        }

        [Fact]
        public void ResponseHelperReadsSelectionsAndResultsAndMarksWhatItCannotParse()
        {
            TestHost.Setup();
            // A leading byte order mark must not stop the selection from parsing.
            var selection = Assert.IsType<TicketResult>(ResponseHelper.FromBytes(Encoding.UTF8.GetBytes("\uFEFF" + Selection)));
            Assert.Equal(0, selection.ErrorCode);
            Assert.Equal("Row 3, seat 8", selection.Tickets[1].SeatInfo);

            var error = Assert.IsType<CommonResult>(ResponseHelper.FromBytes(Encoding.UTF8.GetBytes(
                "<result><errorcode>3</errorcode><errordescription>Printer offline</errordescription></result>")));
            Assert.Equal(3, error.ErrorCode);
            Assert.Equal("Printer offline", error.ErrorDescription);

            // Any answer that is neither a selection nor a result, XML or not, gets code -1.
            Assert.Equal(-1, ResponseHelper.FromBytes(Encoding.UTF8.GetBytes("<html>Bad gateway</html>")).ErrorCode);
            Assert.Equal(-1, ResponseHelper.FromBytes(Encoding.UTF8.GetBytes("Service unavailable")).ErrorCode);
        }

        [Fact]
        public void TicketsAreEqualByAllTheirFieldsAndSelectionsByTheirTickets()
        {
            var ticket = new TicketItem { MovieInfo = "Film A 19:00", SeatInfo = "Row 1, seat 1", Sum = 5m, Id = "T1" };
            Assert.NotEqual(ticket, new TicketItem { MovieInfo = "Film A 19:00", SeatInfo = "Row 1, seat 2", Sum = 5m, Id = "T2" });
            // Equal seat and id are not enough; a different price makes another ticket.
            Assert.NotEqual(ticket, new TicketItem { MovieInfo = "Film A 19:00", SeatInfo = "Row 1, seat 1", Sum = 6m, Id = "T1" });

            var tickets = new[] { ticket };
            Assert.True(new TicketResult { Tickets = tickets }.Equals(new TicketResult { Tickets = tickets }));
            // A selection followed by none is a change, so the overlay is cleared.
            Assert.False(new TicketResult { Tickets = tickets }.Equals(null));
        }
    }
}
