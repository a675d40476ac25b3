// Part 008 (MealVoucher payment) behind its start. MealVoucherPaymentProcessor keeps its face-value keypad, a WPF
// window, in a field, so Mono cannot load the class: the plug-in's constructor (which creates it, then registers it and
// subscribes) stops there, and the payment jobs (pay, delete a voucher, return, the surcharge) are followed through the
// code, not run. This runs what loads: the start's steps before the processor (SQL CE provider, the two databases, the
// configuration), the voucher store, and the plug-in's own handlers (session open / close with the shift report, the
// change slip before the cheque, the QR scan, the culture), subscribed as the constructor would. Dialog answers come
// from standard input (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.MealVoucherPaymentPlugin;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json.Linq;

namespace FrontHost
{
    public static class MealVoucherPaymentPluginDriver
    {
        public static void Run(JObject input, HostStandIn host, TextReader answers)
        {
            host.Input = answers;
            host.DiscountTypes.AddRange(input["discountTypes"]?.ToObject<List<DiscountType>>() ?? new List<DiscountType>());
            host.Restaurant = input["restaurant"]?.ToObject<Restaurant>() ?? host.Restaurant;
            foreach (var item in host.Orders.SelectMany(o => o.Items))
                item.Product = host.Products.First(p => p.Id == item.Product.Id);
            var cashier = host.Users.First();
            Console.WriteLine("== the start's steps before the processor: SQL CE provider, databases, configuration");
            Start();
            Console.WriteLine($"issuers: {string.Join(", ", PluginHelpers.Config.Emitents.Select(e => e.Code))}");
            var qrCodes = new Dictionary<int, string>();
            using (Subscribe(host))
            {
                foreach (var step in input["steps"] ?? new JArray())
                {
                    var order = host.Orders.FirstOrDefault(o => o.Number == (int?)step["order"]);
                    Console.WriteLine($"== {step["do"]}{(order == null ? "" : " order " + order.Number)}");
                    try
                    {
                        switch ((string)step["do"])
                        {
                            case "openSession":
                                host.CafeSessionOpening.OnNext((host.ReceiptPrinter, host.ViewManager));
                                Console.WriteLine($"open shift {PluginHelpers.DBVoucher.GetOpenShift().Id}");
                                break;
                            case "closeSession":
                                host.CafeSessionClosing.OnNext((host.ReceiptPrinter, host.ViewManager));
                                break;
                            case "culture":
                                var culture = CultureInfo.GetCultureInfo((string)step["culture"]);
                                host.CurrentCultureChanged.OnNext((culture, culture));
                                Console.WriteLine($"culture {CultureInfo.CurrentCulture.Name}, UI culture {CultureInfo.CurrentUICulture.Name}: {1234.5m:N2}");
                                break;
                            case "pay":
                            case "return":
                                Console.WriteLine("followed through the code, not run: MealVoucherPaymentProcessor (menu, keypad, surcharge, payment items) names WPF's Window in a field and does not load under Mono");
                                break;
                            case "storeVouchers":
                                foreach (var voucher in step["vouchers"] ?? new JArray())
                                    AddPaperVouchers(order, cashier, (string)voucher["emitent"], (int)voucher["count"], (decimal)voucher["value"]);
                                break;
                            case "beforeCheque":
                                var printed = host.Printed.Count;
                                host.BeforeDoCheque.OnNext((host.GetOrderById(order.Id), host, host.ViewManager));
                                var qr = host.Printed.Skip(printed).SelectMany(d => d.Descendants("qrcode")).FirstOrDefault();
                                if (qr != null)
                                    qrCodes[order.Number] = qr.Value;
                                break;
                            case "scan":
                                var barcode = step["qrOfOrder"] != null ? qrCodes[(int)step["qrOfOrder"]] : (string)step["barcode"];
                                host.OrderEditBarcodeScanned.OnNext((barcode, host.GetOrderById(order.Id), host, host.ViewManager));
                                break;
                            case "edit":
                                host.CurrentOrderId = order.Id;
                                host.ScreenChanged.OnNext(new OrderEditScreen());
                                break;
                        }
                    }
                    catch (Exception e) when (e is TypeLoadException || e is BadImageFormatException)
                    {
                        Console.WriteLine($"stopped at a class that names WPF types (followed through the code, not run): {e.Message}");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"{step["do"]} failed: {e.GetType().Name}: {e.Message}");
                    }
                    if (order != null)
                        PrintOrder(order);
                }
            }
        }

