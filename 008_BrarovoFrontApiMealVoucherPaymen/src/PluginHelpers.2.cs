/*
 * Checks the status objects returned for card and voucher operations, logs each failing code and
 * can show it in a popup, and builds an XML receipt of the vouchers used in a shift. Every
 * GetResultInfo overload returns false at once for a null status. Otherwise it tests the Result
 * code against "00" and the ResultGT code against "000", and checks each condition even after an
 * earlier one has failed, so several errors can be logged from one call. The static DBVoucher and
 * Config properties are shared state that callers assign, and ReloadConfig refills Config.
 * PrintUsedVouchersInSession reads DBVoucher, so DBVoucher must be set first; it writes a report
 * header and then hands the same element to PrintVouchersInfo to append the voucher lines.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public static class PluginHelpers
    {
        /// <summary>
        /// Projection delegates that return an item's display text: the Name of either menu type,
        /// or the Description of an Emitent.
        /// </summary>
        public static readonly Func<MealVoucherPaymentButtonMenu, string> menuSelect = (MealVoucherPaymentButtonMenu item) => item.Name;

        public static readonly Func<MealVouchertButtonMenuString, string> menuSelectString = (MealVouchertButtonMenuString item) => item.Name;

        public static readonly Func<Emitent, string> menuSelectSystem = (Emitent item) => item.Description;

        /// <summary>
        /// Day-total check: a null status only logs a warning, with no popup, and returns false.
        /// The two code checks only log.
        /// </summary>
        public static bool GetResultInfo(StatusPPDayTotal resultCardPayment, UI.IViewManager viewManager)
        {
            var isOk = true;

            if (resultCardPayment == null)
            {
                PluginContext.Log.Warn("No data.");
                isOk = false;
                return isOk;
            }

            // Result and ResultGT are compared as exact strings, so a code such as "0" or "00 "
            // counts as a failure.
            if (!resultCardPayment.Result.Equals("00"))
            {
                PluginContext.Log.Error($@"CloseSession: {resultCardPayment.Result} ""{HelpersToResultCodes.GetDescriptionByResult(resultCardPayment.Result)}"" .");
                isOk = false;
            }
            if (!resultCardPayment.ResultGT.Equals("000"))
            {
                PluginContext.Log.Error($@"CloseSession:  {resultCardPayment.ResultGT} ""{HelpersToResultCodes.GetDescriptionByResultGT(resultCardPayment.ResultGT)}"".");
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// Popups are shown only when the caller passes silentMode false, and then viewManager must
        /// be non-null. With the default of true, failures are logged and nothing is shown. A null
        /// status shows a popup if allowed but writes no log line.
        /// </summary>
        public static bool GetResultInfo(StatusPPPayment resultCardPayment, Guid orderId, List<NumeroBuoniUtilizzati> voucherN, UI.IViewManager viewManager = null, bool silentMode = true)
        {
            var isOk = true;
            if (resultCardPayment == null)
            {
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(Resources.Language.CanTMakePaymentActionByCard);
                }
                isOk = false;
                return isOk;
            }

            if (!resultCardPayment.Result.Equals("00"))
            {
                PluginContext.Log.Error($@"Pay: OrderId {orderId} / {resultCardPayment.Result} ""{HelpersToResultCodes.GetDescriptionByResult(resultCardPayment.Result)}"" .");
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(string.Format(Resources.Language.HostAnswerN01, resultCardPayment.Result, HelpersToResultCodes.GetDescriptionByResult(resultCardPayment.Result)));
                }
                isOk = false;
            }
            if (!resultCardPayment.ResultGT.Equals("000"))
            {
                PluginContext.Log.Error($@"Pay: OrderId {orderId} / {resultCardPayment.ResultGT} ""{HelpersToResultCodes.GetDescriptionByResultGT(resultCardPayment.ResultGT)}"".");
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(string.Format(Resources.Language.HostAnswerN01, resultCardPayment.ResultGT, HelpersToResultCodes.GetDescriptionByResultGT(resultCardPayment.ResultGT)));
                }
                isOk = false;
            }
            // The card number is read through the electronic detail type, and NUL characters are
            // removed before the empty test. A number made only of padding such as "\0\0\0\0"
            // becomes "" and is treated as a card that could not be read. This runs even when the
            // codes above already failed.
            if (string.IsNullOrEmpty((resultCardPayment.StatusPPPaymentDetail as StatusPPPaymentElectronic).CardNumber.Replace("\0", "")))
            {
                PluginContext.Log.Error($@"Pay: OrderId {orderId} / Card can't read.");
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(Resources.Language.HostAnswerCardCanTRead);
                }
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// Balance check for an order. It returns false for a null status, for either bad code, or
        /// when the card has no vouchers and no spendable sum.
        /// </summary>
        public static bool GetResultInfo(StatusPPBalance resultBalance, Guid orderId, UI.IViewManager viewManager = null, bool silentMode = true)
        {
            var isOk = true;
            if (resultBalance == null)
            {
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(Resources.Language.CanTGetBalanceInformationFromCard);
                }
                isOk = false;
                return isOk;
            }

            if (!resultBalance.Result.Equals("00"))
            {
                PluginContext.Log.Error($@"CollectData: OrderId {orderId} / {resultBalance.Result} ""{HelpersToResultCodes.GetDescriptionByResult(resultBalance.Result)}"" .");
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(string.Format(Resources.Language.HostAnswerN01, resultBalance.Result, HelpersToResultCodes.GetDescriptionByResult(resultBalance.Result)));
                }
                isOk = false;
            }
            if (!resultBalance.ResultGT.Equals("000"))
            {
                PluginContext.Log.Error($@"CollectData: OrderId {orderId} / {resultBalance.ResultGT} ""{HelpersToResultCodes.GetDescriptionByResultGT(resultBalance.ResultGT)}"".");
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(string.Format(Resources.Language.HostAnswerN01, resultBalance.ResultGT, HelpersToResultCodes.GetDescriptionByResultGT(resultBalance.ResultGT)));
                }
                isOk = false;
            }
            // Both conditions must hold to fail: 0 vouchers with a DisposableSum of 12.50 passes,
            // and so do 3 vouchers with a sum of 0.00.
            if (resultBalance.NumberOfVouchersAvailiable == 0 && resultBalance.DisposableSum == 0.00M)
            {
                // The card number is passed through HideCardNumber before it is written to the
                // log.
                PluginContext.Log.Error($@"CollectData: OrderId {orderId} / No exists vouchers or sum equals 0.00 on card {resultBalance.CardNumber.HideCardNumber()}.");
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(Resources.Language.HostAnswerNNoExistsVouchersOrSumEquals000);
                }
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// Refund check for a single voucher. The voucher string appears only in the log line for a
        /// null status. The host's Message text is added to both code failure logs and popups.
        /// </summary>
        public static bool GetResultInfo(StatusPPRefund result20004, Guid orderId, string voucherN, UI.IViewManager viewManager = null, bool silentMode = true)
        {
            var isOk = true;
            if (result20004 == null)
            {
                var msg = Resources.Language.CanTExecutePaymentWithThisVoucherInformation;
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(msg);
                }
                PluginContext.Log.ErrorFormat("CollectData: OrderId {0} / {1} / {2}", orderId, msg, voucherN);
                isOk = false;
                return isOk;
            }

            // The log line uses msg2, and the popup is formatted separately from a localized
            // template with the code, its description and the host message.
            if (!result20004.Result.Equals("00"))
            {
                var msg2 = $@"CollectData: OrderId {orderId} / {result20004.Result} ""{HelpersToResultCodes.GetDescriptionByResult(result20004.Result)}"" / {result20004.Message}.";
                PluginContext.Log.Error(msg2);
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(string.Format(Resources.Language.HostAnswer01HostMessage2, result20004.Result, HelpersToResultCodes.GetDescriptionByResultGT(result20004.Result), result20004.Message));
                }
                isOk = false;
            }
            if (!result20004.ResultGT.Equals("000"))
            {
                PluginContext.Log.Error($@"CollectData: OrderId {orderId} / {result20004.ResultGT} ""{HelpersToResultCodes.GetDescriptionByResultGT(result20004.ResultGT)}"" / {result20004.Message}.");
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(string.Format(Resources.Language.HostAnswerGT01HostMessage2, result20004.ResultGT, HelpersToResultCodes.GetDescriptionByResultGT(result20004.ResultGT), result20004.Message));
                }
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// The parameters are the same as the list-based payment overload, except that voucherN is
        /// a string. A string argument selects this overload. Here viewManager has no default and
        /// silentMode defaults to false, so popups are shown unless the caller turns them off. The
        /// card-number check is not done in this overload.
        /// </summary>
        public static bool GetResultInfo(StatusPPPayment result20004, Guid orderId, string voucherN, UI.IViewManager viewManager, bool silentMode = false)
        {
            var isOk = true;
            if (result20004 == null)
            {
                var msg = Resources.Language.CanTExecutePaymentWithThisVoucherInformationFromCard;
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(msg);
                }
                PluginContext.Log.ErrorFormat("CollectData: OrderId {0} / {1} / {2}", orderId, msg, voucherN);
                isOk = false;
                return isOk;
            }

            if (!result20004.Result.Equals("00"))
            {
                var msg2 = $@"CollectData: OrderId {orderId} / {result20004.Result} ""{HelpersToResultCodes.GetDescriptionByResult(result20004.Result)}"" / {result20004.Message}.";
                PluginContext.Log.Error(msg2);
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(string.Format(Resources.Language.HostAnswer01HostMessage2, result20004.Result, HelpersToResultCodes.GetDescriptionByResultGT(result20004.Result), result20004.Message));
                }
                isOk = false;
            }
            if (!result20004.ResultGT.Equals("000"))
            {
                PluginContext.Log.Error($@"CollectData: OrderId {orderId} / {result20004.ResultGT} ""{HelpersToResultCodes.GetDescriptionByResultGT(result20004.ResultGT)}"" / {result20004.Message}.");
                if (!silentMode)
                {
                    viewManager.ShowErrorPopup(string.Format(Resources.Language.HostAnswerGT01HostMessage2, result20004.ResultGT, HelpersToResultCodes.GetDescriptionByResultGT(result20004.ResultGT), result20004.Message));
                }
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// Shared voucher data access, read by PrintUsedVouchersInSession. It must be assigned
        /// before a report is built.
        /// </summary>
        public static MealVoucher DBVoucher { get; set; }

        /// <summary>
        /// Set by ReloadConfig. Callers read the last loaded snapshot.
        /// </summary>
        public static MealVoucherPaymentPluginConfig Config { get; set; }

        public static OrderStateStorage OrderStateStorage { get; set; }

        /// <summary>
        /// Builds a new config object on every call, so earlier Config references keep their old
        /// values. Both lists are rebuilt from the settings and not merged with earlier ones.
        /// </summary>
        public static void ReloadConfig()
        {
            Config = new MealVoucherPaymentPluginConfig
            {
                DiscountSystem = Properties.Settings.Default.DiscountSystem,
                DebugMode = Properties.Settings.Default.DebugMode,
                ProductNumber = Properties.Settings.Default.ProductNumber,
                MaxPaperVoucherInOrder = Properties.Settings.Default.MaxPaperVoucherInOrder,
                DateBeforeAt = Properties.Settings.Default.DateBeforeAt
            };
            Config.ClientCheque = new List<string>();
            foreach (string item in Properties.Settings.Default.ClientCheque)
            {
                Config.ClientCheque.Add(item);
            }
            Config.Emitents = new List<Emitent>();
            foreach (string item in Properties.Settings.Default.Emitents)
            {
                // Each emitent entry must be "code|description". For example, "A|Alpha" gives Code
                // "A" and Description "Alpha". Entries like "A" or "A|B|C" do not split into
                // exactly two parts and are skipped without any log.
                var itemSplited = item.Split('|');
                if (itemSplited.Length == 2)
                {
                    Config.Emitents.Add(new Emitent
                    {
                        Code = itemSplited[0],
                        Description = itemSplited[1]
                    });
                }
            }
        }

        /// <summary>
        /// Lists the vouchers recorded for shiftId under a header made of the restaurant name
        /// lines, a title and the session times. closeSession picks the title and adds a closing
        /// time.
        /// </summary>
        public static XElement PrintUsedVouchersInSession(IReceiptPrinter printer, int shiftId, bool closeSession = false)
        {
            var vouchers = DBVoucher.GetVouchersInShiftById(shiftId);
            // The opening time printed below comes from the currently open shift, not from the
            // shift chosen by shiftId.
            var currOpenSession = DBVoucher.GetOpenShift();
            var doc = new XElement("doc");
            var restaurant = PluginContext.Operations.GetHostRestaurant();
            doc.Add(new XElement("center", restaurant.CompanyName));
            doc.Add(new XElement("center", restaurant.Name));
            doc.Add(new XElement("center", restaurant.Address));
            // "np" elements separate the blocks. "center", "left" and "pair" (with left and right
            // attributes) make up the rest of the layout vocabulary used here.
            doc.Add(new XElement("np"));
            if (closeSession)
            {
                doc.Add(new XElement("center", Resources.Language.CloseSession));
            }
            else
            {
                doc.Add(new XElement("center", Resources.Language.SessionReportCalnoZa));
            }
            doc.Add(new XElement("np"));

            doc.Add(new XElement("pair", new XAttribute("left", Resources.Language.OpenSession), new XAttribute("right", currOpenSession.Opened.ToString("yyyy-MM-dd HH:mm:ss"))));
            if (closeSession)
            {
                // The closing time is the local clock at the moment of the call, in the same fixed
                // format as the opening time.
                doc.Add(new XElement("pair", new XAttribute("left", Resources.Language.CloseSession), new XAttribute("right", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
            }

            PrintVouchersInfo(vouchers, ref doc);

            return doc;
        }

        /// <summary>
        /// Appends per-emitent breakdowns and then totals to printData. An empty list adds nothing,
        /// not even a zero total block. printDetail only affects paper vouchers, whose identifiers
        /// are then listed.
        /// </summary>
        public static void PrintVouchersInfo(List<Vouchers> vouchers, ref XElement printData, bool printDetail = false)
        {
            if (vouchers.Any())
            {
                // Builds three levels: emitent, then type within it, then one row per distinct Sum
                // value with its Count and TotalSum added up. For example, two paper rows for
                // emitent X with Sum 5, counts 2 and 3 and totals 10 and 15 merge into one row
                // with Count 5 and Sum 25. Sorting by emitent first fixes the order of the printed
                // emitent blocks.
                var groupedVouchersSystem = vouchers.OrderBy(o => o.Emitent).ToList()
                    .GroupBy(n => new { n.Emitent, n.Type, n.Sum })
                    .Select(s => new
                    {
                        VoucherSystem = s.Key.Emitent,
                        s.Key.Type,
                        Count = s.Sum(c => c.Count),
                        Sum = s.Sum(l => l.TotalSum)
                    }).GroupBy(ns => new { ns.VoucherSystem, ns.Type })
                    .GroupBy(ns1 => ns1.Key.VoucherSystem);

                foreach (var system in groupedVouchersSystem)
                {
                    printData.Add(new XElement("left", system.Key + ":"));

                    foreach (var itemVoucher in system)
                    {
                        // Only the Card type is labelled electronic. Every other type value is
                        // printed under the paper label.
                        printData.Add(new XElement("left", "  " + (itemVoucher.Key.Type == (int)EnumPagamentoTypology.Card ? Resources.Language.PrintElettronico : Resources.Language.PrintCartaceo)));
                        // The second grouping is by emitent and type, so each emitent has at most
                        // one VoucherHand group. Its voucher identifiers are listed once, over all
                        // Sum values of that emitent.
                        if (itemVoucher.Key.Type == (int)EnumPagamentoTypology.VoucherHand && printDetail)
                        {
                            var printListVouchers = vouchers.Where(s1 => s1.Type == (int)EnumPagamentoTypology.VoucherHand && s1.Emitent.Equals(system.Key))?.ToList();
                            foreach (var printVoucher in printListVouchers)
                            {
                                printData.Add(new XElement("left", printVoucher.CardVoucher));
                            }
                        }
                        foreach (var item in itemVoucher)
                        {
                            // The unit value is recovered as merged Sum / Count. In the example
                            // above, that prints "    5 x 5" on the left and 25 on the right.
                            printData.Add(new XElement("pair",
                                new XAttribute("left", string.Format("    {0} x {1}",
                                                                                    item.Count,
                                                                                    item.Sum / item.Count)),
                                                                                    new XAttribute("right", string.Format("{0}",
                                                                                                                                item.Count * (item.Sum / item.Count)))));
                        }
                    }
                }

                printData.Add(new XElement("np"));
                printData.Add(new XElement("left", Resources.Language.TotalByVouchers));

                // Vouchers are split into Card entries and all the rest. Except takes everything
                // that is not Card, so paper totals include any other type value, and with set
                // semantics equal entries are taken once.
                var selectedSimple = vouchers?.Where(p => p.Type == (int)EnumPagamentoTypology.Card)?.Select(ps => ps);
                var selectedPaper = vouchers?.Except(selectedSimple)?.Select(pe => pe);

                // totalCount and totalSum hold the non-Card (paper) figures, and ticketCount and
                // ticketSum hold the Card figures. Both pairs start at zero so the grand total
                // works when one side is empty.
                var totalCount = 0;
                decimal totalSum = 0;
                var ticketCount = 0;
                decimal ticketSum = 0;

                // Each subtotal block is printed only when that side has entries. Sums use "F",
                // which gives two decimals, for example 21 as "21.00".
                if (selectedSimple.Any())
                {
                    ticketCount = selectedSimple.Sum(s1 => s1.Count) ?? 0;
                    ticketSum = selectedSimple.Sum(s => s.TotalSum) ?? 0;

                    printData.Add(new XElement("left", " " + Resources.Language.PrintElettronico));
                    printData.Add(new XElement("pair", new XAttribute("left", Resources.Language.Vouchers), new XAttribute("right", ticketCount)));
                    printData.Add(new XElement("pair", new XAttribute("left", Resources.Language.Sum), new XAttribute("right", ticketSum.ToString("F"))));
                }
                if (selectedPaper.Any())
                {
                    totalCount = selectedPaper.Sum(s1 => s1.Count) ?? 0;
                    totalSum = selectedPaper.Sum(s => s.TotalSum) ?? 0;

                    printData.Add(new XElement("left", " " + Resources.Language.PrintCartaceo));
                    printData.Add(new XElement("pair", new XAttribute("left", Resources.Language.Vouchers), new XAttribute("right", totalCount)));
                    printData.Add(new XElement("pair", new XAttribute("left", Resources.Language.Sum), new XAttribute("right", totalSum.ToString("F"))));
                }

                // The grand total is always printed once the list is non-empty. For example, 3
                // electronic vouchers worth 21.00 and 5 paper vouchers worth 25.00 print 8
                // vouchers and 46.00.
                printData.Add(new XElement("left", Resources.Language.Total));
                printData.Add(new XElement("pair", new XAttribute("left", Resources.Language.Vouchers), new XAttribute("right", totalCount + ticketCount)));
                printData.Add(new XElement("pair", new XAttribute("left", Resources.Language.Sum), new XAttribute("right", (totalSum + ticketSum).ToString("F"))));
            }
        }
    }
}
