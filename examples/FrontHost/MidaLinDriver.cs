// FrontHost's driver for part 004 (MidaLin loyalty points payment). Behind the licence it does what the host does with
// the payment processor the plug-in would have registered and with the helpers the plug-in starts, one step of the
// input file after the other: link a card to an order and credit its points when the cheque prints, pay an order with
// points, delete an order (points taken back), return a payment (refused), the service unreachable ("offline", back with
// "online"), the offline batch and reversal rounds, the plug-ins menu report and the shift close. Test mode: the test
// cards come from the part's settings, the dialog answers from standard input. The loyalty service stand-in must be
// running: mono stubs/Servers/bin/Debug/net48/StandInServers.exe
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.MidaLin;
using Brarovo.Front.Api.MidaLin.Properties;
using Brarovo.Front.Api.MidaLin.Storage;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json.Linq;

namespace FrontHost
{
    public static class MidaLinDriver
    {
        public static void Run(JObject input, HostStandIn host, TextReader answers)
        {
            var view = new TextViewManager(answers, Console.Out);
            var cashier = host.Users.FirstOrDefault();
            var processor = new GarraraPaymentProcessor();

            // What the plug-in starts once registered (its WPF dispatcher and timers aside: the steps run the rounds).
            OperationDriver.RestoreReverseTransactionsQuere();
            using (new ChequePrinterHelper())
            using (new OrderStatusChangeNotifier())
            {
                foreach (var step in input["steps"] ?? new JArray())
                {
                    var action = (string)step["do"];
                    var order = host.Orders.FirstOrDefault(o => o.Number == ((int?)step["order"] ?? -1));
                    Console.WriteLine($"== {action} {order?.Number}");
                    try
                    {
                        switch (action)
                        {
                            case "link":
                            case "pay":
                                var context = new PaymentDataContext();
                                processor.CollectData(order.Id, Guid.Empty, cashier, host.ReceiptPrinter, view, context);
                                processor.Pay((decimal?)step["sum"] ?? order.ResultSum, order, null, Guid.NewGuid(), null, cashier, host, host.ReceiptPrinter, view, context);
                                Console.WriteLine($"== paid {context.PaymentSystemName}: {context.InfoForReports}");
                                break;
                            case "cheque":
                                foreach (var cheque in host.CashChequePrinting.Raise(order.Id))
                                    Console.WriteLine("[Print] " + cheque.AfterCheque);
                                break;
                            case "delete":
                                order.Status = OrderStatus.Deleted;
                                host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
                                break;
                            case "return":
                                processor.ReturnPayment(order.ResultSum, order.Id, Guid.Empty, Guid.NewGuid(), null, cashier, host.ReceiptPrinter, view, new PaymentDataContext());
                                break;
                            case "offline":
                                Settings.Default["ServiceURL"] = "http://127.0.0.1:18099/nothing-here";
                                break;
                            case "online":
                                Settings.Default.Reload();
                                break;
                            case "batch":
                                OperationDriver.ProcessOfflineBatch();
                                break;
                            case "reverse":
                                OperationDriver.ReverseFromQueue();
                                break;
                            case "report":
                                // The plug-ins menu button "Аэрофлот-бонус: отчёт".
                                CallPlugin("PrintReport", null, host.ReceiptPrinter, view);
                                break;
                            case "closeShift":
                                CallPlugin("CafeSessionClosing", FormatterServices.GetUninitializedObject(typeof(GarraraPaymentPlugin)),
                                    ((IReceiptPrinter)host.ReceiptPrinter, (IViewManager)view));
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"== {e.GetType().Name}: {e.Message}");
                    }
                }
            }
            StorageManager.Instance.Close();
        }

        /// <summary>The plug-in's own handlers that its menu button and shift-close subscription call.</summary>
        private static void CallPlugin(string method, object plugin, params object[] args)
        {
            try
            {
                typeof(GarraraPaymentPlugin).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(plugin, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
