/*
 * Builds the cash point closing export for the shift that is still open and implements the device
 * members this service exposes. GetDCashPointClosingsRequest reads the open shift's stored
 * transactions as UTF-8 JSON, in Id order. It then folds them into per-type business cases with
 * per-VAT totals, cash totals and two lists of payment-type totals, one of them for printing.
 * PayToPrint2 feeds that print list an extra entry for cash payments. Most IDevice members only
 * log or return empty results. OpenDrawer prints a bell-only document on the receipt printer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using RestSharp;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.FiskalyService.ShiftControl; // For Shifts

namespace Brarovo.Front.Api.FiskalyService
{
    partial class FiskalyService : ICashRegister
    {
        #region Implementation of ICashRegister


        // Сформировать DCashPointClosingsRequest
        (Guid, DCashPointClosingsRequest, bool) GetDCashPointClosingsRequest()
        {
            // The first shift with no Closed time is taken as the current one. There is no null
            // check before shift.ClosingId, so an open shift must exist when this is called.
            var shifts = PluginHelpers.DBContent.Shifts;
            var shift = shifts.FirstOrDefault(s => s.Closed == null);

            // Guid.Parse throws FormatException if ClosingId is not a valid GUID string, so the
            // stored closing id must already be in GUID form.
            var closingId = Guid.Parse(shift.ClosingId);

            // Both export ids stay empty strings when the shift has no transactions, because
            // First() throws on an empty sequence and the catch below swallows it.
            var firstTransactionExportId = string.Empty;
            var lastTransactionExportId = string.Empty;

            try
            {
                // The first and last ids are the lowest and highest transaction Id. They match the
                // Id order used when the transactions are added below.
                firstTransactionExportId = shift?.Transactions?.OrderBy(s => s.Id).First().Id.ToString() ?? string.Empty;
                lastTransactionExportId = shift?.Transactions?.OrderByDescending(s => s.Id).First().Id.ToString() ?? string.Empty;
            }
            catch { }
            // All lists start empty and exactly one EUR entry is placed in CashAmountsByCurrency.
            // The cash accumulation later writes to index 0, so that entry must stay first.
            var dCashPointClosingsRequest = new DCashPointClosingsRequest()
            {
                CashPointClosingExportId = shift.Id,
                ClientId = new Guid(cashRegisterSettings.ClientId.Value),
                Head = new DHead
                {
                    BusinessDate = (shift.Opened ?? DateTime.Now.ToUniversalTime()).ToString("yyyy-MM-dd"),
                    ExportCreationDate = DateTime.Now.ToUniversalTime().ToUnixTime(),
                    FirstTransactionExportId = firstTransactionExportId,
                    LastTransactionExportId = lastTransactionExportId,
                },
                CashStatement = new DCashStatement
                {
                    BusinessCases = [],
                    Payment = new DPayment
                    {
                        CashAmountsByCurrency =
                        [
                            new DCashAmountsByCurrency
                            {
                                // Starts at zero so the cash loop can add each transaction's cash
                                // sum with +=.
                                Amount = 0,
                                CurrencyCode = "EUR",
                            }
                        ],
                        PaymentTypes = [],
                        PaymentTypesToPrint = [],
                    }
                },
                Transactions = []
            };

            bool hasTransactions;
            if (shift.Transactions.Any())
            {
                // Every stored transaction body is deserialized with a contract resolver built
                // with the value 30.
                var jsonSerializerSettings = new JsonSerializerSettings { ContractResolver = new StringTruncatingPropertyResolver(30) };

                // Each stored record keeps its transaction as UTF-8 JSON bytes in Text; they are
                // decoded and deserialized into DTransaction in ascending Id order.
                foreach (var transactions in shift.Transactions.OrderBy(o => o.Id).ToList())
                {
                    var transactionDeserialize = JsonConvert.DeserializeObject<DTransaction>(Encoding.UTF8.GetString(transactions.Text.ToArray()), jsonSerializerSettings);
                    dCashPointClosingsRequest.Transactions.Add(transactionDeserialize);
                }

                if (dCashPointClosingsRequest.Transactions.Any())
                {
                    // FullAmount is the sum of every transaction's FullAmountInclVat, rounded with
                    // banker's rounding. With DigitsAfterComma of 2, a sum of 10.125 becomes 10.12
                    // and 10.135 becomes 10.14.
                    dCashPointClosingsRequest.CashStatement.Payment.FullAmount = decimal.Round(dCashPointClosingsRequest?.Transactions?.Sum(s => s.Data.FullAmountInclVat) ?? 0, DigitsAfterComma, MidpointRounding.ToEven);

                    // Reset before the loop so CashAmount holds only the sum of cash payments
                    // added below.
                    dCashPointClosingsRequest.CashStatement.Payment.CashAmount = 0;

                    foreach (var transaction in dCashPointClosingsRequest.Transactions)
                    {
                        // Business cases are aggregated for every transaction, including deposits
                        // and withdrawals. The cash and payment totals further down skip those.
                        if (transaction.Data.Lines.Any())
                        {
                            foreach (var item in transaction.Data.Lines.Select(b => b.BusinessCase))
                            {
                                var itemLType = item.Type;

                                // TrinkgeldAG lines are filed under TrinkgeldAN, so both kinds of
                                // tip end up in one business case.
                                if (itemLType == EnumBusinessCasesType.TrinkgeldAG)
                                    itemLType = EnumBusinessCasesType.TrinkgeldAN;

                                // The CashStatement keeps at most one business case per type; a
                                // match gets this line's VAT amounts merged in, otherwise a new
                                // case is created.
                                var businessCase = dCashPointClosingsRequest.CashStatement.BusinessCases.FirstOrDefault(bc => bc.Type.Equals(itemLType));
                                if (businessCase == null)
                                {
                                    var vat = new List<DAmountsPerVatId>();
                                    // The line's own VAT entries are overwritten in place. ExclVat
                                    // and Vat are recomputed from the rounded InclVat and
                                    // TaxPercent. With a decimal TaxPercent of 19, InclVat 11.90
                                    // gives ExclVat 11.90/1.19 = 10.00 and Vat 1.90.
                                    item.AmountsPerVatIds.ForEach(itemQ =>
                                    {
                                        itemQ.InclVat = decimal.Round(itemQ.InclVat, DigitsAfterComma, MidpointRounding.ToEven);
                                        itemQ.ExclVat = decimal.Round(itemQ.InclVat / (1 + itemQ.TaxPercent / 100), DigitsAfterComma, MidpointRounding.ToEven);
                                        itemQ.Vat = decimal.Round(itemQ.InclVat - itemQ.InclVat / (1 + itemQ.TaxPercent / 100), DigitsAfterComma, MidpointRounding.ToEven);

                                        vat.Add(new DAmountsPerVatId
                                        {
                                            InclVat = decimal.Round(itemQ.InclVat, DigitsAfterComma, MidpointRounding.ToEven),
                                            ExclVat = decimal.Round(itemQ.ExclVat, DigitsAfterComma, MidpointRounding.ToEven),
                                            Vat = decimal.Round(itemQ.Vat, DigitsAfterComma, MidpointRounding.ToEven),
                                            VatDefinitionExportId = itemQ.VatDefinitionExportId,
                                            TaxPercent = itemQ.TaxPercent
                                        });
                                    });

                                    // The new business case gets its own list, holding copies of
                                    // the line's recomputed VAT entries.
                                    dCashPointClosingsRequest.CashStatement.BusinessCases.Add(new DBusinessCase()
                                    {
                                        Type = itemLType,
                                        AmountsPerVatIds = new List<DAmountsPerVatId>(vat)
                                    });
                                }
                                else
                                {
                                    // For an existing business case, each VAT entry is matched by
                                    // VatDefinitionExportId. Unmatched rates are appended and
                                    // matched ones have their three amounts added.
                                    foreach (var itemV in item.AmountsPerVatIds)
                                    {
                                        itemV.InclVat = decimal.Round(itemV.InclVat, DigitsAfterComma, MidpointRounding.ToEven);
                                        itemV.ExclVat = decimal.Round(itemV.InclVat / (1 + itemV.TaxPercent / 100), DigitsAfterComma, MidpointRounding.ToEven);
                                        itemV.Vat = decimal.Round(itemV.InclVat - itemV.InclVat / (1 + itemV.TaxPercent / 100), DigitsAfterComma, MidpointRounding.ToEven);

                                        // The InclVat, ExclVat and Vat of this line were just
                                        // recomputed the same way as for new cases, so the running
                                        // totals use consistent figures.
                                        var vat = businessCase.AmountsPerVatIds.FirstOrDefault(vat => vat.VatDefinitionExportId.Equals(itemV.VatDefinitionExportId));
                                        if (vat == null)
                                            businessCase.AmountsPerVatIds.Add(new DAmountsPerVatId
                                            {
                                                ExclVat = decimal.Round(itemV.ExclVat, DigitsAfterComma, MidpointRounding.ToEven),
                                                InclVat = decimal.Round(itemV.InclVat, DigitsAfterComma, MidpointRounding.ToEven),
                                                Vat = decimal.Round(itemV.Vat, DigitsAfterComma, MidpointRounding.ToEven),
                                                VatDefinitionExportId = itemV.VatDefinitionExportId,
                                                TaxPercent = itemV.TaxPercent
                                            });
                                        else
                                        {
                                            vat.ExclVat += decimal.Round(itemV.ExclVat, DigitsAfterComma, MidpointRounding.ToEven);
                                            vat.InclVat += decimal.Round(itemV.InclVat, DigitsAfterComma, MidpointRounding.ToEven);
                                            vat.Vat += decimal.Round(itemV.Vat, DigitsAfterComma, MidpointRounding.ToEven);
                                        }
                                    }
                                }
                            }
                        }
                        // Transactions with any Auszahlung or Einzahlung line are left out of the
                        // cash totals, the transaction-level VAT recomputation and both
                        // payment-type lists.
                        if (!transaction.Data.Lines.Any(ln => ln.BusinessCase.Type.Equals(EnumBusinessCasesType.Auszahlung) || ln.BusinessCase.Type.Equals(EnumBusinessCasesType.Einzahlung)))
                        {
                            // Only payments of type Bar count toward CashAmount and the EUR entry
                            // in CashAmountsByCurrency.
                            var cashTypes = transaction.Data.PaymentTypes.Where(pt => pt.Type.Equals(EnumPaymentTypes.Bar));
                            if (cashTypes.Any())
                            {
                                var cashAmount = cashTypes?.Sum(s => s.Amount) ?? 0;
                                dCashPointClosingsRequest.CashStatement.Payment.CashAmount += cashAmount;
                                // The count moves by the number of cash payments, signed by their
                                // total. Two cash payments summing to -5.00 lower the count by 2,
                                // and a zero total leaves it unchanged.
                                dCashPointClosingsRequest.CashStatement.Payment.CashAmountCount += Math.Sign(cashAmount) * (cashTypes?.Count() ?? 0);

                                dCashPointClosingsRequest.CashStatement.Payment.CashAmountsByCurrency[0].Amount += cashAmount;
                            }

                            // The transaction's own per-VAT amounts are recomputed from InclVat
                            // with the same formula used for business cases. Only the deserialized
                            // transaction objects in the request change.
                            transaction.Data.AmountsPerVatIds.ForEach(amPVat =>
                            {
                                amPVat.InclVat = decimal.Round(amPVat.InclVat, DigitsAfterComma, MidpointRounding.ToEven);
                                amPVat.ExclVat = decimal.Round(amPVat.InclVat / (1 + amPVat.TaxPercent / 100), DigitsAfterComma, MidpointRounding.ToEven);
                                amPVat.Vat = decimal.Round(amPVat.InclVat - amPVat.InclVat / (1 + amPVat.TaxPercent / 100), DigitsAfterComma, MidpointRounding.ToEven);

                                amPVat.TaxPercent = amPVat.TaxPercent;
                            });

                            transaction.Data.PaymentTypes.ForEach(payment =>
                            {
                                // Payments of a Beleg transaction add one to the payment counts;
                                // payments of any other head type subtract one.
                                int expCount = transaction.Head.Type.Equals(EnumTransactionHeadsType.Beleg) ? 1 : -1;

                                // PaymentTypes holds one entry per Type, Name and CurrencyCode
                                // combination, summing Amount and ForeignAmount and netting
                                // PaymentCount.
                                var paymentType = dCashPointClosingsRequest.CashStatement.Payment.PaymentTypes.FirstOrDefault(pt => pt.Type.Equals(payment.Type) && pt.Name.Equals(payment.Name) && pt.CurrencyCode.Equals(payment.CurrencyCode));
                                if (paymentType == null)
                                {
                                    dCashPointClosingsRequest.CashStatement.Payment.PaymentTypes.Add(new DPaymentType
                                    {
                                        Amount = payment.Amount,
                                        ForeignAmount = payment.ForeignAmount,
                                        CurrencyCode = payment.CurrencyCode,
                                        Name = payment.Name,
                                        Type = payment.Type,
                                        PaymentCount = expCount
                                    });
                                }
                                else
                                {
                                    paymentType.Amount += payment.Amount;
                                    paymentType.ForeignAmount += payment.ForeignAmount;
                                    paymentType.PaymentCount += expCount;
                                }

                                // PaymentTypesToPrint uses the same key. A transaction whose first
                                // line is Geldtransit does not add to its named entry, but every
                                // cash payment goes into the PaymentBIKName entry in both
                                // branches.
                                var paymentTypeToPrint = dCashPointClosingsRequest.CashStatement.Payment.PaymentTypesToPrint.FirstOrDefault(pt => pt.Type.Equals(payment.Type) && pt.Name.Equals(payment.Name) && pt.CurrencyCode.Equals(payment.CurrencyCode));
                                if (paymentTypeToPrint == null)
                                {
                                    // Geldtransit is judged only by the first line of the
                                    // transaction, so later lines do not affect this choice.
                                    if (transaction?.Data?.Lines.FirstOrDefault()?.BusinessCase.Type != EnumBusinessCasesType.Geldtransit)
                                    {
                                        dCashPointClosingsRequest.CashStatement.Payment.PaymentTypesToPrint.Add(new DPaymentType
                                        {
                                            Amount = payment.Amount,
                                            ForeignAmount = payment.ForeignAmount,
                                            CurrencyCode = payment.CurrencyCode,
                                            Name = payment.Name,
                                            Type = payment.Type,
                                            PaymentCount = expCount
                                        });

                                        if (payment.Type == EnumPaymentTypes.Bar)
                                        {
                                            PayToPrint2(ref dCashPointClosingsRequest, payment, expCount);
                                        }
                                    }
                                    else
                                    {
                                        if (payment.Type == EnumPaymentTypes.Bar)
                                        {
                                            PayToPrint2(ref dCashPointClosingsRequest, payment, expCount);
                                        }
                                    }
                                }
                                else
                                {
                                    if (transaction?.Data?.Lines.FirstOrDefault()?.BusinessCase.Type != EnumBusinessCasesType.Geldtransit)
                                    {
                                        paymentTypeToPrint.Amount += payment.Amount;
                                        paymentTypeToPrint.ForeignAmount += payment.ForeignAmount;
                                        paymentTypeToPrint.PaymentCount += expCount;

                                        if (payment.Type == EnumPaymentTypes.Bar)
                                        {
                                            PayToPrint2(ref dCashPointClosingsRequest, payment, expCount);
                                        }
                                    }
                                    else
                                    {
                                        if (payment.Type == EnumPaymentTypes.Bar)
                                        {
                                            PayToPrint2(ref dCashPointClosingsRequest, payment, expCount);
                                        }
                                    }
                                }
                            });
                        }
                    }
                }

                // hasTransactions reflects whether the shift had stored transactions, not whether
                // any of them passed the cash and payment filters.
                hasTransactions = true;
            }
            else
            {
                // An empty shift still yields a request with empty lists and zero amounts; the
                // caller decides from the flag whether to use it.
                PluginContext.Log.Warn("Shift " + shift.ClosingId + " doesn't have any transactions. Skipped. ");

                hasTransactions = false;
            }

            // SignApiVersion is set on both paths, so every returned request carries version 2.
            dCashPointClosingsRequest.SignApiVersion = 2;
            return (closingId, dCashPointClosingsRequest, hasTransactions);
        }

        /// <summary>
        /// Keeps one print entry named PaymentBIKName per payment Type and CurrencyCode. The cash
        /// amounts and counts are added there regardless of the payment's own name.
        /// </summary>
        void PayToPrint2(ref DCashPointClosingsRequest dCashPointClosingsRequest, DPaymentType payment, int expCount)
        {
            var paymentTypeToPrint = dCashPointClosingsRequest.CashStatement.Payment.PaymentTypesToPrint.FirstOrDefault(pt => pt.Type.Equals(payment.Type) && pt.Name.Equals(PluginHelpers.PaymentBIKName) && pt.CurrencyCode.Equals(payment.CurrencyCode));
            // The first cash payment in a currency creates the entry with its own amounts and
            // count; later ones add to it.
            if (paymentTypeToPrint == null)
            {
                dCashPointClosingsRequest.CashStatement.Payment.PaymentTypesToPrint.Add(new DPaymentType
                {
                    Amount = payment.Amount,
                    ForeignAmount = payment.ForeignAmount,
                    CurrencyCode = payment.CurrencyCode,
                    Name = PluginHelpers.PaymentBIKName,
                    Type = payment.Type,
                    PaymentCount = expCount
                });
            }
            else
            {
                paymentTypeToPrint.Amount += payment.Amount;
                paymentTypeToPrint.ForeignAmount += payment.ForeignAmount;
                paymentTypeToPrint.PaymentCount += expCount;
            }
        }

        #endregion

        #region Implementation of IDevice

        public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task)
        {
            // Marking checks are answered with a default result; no device is contacted.
            return new CheckFfd12MarkingResult();
        }

        public bool IsDrawerOpened()
        {
            // The service has no drawer sensor, so it always reports the drawer as closed.
            return false;
        }

        public QueryInfoResult GetQueryInfo()
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. Get query info.", DeviceName, deviceId);
            // Reports an empty command list, so no direct IO commands are advertised.
            return new QueryInfoResult(new List<SupportedCommand>(), false);
        }

        public DirectIoResult DirectIo(CommandExecute execute)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. DirectIo.", DeviceName, deviceId);
            // Returns an empty document and an empty string without sending anything.
            return new DirectIoResult(new Document(), "");
        }

        public void DoCorrection(CorrectionTask task, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. Correction.", DeviceName, deviceId);
            // Corrections are not supported by this device; callers get NotSupportedException
            // after the call is logged.
            throw new NotSupportedException();
        }

        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            // Only logs; there is no customer display to drive.
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. CustomerDisplayIdle.", DeviceName, deviceId);
        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. CustomerDisplayText.", DeviceName, deviceId);
        }

        /// <summary>
        /// Opening the drawer is done through the receipt printer. When none is available the call
        /// returns without logging or raising an error.
        /// </summary>
        public void OpenDrawer(IUser user, IViewManager viewManager)
        {
            var receiptPrinter = PluginContext.Operations.TryGetReceiptChequePrinter(true);
            if (receiptPrinter == null)
                return;

            // The document contains only a doc element with an empty bell attribute and no
            // printable content.
            var dd = new XElement("doc", new XAttribute("bell", ""));
            var doc = new Brarovo.Front.Api.Data.Print.Document { Markup = dd };
            // Print returns a success flag. The drawer opening and the user's name are logged only
            // when it is true.
            var result = PluginContext.Operations.Print(receiptPrinter, doc, false);

            if (result)
                PluginContext.Log.InfoFormat(string.Format("Device: '{0} ({1})'. {2} open drawer.", DeviceName, deviceId, user.Name));
        }

        public void PrintText(string text)
        {
            // The text is only written to the log; nothing is sent to a printer.
            PluginContext.Log.InfoFormat("Device: '{0} ({1})' printed text {2}", DeviceName, deviceId, text);
        }

        #endregion
    }
}
