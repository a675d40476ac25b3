// The example host: loads one part's plug-in in its own AppDomain (configuration file: the part's .dll.config), sets up
// the host stand-in there, creates the plug-in class, and then, behind the licence, drives the part from an input file
// as the host would. Usage: FrontHost.exe <part> [input.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FrontHost
{
    public static class Program
    {
        /// <summary>part name: plug-in assembly, plug-in class.</summary>
        internal static readonly Dictionary<string, (string Assembly, string PluginType)> Parts = new Dictionary<string, (string, string)>
        {
            ["dalsanor"] = ("Brarovo.Front.Api.Dalsanor", "Brarovo.Front.Api.Dalsanor.DalsanorCashRegisterPlugin"),
            ["renlevex"] = ("Brarovo.Front.Api.RenleVex", "Brarovo.Front.Api.RenleVex.RenleVex"),
            ["caterbook"] = ("Brarovo.Front.CaterBookPlugin", "Brarovo.Front.CaterBookPlugin.CaterBookPlugin"),
            ["midalin"] = ("Brarovo.Front.Api.MidaLin", "Brarovo.Front.Api.MidaLin.GarraraPaymentPlugin"),
            ["configurator"] = ("Brarovo.Front.Api.Configurator", "Brarovo.Front.Api.Configurator.PluginsConfigurator"),
            ["fiskaly"] = ("Brarovo.Front.Api.FiskalyService", "Brarovo.Front.Api.FiskalyService.FiskalyPlugin"),
            ["mealvoucher"] = ("Brarovo.Front.Api.MealVoucherPaymentPlugin", "Brarovo.Front.Api.MealVoucherPaymentPlugin.MealVoucherPaymentPlugin"),
        };

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !Parts.TryGetValue(args[0], out var part))
            {
                Console.Error.WriteLine("usage: FrontHost.exe <" + string.Join("|", Parts.Keys) + "> [input.json]");
                return 2;
            }
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var setup = new AppDomainSetup
            {
                ApplicationBase = baseDir,
                ConfigurationFile = Path.Combine(baseDir, part.Assembly + ".dll.config"),
            };
            var domain = AppDomain.CreateDomain(args[0], null, setup);
            var runner = (PartRunner)domain.CreateInstanceAndUnwrap(typeof(PartRunner).Assembly.FullName, typeof(PartRunner).FullName);
            var input = args.Length > 1 ? Path.GetFullPath(args[1]) : null;
            var code = runner.Run(args[0], input, Console.In);
            AppDomain.Unload(domain);
            return code;
        }
    }

    /// <summary>Runs inside the part's AppDomain: the host's side of one run.</summary>
    public sealed class PartRunner : MarshalByRefObject
    {
        public int Run(string partName, string inputPath, TextReader answers)
        {
            var part = Program.Parts[partName];
            var input = inputPath == null ? new JObject() : JObject.Parse(File.ReadAllText(inputPath));
            var host = HostStandIn.Setup(Path.Combine(Directory.GetCurrentDirectory(), "FrontHostData", partName), Console.Out);
            HostData.Load(host, input);
            Console.WriteLine($"== creating plug-in {part.PluginType}");
            var assembly = Assembly.Load(part.Assembly);
            IFrontPlugin plugin = null;
            try
            {
                plugin = (IFrontPlugin)Activator.CreateInstance(assembly.GetType(part.PluginType, true));
            }
            catch (Exception e) when (e is TargetInvocationException || e is TypeLoadException)
            {
                // TypeLoadException: a plug-in class whose fields name WPF types does not load under Mono.
                Console.WriteLine($"== plug-in start failed: {(e.InnerException ?? e).GetType().Name}: {(e.InnerException ?? e).Message}");
            }
            Console.WriteLine($"== plug-in registered: {host.Registered.Count}, shutdown requested: {host.ShutdownRequested}");
            // Behind the licence: the part's driver does what the host does with what the plug-in would have registered.
            var driver = typeof(PartRunner).Assembly.GetType("FrontHost." + assembly.GetName().Name.Substring(assembly.GetName().Name.LastIndexOf('.') + 1) + "Driver");
            if (driver != null && inputPath != null)
                driver.GetMethod("Run").Invoke(null, new object[] { input, host, answers });
            try { plugin?.Dispose(); }
            catch (Exception e) { Console.WriteLine($"== plug-in dispose failed: {e.GetType().Name}: {e.Message}"); } // e.g. WPF under Mono
            return 0;
        }
    }

    /// <summary>The host data of a run, read from the input file.</summary>
    internal static class HostData
    {
        public static void Load(HostStandIn host, JObject input)
        {
            host.Orders.AddRange(input["orders"]?.ToObject<List<Brarovo.Front.Api.Data.Orders.Order>>() ?? new List<Brarovo.Front.Api.Data.Orders.Order>());
            host.Products.AddRange(input["products"]?.ToObject<List<Brarovo.Front.Api.Data.Assortment.Product>>() ?? new List<Brarovo.Front.Api.Data.Assortment.Product>());
            host.Users.AddRange(input["users"]?.ToObject<List<Brarovo.Front.Api.Data.Security.User>>() ?? new List<Brarovo.Front.Api.Data.Security.User>());
        }

        /// <summary>The settings the input's "device" object names (text, number or flag), set on a device's default settings.</summary>
        public static void SetDeviceSettings(Brarovo.Front.Api.Data.Device.Settings.DeviceSettings settings, JObject input)
        {
            foreach (var setting in settings.Settings.Where(s => input["device"]?[s.Name] != null))
            {
                if (setting is Brarovo.Front.Api.Data.Device.Settings.DeviceStringSetting text)
                    text.Value = (string)input["device"][setting.Name];
                else if (setting is Brarovo.Front.Api.Data.Device.Settings.DeviceNumberSetting number)
                    number.Value = (decimal)input["device"][setting.Name];
                else if (setting is Brarovo.Front.Api.Data.Device.Settings.DeviceBooleanSetting flag)
                    flag.Value = (bool)input["device"][setting.Name];
            }
        }

        /// <summary>The steps a cash register takes the same way in both cash register parts.</summary>
        public static object CashRegisterStep(ICashRegister register, string name, JObject step, IUser cashier, IViewManager views)
        {
            var cheque = step["cheque"]?.ToObject<ChequeTask>();
            switch (name)
            {
                case "sale":
                    return register.DoCheque(cheque, views);
                case "prepayment":
                    cheque.IsPrepay = true;
                    return register.DoCheque(cheque, views);
                case "cancellation":
                    cheque.IsCancellation = true;
                    return register.DoCheque(cheque, views);
                case "refund":
                    cheque.IsRefund = true;
                    return register.DoCheque(cheque, views);
                case "pay in":
                    return register.DoPayIn((decimal)step["sum"], cashier, views);
                case "pay out":
                    return register.DoPayOut((decimal)step["sum"], cashier, views);
                case "x report":
                    return register.DoXReport(cashier, views);
                case "cash register data":
                    return register.GetCashRegisterData();
                case "driver parameters":
                    return JsonConvert.SerializeObject(register.GetCashRegisterDriverParameters());
                default:
                    throw new ArgumentException($"unknown step '{name}'");
            }
        }

        /// <summary>Runs the input's "steps" in order (each with its cashier, by default the first user) and prints each result or failure.</summary>
        public static void RunSteps(HostStandIn host, JObject input, Func<string, JObject, Brarovo.Front.Api.Data.Security.IUser, object> doStep)
        {
            foreach (var step in (input["steps"] ?? new JArray()).Cast<JObject>())
            {
                var name = (string)step["step"];
                var cashier = host.Users.FirstOrDefault(u => u.Name == (string)step["cashier"]) ?? host.Users.FirstOrDefault();
                host.Output.WriteLine($"== {name}");
                try
                {
                    host.Output.WriteLine($"== {name}: {doStep(name, step, cashier)}");
                }
                catch (Exception e)
                {
                    host.Output.WriteLine($"== {name} failed: {e.GetType().Name}: {e.Message}");
                }
            }
        }
    }
}
