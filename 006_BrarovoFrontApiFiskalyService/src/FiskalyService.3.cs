/*
 * Builds the cash-point closing request for the shift that is still open, from the transaction
 * JSON stored with that shift, and returns the shift's closing Guid, the request and a flag
 * telling whether the shift had any transactions. It reads the open shift and its first and last
 * transaction ids, then validates the configured client id and creates a request with empty lists.
 * Next it deserializes each stored transaction in Id order and folds their lines into business
 * cases per type and VAT id, cash totals, and two payment-type lists, a full one and a printable
 * one. Finally it drops printable entries that are not positive, sets the sign API version and
 * writes debug output.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Serialization;

namespace Brarovo.Front.Api.FiskalyService
{
    internal partial class FiskalyService : ICashRegister
    {
        /// <summary>
        /// Формирование объекта c DCashPointClosingsRequest 
        /// </summary>
        private (Guid, DCashPointClosingsRequest, bool) GetDCashPointClosingsRequest()
        {
            // The open shift is the first one whose Closed is unset. Its ClosingId must parse as a
            // Guid and is returned as the first tuple element, separate from the settings ClientId
            // that goes into the request.
            var shift = PluginHelpers.DBContent.Shifts.FirstOrDefault(s => s.Closed == null);
            var clientId = Guid.Parse(shift.ClosingId);

            // Both ids stay empty when the shift has no transactions, because First() throws on an
            // empty sequence and the empty catch swallows that; the head then carries empty export
            // ids.
            var firstTransactionId = string.Empty;
            var lastTransactionId = string.Empty;
            try
            {
                firstTransactionId = shift?.Transactions?.OrderBy(s => s.Id)?.First()?.Id.ToString() ?? string.Empty;
                lastTransactionId = shift?.Transactions?.OrderByDescending(s => s.Id)?.First()?.Id.ToString() ?? string.Empty;
            }
            catch { }
            // The configured client id is trimmed before parsing, and a value that is not a Guid
            // stops the build with a DeviceException before any transaction is read.
            if (!Guid.TryParse(fiskalySettings.ClientId.Value.Trim(), out var signUserGuid))
            {
                throw new DeviceException($"Invalid ClientId Guid '{fiskalySettings.ClientId.Value}'");
            }

            // The request starts with empty business cases, payment types and transactions, plus
            // exactly one EUR cash entry at zero. Later steps write to CashAmountsByCurrency[0],
            // so that entry must stay first. BusinessDate is the shift's opening time, or the
            // current UTC time if that is missing, formatted yyyy-MM-dd.
            var request = new DCashPointClosingsRequest()
            {
                CashPointClosingExportId = shift.Id,
                ClientId = signUserGuid,
                Head = new DHead()
                {
                    BusinessDate = (shift.Opened ?? DateTime.Now.ToUniversalTime()).ToString("yyyy-MM-dd"),
                    ExportCreationDate = DateTime.Now.ToUniversalTime().ToUnixTime(),
                    FirstTransactionExportId = firstTransactionId,
                    LastTransactionExportId = lastTransactionId,
                },
                CashStatement = new DCashStatement()
                {
                    BusinessCases = new List<DBusinessCase>(),
                    Payment = new DPayment()
                    {
                        CashAmountsByCurrency = new List<DCashAmountsByCurrency>() { new DCashAmountsByCurrency() { Amount = 0m, CurrencyCode = "EUR" } },
                        PaymentTypes = new List<DPaymentType>(),
                        PaymentTypesToPrint = new List<DPaymentType>(),
                    },
                },
                Transactions = new List<DTransaction>()
            };


            // The flag becomes true whenever the shift has at least one stored transaction, even
            // if the aggregation below ends up adding nothing to the cash statement.
            var isAnyTransaction = false;
            if (shift.Transactions.Any())
            {
                // Every stored transaction below is deserialized with a contract resolver built
                // with the argument 30; what that argument does lives in
                // StringTruncatingPropertyResolver.
                var settings = new JsonSerializerSettings
                {
                    ContractResolver = new StringTruncatingPropertyResolver(30)
                };

                // Transactions are taken in ascending Id order, matching the first and last export
                // ids put in the head. Each Text byte sequence is decoded as UTF-8 and
                // deserialized into a DTransaction, which is then appended to the request.
                foreach (var trans in shift.Transactions.OrderBy(o => o.Id).ToList())
                {
                    var item = System.Text.Encoding.UTF8.GetString(trans.Text.ToArray());
                    var dtrans = JsonConvert.DeserializeObject<DTransaction>(item, settings);
                    request.Transactions.Add(dtrans);
                }

                PluginHelpers.Debug(PluginContext.Log, request, fiskalySettings.DebugMode.Value);

                if (request.Transactions.Any())
                {
                    // FullAmount is the sum of each transaction's FullAmountInclVat, rounded once
                    // with banker's rounding. With two digits, 10.005 becomes 10.00 and 10.015
                    // becomes 10.02. CashAmount is reset to zero here and only grows in the Bar
                    // branch below.
                    request.CashStatement.Payment.FullAmount = decimal.Round(request.Transactions.Sum(s => s.Data.FullAmountInclVat), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                    request.CashStatement.Payment.CashAmount = decimal.Zero;

                    foreach (var transaction in request.Transactions.ToList())
                    {
                        if (transaction.Data.Lines.Any())
                        {
                            //DBusinessCase
                            foreach (var itemB in transaction.Data.Lines.Select(b => b.BusinessCase))
                            {


                                // TrinkgeldAG lines are merged into the TrinkgeldAN business case,
                                // so both tip types end up as a single entry of type TrinkgeldAN.
                                var itemLType = itemB.Type == EnumBusinessCasesType.TrinkgeldAG
                                      ? EnumBusinessCasesType.TrinkgeldAN
                                      : itemB.Type;
                                // There is one business case per type: the first line of a type
                                // creates it, and later lines of that type add into its VAT
                                // buckets.
                                var busCase = request.CashStatement.BusinessCases.FirstOrDefault(bc => bc.Type.Equals(itemLType));
                                if (busCase == null)
                                {

                                    var amounts = new List<DAmountsPerVatId>();
                                    itemB.AmountsPerVatIds.ForEach(itemQ =>
                                    {
                                        // The line's own VAT values are rewritten in place.
                                        // InclVat is rounded first, then ExclVat = InclVat / (1 +
                                        // rate/100), and Vat is InclVat minus that unrounded net;
                                        // each result is rounded. For example, with two digits and
                                        // 19%, an InclVat of 11.90 gives ExclVat 10.00 and Vat
                                        // 1.90. Rounding the copy again leaves the values
                                        // unchanged.
                                        itemQ.InclVat = decimal.Round(itemQ.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                                        itemQ.ExclVat = decimal.Round(itemQ.InclVat / (1 + (itemQ.TaxPercent / 100m)), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                                        itemQ.Vat = decimal.Round(itemQ.InclVat - (itemQ.InclVat / (1 + (itemQ.TaxPercent / 100m))), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                                        amounts.Add(new DAmountsPerVatId()
                                        {
                                            InclVat = decimal.Round(itemQ.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                                            ExclVat = decimal.Round(itemQ.ExclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                                            Vat = decimal.Round(itemQ.Vat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                                            VatDefinitionExportId = itemQ.VatDefinitionExportId,
                                            TaxPercent = itemQ.TaxPercent,
                                        });
                                    });
                                    request.CashStatement.BusinessCases.Add(new DBusinessCase()
                                    {
                                        Type = itemLType,
                                        AmountsPerVatIds = new List<DAmountsPerVatId>(amounts)
                                    });
                                }
                                else
                                {

                                    // The same recalculation is applied, then the values are
                                    // merged by VatDefinitionExportId. An id the case does not
                                    // hold yet adds a new bucket, and a known id adds the three
                                    // rounded values to the bucket it already has; TaxPercent is
                                    // taken from the first line seen for that id.
                                    foreach (var itemV in itemB.AmountsPerVatIds)
                                    {
                                        itemV.InclVat = decimal.Round(itemV.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                                        itemV.ExclVat = decimal.Round(itemV.InclVat / (1 + (itemV.TaxPercent / 100m)), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                                        itemV.Vat = decimal.Round(itemV.InclVat - (itemV.InclVat / (1 + (itemV.TaxPercent / 100m))), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);

                                        var vatG = busCase.AmountsPerVatIds.FirstOrDefault(vat => vat.VatDefinitionExportId.Equals(itemV.VatDefinitionExportId));
                                        if (vatG == null)
                                        {
                                            busCase.AmountsPerVatIds.Add(new DAmountsPerVatId()
                                            {
                                                ExclVat = decimal.Round(itemV.ExclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                                                InclVat = decimal.Round(itemV.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                                                Vat = decimal.Round(itemV.Vat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven),
                                                VatDefinitionExportId = itemV.VatDefinitionExportId,
                                                TaxPercent = itemV.TaxPercent
                                            });
                                        }
                                        else
                                        {
                                            vatG.ExclVat += decimal.Round(itemV.ExclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                                            vatG.InclVat += decimal.Round(itemV.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                                            vatG.Vat += decimal.Round(itemV.Vat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                                        }
                                    }
                                }


                            }
                        }
                        // Transactions with any Auszahlung or Einzahlung line are skipped for cash
                        // totals, VAT recalculation and payment types. Their business cases were
                        // already counted above.
                        if (!transaction.Data.Lines.Any(ln => ln.BusinessCase.Type.Equals(EnumBusinessCasesType.Auszahlung)
                                                    || ln.BusinessCase.Type.Equals(EnumBusinessCasesType.Einzahlung)))
                        {
                            // Only Bar payments feed the cash figures. CashAmountCount moves by
                            // the sign of the summed amount times the number of Bar entries: two
                            // Bar payments totalling -5.00 subtract 2, and a zero total adds
                            // nothing. The same sum goes to CashAmount and to the EUR entry.
                            var payments = transaction.Data.PaymentTypes.Where(pt => pt.Type == EnumPaymentTypes.Bar).ToList();
                            if (payments.Any())
                            {
                                var itemP = payments?.Sum(s => s.Amount) ?? 0;
                                request.CashStatement.Payment.CashAmount += itemP;
                                request.CashStatement.Payment.CashAmountCount += Math.Sign(itemP) * (payments?.Count() ?? 0);
                                request.CashStatement.Payment.CashAmountsByCurrency[0].Amount += itemP;
                            }

                            // The transaction's own per-VAT amounts get the same in-place
                            // recalculation as the business case buckets. They remain inside the
                            // transaction and are not summed into the cash statement.
                            transaction.Data.AmountsPerVatIds.ForEach(amPVat =>
                            {
                                amPVat.InclVat = decimal.Round(amPVat.InclVat, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                                amPVat.ExclVat = decimal.Round(amPVat.InclVat / (1 + (amPVat.TaxPercent / 100m)), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                                amPVat.Vat = decimal.Round(amPVat.InclVat - amPVat.InclVat / (1 + (amPVat.TaxPercent / 100m)), FiskalyService.DigitsAfterComma, MidpointRounding.ToEven);
                                amPVat.TaxPercent = amPVat.TaxPercent;
                            });

                            //PaymentTypes
                            transaction.Data.PaymentTypes.ForEach((payment) =>
                            {
                                // Each payment counts +1 in a Beleg transaction, -1 in a Gutschein
                                // or StornoGutschein transaction, and 0 for any other head type. A
                                // zero amount forces 0 whatever the type.
                                int paymentCount = 0;
                                if (transaction.Head.Type == EnumTransactionHeadsType.Beleg)
                                {
                                    paymentCount = 1;
                                }
                                else
                                if (transaction.Head.Type == EnumTransactionHeadsType.Gutschein ||
                                    transaction.Head.Type == EnumTransactionHeadsType.StornoGutschein
                                    )
                                {
                                    paymentCount = -1;
                                }
                                if (payment.Amount == 0m)
                                {
                                    paymentCount = 0;
                                }
                                // Entries are matched on the triple Type, Name and CurrencyCode,
                                // separately in PaymentTypes and in PaymentTypesToPrint. A new
                                // triple adds a copy of the payment, and a known one adds its
                                // amount, foreign amount and count.
                                var isPayment = request.CashStatement.Payment.PaymentTypes.FirstOrDefault(pt => pt.Type == payment.Type && pt.Name.Equals(payment.Name) && pt.CurrencyCode.Equals(payment.CurrencyCode));
                                var toPrint = request.CashStatement.Payment.PaymentTypesToPrint.FirstOrDefault(pt => pt.Type.Equals(payment.Type) && pt.Name.Equals(payment.Name) && pt.CurrencyCode.Equals(payment.CurrencyCode));
                                if (isPayment == null)
                                {
                                    request.CashStatement.Payment.PaymentTypes.Add(new DPaymentType()
                                    {
                                        Amount = payment.Amount,
                                        ForeignAmount = payment.ForeignAmount,
                                        CurrencyCode = payment.CurrencyCode,
                                        Name = payment.Name,
                                        Type = payment.Type,
                                        PaymentCount = paymentCount
                                    });
                                }
                                else
                                {
                                    isPayment.Amount += payment.Amount;
                                    isPayment.ForeignAmount = isPayment.ForeignAmount + payment.ForeignAmount;
                                    isPayment.PaymentCount += paymentCount;
                                }

                                // If the transaction's first line is Geldtransit, the payment
                                // still counts in PaymentTypes. However, return leaves the lambda
                                // for this payment only, skipping the printable list and
                                // PayToPrint2; ForEach then carries on with the next payment.
                                if (toPrint == null)
                                {
                                    if (transaction.Data?.Lines?.FirstOrDefault()?.BusinessCase.Type == EnumBusinessCasesType.Geldtransit)
                                    {
                                        return;
                                    }


                                    request.CashStatement.Payment.PaymentTypesToPrint.Add(new DPaymentType()
                                    {
                                        Amount = payment.Amount,
                                        ForeignAmount = payment.ForeignAmount,
                                        CurrencyCode = payment.CurrencyCode,
                                        Name = payment.Name,
                                        Type = payment.Type,
                                        PaymentCount = paymentCount
                                    });

                                }
                                else
                                {
                                    if (transaction.Data?.Lines?.FirstOrDefault()?.BusinessCase.Type == EnumBusinessCasesType.Geldtransit)
                                    {
                                        return;
                                    }
                                    toPrint.Amount += payment.Amount;
                                    toPrint.ForeignAmount = toPrint.ForeignAmount + payment.ForeignAmount;
                                    toPrint.PaymentCount += paymentCount;
                                }
                                // Bar payments that get this far are passed, together with their
                                // count, to PayToPrint2, which receives the request by reference.
                                if (payment.Type == EnumPaymentTypes.Bar)
                                {
                                    PayToPrint2(ref request, payment, paymentCount);
                                }
                            });

                        }
                    }
                }

                isAnyTransaction = true;
            }
            else
            {
                // With no transactions, the request keeps its empty lists and its zero EUR entry,
                // and the returned flag is false.
                PluginContext.Log.Warn($"Shift {shift.ClosingId} doesn't have any transactions. Skipped. ");
                isAnyTransaction = false;
            }

            //нули не показываем
            var zeos = request?.CashStatement?.Payment?.PaymentTypesToPrint?.Where(x => x.Amount <= 0m)?.ToList();
            // The filter removes entries of zero or below, so a payment type whose net total is
            // negative drops out of the printable list while staying in PaymentTypes.
            if (zeos != null && zeos != null && zeos.Any())
            {
                foreach (var z in zeos)
                {
                    request?.CashStatement?.Payment?.PaymentTypesToPrint.Remove(z);
                }
            }
            // SignApiVersion is set to 2 on every request, whether or not any transactions were
            // found.
            request.SignApiVersion = 2;

            // For both lists, each entry's name, type and count is passed to the debug logger
            // along with the DebugMode setting.
            foreach (var t in request?.CashStatement?.Payment?.PaymentTypes)
            {
                PluginHelpers.Debug(PluginContext.Log, $"{t.Name} ({t.Type}) : {t.PaymentCount}", fiskalySettings.DebugMode.Value);
            }

            foreach (var t in request?.CashStatement?.Payment?.PaymentTypesToPrint)
            {
                PluginHelpers.Debug(PluginContext.Log, $"{t.Name} ({t.Type}) : {t.PaymentCount}", fiskalySettings.DebugMode.Value);
            }

            // The tuple order is the closing Guid of the shift, the built request, and whether the
            // shift had any transactions.
            return (clientId, request, isAnyTransaction);
        }
    }
}
