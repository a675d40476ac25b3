using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.MealVoucherPaymentPlugin;
using FrontHost;
using Newtonsoft.Json;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>
    /// Part 008 on what loads under Mono: MealVoucherPaymentProcessor names WPF's Window in a field, so the plug-in's
    /// start (which creates it), the payment jobs and the screen-changed cleanup (which calls it) are followed through the
    /// code. These run the start's steps before the processor, the voucher store on the SQL CE stand-in and the plug-in's
    /// own handlers. The voucher database is the plug-in's singleton: each test works on orders of its own.
    /// </summary>
    public class MealVoucherTests : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly HostStandIn host;
        private readonly IDisposable subscriptions;
        private readonly User cashier = new User { Id = Guid.NewGuid(), Name = "Anna", Pin = "1234" };
        private readonly Product surcharge = new Product { Id = Guid.NewGuid(), Name = "Surcharge", Number = "00349", CanSetOpenPrice = true, Type = ProductType.Service };
        private readonly Product dish = new Product { Id = Guid.NewGuid(), Name = "Lasagne", Number = "101", Price = 1m };

        public MealVoucherTests()
        {
            host = TestHost.Setup(output);
            host.Users.Add(cashier);
            host.Products.AddRange(new[] { surcharge, dish });
            host.DiscountTypes.Add(new DiscountType { Id = Guid.NewGuid(), Name = "MV Discount" });
            host.Restaurant = new Restaurant { CompanyName = "Demo S.r.l.", Name = "Demo", Address = "Via Roma 1" };
            MealVoucherPaymentPluginDriver.Start();
            subscriptions = MealVoucherPaymentPluginDriver.Subscribe(host);
        }

        public void Dispose() => subscriptions.Dispose();

        /// <summary>An order of dishes worth <paramref name="sum"/>, with the surcharge item the payment left, if any.</summary>
        private Order NewOrder(decimal sum, decimal surchargeSum = 0)
        {
            var order = new Order { Id = Guid.NewGuid(), Number = new Random().Next(1000, 9999), Waiter = cashier };
            order.Items.Add(new OrderProductItem { Product = dish, Amount = sum });
            if (surchargeSum > 0)
                order.Items.Add(new OrderProductItem { Product = surcharge, Price = surchargeSum });
            host.Orders.Add(order);
            return order;
        }

        private string ChangeSlipQr(Order order)
        {
            host.BeforeDoCheque.OnNext((host.GetOrderById(order.Id), host, host.ViewManager));
            return host.Printed.Last().Descendants("qrcode").Single().Value;
        }

        [Fact]
        public void TheChangeSlipBeforeTheChequeCarriesTheSurchargeAsQrCode()
        {
            var order = NewOrder(27.50m, 2.50m);

            var qr = JsonConvert.DeserializeObject<QRCodeClass>(ChangeSlipQr(order));

            Assert.Equal(order.Id, qr.OrderId);
            Assert.Equal(2.50m, qr.Change);
            Assert.True(qr.BeforeAt > DateTime.Now.AddDays(8));
            Assert.Contains(host.Printed.Last().Elements("left"), e => e.Value == $"you have left a {2.50m:F} EUR");
            var printed = host.Printed.Count;
            host.BeforeDoCheque.OnNext((host.GetOrderById(NewOrder(10m).Id), host, host.ViewManager));
            Assert.Equal(printed, host.Printed.Count);
        }

        [Fact]
        public void ScanningTheQrCodeGivesItsChangeAsDiscountOnce()
        {
            var paid = NewOrder(27.50m, 2.50m);
            MealVoucherPaymentPluginDriver.AddPaperVouchers(paid, cashier, "TCK", 3, 10m);
            var qr = ChangeSlipQr(paid);
            var order = NewOrder(20m);

            host.OrderEditBarcodeScanned.OnNext((qr.Trim('{', '}'), host.GetOrderById(order.Id), host, host.ViewManager));
            host.OrderEditBarcodeScanned.OnNext((qr, host.GetOrderById(order.Id), host, host.ViewManager));

            Assert.Equal(17.50m, order.ResultSum);
            Assert.Contains("добавлен в другой заказ", output.ToString());
        }

        [Fact]
        public void AnExpiredOrZeroQrCodeIsRefused()
        {
            var order = NewOrder(20m);
            foreach (var (change, before) in new[] { (1m, DateTime.Now.AddDays(-1)), (0m, DateTime.Now.AddDays(1)) })
            {
                var qr = JsonConvert.SerializeObject(new QRCodeClass { OrderId = Guid.NewGuid(), Change = change, BeforeAt = before });
                host.OrderEditBarcodeScanned.OnNext((qr, host.GetOrderById(order.Id), host, host.ViewManager));
            }

            Assert.Equal(20m, order.ResultSum);
            Assert.Contains("дата действия истекла", output.ToString());
            Assert.Contains("изменение не может быть меньше", output.ToString());
        }

        [Fact]
        public void TheStoreKeepsCountTimesFaceValueAndAVoucherRemovedOnlineLeavesTheOrder()
        {
            var order = NewOrder(9.50m);
            MealVoucherPaymentPluginDriver.AddPaperVouchers(order, cashier, "BCH", 3, 3.34m);
            MealVoucherPaymentPluginDriver.AddPaperVouchers(order, cashier, "QUI", 1, 4m);
            var vouchers = PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id);
            var bch = vouchers.Single(v => v.EmitentCode == "BCH");
            Assert.Equal((3.34m, 10.02m, "Buonchef"), (bch.Sum, bch.TotalSum, bch.Emitent));
            Assert.True(PluginHelpers.DBVoucher.VoucherExists(bch.CardVoucher, "BCH", EnumPagamentoTypology.VoucherHand));

            Assert.True(PluginHelpers.DBVoucher.DelVoucherInOrder(order.Id, EnumAuthType.Online, bch.CardVoucher, EnumVoucherState.RefundSent, DateTime.Now, cashier.Name));

            Assert.Equal("QUI", PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id).Single().EmitentCode);
            Assert.False(PluginHelpers.DBVoucher.VoucherExists(bch.CardVoucher, "BCH", EnumPagamentoTypology.VoucherHand));
        }

        [Fact]
        public void SessionCloseReportsTheShiftsVouchersPerIssuerAndTypeAndClosesTheShift()
        {
            host.CafeSessionClosing.OnNext((host.ReceiptPrinter, host.ViewManager));
            host.CafeSessionOpening.OnNext((host.ReceiptPrinter, host.ViewManager));
            var shift = PluginHelpers.DBVoucher.GetOpenShift().Id;
            var order = NewOrder(40m);
            MealVoucherPaymentPluginDriver.AddPaperVouchers(order, cashier, "TCK", 3, 10m);
            MealVoucherPaymentPluginDriver.AddPaperVouchers(order, cashier, "TCK", 1, 7m);
            MealVoucherPaymentPluginDriver.AddPaperVouchers(order, cashier, "SDX", 2, 9m);

            host.CafeSessionClosing.OnNext((host.ReceiptPrinter, host.ViewManager));

            var pairs = host.Printed.Last().Elements("pair").Select(p => (string)p.Attribute("left") + "=" + (string)p.Attribute("right")).ToList();
            Assert.Equal(new[] { "    2 x 9=18", "    3 x 10=30", "    1 x 7=7" }, pairs.Where(p => p.StartsWith("    ")));
            Assert.Equal($"Сумма={55m:F}", pairs.Last());
            Assert.NotEqual(shift, PluginHelpers.DBVoucher.GetOpenShift().Id);
        }

        [Fact]
        public void CultureChangeSetsTheCultures()
        {
            var (culture, uiCulture) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
            try
            {
                host.CurrentCultureChanged.OnNext((CultureInfo.GetCultureInfo("it-IT"), CultureInfo.GetCultureInfo("de-DE")));
                Assert.Equal("it-IT", CultureInfo.CurrentCulture.Name);
                Assert.Equal("de-DE", CultureInfo.DefaultThreadCurrentUICulture.Name);
            }
            finally
            {
                host.CurrentCultureChanged.OnNext((culture, uiCulture));
            }
        }
    }
}