        private static void PrintOrder(Order order)
        {
            Console.WriteLine($"order {order.Number}: result sum {order.ResultSum:F2}, status {order.Status}");
            foreach (var item in order.Items)
                Console.WriteLine($"  {item.Product.Name} x {item.Amount} = {item.ResultSum:F2}{(item.Deleted ? " (deleted)" : "")}");
            foreach (var discount in order.Discounts)
                Console.WriteLine($"  discount {discount.DiscountType.Name} {discount.Sum:F2}");
            foreach (var voucher in PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id))
                Console.WriteLine($"  voucher {voucher.Emitent} {voucher.Count} x {voucher.Sum:F2} = {voucher.TotalSum:F2}");
        }

        /// <summary>The plug-in's start up to the processor, which does not load here: the steps that do, in its order.</summary>
        public static void Start()
        {
            SQL40.Initialize();
            MealVoucher.CreateDB();
            OrderStateStorage.CreateDB();
            PluginHelpers.ReloadConfig();
        }

        /// <summary>
        /// Stores paper vouchers entered by hand as the processor's menu stores them once its dialogs have answered (the
        /// processor itself does not load here): the hand reply for the issuer, its check, and the voucher record.
        /// </summary>
        public static void AddPaperVouchers(IOrder order, IUser cashier, string emitentCode, int count, decimal faceValue)
        {
            var emitent = PluginHelpers.Config.Emitents.First(e => e.Code == emitentCode);
            var random = new Random();
            var cardVoucher = "HANDENTER" + string.Concat(Enumerable.Range(0, 41).Select(i => random.Next(0, 9)));
            var reply = new StatusPPPayment(order.ResultSum, decimal.Round(faceValue, 2, MidpointRounding.ToEven), emitent, true);
            if (!PluginHelpers.GetResultInfo(reply, order.Id, cardVoucher, HostStandIn.Current.ViewManager))
                return;
            var result = (StatusPPPaymentVoucher)reply.StatusPPPaymentDetail;
            PluginHelpers.DBVoucher.AddVoucherInOrder(order.Id, order.Number, count, result.EmitentToPrint, result.EmitentId, result.ResultSum, result.Date,
                EnumVoucherState.PaySent, EnumPagamentoTypology.VoucherHand, cardVoucher, cashier.Name);
        }

        /// <summary>
        /// The subscriptions the plug-in's constructor makes after creating its processor, which it cannot create here:
        /// its handlers, taken from the plug-in class by reflection (they keep no state of the instance), and its
        /// screen-changed observer.
        /// </summary>
        public static IDisposable Subscribe(HostStandIn host)
        {
            var plugin = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MealVoucherPaymentPlugin));
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            T Handler<T>(string name) where T : Delegate => (T)typeof(MealVoucherPaymentPlugin).GetMethod(name, flags).CreateDelegate(typeof(T), plugin);
            var beforeDoCheque = Handler<Action<IOrder, IOperationService, IViewManager>>("BeforeDoCheque");
            var barcodeScanned = Handler<Func<(string, IOrder, IOperationService, IViewManager), bool>>("OrderEditBarcodeScanned");
            var lambdas = typeof(MealVoucherPaymentPlugin).GetNestedType("<>c", BindingFlags.NonPublic);
            var cultureChanged = (Action<(CultureInfo, CultureInfo)>)lambdas.GetMethods(flags)
                .Single(m => m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof((CultureInfo, CultureInfo)) }))
                .CreateDelegate(typeof(Action<(CultureInfo, CultureInfo)>), lambdas.GetField("<>9").GetValue(null));
            return new CompositeDisposable(
                host.CafeSessionOpening.Subscribe(Handler<Action<(IReceiptPrinter, IViewManager)>>("CafeSessionOpening")),
                host.CafeSessionClosing.Subscribe(Handler<Action<(IReceiptPrinter, IViewManager)>>("CafeSessionClosing")),
                host.NavigatingToPaymentScreen.Subscribe(Handler<Action<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>>("NavigatingToPaymentScreen")),
                host.BeforeDoCheque.Subscribe(x => beforeDoCheque(x.Order, x.OperationService, x.ViewManager)),
                host.OrderEditBarcodeScanned.Subscribe(x => barcodeScanned(x)),
                host.ScreenChanged.Subscribe(new ScreenChanged()),
                host.CurrentCultureChanged.Subscribe(cultureChanged));
        }
    }
}
