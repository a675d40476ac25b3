// FrontHost driver of part 003 (CaterBook hotel room charge): behind the licence, creates the payment processor the
// plug-in would have registered and takes the host's steps from the input file's "steps" (sessions, the plug-in's
// buttons, charging orders to rooms, storno, printing). Dialog answers come from standard input. The PMS stand-in must
// be running: mono stubs/Servers/bin/Debug/net48/StandInServers.exe &
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.CaterBookPlugin;
using Newtonsoft.Json.Linq;

namespace FrontHost
{
    public static class CaterBookPluginDriver
    {
        public static void Run(JObject input, HostStandIn host, TextReader answers)
        {
            host.Input = answers;
            host.PaymentTypes.AddRange(input["paymentTypes"]?.ToObject<List<PaymentType>>() ?? new List<PaymentType>());
            host.PointsOfSale.AddRange(input["pointsOfSale"]?.ToObject<List<PointOfSale>>() ?? new List<PointOfSale>());
            // What the refused plug-in hooked in goes; the processor below hooks in again, as the registered one would.
            host.ReleasePluginHooks();
            var pin = (string)((ConfigurationManager.GetSection("Connections") as Hashtable)?["CredentialPin"]);
            // The terminal's stored PMS credentials, when the input gives them (saved in the plug-in's own store).
            if (input["settings"] != null)
                IsolatedSettingsFactory.Save(input["settings"].ToObject<PluginIsolatedSettings>());
            Console.WriteLine("== behind the licence: creating the CaterBook payment processor");
            using (var processor = new CaterBookExternalPaymentProcessor(pin))
            {
                foreach (JObject step in input["steps"] ?? new JArray())
                {
                    Console.WriteLine($"== step: {step.ToString(Newtonsoft.Json.Formatting.None)}");
                    try
                    {
                        Step(step, host, processor);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"== step refused: {e.GetType().Name}: {e.Message}");
                    }
                }
            }
        }

        private static void Step(JObject step, HostStandIn host, CaterBookExternalPaymentProcessor processor)
        {
            var order = step["order"] == null ? null : host.Orders.First(o => o.Number == (int)step["order"]);
            switch ((string)step["step"])
            {
                case "openSession":
                    host.CafeSessionOpening.OnNext((host.ReceiptPrinter, host.ViewManager));
                    break;
                case "closeSession":
                    host.CafeSessionClosing.OnNext((host.ReceiptPrinter, host.ViewManager));
                    break;
                case "button":
                    host.PluginsMenuButtons[(string)step["caption"]]((host.ViewManager, host.ReceiptPrinter));
                    break;
                case "charge":
                    var type = host.PaymentTypes.First(t => t.Name == ((string)step["paymentType"] ?? processor.PaymentSystemName));
                    var payment = host.AddExternalPayment(processor, order, type);
                    if (order.Payments.Contains(payment))
                        host.CloseOrder(processor, order);
                    Console.WriteLine($"== order {order.Number}: {order.Status}, payments: " + string.Join(", ", order.Payments.Select(p => $"{p.Type.Name} {p.Sum}")));
                    break;
                case "storno":
                    host.StornoOrder(processor, order);
                    break;
                case "printOrder":
                    host.ClosedOrderViewButtons.Values.Single()(host.GetOrderById(order.Id), null, host.ViewManager);
                    break;
                case "printPastOrder":
                    host.PastOrderViewButtons.Values.Single()(order.Id, null, host.ViewManager);
                    break;
                case "returnWithoutOrder":
                    processor.ReturnPaymentWithoutOrder((decimal)step["sum"], host.PaymentTypes.First(t => t.Name == processor.PaymentSystemName).Id,
                        host.PointsOfSale.FirstOrDefault(), host.Users.FirstOrDefault(), host.ReceiptPrinter, host.ViewManager);
                    break;
                default:
                    throw new ArgumentException($"unknown step '{step["step"]}'");
            }
        }
    }
}
