// FrontHost's driver for part 006+007 (FiskalyService), the host's side behind the licence: gives the terminal its one
// point of sale, creates the cash register with the factory the plug-in would have registered (the factory's default
// settings with the values the input's "device" object names: API key and secret, TSS and client ids, ...), sets it up
// and starts it, then runs the input's "steps" in order as the host would: cheques, reports and the drawer on the cash
// register, order changes and deletions as notifications, the plug-in's buttons; it prints each result, and the host
// stand-in prints each document. The signing stand-in must be listening (stubs/Servers: StandInServers.exe,
// FiskalyServer on 127.0.0.1:18083, where the part's app.config points). Dialog answers come from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.FiskalyService;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FrontHost
{
    public static class FiskalyServiceDriver
    {
        public static void Run(JObject input, HostStandIn host, TextReader answers)
        {
            host.Culture = new CultureInfo((string)input["culture"] ?? CultureInfo.CurrentCulture.Name);
            host.PointsOfSale.Add(input["pointOfSale"]?.ToObject<PointOfSale>() ?? new PointOfSale { Id = Guid.NewGuid(), Name = "Kasse 1" });
            var factory = new FiskalyFactory();
            var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;
            HostData.SetDeviceSettings(settings, input);
            var views = new TextViewManager(answers, host.Output);
            var register = factory.Create((Guid?)input["deviceId"] ?? Guid.NewGuid(), settings);
            register.Setup(settings);
            register.Start();
            host.Output.WriteLine($"== started: {register.GetDeviceInfo().State}, TSS {Setting(register, "TssId")}, client {Setting(register, "ClientId")}");
            HostData.RunSteps(host, input, (name, step, cashier) => DoStep(register, host, name, step, cashier, views));
            register.Stop();
        }

        private static string Setting(ICashRegister register, string name) =>
            ((DeviceStringSetting)register.GetDeviceInfo().Settings.Settings.First(s => s.Name == name)).Value;

        private static object DoStep(ICashRegister register, HostStandIn host, string name, JObject step, IUser cashier, IViewManager views)
        {
            var order = step["order"] != null ? step["order"].ToObject<Order>() : host.Orders.FirstOrDefault(o => o.Id == (Guid?)step["orderId"]);
            switch (name)
            {
                case "open session":
                    host.CafeSessions.Add(new CafeSession { Id = Guid.NewGuid(), Number = host.CafeSessions.Count + 1, OpenTime = DateTime.Now });
                    register.DoOpenSession(cashier, views);
                    return "session open";
                case "order":
                    // The host keeps the order as the step gives it and tells the plug-ins it changed.
                    var known = host.Orders.RemoveAll(o => o.Id == order.Id) > 0;
                    host.Orders.Add(order);
                    host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, known ? EntityEventType.Updated : EntityEventType.Inserted));
                    return $"order #{order.Number} {(known ? "updated" : "inserted")}, {order.ResultSum:F2}";
                case "service cheque":
                    host.ServiceChequePrintedSubject.OnNext((order, host, views));
                    return $"terminal of order #{order.Number}: {host.TryGetOrderExternalDataByKey(order, FiskalyService.PluginName)}";
                case "bill":
                    var bill = register.DoBillCheque(step["bill"].ToObject<BillTask>(), views);
                    return $"{bill}; bill printer point of sale: {host.BillChequePosResolving.Resolve((order, host))?.Name}";
                case "delete order":
                    host.BeforeDeleteOrderSubject.OnNext((order, host, views));
                    host.Orders.Remove(host.Orders.First(o => o.Id == order.Id));
                    return $"order #{order.Number} deleted";
                case "z report":
                    var session = host.CafeSessions.LastOrDefault(s => s.CloseTime == null);
                    var result = register.DoZReport(session, cashier, false, views);
                    if (session != null)
                        session.CloseTime = DateTime.Now;
                    return result;
                case "wait":
                    // The part's own timers send the queued transactions and poll the closings meanwhile. Its closings
                    // queue is read under both locks the part's queue calls take (its timer takes one, then the other).
                    Thread.Sleep(TimeSpan.FromSeconds((double)step["seconds"]));
                    return ShiftControlQueue.ExecuteDatabaseOperation(() =>
                    {
                        var closings = "";
                        PluginHelpers.DBQueue.ExecuteDatabaseOperation(() =>
                        {
                            closings = string.Join(", ", PluginHelpers.DBQueue.CashPointClosingsQueue.Select(c => c.ClosingId + " " + c.State));
                        });
                        return $"closings: {closings}";
                    });
                case "open drawer":
                    register.OpenDrawer(cashier, views);
                    return "drawer opened";
                case "payment screen button":
                    host.PaymentScreenButtons[(string)step["button"]]((order, host, views));
                    return "pressed";
                case "plugins button":
                    host.PluginsMenuButtons[(string)step["button"]]((views, host.ReceiptPrinter));
                    return "pressed";
                case "status":
                    var status = register.GetCashRegisterStatus(Enum.GetValues(typeof(CashRegisterStatusField)).Cast<CashRegisterStatusField>().ToList());
                    return JsonConvert.SerializeObject(status);
                default:
                    return HostData.CashRegisterStep(register, name, step, cashier, views);
            }
        }
    }
}
