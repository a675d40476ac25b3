/*
 * Turns cheque tasks and order contents into the line items, payment amounts and VAT amounts of a
 * Fiskaly transaction, and wraps the shared order, receipt and prepayment storage reached through
 * PluginHelpers.FiskalyOrdersStorage. The storage helpers only delegate, and some also write a
 * debug line when fiskalySettings.DebugMode is set. Each builder comes in overloads: one fed by
 * the cheque task's sales or payments, and one fed by the live IOrder. For refunds or returns, a
 * coef of -1 negates prices and sums, while quantities stay positive. VAT for order items is
 * resolved by RecoverTaxId, which borrows a TaxId from a cheque sale with the same percentage.
 */
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage;
using Brarovo.Front.Api.FiskalyService.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using Transaction = Fiskaly.Client.Models.Transaction;

namespace Brarovo.Front.Api.FiskalyService
{
    internal partial class FiskalyService
    {
        private bool IsOrderFinished(Guid iikoOrderId)
        {
            // Both flags must hold, and the && short-circuit means OrderFinished is not queried
            // for an order the storage never saw start.
            var orderFinished = PluginHelpers.FiskalyOrdersStorage.OrderStarted(iikoOrderId) &&
                PluginHelpers.FiskalyOrdersStorage.OrderFinished(iikoOrderId);
            PluginHelpers.Debug(PluginContext.Log, $"IsOrderFinished {iikoOrderId} result: {orderFinished}", fiskalySettings.DebugMode.Value);
            return orderFinished;
        }

        private bool IsReceiptFinished(Guid iikoOrderId)
        {
            // Same rule as IsOrderFinished: a receipt counts as finished only if it was also
            // recorded as started.
            var receiptFinished = PluginHelpers.FiskalyOrdersStorage.ReceiptStarted(iikoOrderId) &&
                PluginHelpers.FiskalyOrdersStorage.ReceiptFinished(iikoOrderId);
            PluginHelpers.Debug(PluginContext.Log, $"IsReceiptFinished {iikoOrderId} result: {receiptFinished}", fiskalySettings.DebugMode.Value);
            return receiptFinished;
        }

        private void RemoveFinishedOrders()
        {
            PluginHelpers.FiskalyOrdersStorage.RemoveFinishedOrders();
        }

        private void StorePrepayment(Guid iikoOrderId, Guid prepaymentId, List<Transaction.AmountPerPayment> paymentsList, List<Transaction.AmountPerVat> vatList)
        {
            PluginHelpers.Debug(PluginContext.Log, $"StorePrepayment {iikoOrderId} / {prepaymentId}.", fiskalySettings.DebugMode.Value);
            // The payment and VAT breakdowns are stored together under prepaymentId, so
            // GetStoredPrepayment can later return both as one tuple.
            PluginHelpers.FiskalyOrdersStorage.AddPrepayment(iikoOrderId, prepaymentId, paymentsList, vatList);
        }

        private List<Transaction.AmountPerPayment> GetStoredPrepayments(Guid iikoOrderId)
        {
            var prepayments = PluginHelpers.FiskalyOrdersStorage.GetPrepayments(iikoOrderId);
            // The log line enumerates the returned list, so the storage result is expected to be
            // non-null here.
            PluginHelpers.Debug(PluginContext.Log, $"GetPrepayments {iikoOrderId} / {prepayments.Count()}", fiskalySettings.DebugMode.Value);
            return prepayments;
        }

        private (List<Transaction.AmountPerPayment> PaymentList, List<Transaction.AmountPerVat> VatList) GetStoredPrepayment(Guid prepaymentId)
        {
            var prepaymentData = PluginHelpers.FiskalyOrdersStorage.GetPrepaymentData(prepaymentId);
            // Both lists of the returned tuple are counted for the log, so the storage is expected
            // to return non-null lists for this id.
            PluginHelpers.Debug(PluginContext.Log, $"GetPrepayments {prepaymentId} / PaymentData: {prepaymentData.PaymentList.Count()} / Vat: {prepaymentData.VatList.Count()}", fiskalySettings.DebugMode.Value);
            return prepaymentData;
        }

        private List<Transaction.AmountPerVat> GetStoredPrepaymentTaxes(Guid iikoOrderId)
        {
            return PluginHelpers.FiskalyOrdersStorage.GetPrepaymentTaxes(iikoOrderId);
        }

        private void SetReturnedStoredPrepayment(Guid prepaymentId)
        {
            PluginHelpers.FiskalyOrdersStorage.SetReturnOrderPrepayment(prepaymentId);
        }

