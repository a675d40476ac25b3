// Stand-in for the cinema box-office program "TS" that part 002 (RenleVex) talks to: XML over HTTP POST on
// 127.0.0.1:8080. It holds the seats selected at the box office (given by a PUT of a <selection> document, or by
// Select in-process), answers <command> getselection with them, printtickets prints (clears) them, bringtofront
// writes the request; both answer a <result> code, as does an unknown action.
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Linq;

namespace StandInServers
{
    public sealed class BoxOfficeServer : StandInServer
    {
        private readonly List<XElement> seats = new List<XElement>();

        public BoxOfficeServer() : base(8080) { }

        /// <summary>Seats selected at the box office: a &lt;selection&gt; of &lt;seat&gt; elements.</summary>
        public void Select(string selectionXml)
        {
            lock (this)
            {
                seats.Clear();
                seats.AddRange(XElement.Parse(selectionXml).Elements("seat"));
            }
        }

        protected override void Handle(HttpListenerContext context, string body)
        {
            if (context.Request.HttpMethod == "PUT")
            {
                Select(body);
                Result(context, 0, $"{seats.Count} seats selected");
                return;
            }
            var command = XElement.Parse(body);
            var window = (string)command.Element("iikohwnd");
            switch ((string)command.Element("action"))
            {
                case "getselection":
                    if (seats.Count == 0)
                        Result(context, 1, "No seats selected");
                    else
                        Reply(context, 200, "text/xml", new XElement("selection", seats).ToString());
                    break;
                case "printtickets":
                    if (seats.Count == 0)
                    {
                        Result(context, 1, "No seats selected");
                        break;
                    }
                    foreach (var seat in seats)
                        Console.WriteLine($"[box office] ticket {(string)seat.Element("id")}: {(string)seat.Element("performance")}, {(string)seat.Element("seatinfo")}, {(string)seat.Element("price")}");
                    Result(context, 0, $"{seats.Count} tickets printed");
                    seats.Clear();
                    break;
                case "bringtofront":
                    Console.WriteLine($"[box office] brought to front over window {window}");
                    Result(context, 0, "");
                    break;
                default:
                    Result(context, 2, "Unknown action");
                    break;
            }
        }

        private static void Result(HttpListenerContext context, int code, string description) =>
            Reply(context, 200, "text/xml", new XElement("result", new XElement("errorcode", code), new XElement("errordescription", description)).ToString());
    }
}
