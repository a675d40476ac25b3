using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.MidaLin;
using Brarovo.Front.Api.MidaLin.Properties;
using Brarovo.Front.Api.MidaLin.Storage;
using Brarovo.Front.Api.UI;
using StandInServers;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>Part 004: the payment processor and its helpers against the loyalty SOAP stand-in, in test mode.</summary>
    public class MidaLinTests : IDisposable
    {
        /// <summary>
        /// Test card 1, picked by the answer "1" after the chooser.
        /// </summary>
        private const string Card1 = "7000000001";
        private readonly StringWriter output = new StringWriter();
        private readonly HostStandIn host;
        /// <summary>
        /// Built directly, because the plug-in itself is refused by the licence.
        /// </summary>
        private readonly GarraraPaymentProcessor processor = new GarraraPaymentProcessor();
        private LoyaltyPointsServer server;

        public MidaLinTests()
        {
            host = TestHost.Setup(output);
            // The reversal queue is static: it is reloaded from storage as at start-up, the way
            // the offline test does after its "restart".
            OperationDriver.RestoreReverseTransactionsQuere();
            server = (LoyaltyPointsServer)new LoyaltyPointsServer().Start();
        }

        public void Dispose()
        {
            server?.Dispose();
            // The storage singleton is shared, so each test closes it.
            StorageManager.Instance.Close();
        }

        private Order NewOrder(int number, decimal sum)
        {
            var order = new Order { Id = Guid.NewGuid(), Number = number, Items = { new OrderProductItem { Product = new Product { Price = sum } } } };
            host.Orders.Add(order);
            return order;
        }

        /// <summary>
        /// One answer per line for the chooser and card prompts; an empty line dismisses a prompt.
        /// </summary>
        private TextViewManager Answers(string lines) => new TextViewManager(new StringReader(lines), output);

        /// <summary>Chooser "earn points", test card 1: the card is linked and the payment cancelled.</summary>
        private void Link(Order order)
        {
            // Linking a card always ends the payment as cancelled. Points are earned later, when
            // the cheque prints.
            Assert.Throws<PaymentActionCancelledException>(() =>
                processor.CollectData(order.Id, Guid.Empty, null, null, Answers("2\n1\n"), new PaymentDataContext()));
        }

        private PaymentDataContext PayWithPoints(Order order, decimal sum)
        {
            var context = new PaymentDataContext();
            // "1" picks paying with points and the second "1" picks test card 1.
            processor.CollectData(order.Id, Guid.Empty, null, null, Answers("1\n1\n"), context);
            processor.Pay(sum, order, null, Guid.NewGuid(), null, null, host, host.ReceiptPrinter, Answers(""), context);
            return context;
        }

        private static object Call(Type type, object target, string method, params object[] args)
        {
            try
            {
                // Reaches non-public members, static or instance.
                return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // Unwraps the reflection wrapper so Assert.Throws sees the processor's own
                // exception type.
                throw e.InnerException;
            }
        }

        [Fact]
        public void PluginStartIsRefusedByTheLicenceAndShutsDown()
        {
            // Not disposed: the plug-in's Dispose shuts down its WPF dispatcher.
            new GarraraPaymentPlugin();
            // A refused licence makes the plug-in ask the host to shut down, and it registers
            // nothing.
            Assert.True(host.ShutdownRequested);
            Assert.Empty(host.Registered);
        }

        [Fact]
        public void LinkedCardEarnsPointsWhenTheChequePrintsAndPaysWithThem()
        {
            var dinner = NewOrder(1, 250m);
            using (new ChequePrinterHelper())
            {
                Link(dinner);
                // The cheque carries the 250 earned; a second print of the same order earns and
                // adds nothing.
                var cheque = host.CashChequePrinting.Raise(dinner.Id).Single();
                Assert.Contains("Points earned: 250", cheque.AfterCheque.Value);
                Assert.Empty(host.CashChequePrinting.Raise(dinner.Id));
            }
            Assert.Equal(250m, server.Balance(Card1));
            Assert.True(StorageManager.Instance.TryGetBonusItemById(dinner.Id).IsProcessed);

            var coffee = NewOrder(2, 40m);
            var context = PayWithPoints(coffee, 40m);
            // 250 earned − 40 paid = 210.
            Assert.Equal(210m, server.Balance(Card1));
            Assert.Contains("Paid with points: 40", output.ToString());
            Assert.Equal("700****001", context.InfoForReports);
            // The earning is recorded first, then the 40 paid with points.
            Assert.Equal(new[] { (false, 250m), (true, 40m) },
                StorageManager.Instance.GetAllTransactions().Select(r => (r.IsCredit, r.Sum)));
        }

        [Fact]
        public void DeletedOrderGivesItsEarnedPointsBack()
        {
            var order = NewOrder(3, 120m);
            using (new ChequePrinterHelper())
            using (new OrderStatusChangeNotifier())
            {
                Link(order);
                host.CashChequePrinting.Raise(order.Id);
                order.Status = OrderStatus.Deleted;
                host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
                // The deletion is reported twice, but the points go back only once: balance 0 and
                // a single refund.
                host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
            }
            Assert.Equal(0m, server.Balance(Card1));
            Assert.Null(StorageManager.Instance.TryGetBonusItemById(order.Id));
            Assert.Single(StorageManager.Instance.GetAllTransactions(), r => r.IsRefund);
            Assert.Contains(host.Messages, m => m.Contains("успешно"));
        }

        [Fact]
        public void ReportListsTheShiftAndShiftCloseClearsIt()
        {
            var order = NewOrder(4, 75m);
            using (new ChequePrinterHelper())
            {
                Link(order);
                host.CashChequePrinting.Raise(order.Id);
            }
            Call(typeof(GarraraPaymentPlugin), null, "PrintReport", host.ReceiptPrinter, Answers(""));
            Assert.Contains("<pair>Заказ4</pair>", output.ToString());

            // Created without running the constructor, so no licence check or shutdown happens.
            var plugin = FormatterServices.GetUninitializedObject(typeof(GarraraPaymentPlugin));
            // The handler takes one tuple argument, as the host event delivers it.
            Call(typeof(GarraraPaymentPlugin), plugin, "CafeSessionClosing", ((IReceiptPrinter)host.ReceiptPrinter, (IViewManager)Answers("")));
            Assert.Empty(StorageManager.Instance.GetAllTransactions());
            Assert.Null(StorageManager.Instance.TryGetBonusItemById(order.Id));
        }

        [Fact]
        public void UnreachableServiceQueuesAndTheTimerRoundsSendLater()
        {
            var earned = NewOrder(5, 300m);
            var other = NewOrder(6, 50m);
            var paid = NewOrder(7, 40m);
            var late = NewOrder(11, 30m);
            using (new ChequePrinterHelper())
            using (new OrderStatusChangeNotifier())
            {
                Link(earned);
                host.CashChequePrinting.Raise(earned.Id);
                // Nothing listens at this address; Reload in finally restores the URL.
                Settings.Default["ServiceURL"] = "http://127.0.0.1:18099/nothing-here";
                try
                {
                    // Offline: earning is queued (code -1, done without a message); the payment is queued (warning, no slip).
                    Link(other);
                    Assert.Empty(host.CashChequePrinting.Raise(other.Id));
                    Link(late);
                    host.CashChequePrinting.Raise(late.Id);
                    PayWithPoints(paid, 40m);
                    Assert.Contains(host.Messages, m => m.Contains("сетевая ошибка"));
                    // Three operations are queued: the earnings for orders 6 and 11, and the
                    // payment for order 7.
                    Assert.Equal(3, StorageManager.Instance.GetBatchOperations().Count);

                    // Deleted orders: an earning the service has is reversed, one still queued is dropped from the batch.
                    earned.Status = other.Status = OrderStatus.Deleted;
                    host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(earned));
                    host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(other));
                    OperationDriver.ProcessOfflineBatch();
                    OperationDriver.ReverseFromQueue();
                    // Order 5's earning, already on the service, is reversed, and order 6's queued
                    // earning is dropped. Orders 11 and 7 remain.
                    Assert.Equal(2, StorageManager.Instance.GetBatchOperations().Count);
                    Assert.Single(StorageManager.Instance.GetReverseTransactions());
                }
                finally
                {
                    Settings.Default.Reload();
                }

                // The service is back: a queued earning's order deleted before the batch round is dropped too, with no error.
                late.Status = OrderStatus.Deleted;
                host.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(late));
                // Order 11 is dropped as well, leaving only the queued payment.
                Assert.Single(StorageManager.Instance.GetBatchOperations());
                Assert.DoesNotContain(host.Messages, m => m.StartsWith("Ошибка"));
            }
            // Nothing queued has reached the service yet: still the first 300.
            Assert.Equal(300m, server.Balance(Card1));

            // After a restart the reversal comes back from storage; both rounds go through once the service answers.
            OperationDriver.RestoreReverseTransactionsQuere();
            OperationDriver.ProcessOfflineBatch();
            OperationDriver.ReverseFromQueue();
            Assert.Empty(StorageManager.Instance.GetBatchOperations());
            Assert.Empty(StorageManager.Instance.GetReverseTransactions());
            // The queued 40 payment and the 300 reversal both go through, giving −40.
            Assert.Equal(300m - 40m - 300m, server.Balance(Card1));
        }

        [Fact]
        public void PaymentRulesRefuseWhatTheServiceOrTheCodeDoesNotAllow()
        {
            var order = NewOrder(8, 500m);
            var context = new PaymentDataContext();
            processor.CollectData(order.Id, Guid.Empty, null, null, Answers("1\n1\n"), context);

            // Only the whole order sum, and only up to the card's balance.
            Assert.Throws<PaymentActionFailedException>(() =>
                processor.Pay(100m, order, null, Guid.NewGuid(), null, null, host, host.ReceiptPrinter, Answers(""), context));
            // Card 1 has earned nothing in this test, so 500 exceeds its balance.
            var refused = Assert.Throws<PaymentActionFailedException>(() =>
                processor.Pay(500m, order, null, Guid.NewGuid(), null, null, host, host.ReceiptPrinter, Answers(""), context));
            Assert.Contains("Not enough points", refused.Message);
            // Refused payments record no transaction.
            Assert.Empty(StorageManager.Instance.GetAllTransactions());

            // Chooser dismissed, unknown test card, return of a payment.
            Assert.Equal("Выберите другой тип оплаты!", Assert.Throws<PaymentActionFailedException>(() =>
                processor.CollectData(order.Id, Guid.Empty, null, null, Answers("\n"), context)).Message);
            Assert.Equal("Карта не распознана.", Assert.Throws<PaymentActionFailedException>(() =>
                processor.CollectData(order.Id, Guid.Empty, null, null, Answers("1\n\n"), context)).Message);
            Assert.Throws<PaymentActionFailedException>(() =>
                processor.ReturnPayment(500m, order.Id, Guid.Empty, Guid.NewGuid(), null, null, host.ReceiptPrinter, Answers(""), context));
        }

        [Fact]
        public void EarningCountsCodes0And996AsDoneAndKeepsOthersOpen()
        {
            var order = NewOrder(9, 60m);
            var refused = NewOrder(10, 60m);
            using (new ChequePrinterHelper())
            {
                Link(order);
                // The service already has this earning: 996, processed without a message.
                OperationDriver.AuthPoints(order, StorageManager.Instance.TryGetBonusItemById(order.Id));
                Assert.Empty(host.CashChequePrinting.Raise(order.Id));
                Assert.True(StorageManager.Instance.TryGetBonusItemById(order.Id).IsProcessed);

                // A refusal (no card) leaves the item open and shows an error.
                StorageManager.Instance.AddBonusItem(refused.Id, "", "", "", Guid.NewGuid());
                Assert.Empty(host.CashChequePrinting.Raise(refused.Id));
                Assert.False(StorageManager.Instance.TryGetBonusItemById(refused.Id).IsProcessed);
                Assert.Contains(host.Messages, m => m.StartsWith("Ошибка при начислении"));
            }
            // Only the first order's 60 is credited, once.
            Assert.Equal(60m, server.Balance(Card1));
        }

        [Fact]
        public void CardTrackGivesCardAndNameOrIsRefused()
        {
            PayInfo Parse(string track, string card) => (PayInfo)Call(typeof(GarraraPaymentProcessor), null, "GetPaymentInfoByTrack", track, card);

            // Layout: 6 characters, the 10-digit card, 6 characters, then a 26-character
            // SURNAME/NAME field.
            var info = Parse("B12345" + "7000000042" + "XXXXXX" + "IVANOV/PETR".PadRight(26) + "0000", null);
            Assert.Equal(("7000000042", "IVANOV", "PETR"), (info.Card, info.Surname, info.Name));
            // With no track, the given card number is returned as it stands.
            Assert.Equal("123", Parse(null, "123").Card);
            // A name without "/" or with a digit in it is refused.
            Assert.Throws<PaymentActionFailedException>(() => Parse("B12345" + "7000000042" + "XXXXXX" + "IVANOV PETR".PadRight(26), null));
            Assert.Throws<PaymentActionFailedException>(() => Parse("B12345" + "7000000042" + "XXXXXX" + "IVANOV/P6FTR".PadRight(26), null));
        }

        [Fact]
        public void CardMaskKeepsAnEvenNumberOfDigitsAtBothEnds()
        {
            // 10 digits keep 3 at each end; 16 keep 4; 4 keep 1; 3 or fewer are left unmasked.
            Assert.Equal("700****001", CardUtils.MaskCardTrack("7000000001"));
            Assert.Equal("1234********3456", CardUtils.MaskCardTrack("1234567890123456"));
            Assert.Equal("1**4", CardUtils.MaskCardTrack("1234"));
            Assert.Equal("123", CardUtils.MaskCardTrack("123"));
        }
    }
}