        private void SetActiveStoredPrepayment(Guid prepaymentId, Guid newOrderId)
        {
            PluginHelpers.FiskalyOrdersStorage.SetActiveOrderPrepayment(prepaymentId, newOrderId);
        }

        private bool HaveStoredPrepayment(Guid prepaymentId)
        {
            return PluginHelpers.FiskalyOrdersStorage.HavePrepayment(prepaymentId);
        }

        /// <summary>
        /// These checks are keyed by a single prepayment id, whereas HaveActiveStoredPrepayments
        /// below is keyed by the order id.
        /// </summary>
        private bool HaveActiveStoredPrepayment(Guid prepaymentId)
        {
            return PluginHelpers.FiskalyOrdersStorage.HaveActivePrepayment(prepaymentId);
        }

        private bool HaveNonActiveStoredPrepayment(Guid prepaymentId)
        {
            return PluginHelpers.FiskalyOrdersStorage.HaveNonActivePrepayment(prepaymentId);
        }

        private bool HaveActiveStoredPrepayments(Guid iikoOrderId)
        {
            return PluginHelpers.FiskalyOrdersStorage.HaveActivePrepayments(iikoOrderId);
        }

        private void RemoveStoredPrepayment(Guid prepaymentId)
        {
            PluginHelpers.FiskalyOrdersStorage.RemovePrepayment(prepaymentId);
        }

        private void FinishStoredPrepayments(Guid iikoOrderId)
        {
            PluginHelpers.FiskalyOrdersStorage.SetFinishedOrderPrepayments(iikoOrderId);
        }

        private void RemoveFinishedPrepayments()
        {
            PluginHelpers.FiskalyOrdersStorage.RemoveNonActivePrepayments();
        }

        private List<Transaction.LineItem> PopulateLineItems(
            List<ChequeSale> sales,
            bool isReturn = false)
        {
            // Each sale gets a price rounded to 2 places and a quantity rounded to 3. If their
            // product does not give back the sale's Sum, the price is re-derived from Sum, and if
            // that still fails the line is collapsed to quantity 1 at the full Sum.
            List<Transaction.LineItem> lineItems = new List<Transaction.LineItem>();

            foreach (var sale in sales)
            {
                var price = decimal.Round(sale.Price ?? 0, 2, MidpointRounding.AwayFromZero);
                var amount = sale.Amount ?? 0;
                var qty = decimal.Round(amount, 3, MidpointRounding.AwayFromZero);
                // Example of a discount: Price 2.50, Amount 2, Sum 4.00 gives realSum 5.00, a
                // mismatch, so the price is recomputed below.
                var realSum = Math.Round(price * qty, 2, MidpointRounding.AwayFromZero);

                // A null Sum never compares equal to a decimal, so such a sale always takes this
                // branch and ends as quantity 1 at price 0.
                if (realSum != sale.Sum)
                {
                    PluginContext.Log.Info("ChequeSaleToLineItem AddItem Calculate Real Price");

                    // The division uses the unrounded amount. For the example above, 4.00 / 2 =
                    // 2.00, and 2.00 × 2 = 4.00, which matches, so price becomes 2.00. With Amount
                    // 0 the price falls to 0 instead of dividing.
                    var calculatedPrice = amount != 0 ? decimal.Round((sale.Sum ?? 0) / amount, 2, MidpointRounding.AwayFromZero) : 0;
                    var calculatedRealSum = Math.Round(calculatedPrice * qty, 2, MidpointRounding.AwayFromZero);

                    if (calculatedRealSum == sale.Sum)
                        price = calculatedPrice;
                    else
                    {
                        // Example: Sum 10.00, Amount 3 gives calculatedPrice 3.33 and 3.33 × 3 =
                        // 9.99, which does not match, so the line becomes 1 × 10.00 and the total
                        // stays exact.
                        qty = 1;
                        price = decimal.Round(sale.Sum ?? 0, 2, MidpointRounding.AwayFromZero);
                    }

                    PluginContext.Log.Info($"ChequeSaleToLineItem AddItem Calculated Price:{calculatedPrice}, Quantity:{qty}");
                }

                // Only the price is negated for returns; the quantity stays positive.
                var coef = isReturn ? -1 : 1;
                lineItems.Add(new Transaction.LineItem(sale.Name, qty, price * coef));
            }

            return lineItems;
        }

