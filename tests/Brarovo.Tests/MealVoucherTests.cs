using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.MealVoucherPaymentPlugin;
using FrontHost;
using Newtonsoft.Json;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>
    /// Part 008 behind the licence: the processor the plug-in creates and the handlers it would have subscribed, on the
    /// SQL CE stand-in. The payment menu's face-value keypad is a WPF window (followed through the code): payments store
    /// their paper vouchers as that menu item does after the keypad, then go through the processor. The voucher database
    /// is the plug-in's singleton: each test works on orders of its own.
    /// </summary>
    public class MealVoucherTests : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly HostStandIn host;
        private readonly IDisposable subscriptions;
        /// <summary>
        /// The cashier passed to every voucher call and set as the waiter of each order.
        /// </summary>
        private readonly User cashier = new User { Id = Guid.NewGuid(), Name = "Anna", Pin = "1234" };
        /// <summary>
        /// The key matches the processor's PaymentSystemKey checked in the plug-in start test.
        /// </summary>
        private readonly PaymentType voucherType = new PaymentType { Id = Guid.NewGuid(), Name = "Meal vouchers", Kind = PaymentTypeKind.Terminal, PaymentSystemKey = "MealVoucherPayment" };
        private readonly PaymentType cashType = new PaymentType { Id = Guid.NewGuid(), Name = "Cash", Kind = PaymentTypeKind.Cash };
        /// <summary>
        /// The product the plug-in uses for a surcharge; the refusal test removes it from the host
        /// and expects the payment to fail.
        /// </summary>
        private readonly Product surcharge = new Product { Id = Guid.NewGuid(), Name = "Surcharge", Number = "00349", CanSetOpenPrice = true, Type = ProductType.Service };
        /// <summary>
        /// Price 1, so an item's Amount is also its sum: Amount 27.50 gives a 27.50 dish.
        /// </summary>
        private readonly Product dish = new Product { Id = Guid.NewGuid(), Name = "Lasagne", Number = "101", Price = 1m };

        public MealVoucherTests()
        {
            host = TestHost.Setup(output);
            host.Users.AddRange(new[] { cashier, new User { Id = Guid.NewGuid(), Name = "Plug-in", Pin = "<plugin-user-pin>" } });
            host.Products.AddRange(new[] { surcharge, dish });
            host.PaymentTypes.AddRange(new[] { voucherType, cashType });
            host.DiscountTypes.Add(new DiscountType { Id = Guid.NewGuid(), Name = "MV Discount" });
            // The back-to-editing test clears this list before it checks that a printed surcharge
            // stays on its order.
            host.RemovalTypes.Add(new RemovalType { Name = "Without write-off", WriteoffType = WriteoffType.None });
            host.Restaurant = new Restaurant { CompanyName = "Demo S.r.l.", Name = "Demo", Address = "Via Roma 1" };
            // Kept in no variable: construction alone runs the licence refusal that the start test
            // reads from output.
            new MealVoucherPaymentPlugin();
            // Disposed after each test, so no handler from an earlier test reacts to this test's
            // events.
            subscriptions = MealVoucherPaymentPluginDriver.Subscribe(host);
        }

        public void Dispose() => subscriptions.Dispose();

        /// <summary>An order of dishes worth <paramref name="sum"/>, with the surcharge item a payment left, if any.</summary>
        private Order NewOrder(decimal sum, decimal surchargeSum = 0)
        {
            // Vouchers are looked up by order Id, never by this random number.
            var order = new Order { Id = Guid.NewGuid(), Number = new Random().Next(1000, 9999), Waiter = cashier };
            order.Items.Add(new OrderProductItem { Product = dish, Amount = sum });
            if (surchargeSum > 0)
                order.Items.Add(new OrderProductItem { Product = surcharge, Price = surchargeSum });
            host.Orders.Add(order);
            return order;
        }

        /// <summary>
        /// One line of answers per menu prompt. The vouchers are stored first, as the menu item
        /// does after its keypad.
        /// </summary>
        private PaymentDataContext Pay(Order order, string answers, params (string Emitent, int Count, decimal Value)[] vouchers)
        {
            host.Input = new StringReader(answers);
            foreach (var (emitent, count, value) in vouchers)
                MealVoucherPaymentPluginDriver.AddPaperVouchers(order, cashier, emitent, count, value);
            return MealVoucherPaymentPluginDriver.Pay(host, order.Id, voucherType, cashier);
        }

        /// <summary>
        /// Deleted surcharge items do not count, so a deleted 3.00 next to a live 2.50 gives 2.50.
        /// </summary>
        private decimal SurchargeOf(Order order) => order.Items.Where(i => i.Product == surcharge && !i.Deleted).Sum(i => i.ResultSum);

        private string ChangeSlipQr(Order order)
        {
            host.BeforeDoCheque.OnNext((host.GetOrderById(order.Id), host, host.ViewManager));
            // Single() requires the last printed document to carry exactly one QR code.
            return host.Printed.Last().Descendants("qrcode").Single().Value;
        }

        [Fact]
        public void PluginStartCreatesItsProcessorAndIsRefusedByTheLicence()
        {
            Assert.Empty(host.Registered);
            Assert.Contains("not licensed", output.ToString());
            Assert.Equal("MealVoucherPayment", MealVoucherPaymentPlugin.mvPayment.PaymentSystemKey);
        }

        [Fact]
        public void PayingWithPaperVouchersAddsTheExcessAsSurchargeAndKeepsTheVouchersInThePayment()
        {
            var order = NewOrder(27.50m);
            // 3 × 10 = 30 against 27.50 leaves 2.50 of excess.
            var context = Pay(order, "3\n", ("TCK", 3, 10m));

            Assert.Equal(2.50m, SurchargeOf(order));
            var payment = Assert.Single(order.Payments);
            Assert.True(payment.IsExternal);
            // The payment is the full voucher value, 30, not the 27.50 dish sum.
            Assert.Equal(30m, payment.Sum);
            Assert.Equal("[{\"EmitentCode\":\"TCK\",\"Value\":10.0,\"Count\":3}]", context.CustomData);
            var voucher = PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id).Single();
            // Sum is one voucher's value, TotalSum is count × value, and the issuer code TCK is
            // stored with the name shown.
            Assert.Equal((10m, 30m, "Ticket Restaurant"), (voucher.Sum, voucher.TotalSum, voucher.Emitent));
        }

        [Fact]
        public void OtherPaymentsLowerWhatTheVouchersMustCoverAndNoSurchargeWhenTheyFallShort()
        {
            var order = NewOrder(20m);
            order.Payments.Add(new PaymentItem { Type = cashType, Sum = 5m });
            // 20 − 5 cash leaves 15 to cover; 2 × 8 = 16 gives a surcharge of 1.
            Pay(order, "3\n", ("SDX", 2, 8m));
            Assert.Equal(1m, SurchargeOf(order));

            var shortOrder = NewOrder(20m);
            // 2 × 8 = 16 falls short of 20: no surcharge, and the payment is only 16.
            Pay(shortOrder, "3\n", ("SDX", 2, 8m));
            Assert.Equal(0m, SurchargeOf(shortOrder));
            Assert.Equal(16m, shortOrder.Payments.Single().Sum);

            var voided = NewOrder(20m);
            voided.Payments.Add(new PaymentItem { Type = cashType, Sum = 5m, Status = PaymentStatus.Voided });
            // The voided cash payment does not count: 2 × 11 = 22 against 20 gives 2.
            Pay(voided, "3\n", ("SDX", 2, 11m));
            Assert.Equal(2m, SurchargeOf(voided));
        }

        [Fact]
        public void AVoucherDeletedFromTheMenuLeavesTheOrderAndThePayment()
        {
            var order = NewOrder(9.50m);
            // Stored directly, as the keypad would, so the menu answers below can delete it before
            // the QUI voucher is paid.
            MealVoucherPaymentPluginDriver.AddPaperVouchers(order, cashier, "BCH", 3, 3.34m);
            var bch = PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id).Single();
            Assert.True(PluginHelpers.DBVoucher.VoucherExists(bch.CardVoucher, "BCH", EnumPagamentoTypology.VoucherHand));

            Pay(order, "2\n1\n3\n", ("QUI", 1, 4m));

            Assert.Equal("QUI", PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id).Single().EmitentCode);
            Assert.False(PluginHelpers.DBVoucher.VoucherExists(bch.CardVoucher, "BCH", EnumPagamentoTypology.VoucherHand));
            // Only the 4.00 QUI voucher is paid; the deleted 3 × 3.34 adds nothing.
            Assert.Equal(4m, order.Payments.Single().Sum);
        }

        [Fact]
        public void ReturningThePaymentRemovesTheVouchersAndPrintsThem()
        {
            var order = NewOrder(9.50m);
            // 2 × 5 = 10 against 9.50.
            Pay(order, "3\n", ("BCH", 2, 5m));
            var card = PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id).Single().CardVoucher;

            MealVoucherPaymentPluginDriver.Return(host, order.Id, voucherType, cashier);

            Assert.Empty(PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id));
            // The return slip lists the card of each removed voucher.
            Assert.Contains(host.Printed.Last().Elements("left"), e => e.Value == card);
        }

        [Fact]
        public void PayingWithoutVouchersOrAnOrderTheProcessorRefusesFails()
        {
            // No vouchers stored: the payment is cancelled, not failed.
            Assert.Throws<PaymentActionCancelledException>(() => Pay(NewOrder(10m), "3\n"));
            var compound = NewOrder(10m);
            compound.CompoundItems.Add(new OrderCompoundItem { PrimaryComponent = new OrderCompoundItemComponent { Product = dish, ResultSum = 5m } });
            compound.Payments.Add(new PaymentItem { Type = voucherType, Sum = 15m, IsExternal = true });
            Assert.Throws<PaymentActionCancelledException>(() => Pay(compound, "3\n"));
            // The refused payment also leaves none of the order's earlier voucher payments.
            Assert.Empty(compound.Payments);
            // These cases fail outright rather than cancel, and are given no answers at all.
            Assert.Throws<PaymentActionFailedException>(() => Pay(NewOrder(0m), ""));
            var bill = NewOrder(10m);
            bill.Status = OrderStatus.Bill;
            Assert.Throws<PaymentActionFailedException>(() => Pay(bill, ""));
            // Kept last: the host's product list stays without the surcharge for the rest of this
            // test.
            host.Products.Remove(surcharge);
            Assert.Throws<PaymentActionFailedException>(() => Pay(NewOrder(10m), ""));
        }

        [Fact]
        public void TheChangeSlipBeforeTheChequeCarriesTheSurchargeAsQrCode()
        {
            var order = NewOrder(27.50m, 2.50m);
            // A deleted 3.00 surcharge placed before the live one must not change the 2.50 on the
            // slip.
            order.Items.Insert(1, new OrderProductItem { Product = surcharge, Price = 3m, Deleted = true });

            var qr = JsonConvert.DeserializeObject<QRCodeClass>(ChangeSlipQr(order));

            Assert.Equal(order.Id, qr.OrderId);
            Assert.Equal(2.50m, qr.Change);
            // The code stays valid for more than eight days.
            Assert.True(qr.BeforeAt > DateTime.Now.AddDays(8));
            // Formatted with the current culture, as the plug-in's text is.
            Assert.Contains(host.Printed.Last().Elements("left"), e => e.Value == $"you have left a {2.50m:F} EUR");
            var printed = host.Printed.Count;
            // An order without a surcharge prints no change slip.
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

            // The same code is scanned twice, once without its outer braces. The change lands once
            // (20 − 2.50 = 17.50) and the other scan is refused.
            host.OrderEditBarcodeScanned.OnNext((qr.Trim('{', '}'), host.GetOrderById(order.Id), host, host.ViewManager));
            host.OrderEditBarcodeScanned.OnNext((qr, host.GetOrderById(order.Id), host, host.ViewManager));

            Assert.Equal(17.50m, order.ResultSum);
            Assert.Contains("добавлен в другой заказ", output.ToString());
        }

        [Fact]
        public void AProductBarcodeIsLeftToTheHostWithoutAnErrorPopup()
        {
            var order = NewOrder(20m);
            // A product barcode is no QR payload: the sum stays 20 and no error popup appears.
            host.OrderEditBarcodeScanned.OnNext(("8001234567890", host.GetOrderById(order.Id), host, host.ViewManager));

            Assert.Equal(20m, order.ResultSum);
            Assert.DoesNotContain("[Error popup]", output.ToString());
        }

        [Fact]
        public void AnExpiredOrZeroQrCodeIsRefused()
        {
            var order = NewOrder(20m);
            // One code expired yesterday and one with zero change; neither alters the 20.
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
        public void BackToEditingRemovesTheSurchargeAndTheVouchers()
        {
            var order = NewOrder(13m, 1m);
            MealVoucherPaymentPluginDriver.AddPaperVouchers(order, cashier, "TCK", 2, 7m);
            host.CurrentOrderId = order.Id;

            // Back on the edit screen of the current order, the unprinted surcharge of 1 and the 2
            // × 7 vouchers are removed.
            host.ScreenChanged.OnNext(new OrderEditScreen());

            Assert.Equal(0m, SurchargeOf(order));
            Assert.Empty(PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id));

            // With no removal types left, the printed surcharge below stays on its order.
            host.RemovalTypes.Clear();
            var printed = NewOrder(13m);
            printed.Items.Add(new OrderProductItem { Product = surcharge, Price = 1m, Status = OrderItemStatus.Printed });
            // A voucher already in the PaySent state, with an empty card. It is the only one that
            // survives the screen change.
            PluginHelpers.DBVoucher.AddVoucherInOrder(printed.Id, printed.Number, 1, "Ticket Restaurant", "TCK", 7m, DateTime.Now, EnumVoucherState.PaySent, EnumPagamentoTypology.VoucherHand, "");
            MealVoucherPaymentPluginDriver.AddPaperVouchers(printed, cashier, "TCK", 2, 7m);
            host.CurrentOrderId = printed.Id;

            host.ScreenChanged.OnNext(new OrderEditScreen());

            Assert.Equal(1m, SurchargeOf(printed));
            Assert.Equal("", PluginHelpers.DBVoucher.GetVouchersByOrderId(printed.Id).Single().CardVoucher);

            var paidAgain = NewOrder(13m);
            paidAgain.Items.Add(new OrderProductItem { Product = surcharge, Price = 1m, Status = OrderItemStatus.Printed });
            // The printed 1 stays. 2 × 8 = 16 against 13 dish + 1 surcharge leaves surcharge items
            // totalling 3.
            Pay(paidAgain, "3\n", ("TCK", 2, 8m));
            Assert.Equal(3m, SurchargeOf(paidAgain));
        }

        [Fact]
        public void SessionCloseReportsTheShiftsVouchersPerIssuerAndTypeAndClosesTheShift()
        {
            // Closing and reopening first gives a shift that holds only this test's vouchers in
            // the shared database.
            host.CafeSessionClosing.OnNext((host.ReceiptPrinter, host.ViewManager));
            host.CafeSessionOpening.OnNext((host.ReceiptPrinter, host.ViewManager));
            var shift = PluginHelpers.DBVoucher.GetOpenShift().Id;
            var order = NewOrder(40m);
            MealVoucherPaymentPluginDriver.AddPaperVouchers(order, cashier, "TCK", 3, 10m);
            MealVoucherPaymentPluginDriver.AddPaperVouchers(order, cashier, "TCK", 1, 7m);
            MealVoucherPaymentPluginDriver.AddPaperVouchers(order, cashier, "SDX", 2, 9m);

            host.CafeSessionClosing.OnNext((host.ReceiptPrinter, host.ViewManager));

            var pairs = host.Printed.Last().Elements("pair").Select(p => (string)p.Attribute("left") + "=" + (string)p.Attribute("right")).ToList();
            // Issuer lines are indented by four spaces: SDX 2 × 9 = 18, then TCK 3 × 10 = 30 and 1
            // × 7 = 7.
            Assert.Equal(new[] { "    2 x 9=18", "    3 x 10=30", "    1 x 7=7" }, pairs.Where(p => p.StartsWith("    ")));
            // The total is 18 + 30 + 7 = 55.
            Assert.Equal($"Сумма={55m:F}", pairs.Last());
            // After closing, the open shift has a different Id.
            Assert.NotEqual(shift, PluginHelpers.DBVoucher.GetOpenShift().Id);
        }

        [Fact]
        public void CultureChangeSetsTheCultures()
        {
            var (culture, uiCulture) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
            try
            {
                // The first culture sets CurrentCulture and the second sets the default UI culture
                // for threads.
                host.CurrentCultureChanged.OnNext((CultureInfo.GetCultureInfo("it-IT"), CultureInfo.GetCultureInfo("de-DE")));
                Assert.Equal("it-IT", CultureInfo.CurrentCulture.Name);
                Assert.Equal("de-DE", CultureInfo.DefaultThreadCurrentUICulture.Name);
            }
            finally
            {
                // Both cultures are process-wide, so they are put back even when an assertion
                // fails.
                host.CurrentCultureChanged.OnNext((culture, uiCulture));
            }
        }
    }
}
