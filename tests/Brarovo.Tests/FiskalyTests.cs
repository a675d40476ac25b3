using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using Brarovo.Front.Api.FiskalyService.OrdersStorage;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json.Linq;
using StandInServers;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>
    /// Part 006+007: the cash register as the host drives it, against the TSE / DSFinV-K stand-in on its own port (the
    /// test App.config points the part's base URL settings there). The part keeps its SQL CE stores once per process.
    /// </summary>
    public class FiskalyTests : IDisposable
    {
        private static FiskalyServer Server = (FiskalyServer)new FiskalyServer(18183).Start();
        private readonly StringWriter output = new StringWriter();
        private readonly HostStandIn host;
        private readonly PointOfSale pos = new PointOfSale { Id = Guid.NewGuid(), Name = "Kasse 1" };
        private readonly User cashier = new User { Id = Guid.NewGuid(), Name = "Lena" };
        private readonly string tssId = Guid.NewGuid().ToString();
        private readonly string clientId = Guid.NewGuid().ToString();
        private FiskalyService register;

        public FiskalyTests()
        {
            Server.Delay = TimeSpan.Zero;
            host = TestHost.Setup(output);
            host.Users.Add(cashier);
            host.Users.Add(new User { Id = Guid.NewGuid(), Name = "Fiskaly", Pin = "12344321" });
        }

        public void Dispose() => register?.Stop();

        /// <summary>The plug-in loads (and meets the licence), then the host creates, sets up and starts its cash register.</summary>
        private FiskalyService Start(int retryTime = 15)
        {
            host.PointsOfSale.Add(pos);
            new FiskalyPlugin().Dispose();
            var settings = (CashRegisterSettings)new FiskalyFactory().DefaultDeviceSettings;
            foreach (var setting in settings.Settings)
            {
                if (setting is DeviceStringSetting text)
                    text.Value = text.Name == "TssId" ? tssId : text.Name == "ClientId" ? clientId : text.Name == "MasterClientId" ? "" : "key-" + text.Name;
                else if (setting is DeviceNumberSetting number)
                    number.Value = retryTime;
                else if (setting is DeviceBooleanSetting flag)
                    flag.Value = flag.Name == "PrintQrCode";
            }
            var device = (FiskalyService)new FiskalyFactory().Create(Guid.NewGuid(), settings);
            device.Setup(settings);
            device.Start();
            return register = device;
        }

        /// <summary>The server answers again (a new one on the same port, with what the stopped one kept).</summary>
        private static void Restart() => Server = (FiskalyServer)new FiskalyServer(18183, Server).Start();

        private TextViewManager Views(params string[] answers) => new TextViewManager(new StringReader(string.Join("\n", answers)), output);

        private Order NewOrder(params (string Name, decimal Price, decimal Amount, decimal Vat)[] items)
        {
            var order = new Order { Id = Guid.NewGuid(), Number = host.Orders.Count + 1, Guests = { new Guest { Name = "Gast" } } };
            foreach (var i in items)
                order.Items.Add(new OrderProductItem { Amount = i.Amount, TaxPercent = i.Vat, Product = new Product { Name = i.Name, Number = i.Name, Price = i.Price, TaxPercent = i.Vat } });
            order.FullSum = order.ResultSum;
            host.Orders.Add(order);
            return order;
        }

        private static PaymentItem Payment(PaymentTypeKind kind, decimal sum) =>
            new PaymentItem { Sum = sum, Type = new PaymentType { Name = kind == PaymentTypeKind.Cash ? "Bar" : "Karte", Kind = kind } };

        private ChequeTask Cheque(Order order, decimal cash, decimal card = 0) => new ChequeTask
        {
            OrderId = order.Id, OrderNumber = order.Number, ResultSum = order.ResultSum, CashierName = cashier.Name, CashPayment = cash,
            CardPayments = card == 0 ? new System.Collections.Generic.List<ChequeCardPayment>() : new System.Collections.Generic.List<ChequeCardPayment> { new ChequeCardPayment { PaymentRegisterId = "NonCash", Sum = card, Name = "Karte" } },
            Sales = order.Items.Select(i => new ChequeSale { Name = i.Product.Name, Price = i.Product.Price, Amount = i.Amount, Sum = i.ResultSum, Vat = i.TaxPercent }).ToList(),
        };

        /// <summary>The host takes the payments into the order, then has the cheque printed.</summary>
        private CashRegisterResult Sell(Order order, decimal cash, decimal card = 0)
        {
            if (cash > 0) order.Payments.Add(Payment(PaymentTypeKind.Cash, cash));
            if (card > 0) order.Payments.Add(Payment(PaymentTypeKind.Card, card));
            return register.DoCheque(Cheque(order, cash, card), Views());
        }

        private void Changed(Order order) => host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));

        private void Lock(Order order) => host.ServiceChequePrintedSubject.OnNext((order, host, Views()));

        private JObject Tx(Guid orderId, FiskalyTransactionType type = FiskalyTransactionType.Receipt) =>
            Server.Transaction(tssId, PluginHelpers.FiskalyOrdersStorage.GetTransactionId(orderId, type).ToString());

        private static string Pair(XElement doc, string left) => (string)doc.Descendants("pair").FirstOrDefault(p => (string)p.Attribute("left") == left)?.Attribute("right");

        /// <summary>The transaction a printed receipt names by its TSE number.</summary>
        private JObject TxOf(XElement doc) => Server.Transactions(tssId).Single(t => (string)t["number"] == Pair(doc, "TSE-Transaktionsnr."));

        private static decimal Amount(JToken receipt, string list, string key, string value) =>
            receipt[list].Where(a => (string)a[key] == value).Sum(a => decimal.Parse((string)a["amount"], System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>
        /// The plug-in's start: it loads its settings, sets up SQL CE and builds its cash register factory, whose
        /// registration the licence refuses. Behind the licence the cash register starts only with one point of sale,
        /// sets up its TSS (created and initialized, so its first session is signed) and client, and registers the
        /// DSFinV-K cash register once; a start while running sets up nothing twice, and a device that did not start takes
        /// new settings. Status and driver parameters follow the open shift and the host's settings.
        /// </summary>
        [Fact]
        public void PluginStartIsRefusedByTheLicenceAndTheCashRegisterStartSetsUpTssClientAndCashRegister()
        {
            using (new FiskalyPlugin())
            {
                Assert.Empty(host.Registered);
                Assert.Contains("is not licensed", output.ToString());
                Assert.DoesNotContain("was successfully registered", output.ToString());
                Assert.Equal(new[] { "Brarovo Restaurant" }, FiskalyPlugin.pluginSettings.Header1Report);
            }
            var defaults = new FiskalyFactory().DefaultDeviceSettings;
            Assert.Equal("Fiskaly Service (V2Sign)", defaults.Code);
            Assert.Equal(11, defaults.Settings.Count);
            Assert.Equal("Master", defaults.Settings.OfType<DeviceCustomEnumSetting>().Single().Values.Single(v => v.IsDefault).Label);

            var idle = new FiskalyFactory().Create(Guid.NewGuid(), (CashRegisterSettings)defaults);
            idle.Start();
            Assert.True(host.ShutdownRequested);
            idle.Setup(new CashRegisterSettings { Code = defaults.Code, Settings = defaults.Settings.Select(s => s.Name == "PrivateKey" ? new DeviceStringSetting { Name = s.Name, Value = "other-key" } : s).ToList() });

            Start();
            Assert.Equal("INITIALIZED", Server.TssState(tssId));
            Assert.True(File.Exists(Path.Combine(host.GetConfigsDirectoryPath(), tssId + ".puk")));
            var cashRegister = Server.CashRegister(clientId);
            Assert.Equal("MASTER", (string)cashRegister["cash_register_type"]);
            Assert.Equal(tssId, (string)cashRegister["tss_id"]);
            Assert.Equal("braratro v.8.0", (string)cashRegister["brand"]);
            register.Stop();
            register.Start();
            Assert.Equal("INITIALIZED", Server.TssState(tssId));
            Assert.Same(cashRegister, Server.CashRegister(clientId));
            register.Start();
            Assert.Equal(2, output.ToString().Split(new[] { "StartService DebugMode" }, StringSplitOptions.None).Length - 1);
            register.Stop();
            var settings = Brarovo.Front.Api.FiskalyService.Properties.Settings.Default;
            var dsfinvkUrl = settings.DsfinvkApiBaseUrl;
            settings["DsfinvkApiBaseUrl"] = "http://127.0.0.1:1/api/v1";
            try
            {
                Assert.ThrowsAny<Exception>(() => register.Start());
            }
            finally
            {
                settings["DsfinvkApiBaseUrl"] = dsfinvkUrl;
            }
            Assert.False(host.OrderChanged.HasObservers);
            Assert.DoesNotContain("Fiskaly", host.PluginsMenuButtons.Keys);
            register.Start();
            Assert.True(host.OrderChanged.HasObservers);
            Assert.Contains("Fiskaly", host.PluginsMenuButtons.Keys);

            register.DoOpenSession(cashier, Views());
            var status = register.GetCashRegisterStatus(new[] { CashRegisterStatusField.SessionStatus, CashRegisterStatusField.RestaurantMode });
            Assert.Equal(1, status.SessionStatus);
            Assert.True(status.RestaurantMode);
            host.CloseEncashmentSetup = Brarovo.Front.Api.Data.Device.CashRegisterCloseEncashmentSetup.Manual;
            var parameters = register.GetCashRegisterDriverParameters();
            Assert.True(parameters.IsBillTaskSupported && parameters.ZeroCashOnClose);
            Assert.Equal(42, parameters.Font0Width);
            Assert.Equal(Brarovo.Front.Api.Data.Device.CashRegisterCloseEncashmentSetup.Manual, PluginHelpers.CloseEncashmentSetup);
            Assert.Equal(clientId, register.GetCashRegisterData().SerialNumber);
        }

        /// <summary>A stored TSS that was disabled is not used again: a new one is created and initialized.</summary>
        [Fact]
        public void AStoredTssThatIsDisabledIsReplacedByANewOne()
        {
            Start().Stop();
            var executer = new CommandExecuter(new FiskalyHttpClient("key", "secret", Server.BaseUrl + "/api/v2"), Guid.Parse(tssId), Guid.Empty);
            typeof(CommandExecuter).GetMethod("InitTss", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(executer, new object[] { Guid.Parse(tssId), Brarovo.Front.Api.FiskalyService.Transaction.TssState.Disabled });
            var newTssId = executer.InitTss().ToString();
            Assert.Equal(("DISABLED", "INITIALIZED"), (Server.TssState(tssId), Server.TssState(newTssId)));
        }

        /// <summary>A document command of the archive window announces a change once it holds the new value.</summary>
        [Fact]
        public void ADocumentCommandAnnouncesItsChangeWithTheNewValue()
        {
            var command = new DocuCommand("receipt", "Receipt");
            var seen = new System.Collections.Generic.List<object>();
            command.PropertyChanged += (sender, e) => seen.Add(typeof(DocuCommand).GetProperty(e.PropertyName).GetValue(command));
            (command.IsSelected, command.Command, command.DisplayName) = (false, "invoice", "Invoice");
            Assert.Equal(new object[] { false, "invoice", "Invoice" }, seen);
        }

        /// <summary>
        /// Order changes are signed only once the order is locked to this terminal (by the service cheque): the first
        /// change sends all items, later ones the difference. The bill starts the receipt and the bill printer is this
        /// terminal's point of sale; an order locked to another terminal is refused.
        /// </summary>
        [Fact]
        public void RunningOrdersAreSignedOnceLockedToThisTerminalWhereTheirBillPrints()
        {
            Start();
            var order = NewOrder(("Schnitzel", 14.90m, 2, 19));
            host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Inserted));
            Assert.False(PluginHelpers.FiskalyOrdersStorage.OrderStarted(order.Id));

            Lock(order);
            Assert.Equal($"{{\"Id\":\"{pos.Id}\"}}", host.TryGetOrderExternalDataByKey(order, FiskalyService.PluginName));
            Changed(order);
            order.Items[0].Amount = 3;
            Changed(order);
            var tx = Tx(order.Id, FiskalyTransactionType.Order);
            Assert.Equal("ACTIVE", (string)tx["state"]);
            Assert.Equal(3, (int)tx["latest_revision"]);
            var line = tx["schema"]["standard_v1"]["order"]["line_items"].Single();
            Assert.Equal(("1.0", "Schnitzel", "14.90"), ((string)line["quantity"], (string)line["text"], (string)line["price_per_unit"]));

            register.DoBillCheque(new BillTask { OrderId = order.Id, OrderNumber = order.Number, ResultSum = order.ResultSum }, Views());
            Assert.Equal("ACTIVE", (string)Tx(order.Id)["state"]);
            Assert.Same(pos, host.BillChequePosResolving.Resolve((order, host)));

            var foreign = NewOrder(("Kaffee", 2.80m, 1, 7));
            var other = new PointOfSale { Id = Guid.NewGuid(), Name = "Kasse 2" };
            host.OtherPointsOfSale.Add(other);
            host.OrderExternalData[(foreign.Id, FiskalyService.PluginName)] = $"{{\"Id\":\"{other.Id}\"}}";
            Changed(foreign);
            Assert.False(PluginHelpers.FiskalyOrdersStorage.OrderStarted(foreign.Id));
            Assert.Equal(string.Format(Brarovo.Front.Api.FiskalyService.Resources.Language.OrderLockedByOtherTerminalError, "Kasse 2"),
                Assert.Throws<DeviceException>(() => Sell(foreign, 2.80m)).Message);
        }

        /// <summary>Deleting an order reverses its signed items with storno lines and cancels its receipt.</summary>
        [Fact]
        public void DeletedOrderIsCancelledOnTheTse()
        {
            Start();
            var order = NewOrder(("Suppe", 5m, 2, 7));
            Lock(order);
            Changed(order);
            host.BeforeDeleteOrderSubject.OnNext((order, host, Views()));

            var lines = Tx(order.Id, FiskalyTransactionType.Order)["schema"]["standard_v1"]["order"]["line_items"];
            Assert.Equal(new[] { "Suppe 2.0", "Storno -2.0" }, lines.Select(l => $"{l["text"]} {l["quantity"]}"));
            Assert.Equal("CANCELLED", (string)Tx(order.Id)["state"]);
            Assert.Contains("Cancelling Fiskaly Receipt", output.ToString());
        }

        /// <summary>
        /// A sale: the receipt is signed, printed with its TSE data and QR code (and, once, the hospitality block the
        /// payment-screen button asked for), the drawer opens for cash, the DSFinV-K transaction is stored, the shift's
        /// cash grows and the cheque is archived.
        /// </summary>
        [Fact]
        public void SaleChequeIsSignedPrintedStoredAndArchived()
        {
            Start();
            register.DoOpenSession(cashier, Views());
            var cashBefore = register.GetCashRegisterData().CashSum ?? 0;
            var order = NewOrder(("Schnitzel", 14.90m, 2, 19), ("Apfelschorle", 3.50m, 2, 19));
            host.PaymentScreenButtons["Buchhaltungsinformationen"]((order, host, Views("j")));
            var result = Sell(order, 40m);

            var doc = host.Printed.Last();
            var tx = TxOf(doc);
            Assert.Equal("FINISHED", (string)tx["state"]);
            Assert.Equal((string)tx["qr_code_data"], (string)doc.Element("qrcode"));
            Assert.Contains((string)tx["signature"]["value"], string.Concat(doc.Elements().Select(e => (string)e.Attribute("right") ?? e.Value)));
            Assert.NotNull(doc.Attribute("bell"));
            Assert.Contains("Bewirtungsaufwand-Angaben", doc.ToString());
            Assert.Equal(cashBefore + 36.80m, result.CashSum);

            var stored = PluginHelpers.DBContent.GetTransactionByOrderId(order.Id);
            Assert.Equal(EnumTransactionHeadsType.Beleg, stored.Head.Type);
            Assert.Equal(36.80m, stored.Data.FullAmountInclVat);
            Assert.Equal(new[] { "Schnitzel", "Apfelschorle" }, stored.Data.Lines.Select(l => l.Text));
            Assert.Equal(36.80m, stored.Data.PaymentTypes.Single(p => p.Type == EnumPaymentTypes.Bar).Amount);
            var archived = PluginHelpers.DBArchive.Cheques.OrderByDescending(c => c.Id).First();
            Assert.Equal(("Sale", (string)tx["number"], 36.80m), (archived.Operation, archived.TseNumber, archived.TotalSum));

            var next = NewOrder(("Kaffee", 2.80m, 1, 7));
            Sell(next, 0, 2.80m);
            Assert.DoesNotContain("Bewirtungsaufwand-Angaben", host.Printed.Last().ToString());
            Assert.Null(host.Printed.Last().Attribute("bell"));
        }

        /// <summary>
        /// The receipt's VAT amounts are the sales summed per rate, its payments the card sums and the cash less the
        /// change; a discount's VAT is taken out of it; a rate the TSE has no category for refuses the cheque.
        /// </summary>
        [Fact]
        public void ReceiptCarriesVatAndPaymentTotals()
        {
            Start();
            var order = NewOrder(("Schnitzel", 14.90m, 2, 19), ("Bier", 4.10m, 1, 19), ("Kaffee", 2.80m, 2, 7));
            Sell(order, 30m, 10m);
            var receipt = Tx(order.Id)["schema"]["standard_v1"]["receipt"];
            Assert.Equal(33.90m, Amount(receipt, "amounts_per_vat_rate", "vat_rate", "NORMAL"));
            Assert.Equal(5.60m, Amount(receipt, "amounts_per_vat_rate", "vat_rate", "REDUCED_1"));
            Assert.Equal(10m, Amount(receipt, "amounts_per_payment_type", "payment_type", "NON_CASH"));
            Assert.Equal(29.50m, Amount(receipt, "amounts_per_payment_type", "payment_type", "CASH"));

            var discounted = NewOrder(("Menu", 5m, 2, 19));
            discounted.Items[0].DiscountSum = 1m;
            Sell(discounted, 9m);
            var discount = host.Printed.Last().Descendants("ct").SkipWhile(c => c.Value != "Rabatt").Skip(3).Take(2).Select(c => c.Value);
            Assert.Equal(new[] { "-1.00", "-0.16 A" }, discount);

            var odd = NewOrder(("Buch", 10m, 1, 16));
            Assert.Equal(Brarovo.Front.Api.FiskalyService.Resources.Language.ErrorUnknownVat, Assert.ThrowsAny<Exception>(() => Sell(odd, 10m)).Message);
        }

        /// <summary>
        /// A refund is signed as a new receipt with negative amounts and stored as a storno; a cancellation is stored
        /// as an abort; both take the cash back out of the shift and are archived as such. A refund of an order the
        /// host no longer has (items return) is signed and takes the cash out too, with no DSFinV-K row.
        /// </summary>
        [Fact]
        public void RefundAndCancellationAreSignedAndStoredAsReversals()
        {
            Start();
            register.DoOpenSession(cashier, Views());
            var order = NewOrder(("Menu", 12.50m, 2, 19));
            var sold = Sell(order, 25m).CashSum;
            var refund = Cheque(order, 25m);
            refund.IsRefund = true;
            var refunded = register.DoCheque(refund, Views());

            var receipt = TxOf(host.Printed.Last())["schema"]["standard_v1"]["receipt"];
            Assert.NotEqual((string)Tx(order.Id)["_id"], (string)TxOf(host.Printed.Last())["_id"]);
            Assert.Equal(-25m, Amount(receipt, "amounts_per_vat_rate", "vat_rate", "NORMAL"));
            Assert.Equal(-25m, Amount(receipt, "amounts_per_payment_type", "payment_type", "CASH"));
            Assert.Equal(sold - 25m, refunded.CashSum);
            var storno = PluginHelpers.DBContent.GetTransactionByOrderId(order.Id);
            Assert.Equal((EnumTransactionHeadsType.AVBelegstorno, -25m), (storno.Head.Type, storno.Data.FullAmountInclVat));
            Assert.Equal("Refund", PluginHelpers.DBArchive.Cheques.OrderByDescending(c => c.Id).First().Operation);

            var other = NewOrder(("Menu", 12.50m, 1, 19));
            other.Payments.Add(Payment(PaymentTypeKind.Cash, 12.50m));
            var cancel = Cheque(other, 12.50m);
            cancel.IsCancellation = true;
            Assert.Equal(sold - 37.50m, register.DoCheque(cancel, Views()).CashSum);
            Assert.Equal("FINISHED", (string)Tx(other.Id)["state"]);
            var abort = PluginHelpers.DBContent.GetTransactionByOrderId(other.Id);
            Assert.Equal((EnumTransactionHeadsType.AVBelegabbruch, -12.50m), (abort.Head.Type, abort.Data.FullAmountInclVat));
            Assert.Equal("Cancel", PluginHelpers.DBArchive.Cheques.OrderByDescending(c => c.Id).First().Operation);

            refund.OrderId = Guid.NewGuid();
            Assert.Equal(sold - 62.50m, register.DoCheque(refund, Views()).CashSum);
            Assert.Equal(-25m, Amount(TxOf(host.Printed.Last())["schema"]["standard_v1"]["receipt"], "amounts_per_payment_type", "payment_type", "CASH"));
            Assert.Null(PluginHelpers.DBContent.GetTransactionByOrderId(refund.OrderId).Head);
        }

        /// <summary>
        /// A prepayment is signed into its order's receipt and kept, its VAT taken out of its gross sum; when it turns up
        /// among another order's payments it moves there, and that order's sale takes it into its final receipt and
        /// finishes it. A prepayment refunded after the host dropped its order is dropped too.
        /// </summary>
        [Fact]
        public void PrepaymentIsKeptMovesToTheOrderThatTakesItAndEndsInItsSale()
        {
            Start();
            var storage = PluginHelpers.FiskalyOrdersStorage;
            var first = NewOrder(("Menu", 25m, 2, 19));
            var prepaymentId = Guid.NewGuid();
            var prepayment = new ChequeTask
            {
                OrderId = first.Id, OrderNumber = first.Number, ResultSum = 20m, CashPayment = 20m, CashierName = cashier.Name,
                PrepaymentIds = new System.Collections.Generic.List<Guid> { prepaymentId },
                Sales = { new ChequeSale { Name = "Anzahlung", Price = 20m, Amount = 1, Sum = 20m, Vat = 19 } },
            };
            register.DoCheque(prepayment, Views());
            Assert.True(storage.HavePrepayment(prepaymentId) && !storage.HaveActivePrepayment(prepaymentId));
            Assert.Equal(20m, Amount(Tx(first.Id)["schema"]["standard_v1"]["receipt"], "amounts_per_payment_type", "payment_type", "CASH"));
            var vat = Newtonsoft.Json.JsonConvert.DeserializeObject<TransactionDataLine>(System.Text.Encoding.UTF8.GetString(
                PluginHelpers.DBContent.Prepayments.Single(p => p.PrepaymentId == prepaymentId.ToString()).Text.ToArray())).BusinessCase.AmountsPerVatIds.Single();
            Assert.Equal((20m, 16.81m, 3.19m), (vat.InclVat, Math.Round(vat.ExclVat, 2), Math.Round(vat.Vat, 2)));

            var second = NewOrder(("Menu", 25m, 2, 19));
            Lock(second);
            second.Payments.Add(new PaymentItem { Id = prepaymentId, IsPrepay = true, Sum = 20m, Type = new PaymentType { Name = "Bar", Kind = PaymentTypeKind.Cash } });
            Changed(second);
            Assert.True(storage.HaveActivePrepayments(second.Id));
            Assert.False(storage.HaveActivePrepayments(first.Id));

            second.Payments.Add(Payment(PaymentTypeKind.Cash, 30m));
            var sale = Cheque(second, 30m);
            sale.ResultSum = 30m;
            register.DoCheque(sale, Views());
            var receipt = Tx(second.Id);
            Assert.Equal("FINISHED", (string)receipt["state"]);
            Assert.Equal(50m, Amount(receipt["schema"]["standard_v1"]["receipt"], "amounts_per_payment_type", "payment_type", "CASH"));
            Assert.Equal(50m, Amount(receipt["schema"]["standard_v1"]["receipt"], "amounts_per_vat_rate", "vat_rate", "NORMAL"));
            Assert.False(storage.HaveActivePrepayments(second.Id));

            var third = NewOrder(("Menu", 25m, 2, 19));
            prepayment.OrderId = third.Id;
            prepayment.PrepaymentIds = new System.Collections.Generic.List<Guid> { Guid.NewGuid() };
            register.DoCheque(prepayment, Views());
            host.Orders.Remove(third);
            prepayment.IsRefund = true;
            register.DoCheque(prepayment, Views());
            Assert.False(storage.HavePrepayment(prepayment.PrepaymentIds[0]));
        }

        /// <summary>The order's state prices each half of a compound item by its own sum.</summary>
        [Fact]
        public void OrderStatePricesEachHalfOfACompoundItemByItsOwnSum()
        {
            var order = new Order { Id = Guid.NewGuid() };
            order.CompoundItems.Add(new OrderCompoundItem
            {
                Id = Guid.NewGuid(), Amount = 2,
                PrimaryComponent = new OrderCompoundItemComponent { Id = Guid.NewGuid(), Product = new Product { Name = "Pizza Salami" }, ResultSum = 6m },
                SecondaryComponent = new OrderCompoundItemComponent { Id = Guid.NewGuid(), Product = new Product { Name = "Pizza Tonno" }, ResultSum = 4m },
            });
            var items = new Brarovo.Front.Api.FiskalyService.OrderDiffParser.FiskalyOrderParser().Convert(order).Items;
            Assert.Equal(new[] { ("Pizza Salami", 1m, 6m), ("Pizza Tonno", 1m, 4m) }, items.Select(i => (i.Name, i.Quantity, i.Price)));
        }

        /// <summary>
        /// Opening a shift closes the shifts left open, drops closed shifts and archived cheques older than 35 days and
        /// starts with the cash the last shift closed with; pay in and out are signed, printed with the drawer open and
        /// change the cash; the plug-ins menu button reprints the last archived cheque.
        /// </summary>
        [Fact]
        public void OpenShiftPayInOutAndReprintOfTheLastCheque()
        {
            Start();
            var db = PluginHelpers.DBContent;
            var old = new Shifts { ClosingId = Guid.NewGuid().ToString(), Opened = DateTime.Now.AddDays(-41), Closed = DateTime.Now.AddDays(-40) };
            var stale = new Shifts { ClosingId = Guid.NewGuid().ToString(), Opened = DateTime.Now.AddDays(-2), CashSum = 12.50m };
            db.Shifts.InsertAllOnSubmit(new[] { old, stale });
            db.SubmitChanges();
            var oldCheque = new Cheques { StartTime = DateTime.Now.AddDays(-40), Operation = "Sale" };
            PluginHelpers.DBArchive.Cheques.InsertOnSubmit(oldCheque);
            PluginHelpers.DBArchive.SubmitChanges();

            register.DoOpenSession(cashier, Views());
            Assert.NotNull(stale.Closed);
            Assert.DoesNotContain(db.Shifts.ToList(), s => s.ClosingId == old.ClosingId);
            Assert.DoesNotContain(PluginHelpers.DBArchive.Cheques.ToList(), c => c.Id == oldCheque.Id);
            Assert.Equal(12.50m, db.GetOpenShift().CashSum);

            register.DoPayIn(100m, cashier, Views());
            Assert.Equal(82.50m, register.DoPayOut(30m, cashier, Views()).CashSum);
            var payOut = host.Printed.Last();
            Assert.NotNull(payOut.Attribute("bell"));
            Assert.Equal("30.00", Pair(payOut, "Erfolgte Barauszahlung"));
            var transit = Server.Transactions(tssId).OrderBy(t => (long)t["number"]).ToList();
            Assert.Equal(new[] { 100m, -30m }, transit.Select(t => Amount(t["schema"]["standard_v1"]["receipt"], "amounts_per_payment_type", "payment_type", "CASH")));
            Assert.All(transit, t => Assert.Equal("FINISHED", (string)t["state"]));
            Assert.Equal(new[] { 100m, -30m }, db.GetOpenShift().Transactions.Select(t => JObject.Parse(System.Text.Encoding.UTF8.GetString(t.Text.ToArray()))["data"]["full_amount_incl_vat"].Value<decimal>()));

            host.PluginsMenuButtons["Fiskaly"]((Views("1"), host.ReceiptPrinter));
            Assert.Equal(payOut.Elements().Skip(1).Select(e => e.ToString()), host.Printed.Last().Element("doc").Elements().Select(e => e.ToString()));
        }

        /// <summary>
        /// The X report prints the open shift's figures from its stored transactions (customers from the sales receipts
        /// alone) and the cash the till holds (with what the shift opened with), archives, and leaves the shift open.
        /// </summary>
        [Fact]
        public void XReportPrintsTheShiftFiguresAndKeepsItOpen()
        {
            Start();
            register.DoOpenSession(cashier, Views());
            register.DoPayIn(20m, cashier, Views());
            register.DoOpenSession(cashier, Views());
            Sell(NewOrder(("Schnitzel", 14.90m, 2, 19)), 29.80m);
            Sell(NewOrder(("Kaffee", 2.80m, 1, 7)), 0, 2.80m);
            register.DoPayIn(50m, cashier, Views());
            register.DoPayOut(10m, cashier, Views());
            var shift = PluginHelpers.DBContent.GetOpenShift().ClosingId;

            register.DoXReport(cashier, Views());
            var doc = host.Printed.Last();
            Assert.Contains("Transaktionen <X>", doc.ToString(SaveOptions.DisableFormatting).Replace("&lt;", "<").Replace("&gt;", ">"));
            Assert.Equal(("32.60", "2", "16.30", ""), (Pair(doc, "Umsatz Brutto"), Pair(doc, "Kunden"), Pair(doc, "Umsatz pro Kunde"), Pair(doc, "Letzte Buchung")));
            Assert.Equal(register.GetCashRegisterData().CashSum, decimal.Parse(Pair(doc, "Bar im Kasse"), System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(new[] { "Bar", "1", "29.80", "Karte", "1", "2.80" }, doc.Descendants("table").ElementAt(1).Element("cells").Elements("ct").Skip(3).Select(c => c.Value));
            Assert.Equal(shift, PluginHelpers.DBContent.GetOpenShift().ClosingId);
            Assert.Equal("XReport", PluginHelpers.DBArchive.Cheques.OrderByDescending(c => c.Id).First().Operation);
        }

        /// <summary>
        /// The Z report sends the closing built from the shift's stored transactions (sales per business case and VAT
        /// id, tips as TrinkgeldAN, cash transit as Geldtransit; the full and the cash amount), polls it to COMPLETED
        /// and then exports from DSFinV-K and the TSE (also after a tick the server missed); the shift is closed.
        /// </summary>
        [Fact]
        public void ZReportSendsTheClosingBuiltFromTheShiftPollsItToCompletedAndExports()
        {
            Start();
            register.DoOpenSession(cashier, Views());
            var session = new CafeSession { Id = Guid.NewGuid(), Number = 7 };
            host.CafeSessions.Add(session);
            var order = NewOrder(("Schnitzel", 14.90m, 2, 19), ("Kaffee", 2.80m, 1, 7));
            Sell(order, 32.60m);
            order.Status = OrderStatus.Closed;
            order.Donations.Add(Payment(PaymentTypeKind.Card, 3m));
            Changed(order);
            Sell(NewOrder(("Bier", 4.10m, 1, 19)), 0, 4.10m);
            register.DoPayIn(50m, cashier, Views());
            register.DoPayOut(20m, cashier, Views());
            var closingId = PluginHelpers.DBContent.GetOpenShift().ClosingId;

            register.DoZReport(session, cashier, false, Views());
            var closing = Server.ClosingRequest(closingId);
            decimal Case(string type, int vatId) => closing["cash_statement"]["business_cases"].Single(c => (string)c["type"] == type)["amounts_per_vat_id"]
                .Where(a => (int)a["vat_definition_export_id"] == vatId).Sum(a => (decimal)a["incl_vat"]);
            Assert.Equal((33.90m, 2.80m, 3m, 30m), (Case("Umsatz", 1), Case("Umsatz", 2), Case("TrinkgeldAN", 5), Case("Geldtransit", 5)));
            var payment = closing["cash_statement"]["payment"];
            Assert.Equal((66.70m, 62.60m), ((decimal)payment["full_amount"], (decimal)payment["cash_amount"]));
            Assert.Equal(4.10m, (decimal)payment["payment_types"].Single(p => (string)p["type"] == "Kreditkarte")["amount"]);
            Assert.Equal(clientId, (string)closing["client_id"]);
            Assert.Contains("Berichtsnummer <7>", host.Printed.Last().Descendants("f0").Select(f => f.Value));
            Assert.NotNull(PluginHelpers.DBContent.Shifts.Single(s => s.ClosingId == closingId).Closed);

            var dsfinvk = typeof(FiskalyService).GetField("uploaderDSFinVk", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(register);
            Server.Dispose();
            try
            {
                ((UploaderDSFinVK)dsfinvk).StartSendingQueue();
            }
            finally
            {
                Restart();
            }
            for (var tick = 0; tick < 2; tick++)
                ((UploaderDSFinVK)dsfinvk).StartSendingQueue();
            Assert.Equal("COMPLETED", PluginHelpers.DBQueue.CashPointClosingsQueue.Single(q => q.ClosingId == closingId).State);
            Assert.Single(Server.DsfinvkExports, e => (string)e["client_id"] == clientId);
            Assert.Single(Server.TssExports(tssId));
        }

        /// <summary>
        /// With the server unreachable the transactions are queued and the receipt is printed without TSE data; once it
        /// answers again the queue is sent in order and the receipt is signed. A queued transaction the server refuses
        /// is marked failed and leaves the queue.
        /// </summary>
        [Fact]
        public void TransactionsQueuedWhileTheServerIsUnreachableAreResent()
        {
            Start(retryTime: 1);
            var storage = PluginHelpers.FiskalyOrdersStorage;
            var order = NewOrder(("Suppe", 6m, 1, 7));
            Server.Dispose();
            try
            {
                Sell(order, 6m);
                Assert.Equal("Keine Verbindung zum TSE", host.Printed.Last().Elements("center").ElementAt(1).Value);
                Assert.Equal(4, storage.GetQueueCount());
                Thread.Sleep(1500);
                Assert.Equal(4, storage.GetQueueCount());
            }
            finally
            {
                Restart();
            }
            var refused = Guid.NewGuid();
            storage.AddToQueue(refused, new Brarovo.Front.Api.FiskalyService.Transaction.RootTransaction { ClientId = Guid.NewGuid() });
            for (var i = 0; i < 100 && storage.GetQueueCount() > 0; i++)
                Thread.Sleep(100);
            Assert.Equal(0, storage.GetQueueCount());
            var tx = Tx(order.Id);
            Assert.Equal(("FINISHED", 2), ((string)tx["state"], (int)tx["latest_revision"]));
            Assert.Equal(6m, Amount(tx["schema"]["standard_v1"]["receipt"], "amounts_per_payment_type", "payment_type", "CASH"));
            Assert.True(storage.FiskalyQueueEntityItem.Single(q => q.TransactionId == refused).Failed);
        }

        /// <summary>Errors of the HTTP client: a timeout is -1, a transport failure -2, an error answer its HTTP status.</summary>
        [Fact]
        public void ClientErrorCodesAreTimeoutTransportOrHttpStatus()
        {
            var client = new FiskalyHttpClient("key", "secret", Server.BaseUrl + "/api/v2");
            client.ConfigureClient(new ClientConfiguration { ClientTimeout = 500 });
            int Code() => Assert.Throws<DeviceException>(() => client.GetRequest("tss/" + Guid.NewGuid())).InternalErrorCode;
            Assert.Equal(404, Code());
            Server.Dispose();
            try
            {
                Assert.Equal(-2, Code());
            }
            finally
            {
                Restart();
            }
            Server.Delay = TimeSpan.FromSeconds(1);
            Assert.Equal(-1, Code());
            Thread.Sleep(1000);
        }
    }
}