        private static IEnumerable<Guid> GetTareProducts()
        {
            // Takes the first product group whose name equals TareGroupName, ignoring case, and
            // returns its child product ids, or an empty sequence if no such group exists.
            var tareGroup = PluginContext.Operations.GetProductGroups().
                FirstOrDefault(pg => pg.Name.Equals(TareGroupName, StringComparison.InvariantCultureIgnoreCase));

            var tareProducts = tareGroup?.GetChildProducts().Select(p => p.Id) ?? Enumerable.Empty<Guid>();

            return tareProducts;
        }

        /// <summary>
        /// Populates line items normally or during fiscal refunds
        /// </summary>
        private List<Transaction.LineItem> PopulateLineItems(IOrder order, bool isRefund = false)
        {
            // The unit price is ResultSum / Amount, so quantity × price reproduces the item's
            // result sum. An Amount of 0 makes decimal division throw DivideByZeroException.
            List<Transaction.LineItem> lineItems = new List<Transaction.LineItem>();

            int coef = isRefund ? -1 : 1;
            foreach (var item in order.Items)
            {
                // Deleted order items are skipped entirely, together with their modifiers.
                if (item.Deleted) continue;

                if (item is IOrderProductItem product)
                {
                    lineItems.Add(new Transaction.LineItem(product.Product.Name, product.Amount, coef * (product.ResultSum / product.Amount)));
                    foreach (var modifier in product.AssignedModifiers)
                    {
                        lineItems.Add(new Transaction.LineItem(modifier.Product.Name, modifier.Amount, coef * (modifier.ResultSum / modifier.Amount)));
                    }
                    continue;
                }

                if (item is IOrderCompoundItem compound)
                {
                    var primary = compound.PrimaryComponent;
                    decimal finalAmount;
                    // When a secondary component exists, the compound's amount is split in half
                    // between the two components. Example: Amount 1 and primary ResultSum 6 give a
                    // line of 0.5 × 12.
                    if (compound.SecondaryComponent != null)
                        finalAmount = compound.Amount*0.5m;
                    else
                        finalAmount = compound.Amount;
                    // Lines are emitted in order: primary component, common modifiers, the
                    // primary's non-deleted modifiers, then the secondary component and its
                    // non-deleted modifiers.
                    lineItems.Add(new Transaction.LineItem(primary.Product.Name, finalAmount, coef * (primary.ResultSum / finalAmount)));
                    foreach (var modifier in compound.CommonModifiers)
                    {
                        lineItems.Add(new Transaction.LineItem(modifier.Product.Name, modifier.Amount, coef * (modifier.ResultSum / modifier.Amount)));
                    }

                    foreach (var modifier in primary.Modifiers.Where(modifierItem => !modifierItem.Deleted))
                    {
                        lineItems.Add(new Transaction.LineItem(modifier.Product.Name, modifier.Amount, coef * (modifier.ResultSum / modifier.Amount)));
                    }

                    if (compound.SecondaryComponent != null)
                    {
                        var secondary = compound.SecondaryComponent;
                        lineItems.Add(new Transaction.LineItem(secondary.Product.Name, finalAmount, coef * (secondary.ResultSum / finalAmount)));
                        foreach (var modifier in secondary.Modifiers.Where(modifierItem => !modifierItem.Deleted))
                        {
                            lineItems.Add(new Transaction.LineItem(modifier.Product.Name, modifier.Amount, coef * (modifier.ResultSum / modifier.Amount)));
                        }
                    }
                }
            }

            return lineItems;
        }

        private List<Transaction.LineItem> PopulateLineItems(List<OrderStateItem> sales)
        {
            List<Transaction.LineItem> lineItems = new List<Transaction.LineItem>();

            foreach (var sale in sales)
            {
                // Name, quantity and price are passed through as stored, with no rounding and no
                // refund sign.
                lineItems.Add(new Transaction.LineItem(sale.Name, sale.Quantity, sale.Price));
            }
            return lineItems;
        }

