// FrontHost's driver for part 001 (Dalsanor), the host's side behind the licence: creates the cash register with the
// factory the plug-in would have registered (the factory's default settings, with the values the input's "device"
// object names, e.g. IpAddressSetting pointing at the device stand-in), sets it up and starts it, then runs the input's
// "steps" in order and prints each result. The device stand-in must be listening (stubs/Servers: StandInServers.exe).
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Dalsanor;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json.Linq;

namespace FrontHost
{
    public static class DalsanorDriver
    {
        public static void Run(JObject input, HostStandIn host, TextReader answers)
        {
            var factory = new DalsanorCashRegisterFactory();
            var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;
            HostData.SetDeviceSettings(settings, input);
            var views = new TextViewManager(answers, host.Output);
            // 007's ICashRegister is not IDisposable: the host disposes the part's cash register itself.
            var register = (DalsanorCashRegister)factory.Create(Guid.NewGuid(), settings);
            try
            {
                register.Setup(settings);
                register.Start();
                HostData.RunSteps(host, input, (name, step, cashier) => DoStep(register, name, step, cashier, views));
                register.Stop();
            }
            finally
            {
                register.Dispose();
            }
        }

        private static object DoStep(ICashRegister register, string name, JObject step, IUser cashier, IViewManager views)
        {
            switch (name)
            {
                case "open session":
                    register.DoOpenSession(cashier, views);
                    return "session open";
                case "z report":
                    return register.DoZReport(null, cashier, false, views);
                case "bill cheque":
                    return register.DoBillCheque(step["bill"].ToObject<BillTask>(), views);
                default:
                    return HostData.CashRegisterStep(register, name, step, cashier, views);
            }
        }
    }
}
