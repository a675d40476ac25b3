/*
 * Turns cheque and order data into fiscal transaction payloads and tracks each order's receipt or
 * order transaction in the shared FiskalyOrdersStorage. FinishReceipt and UpdateReceipt build a
 * RootTransaction and pass it to UpdateTransaction. Under lockObject, UpdateTransaction looks up
 * or creates the storage entry for the order, sends the payload through the uploader, and marks
 * the entry finished when the payload state is Finished. The status and prepayment methods pass
 * straight through to the same storage, some with debug logging. The helpers turn ChequeSale
 * lists, IOrder item trees or OrderStateItem lists into line items, payment amounts and VAT
 * amounts, using negative values for refunds and returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage;
using Brarovo.Front.Api.FiskalyService.OrdersStorage;
using static Brarovo.Front.Api.FiskalyService.Transaction;

using LineItem = Brarovo.Front.Api.FiskalyService.Transaction.LineItem;
using PaymentType = Brarovo.Front.Api.FiskalyService.Transaction.PaymentType;

using TransactionFinishedResult = Brarovo.Front.Api.FiskalyService.FiskalyUploader.TransactionFinishedResult;


namespace Brarovo.Front.Api.FiskalyService
{
    internal partial class FiskalyService : ICashRegister
    {
        #region Receipt methods

        /// <summary>
        /// Builds a closing receipt payload carrying both the payment and the VAT breakdown.
        /// Because its state is Finished, UpdateTransaction also marks the order's receipt entry
        /// finished after sending it.
        /// </summary>
        private TransactionFinishedResult FinishReceipt(Guid orderId, List<AmountPerPayment> paymentItems, List<AmountPerVat> vatItems, bool resultRequired)
        {
            PluginContext.Log.Info($"Finishing Fiskaly Receipt with orderId: {orderId}");

            // ClientId comes from the uploader's client data, so the uploader must already hold
            // client data before any receipt is sent.
            var transactionData =
                new RootTransaction {
                        ClientId = uploader.ClientData.Id,
                        State = TransactionState.Finished,
                        Transaction = new TransactionData {
                                StandartData = new StandardV1Data {
                                        Receipt = new V1Receipt {
                                                Type = ReceiptType.Receipt,
                                                AmountsPerPaymentType = paymentItems,
                                                AmountsPerVatRate = vatItems,
                                            },
                                    },
                            },
                    };
            // resultRequired picks the sync upload path; otherwise the returned result is null.
            return UpdateTransaction(transactionData, orderId, FiskalyTransactionType.Receipt, resultRequired);
        }

        /// <summary>
        /// Sends an intermediate Active update that carries only payment amounts, so the storage
        /// entry stays open for later updates or a FinishReceipt call.
        /// </summary>
        private TransactionFinishedResult UpdateReceipt(Guid orderId, List<AmountPerPayment> paymentItems, bool resultRequired = false)
        {
            PluginContext.Log.Info($"Updating Fiskaly Receipt with orderId: {orderId}");

            var transactionData =
                new RootTransaction {
                        ClientId = uploader.ClientData.Id,
                        // AmountsPerVatRate has to be null/empty in update call
                        State = TransactionState.Active,
                        Transaction = new TransactionData {
                                StandartData = new StandardV1Data {
                                        Receipt = new V1Receipt {
                                                Type = ReceiptType.Receipt,
                                                AmountsPerPaymentType = paymentItems,
                                                AmountsPerVatRate = new List<AmountPerVat>(),
                                            },
                                    },
                            },
                    };
            // An Active state never triggers the finish bookkeeping in UpdateTransaction.
            return UpdateTransaction(transactionData, orderId, FiskalyTransactionType.Receipt, resultRequired);
        }

        /// <summary>
        /// Shared path for receipt and order payloads: it resolves the fiscal id for the order,
        /// uploads the payload and records completion. It returns the uploader's result only when
        /// resultRequired is true and null otherwise.
        /// </summary>
        private TransactionFinishedResult UpdateTransaction(RootTransaction data, Guid braratroOrderId, FiskalyTransactionType type, bool resultRequired = false)
        {
            TransactionFinishedResult result = null;
            // The lock makes the check-then-start lookup below and the finish marking atomic, so
            // two concurrent calls for the same order cannot both create a new storage entry.
            lock (lockObject) {
                // For a Receipt type it reuses the stored receipt id when one exists and otherwise
                // starts a new receipt entry with argument 1. Every other type goes through the
                // matching order methods, so one order id can hold separate receipt and order
                // entries.
                var fiData = type == FiskalyTransactionType.Receipt
                                       ? (PluginHelpers.FiskalyOrdersStorage.ReceiptStarted(braratroOrderId)
                                                  ? PluginHelpers.FiskalyOrdersStorage.RetrieveReceiptId(braratroOrderId)
                                                  : PluginHelpers.FiskalyOrdersStorage.StartReceipt(braratroOrderId, 1).Id)
                                       : (PluginHelpers.FiskalyOrdersStorage.OrderStarted(braratroOrderId)
                                                  ? PluginHelpers.FiskalyOrdersStorage.RetrieveOrderId(braratroOrderId)
                                                  : PluginHelpers.FiskalyOrdersStorage.StartOrder(braratroOrderId, 1).Id)
                        ;

                // DebugMode is read with .Value, so it must be set before this runs.
                if (cashRegisterSettings.DebugMode.Value) {
                    PluginContext.Log.Info($"UpdateTransaction() Order id: {braratroOrderId} type: {type} fiskaly id: {fiData} results required: {resultRequired}");
                }

                // Only the sync call returns a TransactionFinishedResult; the other call's outcome
                // is not seen here.
                if (resultRequired) {
                    result = uploader.UpdateTransactionSync(fiData, data);
                } else {
                    uploader.UpdateTransaction(fiData, data);
                }
                // Completion is keyed off the payload's own state, so callers close a transaction
                // simply by sending State Finished. The entry is marked after the upload call
                // returns.
                if (data.State == TransactionState.Finished) {
                    if (type == FiskalyTransactionType.Receipt) {
                        PluginHelpers.FiskalyOrdersStorage.FinishReceiptTransaction(braratroOrderId);
                    } else {
                        PluginHelpers.FiskalyOrdersStorage.FinishOrderTransaction(braratroOrderId);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reports whether storage holds an order entry for this id and logs the result through the
        /// debug helper.
        /// </summary>
        private bool IsOrderStarted(Guid braratroOrderId)
        {
            var isStarted = PluginHelpers.FiskalyOrdersStorage.OrderStarted(braratroOrderId);

            PluginHelpers.Debug(
                PluginContext.Log, $"IsOrderStarted {braratroOrderId} result: {isStarted}");
            return isStarted;
        }

        /// <summary>
        /// Same check as IsOrderStarted, but for the receipt entry of the order.
        /// </summary>
        private bool IsReceiptStarted(Guid braratroOrderId)
        {
            var isStarted = PluginHelpers.FiskalyOrdersStorage.ReceiptStarted(braratroOrderId);

            PluginHelpers.Debug(
                PluginContext.Log, $"IsReceiptStarted {braratroOrderId} result: {isStarted}");
            return isStarted;
        }

        /// <summary>
        /// The &amp;&amp; short-circuit means OrderFinished is only asked about orders that storage
        /// knows as started. An unknown id gives false.
        /// </summary>
        private bool IsOrderFinished(Guid braratroOrderId)
        {
            var isFinished = PluginHelpers.FiskalyOrdersStorage.OrderStarted(braratroOrderId)
                             && PluginHelpers.FiskalyOrdersStorage.OrderFinished(braratroOrderId);

            PluginHelpers.Debug(PluginContext.Log, $"IsOrderFinished {braratroOrderId} result: {isFinished}");
            return isFinished;
        }

        /// <summary>
        /// Receipt counterpart of IsOrderFinished, with the same short-circuit on ReceiptStarted.
        /// </summary>
        private bool IsReceiptFinished(Guid braratroOrderId)
        {
            var isFinished = PluginHelpers.FiskalyOrdersStorage.ReceiptStarted(braratroOrderId)
                             && PluginHelpers.FiskalyOrdersStorage.ReceiptFinished(braratroOrderId);

            PluginHelpers.Debug(PluginContext.Log, $"IsReceiptFinished {braratroOrderId} result: {isFinished}");
            return isFinished;
        }

        /// <summary>
        /// Delegates cleanup of finished entries to the storage.
        /// </summary>
        private void RemoveFinishedOrders()
        {
            PluginHelpers.FiskalyOrdersStorage.RemoveFinishedOrders();
        }
        #endregion
        #region Prepayment methods

        /// <summary>
        /// Records a prepayment's payment and VAT breakdown under both the order id and its own
        /// prepayment id, so it can later be read per order or per prepayment.
        /// </summary>
        private void StorePrepayment(Guid braratroOrderId, Guid prepaymentId, List<AmountPerPayment> paymentsList, List<AmountPerVat> vatList)
        {
            PluginHelpers.Debug(PluginContext.Log, $"StorePrepayment {braratroOrderId} / {prepaymentId}.");
            PluginHelpers.FiskalyOrdersStorage.AddPrepayment(braratroOrderId, prepaymentId, paymentsList, vatList);
        }

        /// <summary>
        /// Returns the payment amounts stored for all prepayments of the order; the count is logged
        /// for debugging.
        /// </summary>
        private List<AmountPerPayment> GetStoredPrepayments(Guid braratroOrderId)
        {
            var result = PluginHelpers.FiskalyOrdersStorage.GetPrepayments(braratroOrderId);
            PluginHelpers.Debug(PluginContext.Log, $"GetPrepayments {braratroOrderId} / {result.Count()}");
            return result;
        }

        /// <summary>
        /// Looks up a single prepayment by its own id and returns its payment and VAT lists as a
        /// tuple. The debug line counts both lists, so both must be non-null.
        /// </summary>
        private (List<AmountPerPayment> paymentData, List<AmountPerVat> vatData) GetStoredPrepayment(Guid prepaymentId)
        {
            var result = PluginHelpers.FiskalyOrdersStorage.GetPrepaymentData(prepaymentId);
            PluginHelpers.Debug(
                PluginContext.Log,
                $"GetPrepayments {prepaymentId} / PaymentData: {result.paymentData.Count()} / Vat: {result.vatData.Count()}");
            return result;
        }

        /// <summary>
        /// Returns the VAT amounts of the order's stored prepayments, straight from storage.
        /// </summary>
        private List<AmountPerVat> GetStoredPrepaymentTaxes(Guid braratroOrderId)
        {
            return PluginHelpers.FiskalyOrdersStorage.GetPrepaymentTaxes(braratroOrderId);
        }

        /// <summary>
        /// Hands the prepayment to the storage's return handling.
        /// </summary>
        private void SetReturnedStoredPrepayment(Guid prepaymentId)
        {
            PluginHelpers.FiskalyOrdersStorage.SetReturnOrderPrepayment(prepaymentId);
        }

        /// <summary>
        /// Calls the storage's activate method with a new order id, so a prepayment can be linked
        /// to a different order than the one it was stored under.
        /// </summary>
        private void SetActiveStoredPrepayment(Guid prepaymentId, Guid newOrderId)
        {
            PluginHelpers.FiskalyOrdersStorage.SetActiveOrderPrepayment(prepaymentId, newOrderId);
        }

        /// <summary>
        /// True if storage has any record for this prepayment id, whatever its state.
        /// </summary>
        private bool HaveStoredPrepayment(Guid prepaymentId)
        {
            return PluginHelpers.FiskalyOrdersStorage.HavePrepayment(prepaymentId);
        }

        private bool HaveActiveStoredPrepayment(Guid prepaymentId)
        {
            return PluginHelpers.FiskalyOrdersStorage.HaveActivePrepayment(prepaymentId);
        }

        private bool HaveNonActiveStoredPrepayment(Guid prepaymentId)
        {
            return PluginHelpers.FiskalyOrdersStorage.HaveNonActivePrepayment(prepaymentId);
        }

        /// <summary>
        /// Unlike the single-id checks above, this one is keyed by order id and asks about any
        /// active prepayment of that order.
        /// </summary>
        private bool HaveActiveStoredPrepayments(Guid braratroOrderId)
        {
            return PluginHelpers.FiskalyOrdersStorage.HaveActivePrepayments(braratroOrderId);
        }

        private void RemoveStoredPrepayment(Guid prepaymentId)
        {
            PluginHelpers.FiskalyOrdersStorage.RemovePrepayment(prepaymentId);
        }

        /// <summary>
        /// Marks every prepayment of the order as finished in storage; RemoveFinishedPrepayments
        /// can later clean them up.
        /// </summary>
        private void FinishStoredPrepayments(Guid braratroOrderId)
        {
            PluginHelpers.FiskalyOrdersStorage.SetFinishedOrderPrepayments(braratroOrderId);
        }

        /// <summary>
        /// Calls the storage's RemoveNonActivePrepayments.
        /// </summary>
        private void RemoveFinishedPrepayments()
        {
            PluginHelpers.FiskalyOrdersStorage.RemoveNonActivePrepayments();
        }
        #endregion
        #region Receipt helpers
        /// <summary>
        /// Converts cheque sales into line items whose rounded price times quantity matches the
        /// sale's Sum where possible. isReturn negates only the price, so quantity stays positive.
        /// </summary>
        private List<LineItem> PopulateLineItems(List<ChequeSale> sales, bool isReturn = false)
        {
            var result = new List<LineItem>();

            foreach (var sale in sales) {
                // Price is rounded to 2 decimals and quantity to 3, both away from zero. A null
                // value counts as 0.
                var realPrice = Math.Round(sale.Price ?? 0, 2, MidpointRounding.AwayFromZero);
                var realQuantity = Math.Round(sale.Amount ?? 0, 3, MidpointRounding.AwayFromZero);
                // Example: Price 2.499, Amount 2, Sum 4.98 gives realPrice 2.50 and calcSum 5.00,
                // which differs from Sum, so the block below recalculates.
                var calcSum = Math.Round(realPrice * realQuantity, 2, MidpointRounding.AwayFromZero);

                // в случае, если речь идет не о скидке, то может быть такая
                // ситуация, что sale.Price и sale.Amount округляются неверно
                if (calcSum != sale.Sum) {
                    PluginContext.Log.Info("ChequeSaleToLineItem AddItem Calculate Real Price");
                    // The price is derived from Sum / Amount; a zero or null Amount gives price 0
                    // rather than dividing. Continuing the example, 4.98 / 2 = 2.49 and 2.49 * 2 =
                    // 4.98 matches, so price 2.49 with quantity 2 is kept.
                    var calculatedPrice = (sale.Amount ?? 0) != 0 ? Math.Round((sale.Sum ?? 0) / (sale.Amount ?? 0), 2, MidpointRounding.AwayFromZero) : 0;
                    var calculatedSum = Math.Round(calculatedPrice * realQuantity, 2, MidpointRounding.AwayFromZero);
                    // When no 2-decimal unit price reproduces Sum, the whole sum becomes one unit.
                    // Example: Sum 1.00, Amount 3 gives 0.33 * 3 = 0.99, so the item is sent as
                    // quantity 1 at price 1.00.
                    if (calculatedSum != sale.Sum) {
                        realQuantity = Decimal.One;
                        realPrice = Math.Round(sale.Sum ?? 0, 2, MidpointRounding.AwayFromZero);
                    } else {
                        realPrice = calculatedPrice;
                    }
                    PluginContext.Log.Info(
                        $"ChequeSaleToLineItem AddItem Calculated Price:{calculatedPrice}, Quantity:{realQuantity}");
                }

                result.Add(new LineItem(sale.Name, realQuantity, isReturn ? - realPrice : realPrice));
            }

            return result;
        }

        /// <summary>
        /// Walks the order's item tree and emits one line item per product, compound component and
        /// modifier. The unit price is ResultSum / Amount, so a zero amount would throw
        /// DivideByZeroException. Items that are neither product nor compound are skipped.
        /// </summary>
        private List<LineItem> PopulateLineItems(IOrder order, bool isRefund = false)
        {
            var result = new List<LineItem>();
            // For refunds only the unit price is negated, so amounts stay as in the order.
            var coef = isRefund ? -1 : 1;

            foreach (var item in order.Items) {
                if (item.Deleted) {
                    continue;
                }

                var productItem = item as IOrderProductItem;
                if (productItem != null) {
                    // The unit price is taken from ResultSum, the item's final sum, and the
                    // product's assigned modifiers follow it as separate lines.
                    result.Add(new LineItem(productItem.Product.Name, productItem.Amount, coef * (productItem.ResultSum / productItem.Amount)));

                    foreach (var modifier in productItem.AssignedModifiers) {
                        result.Add(new LineItem(modifier.Product.Name, modifier.Amount, coef * (modifier.ResultSum / modifier.Amount)));
                    }

                    continue;
                }
                var compoundItem = item as IOrderCompoundItem;
                if (compoundItem != null) {
                    var primaryComponent = compoundItem.PrimaryComponent;
                    // A compound item with a secondary component is split into two halves.
                    // Example: Amount 2 gives each component quantity 1, so a primary ResultSum of
                    // 6 becomes a unit price of 6. Without a secondary component the full amount
                    // is used.
                    var productAmount = compoundItem.SecondaryComponent != null ? compoundItem.Amount * 0.5m : compoundItem.Amount;
                    result.Add(new LineItem(primaryComponent.Product.Name, productAmount, coef * (primaryComponent.ResultSum / productAmount)));
                    // Common modifiers use their own amount, not the halved productAmount.
                    foreach (var modifier in compoundItem.CommonModifiers) {
                        result.Add(new LineItem(modifier.Product.Name, modifier.Amount, coef * (modifier.ResultSum / modifier.Amount)));
                    }
                    // Component modifiers are filtered on Deleted here, as whole items are at the
                    // top of the loop.
                    foreach (var modifier in primaryComponent.Modifiers.Where(
                                    modifierItem => !modifierItem.Deleted)) {
                        result.Add(new LineItem(modifier.Product.Name, modifier.Amount, coef * (modifier.ResultSum / modifier.Amount)));
                    }

                    if (compoundItem.SecondaryComponent != null) {
                        var secondaryComponent = compoundItem.SecondaryComponent;
                        // The secondary component shares the halved productAmount with the primary
                        // one.
                        result.Add(new LineItem(secondaryComponent.Product.Name, productAmount, coef * (secondaryComponent.ResultSum / productAmount)));
                        foreach (var modifier in secondaryComponent.Modifiers.Where(
                                        modifierItem => !modifierItem.Deleted)) {
                            result.Add(new LineItem(modifier.Product.Name, modifier.Amount, coef * (modifier.ResultSum / modifier.Amount)));

                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies order state items one-to-one into line items, with no rounding, sign change or
        /// filtering.
        /// </summary>
        private List<LineItem> PopulateLineItems(List<OrderStateItem> sales)
        {
            var result = new List<LineItem>();

            foreach (var sale in sales) {
                result.Add(new LineItem(sale.Name, sale.Quantity, sale.Price));
            }

            return result;
        }

        /// <summary>
        /// Builds payment amounts from a cheque task: one entry per card payment plus a net cash
        /// entry. Refunds negate every amount.
        /// </summary>
        private List<AmountPerPayment> PopulatePaymentAmounts(ChequeTask chequeTask)
        {
            var result = new List<AmountPerPayment>();
            var coef = chequeTask.IsRefund ? -1 : 1;

            result.AddRange(
                chequeTask.CardPayments.Select(
                    cardPayment => {
                        PaymentType paymentType;

                        // The payment is mapped to NonCash when it is the default non-cash payment
                        // or when its PaymentRegisterId does not parse as a PaymentType; otherwise
                        // the parsed type is used.
                        return new AmountPerPayment(
                            cardPayment.IsDefaultNonCash
                            || !Enum.TryParse(cardPayment.PaymentRegisterId, out paymentType)
                                           ? PaymentType.NonCash
                                           : paymentType,
                            coef * cardPayment.Sum,
                            cardPayment.Name);
                    }));

            // Change is the overpayment: card sum + cash - ResultSum. Example: card 10, cash 20,
            // ResultSum 25 gives change 5, so cash is recorded as 20 - 5 = 15.
            var cashChange = chequeTask.CardPayments.Sum(payment => payment.Sum) + chequeTask.CashPayment
                             - chequeTask.ResultSum;

            // When the net cash is zero, no Cash entry is added, for example on a card-only
            // cheque.
            if (chequeTask.CashPayment - cashChange != Decimal.Zero) {
                result.Add(
                    new AmountPerPayment(
                        PaymentType.Cash, coef * (chequeTask.CashPayment - cashChange), "Cash"));
            }

            return result;
        }

        /// <summary>
        /// Builds payment amounts from the order's payments instead of the cheque's card list, with
        /// Cash or NonCash taken from the payment type kind.
        /// </summary>
        private List<AmountPerPayment> PopulatePaymentAmounts(ChequeTask chequeTask, IOrder order)
        {
            var result = new List<AmountPerPayment>();
            var coef = chequeTask.IsRefund
                               ? -1
                               : 1;

            result.AddRange(
                order.Payments.Select(
                    payment => {
                        // Every payment is listed, prepayments included, and named after its
                        // payment type.
                        return new AmountPerPayment(
                            payment.Type.Kind == PaymentTypeKind.Cash
                                           ? PaymentType.Cash
                                           : PaymentType.NonCash,
                            coef * payment.Sum,
                            payment.Type.Name);
                    }));

            // Change is measured on non-prepay payments only. Example: cash 50 against ResultSum
            // 45 gives change 5. For a refund coef makes it -5, matching the negated entries.
            var cashChange
                = coef * (order.Payments.Where(item => !item.IsPrepay).Sum(item => item.Sum) - chequeTask.ResultSum)
                  ;

            // The change is added back as a negative Cash entry. In the example this gives 50 - 5
            // = 45, or -50 + 5 = -45 for a refund, so the totals net to ResultSum.
            if (cashChange != Decimal.Zero) {
                result.Add(
                    new AmountPerPayment(
                        PaymentType.Cash, -cashChange, "Cash"));
            }

            return result;
        }

        /// <summary>
        /// Groups cheque sale sums by VAT rate key, adding up sales that share a rate, and negates
        /// them for refunds.
        /// </summary>
        private List<AmountPerVat> PopulateVatAmounts(List<ChequeSale> sales, bool isRefund = false)
        {
            var vatDictionary = new Dictionary<VatRate, decimal>();
            var coef = isRefund
                               ? -1
                               : 1;

            foreach (var sale in sales) {
                VatRate finalKey;
                // A non-blank TaxId wins: it must match exactly one default tax item, and that
                // item's percent must match exactly one predefined rate, or Single throws.
                if (!string.IsNullOrWhiteSpace(sale.TaxId)) {
                    var tax = DefaultTaxItems.Single(item => item.TaxId == sale.TaxId);
                    var keyValue = predefinedVatRates.Single(pair => pair.Value == tax.TaxPercent);
                    finalKey = keyValue.Key;
                }
                else if (predefinedVatRates.ContainsValue(sale.Vat ?? 0)) {
                    var keyValue = predefinedVatRates.Single(pair => pair.Value == (sale.Vat ?? 0));
                    finalKey = keyValue.Key;
                }
                else {
                    PluginContext.Log.Error($"DoCheque unknown VAT: {sale.Vat}, TaxId: {sale.TaxId}");
                    // Any sale with an unresolvable rate aborts the whole conversion, so no
                    // partial VAT list is returned.
                    throw new Exception(string.Format(Resources.Language.ErrorUnknownVat, sale.Vat));
                }

                if (vatDictionary.ContainsKey(finalKey)) {
                    // Null sums add 0, so a sale without a Sum still creates its rate key.
                    vatDictionary[finalKey] += coef * (sale.Sum ?? 0);
                } else {
                    vatDictionary.Add(finalKey, coef * (sale.Sum ?? 0));
                }
            }

            // The output has one AmountPerVat per distinct rate, in the dictionary's enumeration
            // order.
            var result = new List<AmountPerVat>();
            result.AddRange(
                vatDictionary.Select(
                    pair =>new AmountPerVat(pair.Key, pair.Value)));
            return result;
        }

        /// <summary>
        /// Walks the same item tree as PopulateLineItems(IOrder) and passes each part's TaxPercent
        /// and signed ResultSum to RecoverTaxId. There is one entry per part, with no grouping, so
        /// the same rate can appear several times.
        /// </summary>
        private List<AmountPerVat> PopulateVatAmounts(IOrder order, ChequeTask chequeTask)
        {
            var result = new List<AmountPerVat>();
            var coef = chequeTask.IsRefund ? -1 : 1;

            foreach (var item in order.Items) {
                if (item.Deleted) {
                    continue;
                }

                var productItem = item as IOrderProductItem;
                if (productItem != null) {
                    result.Add(RecoverTaxId(chequeTask, productItem.TaxPercent, coef * productItem.ResultSum));

                    foreach (var modifier in productItem.AssignedModifiers) {
                        result.Add(RecoverTaxId(chequeTask, modifier.TaxPercent, coef * modifier.ResultSum));
                    }

                    continue;
                }
                var compoundItem = item as IOrderCompoundItem;
                if (compoundItem != null) {
                    var primaryComponent = compoundItem.PrimaryComponent;
                    // Full component sums are used here; the halving done for line item quantities
                    // does not affect VAT amounts.
                    result.Add(RecoverTaxId(chequeTask, primaryComponent.TaxPercent, coef * primaryComponent.ResultSum));
                    foreach (var modifier in compoundItem.CommonModifiers) {
                        result.Add(RecoverTaxId(chequeTask, modifier.TaxPercent, coef * modifier.ResultSum));
                    }
                    foreach (var modifier in primaryComponent.Modifiers.Where(
                                    modifierItem => !modifierItem.Deleted)) {
                        result.Add(RecoverTaxId(chequeTask, modifier.TaxPercent, coef * modifier.ResultSum));
                    }

                    if (compoundItem.SecondaryComponent != null) {
                        var secondaryComponent = compoundItem.SecondaryComponent;
                        // The secondary component and its non-deleted modifiers are added only
                        // when present, as in the line item walk.
                        result.Add(RecoverTaxId(chequeTask, secondaryComponent.TaxPercent, coef * secondaryComponent.ResultSum));
                        foreach (var modifier in secondaryComponent.Modifiers.Where(
                                        modifierItem => !modifierItem.Deleted)) {
                            result.Add(RecoverTaxId(chequeTask, modifier.TaxPercent, coef * modifier.ResultSum));
                        }
                    }
                }
            }
            return result;
        }
        #endregion
    }
}
