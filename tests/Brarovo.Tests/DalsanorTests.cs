using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Dalsanor;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.VELRIRIO.Dalsanor;
using StandInServers;
using Xunit;

namespace Brarovo.Tests
{
    public class DalsanorTests
    {
        [Fact]
        public void PluginStartIsRefusedByTheLicenceAndShutsDown()
        {
            var host = TestHost.Setup();
            using (new DalsanorCashRegisterPlugin())
            {
                Assert.True(host.ShutdownRequested);
                Assert.Empty(host.Registered);
            }
        }

        private static readonly Guid Soup = Guid.NewGuid(), Juice = Guid.NewGuid(), Order101 = Guid.NewGuid();

        /// <summary>The host's side: a host on a temporary folder, the device stand-in, and the cash register the
        /// plug-in's factory creates (behind the licence), with the device address pointed at the stand-in.</summary>
        private sealed class Rig : IDisposable
        {
            public readonly StringWriter Output = new StringWriter();
            public readonly HostStandIn Host;
            public readonly DalsanorDeviceServer Device = new DalsanorDeviceServer(18999);
            public readonly ICashRegister Register;
            public readonly IViewManager Views;
            public readonly User Cashier = new User { Name = "Mira" };

            public Rig()
            {
                Host = TestHost.Setup(Output);
                Views = new TextViewManager(new StringReader(""), Output);
                // The journal context is one per process, as in the host; each test starts on its own folder.
                typeof(DalsanorDBContext).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                new DalsanorCashRegisterPlugin().Dispose();
                Host.Products.Add(new Product { Id = Soup, Name = "Soup", TaxPercent = 25, MeasuringUnitName = "kg" });
                Host.Products.Add(new Product { Id = Juice, Name = "Juice", TaxPercent = 15, MeasuringUnitName = "pcs" });
                Host.Orders.Add(new Order { Id = Order101, Number = 101, Waiter = new User { Name = "Tom" }, Guests = { new Guest(), new Guest() } });
                Device.Start();
                var factory = new DalsanorCashRegisterFactory();
                var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;
                ((DeviceStringSetting)settings.Settings.Single(s => s.Name == "IpAddressSetting")).Value = Device.BaseUrl;
                Register = factory.Create(Guid.NewGuid(), settings);
                Register.Start();
            }

            /// <summary>The journal as stored: a context of its own on the part's database file.</summary>
            public DalsanorDBContext Journal => new DalsanorDBContext(DalsanorDBContext.GetInstance(null).Connection.ConnectionString);

            public CashRegisterResult Cheque(Guid? orderId, int orderNumber, decimal cash, decimal card, bool prepay = false,
                bool cancel = false, bool refund = false, string cardType = "Cashless", params ChequeSale[] sales)
            {
                var task = new ChequeTask
                {
                    OrderId = orderId.GetValueOrDefault(), OrderNumber = orderNumber, CashierName = "Mira", CashPayment = cash, IsPrepay = prepay,
                    IsCancellation = cancel, IsRefund = refund, ResultSum = sales.Sum(s => s.Sum.Value) + (sales.Length == 0 ? cash + card : 0),
                    Sales = sales.ToList(),
                };
                if (card != 0)
                    task.CardPayments.Add(new ChequeCardPayment { PaymentRegisterId = cardType, Sum = card });
                return Register.DoCheque(task, Views);
            }

            public void Dispose()
            {
                ((DalsanorCashRegister)Register).Dispose();
                Device.Dispose();
            }
        }

        private static ChequeSale Line(Guid product, decimal amount, decimal sum) =>
            new ChequeSale { Name = "line", Code = "1", ProductId = product, Amount = amount, Sum = sum, Vat = 0 };

        [Fact]
        public void StartCreatesTheJournalSetupRestartsAndStopOrRemoveEndTheDevice()
        {
            using (var rig = new Rig())
            {
                Assert.True(File.Exists(Path.Combine(rig.Host.DataDirectory, "dalsanordb10.sdf")));
                Assert.Equal(State.Started, rig.Register.GetDeviceInfo().State);
                rig.Register.Setup(rig.Register.GetDeviceInfo().Settings);
                Assert.Equal(10m, rig.Cheque(null, 1, 10, 0, sales: Line(Juice, 1, 10)).CashSum);
                rig.Register.Stop();
                Assert.Throws<DeviceNotStartedException>(() => rig.Cheque(null, 2, 10, 0, sales: Line(Juice, 1, 10)));
                Assert.Throws<DeviceNotStartedException>(() => rig.Register.DoPayIn(5, rig.Cashier, rig.Views));
                rig.Register.Start();
                rig.Register.RemoveDevice();
                Assert.Equal(State.Stopped, rig.Register.GetDeviceInfo().State);
            }
        }

