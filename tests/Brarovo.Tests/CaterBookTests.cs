using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.CaterBookPlugin;
using Brarovo.Front.CaterBookSQL;
using StandInServers;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>Part 003: the room charge processor against the PMS stand-in and the SQL CE stand-in.</summary>
    public sealed class CaterBookTests : IDisposable
    {
        // Dialog answers: search by room (1) / list (2) / guest name (3), then the room, then "charge this room?".
        private const string Room101 = "1\n101\n1\ny\n";
        private const string Room102 = "2\n2\ny\n";

        private readonly StringWriter output = new StringWriter();
        private readonly HostStandIn host;
        private readonly CloudHookServer pms = new CloudHookServer();
        private readonly PaymentType caterBook = new PaymentType { Id = Guid.NewGuid(), Name = "CaterBook" };
        private CaterBookExternalPaymentProcessor processor;

        public CaterBookTests()
        {
            host = TestHost.Setup(output);
            pms.Start();
            host.Users.Add(new User { Id = Guid.NewGuid(), Name = "Cashier", Pin = "1234" });
            host.PaymentTypes.Add(caterBook);
            host.PointsOfSale.Add(new PointOfSale { Id = Guid.NewGuid(), Name = "POS 1" });
            // The database context is one per process, as in the host; each test gets its own database.
            typeof(CaterBookDBContext).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            CaterBookExternalPaymentProcessor.Url = "http://127.0.0.1:18081/";
            CaterBookExternalPaymentProcessor.Timeout = 30;
            CaterBookExternalPaymentProcessor.DebugLevel = 1;
            CaterBookExternalPaymentProcessor.MaxStoredDaysToDB = 3;
            IsolatedSettingsFactory.Save(new PluginIsolatedSettings { Provider = CloudHookServer.Provider, PropertyID = CloudHookServer.PropertyID, Pass = CloudHookServer.Pass });
        }

        public void Dispose()
        {
            processor?.Dispose();
            pms.Dispose();
        }

        private CaterBookExternalPaymentProcessor Processor() => processor = processor ?? new CaterBookExternalPaymentProcessor("1234");

        private static CaterBookDBContext Db => CaterBookDBContext.GetInstance(null);

        private HostStandIn Answer(string answers)
        {
            host.Input = new StringReader(answers);
            return host;
        }

        private static OrderProductItem Item(string name, decimal amount, decimal price, decimal resultSum, params OrderModifierItem[] modifiers) => new OrderProductItem
        {
            Product = new Product { Name = name, MeasuringUnitName = "pcs", Price = price }, Amount = amount, DiscountSum = amount * price - resultSum,
            TaxPercent = 20, Kitchen = new RestaurantSection { Name = "Kitchen" }, AssignedModifiers = modifiers.ToList(),
        };

        private static OrderModifierItem Modifier(string name, decimal amount, decimal price, decimal resultSum) => new OrderModifierItem
        {
            Id = Guid.NewGuid(), Product = new Product { Name = name, MeasuringUnitName = "pcs", Price = price }, Amount = amount, Price = price, Cost = amount * price,
            ResultSum = resultSum, TaxPercent = 20, Kitchen = new RestaurantSection { Name = "Kitchen" },
        };

        private Order NewOrder(params OrderProductItem[] items)
        {
            var order = new Order { Id = Guid.NewGuid(), Number = host.Orders.Count + 1, Items = items.ToList() };
            order.FullSum = items.Sum(i => i.Cost + i.AssignedModifiers.Sum(m => m.Cost));
            host.Orders.Add(order);
            return order;
        }

        private Order Charge(Order order, string answers)
        {
            Answer(answers).AddExternalPayment(Processor(), order, caterBook);
            host.CloseOrder(Processor(), order);
            return order;
        }

        /// <summary>The right side of the last printed line whose left side is the given text.</summary>
        private string PrintedText(string left) =>
            (string)host.Printed.SelectMany(d => d.Descendants("pair")).Last(p => (string)p.Attribute("left") == left).Attribute("right");

        private decimal Printed(string left) => decimal.Parse(PrintedText(left), System.Globalization.CultureInfo.InvariantCulture);

        private void Report(string answers) => host.PluginsMenuButtons["CaterBook : Report"]((Answer(answers).ViewManager, host.ReceiptPrinter));

        private static IEnumerable<int> Values(IEnumerable<CloudHookServer.FolioLine> lines) => lines.Select(l => l.Value);

        [Fact]
        public void PluginStartReadsItsConfigurationAndIsRefusedByTheLicence()
        {
            CaterBookExternalPaymentProcessor.Url = null;
            using (new CaterBookPlugin())
            {
                Assert.Equal("http://127.0.0.1:18081/", CaterBookExternalPaymentProcessor.Url);
                Assert.Empty(host.Registered);
                Assert.Contains("is not licensed", output.ToString());
                Assert.Contains("Configuration loaded.", output.ToString());
            }
        }

        [Fact]
        public void ChargeToRoomPostsEachLineStoresTheOrderAndPrintsRoomAndGuestOnTheCheque()
        {
            var order = NewOrder(Item("Club sandwich", 2, 8.50m, 15.30m, Modifier("Extra cheese", 2, 0.50m, 0.90m)), Item("Espresso", 1, 2.50m, 2.50m));
            Charge(order, Room101);

            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Equal(18.70m, order.Payments.Single().Sum);
            var folio = pms.Folio("BK1001");
            Assert.Equal(new[] { 1530, 90, 250 }, Values(folio));
            Assert.Equal(new[] { 170, 10, 0 }, folio.Select(l => l.Discount));
            Assert.All(folio, l => Assert.Equal(20, l.Vat));
            Assert.Equal("Club sandwich, 2 pcs, disc. 1.70", folio[0].Description);
            Assert.Equal("Club sandwich - Extra cheese, 2 pcs , disc. 0.10", folio[1].Description);
            var row = Db.Orders.Single();
            Assert.Equal(("101", "BK1001", 1, 18.70m), (row.RoomID, row.BookingId, row.State.Value, row.ResultSum.Value));
            Assert.Equal(new[] { 1, 0 }, row.Products.Select(p => p.ProductModifiers.Count));
            Assert.Equal("Guest Ann Smith", PrintedText("Room 101"));
        }

        [Fact]
        public void CompoundItemsPostEachComponentAndModifierAsHalvesOrWholes()
        {
            var order = NewOrder();
            order.CompoundItems.Add(new OrderCompoundItem
            {
                Kitchen = new RestaurantSection { Name = "Kitchen" },
                PrimaryComponent = new OrderCompoundItemComponent { Id = Guid.NewGuid(), Product = new Product { Name = "Margherita", MeasuringUnitName = "pcs" }, Price = 12, Cost = 6, ResultSum = 5.40m, TaxPercent = 10 },
                SecondaryComponent = new OrderCompoundItemComponent
                {
                    Id = Guid.NewGuid(), Product = new Product { Name = "Diavola", MeasuringUnitName = "pcs" }, Price = 14, Cost = 7, ResultSum = 7, TaxPercent = 10,
                    Modifiers = { Modifier("Chili", 1, 0.50m, 0.50m) },
                },
                CommonModifiers = { Modifier("Thin crust", 1, 1, 1) },
            });
            order.CompoundItems.Add(new OrderCompoundItem
            {
                Kitchen = new RestaurantSection { Name = "Kitchen" },
                PrimaryComponent = new OrderCompoundItemComponent { Id = Guid.NewGuid(), Product = new Product { Name = "Funghi", MeasuringUnitName = "pcs" }, Price = 12, Cost = 6, ResultSum = 6, TaxPercent = 10 },
            });
            order.FullSum = 20.50m;
            Charge(order, "3\ngarcia\ny\n");

            var folio = pms.Folio("BK2001");
            Assert.Equal(new[] { 540, 700, 50, 100, 600 }, Values(folio));
            Assert.Equal(new[] { "Margherita, 1 pcs, disc. 0.60", "Diavola, 1 pcs", "Margherita - Chili, 1 pcs", "Margherita - Thin crust, 1 pcs", "Funghi, 0.500 pcs" },
                folio.Select(l => l.Description));
            Assert.Equal(new[] { 10, 10, 20, 20, 10 }, folio.Select(l => l.Vat));
            Assert.Equal(new[] { 1m, 1m, 0.5m }, Db.Orders.Single().Products.Select(p => p.ItemQuantity.Value).OrderByDescending(q => q));
        }

        [Fact]
        public void StornoReturnsThePaymentToTheFolioAndMarksTheShiftRows()
        {
            // Deleted lines are neither charged nor returned; the order's discount is shared over its items' sums.
            var order = NewOrder(Item("Steak", 1, 24, 24, Modifier("Pepper sauce", 1, 2, 2), Modifier("Fries", 1, 3, 3)), Item("Wine", 1, 8, 8));
            (order.Items[1].Deleted, order.Items[0].AssignedModifiers[1].Deleted) = (true, true);
            order.Discounts.Add(new DiscountItem { DiscountType = new DiscountType { Name = "Staff" }, Sum = 2.40m });
            host.StornoOrder(Processor(), Charge(order, Room101));

            var folio = pms.Folio("BK1001");
            Assert.Equal(23.60m, order.Payments.Single().Sum);
            Assert.Equal(new[] { 2160, 200, -2160, -200 }, Values(folio));
            Assert.Equal(new[] { "Sale", "Sale", "Refund", "Refund" }, folio.Select(l => l.SaleType));
            Assert.Equal(new[] { 2, 4 }, Db.Orders.OrderBy(o => o.Id).Select(o => o.State.Value));
            Assert.All(Db.Orders, o => Assert.Equal(2, o.Products.Sum(p => 1 + p.ProductModifiers.Count)));
            Assert.Equal(order.Id.ToString(), Db.RefundOrders.Single().NewOrderId);
            host.PastOrderViewButtons["CaterBook : Print order"](order.Id, null, host.ViewManager);
            Assert.Equal(-2.40m, Printed("Staff"));
        }

        [Fact]
        public void RePayAfterStornoOffersTheRoomOfTheStornoedOrder()
        {
            host.StornoOrder(Processor(), Charge(NewOrder(Item("Soup", 1, 6, 6)), Room102));
            var copy = Charge(NewOrder(Item("Soup", 1, 6, 6)), "\ny\n");

            Assert.Equal(OrderStatus.Closed, copy.Status);
            // The room is offered to that one payment only: a later order with the selector cancelled has none.
            var later = NewOrder(Item("Tea", 1, 3, 3));
            Answer("\ny\n").AddExternalPayment(Processor(), later, caterBook);
            Assert.Throws<PaymentActionFailedException>(() => host.CloseOrder(Processor(), later));
            Assert.Equal(new[] { 600, -600, 600 }, Values(pms.Folio("BK1002")));
        }

        [Fact]
        public void RefusedBeforeAnythingIsPosted()
        {
            var prepaid = NewOrder(Item("Water", 1, 2, 2));
            prepaid.Payments.Add(new PaymentItem { Type = new PaymentType { Name = "Cash" }, Sum = 2, IsPrepay = true });
            Assert.Throws<PaymentActionFailedException>(() => Answer(Room101).AddExternalPayment(Processor(), prepaid, caterBook));

            var declined = NewOrder(Item("Tea", 1, 3, 3));
            Answer("1\n101\n1\nn\n").AddExternalPayment(Processor(), declined, caterBook);
            Assert.Empty(declined.Payments);

            var order = NewOrder(Item("Cake", 1, 4.50m, 4.50m));
            var context = new ExternalPaymentDataContext(new ExternalPaymentItemAdditionalData());
            Assert.Throws<PaymentActionFailedException>(() => Processor().Pay(4, order, caterBook.Id, Guid.NewGuid(), host.PointsOfSale[0], null, host, host.ReceiptPrinter, host.ViewManager, context));
            Assert.Throws<PaymentActionFailedException>(() => Processor().Pay(4.50m, order, caterBook.Id, Guid.NewGuid(), host.PointsOfSale[0], null, host, host.ReceiptPrinter, host.ViewManager, context));
            Assert.Throws<PaymentActionFailedException>(() => Processor().ReturnPaymentWithoutOrder(4.50m, caterBook.Id, host.PointsOfSale[0], null, host.ReceiptPrinter, host.ViewManager));

            Assert.Empty(pms.Folio("BK1001"));
            Assert.Empty(Db.Orders);
        }

        [Fact]
        public void RefusedWhenTheRoomHasANewBooking()
        {
            var paid = Charge(NewOrder(Item("Wine", 1, 30, 30)), Room101);
            var open = NewOrder(Item("Beer", 1, 5, 5));
            Answer(Room101).AddExternalPayment(Processor(), open, caterBook);
            pms.CheckIn("101", "BK7777", "New Guest", 1, "");

            var post = Assert.Throws<PaymentActionFailedException>(() => host.CloseOrder(Processor(), open));
            Assert.Contains("BK1001", post.Message);
            var refund = Assert.Throws<PaymentActionFailedException>(() => host.StornoOrder(Processor(), paid));
            Assert.Equal(Brarovo.Front.CaterBookPlugin.Properties.Language.ErrorRefundInBookingId, refund.Message);
            Assert.Equal(new[] { 3000 }, Values(pms.Folio("BK1001")));
            Assert.Empty(pms.Folio("BK7777"));
            Assert.Equal(1, Db.Orders.Single().State);
        }

        [Fact]
        public void ReportMenuPrintsTheShiftTotals()
        {
            var refunded = Charge(NewOrder(Item("Wine", 1, 30, 30)), Room101);
            Charge(NewOrder(Item("Lunch", 1, 12.50m, 12.50m)), Room102);
            Charge(NewOrder(Item("Coffee", 2, 2, 4)), Room101);
            host.StornoOrder(Processor(), refunded);

            Report("1\n1\n");
            Assert.Equal(4m, Printed("101  (BK1001)"));
            Assert.Equal(16.50m, Printed("TOTAL"));
            Report("1\n2\n");
            Assert.Equal((46.50m, 30m, 16.50m), (Printed("Total sales"), Printed("Total refunds"), Printed("Total")));
            Report("1\n3\n101\n1\n");
            Assert.Equal((34m, 30m, 4m), (Printed("Total sales"), Printed("Total refunds"), Printed("Total")));
            Report("1\n4\n2\n");
            Assert.Equal((12.50m, 0m, 12.50m), (Printed("Total sales"), Printed("Total refunds"), Printed("Total")));
        }

        [Fact]
        public void ClearMarkersRemovesStornosWhosePaymentWasNotReturned()
        {
            var order = Charge(NewOrder(Item("Wine", 1, 30, 30)), Room101);
            host.OrderStorning.OnNext(order);
            Assert.Null(Db.RefundOrders.Single().NewOrderId);

            Report("3\n");
            Assert.Empty(Db.RefundOrders);
        }

        [Fact]
        public void StornoOfAnOrderPaidAnotherWayIsLeftAlone()
        {
            var order = NewOrder(Item("Cake", 1, 4.50m, 4.50m));
            order.Payments.Add(new PaymentItem { Type = new PaymentType { Name = "Cash" }, Sum = 4.50m });
            host.StornoOrder(Processor(), order);

            Assert.Equal(OrderStatus.Deleted, order.Status);
            Assert.Empty(Db.RefundOrders);
        }

        [Fact]
        public void SettingsMenuSavesTheCredentialsAndRestoreConnectionUsesThem()
        {
            IsolatedSettingsFactory.Save(new PluginIsolatedSettings());
            Processor();
            Assert.Contains("[Error] The server does not answer.", output.ToString());

            Report($"4\n2\n{CloudHookServer.Provider}\ny\n3\n{CloudHookServer.PropertyID}\ny\n4\n{CloudHookServer.Pass}\ny\n1\n");
            Assert.True(IsolatedSettingsFactory.Load());
            Assert.Equal((CloudHookServer.Provider, CloudHookServer.PropertyID, CloudHookServer.Pass),
                (PluginHelpers.IsolatedSettings.Provider, PluginHelpers.IsolatedSettings.PropertyID, PluginHelpers.IsolatedSettings.Pass));
            Assert.Contains($"Provider : {CloudHookServer.Provider}", output.ToString());

            host.PluginsMenuButtons["CaterBook : Restore connection"]((host.ViewManager, host.ReceiptPrinter));
            Assert.Contains("[Notification] Connection restored.", output.ToString());
        }

        [Fact]
        public void PrintsTheReceiptOfOneOrder()
        {
            var order = Charge(NewOrder(Item("Wine", 1, 30, 30)), Room101);
            host.PastOrderViewButtons["CaterBook : Print order"](order.Id, null, host.ViewManager);

            Assert.Equal(order.Number, (int)Printed("Order No."));
            Assert.Equal("BK1001", PrintedText("Booking ID"));
        }

        [Fact]
        public void SessionOpeningDropsOldShiftsAndClosingPrintsTheSummaryAndClosesTheShift()
        {
            Processor();
            Db.Shifts.InsertOnSubmit(new Shifts { Opened = DateTime.Now.AddDays(-10), Closed = DateTime.Now.AddDays(-9), Orders = { new Orders { OrderId = "old", State = 1 } } });
            Db.RefundOrders.InsertOnSubmit(new RefundOrders { CreatedDate = DateTime.Now, OldOrderId = Guid.NewGuid().ToString() });
            Db.SubmitChanges();

            host.CafeSessionOpening.OnNext((host.ReceiptPrinter, host.ViewManager));
            Assert.Null(Db.Shifts.Single().Closed);
            Assert.Empty(Db.Orders);
            Assert.Empty(Db.RefundOrders);

            Charge(NewOrder(Item("Wine", 1, 30, 30)), Room101);
            host.CafeSessionClosing.OnNext((host.ReceiptPrinter, host.ViewManager));
            Assert.Equal(30m, Printed("TOTAL"));
            Assert.NotNull(Db.Shifts.Single().Closed);

            Report($"2\n{DateTime.Now:ddMMyy}\n1\n2\n");
            Assert.Equal(30m, Printed("Total sales"));
        }
    }
}