        private List<Transaction.AmountPerPayment> PopulatePaymentAmounts(ChequeTask chequeTask)
        {
            List<Transaction.AmountPerPayment> paymentList = new List<Transaction.AmountPerPayment>();

            int coef = chequeTask.IsRefund ? -1 : 1;

            // PaymentRegisterId is parsed as a Transaction.PaymentType name (a numeric string also
            // parses). Default non-cash payments, and ids that fail to parse, become NonCash.
            paymentList.AddRange(chequeTask.CardPayments.Select(cardPayment => new Transaction.AmountPerPayment(
                (cardPayment.IsDefaultNonCash || !Enum.TryParse(cardPayment.PaymentRegisterId, out Transaction.PaymentType paymentType)) ? Transaction.PaymentType.NonCash : paymentType,
                coef * cardPayment.Sum, cardPayment.Name)));

            // Change is whatever the tendered card and cash exceed ResultSum by. Example:
            // ResultSum 17.50, card 10, cash 20 gives change 12.50.
            decimal calculatedChange = chequeTask.CardPayments.Sum(payment => payment.Sum) + chequeTask.CashPayment - chequeTask.ResultSum;

            // The cash line records only the cash actually kept, 20 − 12.50 = 7.50 in the example.
            // It is omitted when that is 0 and is negative when the cards alone exceed ResultSum.
            if (chequeTask.CashPayment - calculatedChange != 0)
                paymentList.Add(new Transaction.AmountPerPayment(Transaction.PaymentType.Cash, coef * (chequeTask.CashPayment - calculatedChange), "Cash"));

            return paymentList;
        }

        private List<Transaction.AmountPerPayment> PopulatePaymentAmounts(ChequeTask chequeTask, IOrder order)
        {
            var coef = chequeTask.IsRefund ? -1 : 1;

            // Every order payment, prepaid ones included, becomes one entry, split only into Cash
            // and NonCash by the payment type's kind.
            var list = order.Payments.Select(payment => new Transaction.AmountPerPayment(
                    payment.Type.Kind == PaymentTypeKind.Cash ? Transaction.PaymentType.Cash : Transaction.PaymentType.NonCash,
                    coef * payment.Sum,
                    payment.Type.Name))
                .ToList();

            var change = coef * ChangeSum(order, chequeTask);

            // The change is appended as a negative cash entry, so the entries add up to the
            // cheque's ResultSum (its negation for refunds).
            if (change != 0)
                list.Add(new Transaction.AmountPerPayment(Transaction.PaymentType.Cash, -change, "Cash"));

            return list;
        }

        private static decimal ChangeSum(IOrder order, ChequeTask chequeTask)
        {
            // Change is the non-prepaid cash beyond what remains of ResultSum after non-cash
            // payments and prepaid cash. Example: ResultSum 30, non-cash 10, prepaid cash 5, cash
            // 20 gives 20 − (30 − 10 − 5) = 5. Non-cash prepayments are counted in nonCashSum.
            var cashSum = order.Payments.Where(p => !p.IsPrepay && p.Type.Kind == PaymentTypeKind.Cash).Sum(p => p.Sum);
            var nonCashSum = order.Payments.Where(p => p.Type.Kind != PaymentTypeKind.Cash).Sum(p => p.Sum);
            var afterPrepayCashSum = order.Payments.Where(p => p.IsPrepay && p.Type.Kind == PaymentTypeKind.Cash).Sum(p => p.Sum);
            return cashSum - (chequeTask.ResultSum - nonCashSum - afterPrepayCashSum);
        }

        private List<Transaction.AmountPerVat> PopulateVatAmounts(List<ChequeSale> sales, bool isRefund = false)
        {
            // Sales are grouped per VAT rate, so the result holds one entry per rate with signed
            // summed Sums; a null Sum counts as 0.
            Dictionary<Transaction.VatRate, decimal> dictionary = new Dictionary<Transaction.VatRate, decimal>();

            int coef = isRefund ? -1 : 1;
            foreach (var sale in sales)
            {
                Transaction.VatRate vatRate;

                // A non-blank TaxId wins. It is looked up in DefaultTaxItems and its percent is
                // mapped to a predefined rate. Single throws if zero or several entries match at
                // either step.
                if (!string.IsNullOrWhiteSpace(sale.TaxId))
                {
                    var taxPercent = DefaultTaxItems.Single(item => item.TaxId == sale.TaxId).TaxPercent;
                    vatRate = predefinedVatRates.Single(pair => pair.Value == taxPercent).Key;
                }
                else if (predefinedVatRates.ContainsValue(sale.Vat.GetValueOrDefault()))
                {
                    vatRate = predefinedVatRates.Single(pair => pair.Value == sale.Vat.GetValueOrDefault()).Key;
                }
                else
                {
                    PluginContext.Log.Error($"DoCheque unknown VAT: {sale.Vat}, TaxId: {sale.TaxId}");
                    // A percent with no predefined rate is logged and aborts the whole
                    // computation, so no partial VAT list is returned.
                    throw new Exception(string.Format(Language.ErrorUnknownVat, sale.Vat));
                }

                if (dictionary.ContainsKey(vatRate))
                {
                    dictionary[vatRate] += coef * sale.Sum.GetValueOrDefault();
                    continue;
                }

                dictionary.Add(vatRate, coef * sale.Sum.GetValueOrDefault());
            }

            List<Transaction.AmountPerVat> result = new List<Transaction.AmountPerVat>();
            result.AddRange(dictionary.Select(pair => new Transaction.AmountPerVat(pair.Key, pair.Value)));
            return result;
        }