        [Fact]
        public void OpenSessionPrunesOldClosedShiftsAndKeepsAnOpenLocalShift()
        {
            using (var rig = new Rig())
            {
                var journal = rig.Journal;
                var old = new Shifts { Opened = DateTime.Now.AddDays(-30), Closed = DateTime.Now.AddDays(-20) };
                old.Cheques.Add(new Cheques { DocType = "sale", State = 0 });
                journal.Shifts.InsertOnSubmit(old);
                journal.Shifts.InsertOnSubmit(new Shifts { Opened = DateTime.Now.AddDays(-3), Closed = DateTime.Now.AddDays(-2) });
                journal.SubmitChanges();

                rig.Register.DoOpenSession(rig.Cashier, rig.Views);

                var shifts = rig.Journal.Shifts.ToList();
                Assert.Equal(2, shifts.Count);
                Assert.DoesNotContain(shifts, s => s.Id == old.Id);
                Assert.Empty(rig.Journal.Cheques);
                Assert.Single(shifts, s => s.Closed == null);
            }
        }

        [Fact]
        public void SaleSplitsTheRoundingLineLooksUpProductsAndOrderAndWritesTheJournal()
        {
            using (var rig = new Rig())
            {
                var result = rig.Cheque(Order101, 101, 20, 0, sales: new[] { Line(Soup, 3, 10.00m), Line(Juice, 2, 4.80m) });

                Assert.Equal(14.80m, result.CashSum);
                Assert.Equal(14.80m, result.TotalIncomeSum);
                var cheque = rig.Journal.Cheques.Single();
                Assert.Equal(("sale", 0, 101, 14.80m, 14.80m), (cheque.DocType, cheque.State, cheque.IikoOrderNumber, cheque.Sum, cheque.CashSum));
                Assert.Equal(1, cheque.OmniDocumentNumber);
                Assert.Equal(40, cheque.LongId.Length);
                var items = cheque.ChequeItems.OrderBy(i => i.Id).Select(i => (i.ItemQuantity, i.ItemPrice, i.ItemSum, i.ItemVatPercent, i.ItemQuantityType)).ToList();
                Assert.Equal(new (decimal?, decimal?, decimal?, decimal?, int?)[] { (1, 3.34m, 3.34m, 25, 1), (2, 3.33m, 6.66m, 25, 1), (2, 2.40m, 4.80m, 15, 0) }, items);
                Assert.Equal(new (decimal?, decimal?)[] { (25, 10.00m), (15, 4.80m) }, cheque.VatAmounts.OrderBy(v => v.Id).Select(v => (v.VatPercent, v.VatSum)).ToList());
                Assert.Contains("\"waiter\":\"Tom\"", rig.Output.ToString());
                Assert.Contains("\"guestsCount\":\"2\"", rig.Output.ToString());
            }
        }

        [Fact]
        public void CreditAndCashTypePaymentsCountOnceOnTheWireAndInTheShift()
        {
            using (var rig = new Rig())
            {
                var task = new ChequeTask { OrderNumber = 102, CashierName = "Mira", CashPayment = 6, CreditSum = 4, ResultSum = 10, Sales = { Line(Juice, 1, 10) } };
                Assert.Equal(10m, rig.Register.DoCheque(task, rig.Views).TotalIncomeSum);
                string Sent() => rig.Output.ToString().Substring(rig.Output.ToString().LastIndexOf("Request >>:"));

                Assert.Equal(40m, rig.Cheque(null, 103, 0, 30, prepay: true, cardType: "Credit", sales: Line(Guid.Empty, 1, 30)).TotalIncomeSum);
                Assert.Contains("\"prepaymentSum\":30.0,", Sent());
                // A payment on the register's Cash type is cash only; its refund or cancellation takes off what it added.
                var sale = rig.Cheque(null, 104, 0, 10, cardType: "Cash", sales: Line(Juice, 1, 10));
                Assert.Contains("\"cashSum\":10.0,\"cashlessSum\":0.0,", Sent());
                Assert.Contains("\"payment_type\":0,", Sent());
                Assert.Equal((16m, 50m), (sale.CashSum, sale.TotalIncomeSum));
                var refund = rig.Cheque(null, 104, 0, 10, refund: true, cardType: "Cash");
                Assert.Contains("\"cashSum\":10.0,\"cashlessSum\":0.0,", Sent());
                Assert.Equal((6m, 40m), (refund.CashSum, refund.TotalIncomeSum));
                rig.Cheque(null, 105, 0, 10, cardType: "Cash", sales: Line(Juice, 1, 10));
                var cancel = rig.Cheque(null, 105, 0, 10, cancel: true, cardType: "Cash");
                Assert.Equal((6m, 40m), (cancel.CashSum, cancel.TotalIncomeSum));
            }
        }

        [Fact]
        public void PrepaymentIsJournalledByItsSumAndCancelledOnlyByThatSum()
        {
            using (var rig = new Rig())
            {
                rig.Cheque(Guid.NewGuid(), 103, 50, 0, prepay: true, sales: Line(Guid.Empty, 1, 50));
                var cheque = rig.Journal.Cheques.Single();
                Assert.Equal((10, 50m, 0m), (cheque.State, cheque.PrepaymentSum, cheque.CashSum));
                Assert.Equal(10, cheque.ChequeItems.Single().State);

                Assert.Throws<DeviceException>(() => rig.Cheque(Guid.NewGuid(), 103, 40, 0, prepay: true, cancel: true));
                var result = rig.Cheque(Guid.NewGuid(), 103, 50, 0, prepay: true, cancel: true);

                cheque = rig.Journal.Cheques.Single();
                Assert.Equal((11, "rollback"), (cheque.State, cheque.DocType));
                Assert.Equal(0m, result.CashSum);
                Assert.Equal(0m, result.TotalIncomeSum);
            }
        }

