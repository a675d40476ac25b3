/*
 * Merges payment totals into the print list of a cash point closing, answers most device commands
 * with empty results or log lines only, opens the drawer by sending a bell document to the receipt
 * printer, and lays out two-column text for printing. PayToPrint2 changes the closing request in
 * place and groups amounts by payment type and currency. GetTablePairElements uses SplitByLength
 * to cut each column into chunks of half the font width, then builds one element per row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.FiskalyService
{
    internal partial class FiskalyService : ICashRegister
    {
        #region [ ICashRegister ]
        /// <summary>
        /// Looks for an existing print entry with the same type and currency that is named
        /// PluginHelpers.PaymentBIKName. If there is none it adds a new one, otherwise it adds to
        /// the old one. Every new entry gets PaymentBIKName as its name rather than payment.Name,
        /// so repeated calls for the same type and currency end up on one line.
        /// </summary>
        private void PayToPrint2(ref DCashPointClosingsRequest dCashPointClosings, DPaymentType payment, int expCount)
        {
            var p = dCashPointClosings.CashStatement.Payment.PaymentTypesToPrint.FirstOrDefault(pt => pt.Type.Equals(payment.Type) &&
                    pt.Name.Equals(PluginHelpers.PaymentBIKName) &&
                    pt.CurrencyCode.Equals(payment.CurrencyCode));
            if (p == null)
            {
                dCashPointClosings.CashStatement.Payment.PaymentTypesToPrint.Add(new DPaymentType()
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
                // Example: an entry with Amount 100 and PaymentCount 2, given a payment of 50 and
                // expCount 1, becomes Amount 150 and PaymentCount 3.
                p.Amount += payment.Amount;
                p.ForeignAmount += payment.ForeignAmount;
                p.PaymentCount += expCount;
            }
        }

        public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task)
        {
            // Returns a default result without looking at the task.
            return new CheckFfd12MarkingResult();
        }

        public bool IsDrawerOpened()
        {
            return false;
        }

        public QueryInfoResult GetQueryInfo()
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. Get query info.", DeviceName, deviceId);
            return new QueryInfoResult(new List<SupportedCommand>(), false);
        }

        public DirectIoResult DirectIo(DirectIoTask execute, IUser user)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. DirectIo.", DeviceName, deviceId);
            return new DirectIoResult(new Document(), string.Empty);
        }

        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. CustomerDisplayIdle.", DeviceName, deviceId);
        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. CustomerDisplayText.", DeviceName, deviceId);
        }

        public void OpenDrawer(IUser user, IViewManager viewManager)
        {
            var receiptChequePrinter = PluginContext.Operations.TryGetReceiptChequePrinter(true);
            if (receiptChequePrinter != null)
            {
                // The markup is a single doc element with an empty bell attribute. If no printer
                // is found, or Print returns false, nothing is logged.
                var doc = new XElement("doc", new XAttribute("bell", string.Empty));
                Data.Print.Document document = new Data.Print.Document { Markup = doc };
                if (PluginContext.Operations.Print(receiptChequePrinter, document, false))
                {
                    PluginContext.Log.InfoFormat(string.Format("Device: '{0} ({1})'. {2} open drawer.", DeviceName, deviceId, user.Name));
                }
            }
        }

        public CashRegisterResult PrintText(PrintTextTask printTextTask, IUser user)
        {
            // Only logs the markup text and returns the current register data. It sends nothing to
            // any printer.
            PluginContext.Log.InfoFormat("Device: '{0} ({1})' printed text {2}", DeviceName, deviceId, printTextTask.Document.Markup.Value);
            return GetCashRegisterData();
        }
        #endregion
        #region [ Private methods ]
        private static IEnumerable<XElement> GetTablePairElements(string left, string right, int fontWidth)
        {
            // Две колонки с разным содержимым могут не соответствовать по количеству строк
            // Что бы этого избежать нужно объединит их разделив на строки длинной фонт деревайса / 2
            var leftPart = SplitByLength(left, fontWidth / 2).ToArray();
            var rightPart = SplitByLength(right, fontWidth / 2).ToArray();

            // Example: with fontWidth 40, each chunk is at most 20 characters. A 25-character left
            // text gives two chunks and a 5-character right text gives one, so row 0 is a pair and
            // row 1 is a left element only. An odd width is rounded down, so 41 also gives 20.
            for (var i = 0; i < Math.Max(leftPart.Length, rightPart.Length); i++)
            {
                if (leftPart.Length > i && rightPart.Length > i)
                {
                    yield return new XElement("pair", new XAttribute("left", leftPart[i]), new XAttribute("right", rightPart[i]));
                }
                else if (leftPart.Length > i)
                {
                    yield return new XElement("left", leftPart[i]);
                }
                else
                {
                    yield return new XElement("right", rightPart[i]);
                }
            }
        }
        /// <summary>
        /// Yields consecutive pieces of at most maxLength characters, and the last piece may be
        /// shorter. A null or empty string yields nothing. For example, "abcdefg" with 3 yields
        /// "abc", "def", "g".
        /// </summary>
        public static IEnumerable<string> SplitByLength(string str, int maxLength)
        {
            if (string.IsNullOrEmpty(str))
            {
                yield break;
            }
            int index = 0;

            while (index < str.Length)
            {
                // Math.Min keeps the last Substring inside the string.
                yield return str.Substring(index, Math.Min(maxLength, str.Length - index));
                index += maxLength;
            }
        }

        #endregion
    }
}
