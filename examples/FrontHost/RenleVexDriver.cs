// Part 002 (RenleVex) behind its start: the plug-in class and its overlay are WPF, which Mono lacks, so this drives
// what runs here, the box-office exchange of WelleVikService with the box office at the part's TSHost setting (start
// the stand-in first: mono stubs/Servers/bin/Debug/net48/StandInServers.exe &). Input: "selection", the seats selected
// at the box office (a <selection> document, handed to the box office first).
using System;
using System.IO;
using System.Net;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.RenleVex;
using Newtonsoft.Json.Linq;

namespace FrontHost
{
    public static class RenleVexDriver
    {
        public static void Run(JObject input, HostStandIn host, TextReader answers)
        {
            var tsHost = Brarovo.Front.Api.RenleVex.Properties.Settings.Default.TSHost;
            using (var client = new WebClient())
                client.UploadString(tsHost + "/selection", "PUT", (string)input["selection"] ?? "<selection />");
            var service = new WelleVikService(IntPtr.Zero, tsHost);

            Console.WriteLine("== timer: the selection at the box office");
            var info = service.GetInfo();
            Console.WriteLine($"tickets: {info?.GetTicketsCount() ?? 0}, sum: {info?.GetSum() ?? 0}");
            foreach (var ticket in info?.Tickets ?? new Brarovo.Front.Api.RenleVex.Data.TicketItem[0])
                Console.WriteLine(ticket.GetInfo());

            Console.WriteLine("== TS button: switch to the box office");
            service.TabToWelleVikApp();
            Thread.Sleep(1000);

            Console.WriteLine("== order closed: print the tickets");
            service.PrintTickets();
            Thread.Sleep(1000);

            Console.WriteLine("== timer: the selection after printing");
            Console.WriteLine(service.GetInfo() == null ? "no selection" : "selection still there");
        }
    }
}
