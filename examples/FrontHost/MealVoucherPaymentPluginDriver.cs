// Part 008 (MealVoucher payment) behind the licence: the host data of the run beyond orders / products / users, the
// processor the plug-in created before the licence refused its registration, the subscriptions it would then have made,
// and the steps of the input file, each as the host does it. The payment menu's paper-voucher item reads the face value
// from a WPF keypad, which cannot open under Mono (followed through the code): a "pay" step stores its vouchers as that
// item does after the keypad, then pays through the processor's menu. Dialog answers come from standard input (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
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
            host.PaymentTypes.AddRange(input["paymentTypes"]?.ToObject<List<PaymentType>>() ?? new List<PaymentType>());
            host.DiscountTypes.AddRange(input["discountTypes"]?.ToObject<List<DiscountType>>() ?? new List<DiscountType>());
            host.RemovalTypes.AddRange(input["removalTypes"]?.ToObject<List<RemovalType>>() ?? new List<RemovalType>());
            host.Restaurant = input["restaurant"]?.ToObject<Restaurant>() ?? host.Restaurant;
            foreach (var item in host.Orders.SelectMany(o => o.Items))
                item.Product = host.Products.First(p => p.Id == item.Product.Id);
            foreach (var component in host.Orders.SelectMany(o => o.CompoundItems).SelectMany(c => new[] { c.PrimaryComponent, c.SecondaryComponent }).Where(c => c != null))
                component.Product = host.Products.First(p => p.Id == component.Product.Id);
            var cashier = host.Users.First();
            var paymentType = host.PaymentTypes.First(t => t.PaymentSystemKey == "MealVoucherPayment");
            Console.WriteLine("== behind the licence: the processor the plug-in created, and the subscriptions it would have made");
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
                                foreach (var voucher in step["vouchers"] ?? new JArray())
                                    AddPaperVouchers(order, cashier, (string)voucher["emitent"], (int)voucher["count"], (decimal)voucher["value"]);
                                var context = Pay(host, order.Id, paymentType, cashier);
                                Console.WriteLine($"payment data: {context.CustomData}");
                                break;
                            case "return":
                                Return(host, order.Id, paymentType, cashier);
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
            foreach (var item in order.CompoundItems)
                Console.WriteLine($"  {item.PrimaryComponent.Product.Name} / {item.SecondaryComponent?.Product.Name} x {item.Amount} = {item.ResultSum:F2}{(item.Deleted ? " (deleted)" : "")}");
            foreach (var discount in order.Discounts)
                Console.WriteLine($"  discount {discount.DiscountType.Name} {discount.Sum:F2}");
            foreach (var payment in order.Payments)
                Console.WriteLine($"  payment {payment.Type.Name} {payment.Sum:F2} {payment.Status}{(payment.IsExternal ? " external" : "")}");
            foreach (var voucher in PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id))
                Console.WriteLine($"  voucher {voucher.Emitent} {voucher.Count} x {voucher.Sum:F2} = {voucher.TotalSum:F2}");
        }

        /// <summary>
        /// Pays an order with the plug-in's processor as the host does: the processor collects its data (its menu), the
        /// cashier adds a payment item of the type for what is left to pay, the processor is told of it, and each payment
        /// item of the type the order then holds is paid. Returns the payment data context.
        /// </summary>
        public static PaymentDataContext Pay(HostStandIn host, Guid orderId, PaymentType paymentType, IUser cashier)
        {
            var processor = MealVoucherPaymentPlugin.mvPayment;
            var context = new PaymentDataContext();
            var order = host.Orders.First(o => o.Id == orderId);
            if (processor.CanPaySilently(order.ResultSum, orderId, paymentType.Id, context))
                return context;
            processor.CollectData(orderId, paymentType.Id, cashier, host.ReceiptPrinter, host.ViewManager, context);
            var item = new PaymentItem { Type = paymentType, Status = PaymentStatus.New, Sum = order.ResultSum - order.Payments.Where(Live).Sum(p => p.Sum) };
            order.Payments.Add(item);
            processor.OnPaymentAdded(host.GetOrderById(orderId), item, cashier, host, host.ReceiptPrinter, host.ViewManager, context);
            foreach (var payment in order.Payments.Where(p => p.Type.Id == paymentType.Id && Live(p)).ToList())
            {
                processor.Pay(payment.Sum, host.GetOrderById(orderId), payment, Guid.NewGuid(), null, cashier, host, host.ReceiptPrinter, host.ViewManager, context);
                payment.Status = PaymentStatus.Paid;
            }
            return context;
        }

        /// <summary>Returns what an order was paid with a payment type, as the host does; the returned items are voided.</summary>
        public static void Return(HostStandIn host, Guid orderId, PaymentType paymentType, IUser cashier)
        {
            var payments = host.Orders.First(o => o.Id == orderId).Payments.Where(p => p.Type.Id == paymentType.Id && Live(p)).ToList();
            MealVoucherPaymentPlugin.mvPayment.ReturnPayment(payments.Sum(p => p.Sum), orderId, paymentType.Id, Guid.NewGuid(), null, cashier, host.ReceiptPrinter, host.ViewManager, new PaymentDataContext());
            payments.ForEach(p => p.Status = PaymentStatus.Voided);
        }

        private static bool Live(PaymentItem payment) => payment.Status != PaymentStatus.Deleted && payment.Status != PaymentStatus.Voided;

        /// <summary>
        /// The payment menu's paper-voucher item reads the face value from a WPF keypad, which cannot open here (followed
        /// through the code): this stores the vouchers as that item stores them once the keypad has answered (the hand
        /// reply for the issuer, its check, and the voucher record).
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
            Console.WriteLine($"paper vouchers {count} x {faceValue:F2} ({emitent.Description}) stored for order {order.Number}");
        }

        /// <summary>
        /// The subscriptions the plug-in's constructor makes after registering its processor: the licence refuses that
        /// registration first, so they are taken from the plug-in class by reflection (its handlers, which keep no state of
        /// the instance, and its culture lambda) with its screen-changed observer.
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