        private List<Transaction.AmountPerVat> PopulateVatAmounts(IOrder order, ChequeTask chequeTask)
        {
            // Unlike the sales overload, this one adds one entry per item, component and modifier
            // without grouping, so the same rate can appear several times.
            List<Transaction.AmountPerVat> result = new List<Transaction.AmountPerVat>();
            int coef = chequeTask.IsRefund ? -1 : 1;

            foreach (var item in order.Items)
            {
                // The items visited and skipped match PopulateLineItems(IOrder), so each line item
                // has a VAT entry built from the same ResultSum.
                if (item.Deleted) continue;

                if (item is IOrderProductItem product)
                {
                    // The full ResultSum is used here, without the half-split of compound amounts,
                    // because sums rather than unit prices are needed.
                    result.Add(RecoverTaxId(chequeTask, product.TaxPercent, coef * product.ResultSum));
                    foreach (IOrderModifierItem modifier in product.AssignedModifiers)
                    {
                        result.Add(RecoverTaxId(chequeTask, modifier.TaxPercent, coef * modifier.ResultSum));
                    }
                    continue;
                }

                if (item is IOrderCompoundItem compound)
                {
                    var primary = compound.PrimaryComponent;
                    result.Add(RecoverTaxId(chequeTask, primary.TaxPercent, coef * primary.ResultSum));
                    foreach (var modifier in compound.CommonModifiers)
                    {
                        result.Add(RecoverTaxId(chequeTask, modifier.TaxPercent, coef * modifier.ResultSum));
                    }

                    foreach (var modifier in primary.Modifiers.Where(modifierItem => !modifierItem.Deleted))
                    {
                        result.Add(RecoverTaxId(chequeTask, modifier.TaxPercent, coef * modifier.ResultSum));
                    }

                    if (compound.SecondaryComponent != null)
                    {
                        var secondaryComponent = compound.SecondaryComponent;
                        result.Add(RecoverTaxId(chequeTask, secondaryComponent.TaxPercent, coef * secondaryComponent.ResultSum));
                        
                        foreach (var modifier in secondaryComponent.Modifiers.Where(modifierItem => !modifierItem.Deleted))
                        {
                            result.Add(RecoverTaxId(chequeTask, modifier.TaxPercent, coef * modifier.ResultSum));
                        }
                    }
                }
            }

            return result;
        }

        private Transaction.AmountPerVat RecoverTaxId(ChequeTask task, decimal? taxPercent, decimal sum)
        {
            string taxId = null;
            // The first cheque sale whose Vat equals the item's percent supplies the TaxId.
            // Nullable equality means a null taxPercent matches a sale with null Vat.
            if (task.Sales.Any(sale => sale.Vat == taxPercent))
                taxId = task.Sales.First(sale => sale.Vat == taxPercent).TaxId;

            Transaction.VatRate vatRate;
            // From here on the rate is resolved as in PopulateVatAmounts(sales): through the
            // borrowed TaxId, then through the raw percent, and otherwise it is logged and an
            // exception is thrown.
            if (!string.IsNullOrWhiteSpace(taxId))
            {
                var mappedTaxPercent = DefaultTaxItems.Single(item => item.TaxId == taxId).TaxPercent;
                vatRate = predefinedVatRates.Single(pair => pair.Value == mappedTaxPercent).Key;
            }
            else if (predefinedVatRates.ContainsValue(taxPercent.GetValueOrDefault()))
            {
                vatRate = predefinedVatRates.Single(pair => pair.Value == taxPercent.GetValueOrDefault()).Key;
            }
            else
            {
                PluginContext.Log.Error($"DoCheque unknown VAT: {taxPercent}, TaxId: {taxId}");
                throw new Exception(string.Format(Language.ErrorUnknownVat, taxPercent));
            }

            // The sum is passed through unchanged, so the caller's sign for refunds is kept.
            return new Transaction.AmountPerVat(vatRate, sum);
        }
    }
}