        [Fact]
        public void CancellationAndRefundMatchTheJournalAndTakeTheirSumsOffTheShift()
        {
            using (var rig = new Rig())
            {
                rig.Cheque(Guid.NewGuid(), 101, 5, 0, sales: Line(Juice, 1, 5));
                rig.Cheque(Order101, 101, 10, 0, sales: Line(Soup, 1, 10));
                var other = Guid.NewGuid();
                rig.Cheque(other, 102, 0, 7.20m, sales: Line(Juice, 3, 7.20m));

                // A refund matches the order's own cheque before another with the same number.
                var refund = rig.Cheque(Order101, 101, 10, 0, refund: true);
                Assert.Equal((5m, 12.20m), (refund.CashSum, refund.TotalIncomeSum));
                var cheques = rig.Journal.Cheques.OrderBy(c => c.Id).ToList();
                Assert.Equal(new[] { (0, "sale"), (2, "money_back"), (0, "sale") }, cheques.Select(c => (c.State.Value, c.DocType)));
                Assert.Equal(2, cheques[1].ChequeItems.Single().State);

                // A cancellation with another order id falls back to the order number.
                var cancel = rig.Cheque(Guid.NewGuid(), 102, 0, 7.20m, cancel: true);
                Assert.Equal((5m, 5m), (cancel.CashSum, cancel.TotalIncomeSum));
                var cancelled = rig.Journal.Cheques.Single(c => c.Id == cheques[2].Id);
                Assert.Equal((1, "rollback"), (cancelled.State.Value, cancelled.DocType));

                // No cheque left to match: the DeviceException, and the device is not asked.
                Assert.Throws<DeviceException>(() => rig.Cheque(other, 102, 0, 7.20m, refund: true));
                Assert.Throws<DeviceException>(() => rig.Cheque(Guid.NewGuid(), 999, 1, 0, cancel: true));
                rig.Register.DoPayIn(1, rig.Cashier, rig.Views);
                Assert.Equal(6, rig.Journal.Cheques.OrderByDescending(c => c.Id).First().OmniDocumentNumber);

                // A cheque journalled without a short id, as a correction is, is refunded as well.
                rig.Cheque(null, 110, 3, 0, sales: Line(Juice, 1, 3));
                var journal = DalsanorDBContext.GetInstance(null);
                journal.Cheques.Single(c => c.IikoOrderNumber == 110).ShortId = null;
                journal.SubmitChanges();
                rig.Cheque(null, 110, 3, 0, refund: true);
                Assert.Equal("money_back", rig.Journal.Cheques.Single(c => c.IikoOrderNumber == 110).DocType);
            }
        }

        [Fact]
        public void PayInPayOutReportsAndTotalsComeFromTheShiftAndZClosesIt()
        {
            using (var rig = new Rig())
            {
                rig.Register.DoOpenSession(rig.Cashier, rig.Views);
                Assert.Equal(100m, rig.Register.DoPayIn(100, rig.Cashier, rig.Views).CashSum);
                Assert.Equal(70m, rig.Register.DoPayOut(30, rig.Cashier, rig.Views).CashSum);
                rig.Cheque(null, 5, 12, 8, sales: Line(Juice, 1, 20));

                var x = rig.Register.DoXReport(rig.Cashier, rig.Views);
                Assert.Equal((82m, 90m), (x.CashSum, x.TotalIncomeSum));
                var bill = rig.Register.DoBillCheque(new BillTask(), rig.Views);
                Assert.Equal((82m, 90m, x.SessionNumber), (bill.CashSum, bill.TotalIncomeSum, bill.SessionNumber));

                var z = rig.Register.DoZReport(null, rig.Cashier, false, rig.Views);
                Assert.Equal((82m, x.SessionNumber), (z.CashSum, z.SessionNumber));
                Assert.NotNull(rig.Journal.Shifts.Single().Closed);
                // The device's shift stays closed until its next document: opening the session is refused.
                Assert.Contains("Shift is closed", Assert.ThrowsAny<DeviceException>(() => rig.Register.DoOpenSession(rig.Cashier, rig.Views)).Message + rig.Output);
                var next = rig.Register.DoPayIn(1, rig.Cashier, rig.Views);
                Assert.Equal((1m, x.SessionNumber + 1), (next.CashSum, next.SessionNumber));
            }
        }

        [Fact]
        public void DriverParametersComeFromTheConfiguration()
        {
            using (var rig = new Rig())
            {
                var parameters = rig.Register.GetCashRegisterDriverParameters();
                Assert.True(parameters.IsCancellationSupported);
                Assert.True(parameters.ZeroCashOnClose);
            }
        }
    }
}
