/*
 * Static helpers for a meal-voucher payment plugin. They store a per-order payment split state as
 * a JSON file, build a voucher session report as receipt XML, and keep a special open-price dish
 * in the order that absorbs money the vouchers bring beyond what is still owed.
 * SavePaymentScreenUpdateContext, SavePaymentSplitState or ProcessChildOrderCreated must first
 * write an order's state file, because RecalculateAddons loads it and throws when none exists.
 * RecalculateAddons then combines that state, the vouchers read through the shared DBVoucher, and
 * CalculateResultSumOnGuest to work out the dish price. All file access is serialized through one
 * static lock.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using QRCoder;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.MealVoucherPaymentPlugin.Properties;
using Brarovo.Front.Api.MealVoucherPaymentPlugin.Resources;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    /// <summary>
    /// Класс со вспомагательными методами для плагина
    /// </summary>
    public static class PluginHelpers
    {
        /// <summary>
        /// Shared by every method that reads, writes or deletes a state file, so a save, load and
        /// delete for the same order never overlap.
        /// </summary>
        private static object lockSave = new object();

        public const String ProductName = "Brarovo.Front.Api.MealVoucherPlugin";

        public const String VersionDB = "017";
        public const String PaymentSystemKey = "MealVoucherPayment";
        public const String PaymentSystemName = "MealVoucher Payment";

        /// <summary>
        /// Меню кнопок кнопки "Карты клиентов" на окне оплаты
        /// </summary>
        public static List<String> ClientCheque
        {
            // Builds a new list on each read by copying every entry of the ClientCheque setting,
            // so callers may change the result without touching the settings.
            get
            {
                var list = new List<String>();
                foreach (var settingsProperty in Settings.Default.ClientCheque)
                {
                    list.Add(settingsProperty);
                }
                return list;
            }
        }

        /// <summary>
        /// Меню кнопок кнопки "Эмитенты" на окне оплаты
        /// </summary>
        public static List<Emitent> Emitents
        {
            // Each setting entry is expected as "code|description". For example, "A1|Voucher Co"
            // gives Code "A1" and Description "Voucher Co". Entries that split into anything other
            // than exactly two parts, such as "A1" or "A1|B|C", are skipped without notice.
            get
            {
                var list = new List<Emitent>();
                foreach (var settingsProperty in Settings.Default.Emitents)
                {
                    var attr = settingsProperty.Split('|');
                    if (attr.Length == 2)
                    {
                        list.Add(new Emitent()
                        {
                            Code = attr[0],
                            Description = attr[1]
                        });
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Text selectors for menu items: the two button menu types show their Name, and an Emitent
        /// shows its Description rather than its Code.
        /// </summary>
        public static readonly Func<MealVoucherPaymentButtonMenu, String> menuSelect = (item) => { return item.Name; };
        public static readonly Func<MealVouchertButtonMenuString, String> menuSelectString = (item) => { return item.Name; };
        public static readonly Func<Emitent, String> menuSelectSystem = (item) => { return item.Description; };

        /// <summary>
        /// Static voucher store shared by the report and recalculation methods. It has to be
        /// assigned before PrintUsedVouchersInSession or RecalculateAddons runs, since both call it
        /// directly.
        /// </summary>
        public static MealVoucher DBVoucher { get; set; }

        /// <summary>
        /// Builds the path "&lt;data storage
        /// directory&gt;/&lt;orderId&gt;-PaymentScreenUpdateContext.json". There is one file per
        /// order, and the save, load and delete methods all use this same name.
        /// </summary>
        private static string getFileNamePaymentScreenUpdateContext(this Guid orderId)
        {
            return Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), string.Format("{0}-PaymentScreenUpdateContext.json", orderId));
        }

        /// <summary>
        /// Copies the split mode, the selected guest id, and that guest's ResultSum and IsEInvoice
        /// into a state, then writes it to the order's file, replacing any earlier one.
        /// </summary>
        public static PaymentSplitState SavePaymentScreenUpdateContext(IPaymentScreenUpdatedContext context)
        {
            var paymentSplitState = new PaymentSplitState();
            lock (lockSave)
            {
                try
                {
                    // If no guest info has the selected guest id, reading its fields throws. The
                    // catch below logs that, and the method returns the empty state created at the
                    // start.
                    var selectedGuestInfo = context.PaymentSplitGuestInfos.FirstOrDefault(g => g.GuestId == context.PaymentSplitSelectedGuestId);
                    paymentSplitState = new PaymentSplitState()
                    {
                        OrderId = context.OrderId,
                        GuestId = context.PaymentSplitSelectedGuestId,
                        PaymentSplitMode = context.PaymentSplitMode,
                        ResultSum = selectedGuestInfo.ResultSum,
                        IsEInvoice = selectedGuestInfo.IsEInvoice
                    };

                    File.WriteAllText(context.OrderId.getFileNamePaymentScreenUpdateContext(),
                        JsonConvert.SerializeObject(paymentSplitState));

                    PluginContext.Log.Debug("PluginHelper.SavePaymentScreenUpdateContext :: PaymentScreenUpdatedContext saved to " + context.OrderId.getFileNamePaymentScreenUpdateContext());
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("PluginHelper.SavePaymentScreenUpdateContext", ex);
                }

                return paymentSplitState;
            }
        }

        /// <summary>
        /// Returns null when the order has no state file or when reading or deserializing fails.
        /// Failures are only logged, so callers must treat null as "no state".
        /// </summary>
        public static PaymentSplitState LoadPaymentScreenUpdateContext(Guid orderId)
        {
            PaymentSplitState paymentSplitState = null;
            lock (lockSave)
            {
                if (!File.Exists(orderId.getFileNamePaymentScreenUpdateContext()))
                {
                    return paymentSplitState;
                }

                try
                {
                    paymentSplitState = JsonConvert.DeserializeObject<PaymentSplitState>(File.ReadAllText(orderId.getFileNamePaymentScreenUpdateContext()));
                    PluginContext.Log.Debug("PluginHelper.LoadPaymentScreenUpdateContext :: PaymentScreenUpdatedContext loaded from " + orderId.getFileNamePaymentScreenUpdateContext());
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("PluginHelper.LoadPaymentScreenUpdateContext", ex);
                }

                return paymentSplitState;
            }

        }

        /// <summary>
        /// A missing file is a no-op, and a failed delete is logged rather than thrown.
        /// </summary>
        public static void DeletePaymentScreenUpdateContext(Guid orderId)
        {
            lock (lockSave)
            {
                if (!File.Exists(orderId.getFileNamePaymentScreenUpdateContext()))
                {
                    return;
                }

                try
                {
                    File.Delete(orderId.getFileNamePaymentScreenUpdateContext());
                    PluginContext.Log.Debug("PluginHelper.DeletePaymentScreenUpdateContext :: PaymentScreenUpdatedContext deleted from " + orderId.getFileNamePaymentScreenUpdateContext());
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("PluginHelper.DeletePaymentScreenUpdateContext", ex);
                }

                return;
            }
        }

        /// <summary>
        /// Builds a "doc" XML tree for the receipt printer. The header has three centred lines for
        /// the host restaurant, then a title that depends on closeSession, then the open time of
        /// the shift from OpeShifts. The voucher summary for the given shift id comes last.
        /// </summary>
        public static XElement PrintUsedVouchersInSession(IReceiptPrinter printer, int shiftId, Boolean closeSession = false)
        {
            var vouchers = DBVoucher.GetVouchersInShiftById(shiftId);
            var session = DBVoucher.OpeShifts();
            var printData = new XElement("doc");
            var hoster = PluginContext.Operations.GetHostRestaurant();

            printData.Add(new XElement("center", hoster.CompanyName));
            printData.Add(new XElement("center", hoster.Name));
            printData.Add(new XElement("center", hoster.Address));
            printData.Add(new XElement("np"));
            // When closing, the title is the close-session text and a close time line follows.
            // Otherwise the title is the session report text.
            printData.Add(closeSession ? new XElement("center", Language.CloseSession) : new XElement("center", Language.SessionReportQSave));
            printData.Add(new XElement("np"));

            printData.Add(new XElement("pair",
                    new XAttribute("left", Language.OpenSession),
                    new XAttribute("right", session.Opened.ToString("yyyy-MM-dd HH:mm:ss"))));

            // The close time is the current local time when the report is built, not a stored
            // value.
            if (closeSession)
            {
                printData.Add(new XElement("pair",
                        new XAttribute("left", Language.CloseSession),
                        new XAttribute("right", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
            }

            PrintVouchersInfo(vouchers, ref printData);
            return printData;
        }

        /// <summary>
        /// Appends per-emitent detail lines and then totals to printData. An empty voucher list
        /// adds nothing at all, not even the totals block.
        /// </summary>
        public static void PrintVouchersInfo(List<Vouchers> vouchers, ref XElement printData, bool printDetail = false)
        {
            if (!vouchers.Any())
            {
                return;
            }

            // Rows are first grouped by emitent, type and face value Sum, adding up Count and
            // TotalSum. They are then regrouped by emitent and type, and finally by emitent alone.
            // The result is emitent, then type, then one line per face value.
            var findElectronicVouchers = vouchers
                        .OrderBy(o => o.Emitent)
                        .ToList()
                        .GroupBy(n => new { n.Emitent, n.Type, n.Sum })
                        .Select(s => new
                        {
                            VoucherSystem = s.Key.Emitent,
                            Type = s.Key.Type,
                            Count = s.Sum(c => c.Count),
                            Sum = s.Sum(l => l.TotalSum)
                        })
                        .GroupBy(ns => new { ns.VoucherSystem, ns.Type })
                        .GroupBy(ns1 => ns1.Key.VoucherSystem);
            foreach (var each in findElectronicVouchers)
            {
                // One heading per emitent, such as "X:". Under it, each type is labelled
                // electronic when Type is 2 and paper otherwise.
                printData.Add(new XElement("left", each.Key + ":"));
                foreach (var eachType in each)
                {
                    printData.Add(new XElement("left", "  " + (eachType.Key.Type == 2 ? Language.PrintElettronico : Language.PrintCartaceo)));
                    // With printDetail set, type 0 also lists the CardVoucher of every type-0
                    // voucher of this emitent.
                    if (eachType.Key.Type == 0 && printDetail)
                    {
                        var list = vouchers.Where(s => s.Type == 0 && s.Emitent.Equals(each.Key))?.ToList();
                        foreach (var v in list)
                        {
                            printData.Add(new XElement("left", v.CardVoucher));
                        }
                    }
                    foreach (var voucherType in eachType)
                    {
                        // The unit value is the group TotalSum divided by its Count. For example,
                        // Count 3 with TotalSum 30.00 prints "    3 x 10" on the left and 30 on
                        // the right.
                        printData.Add(new XElement("pair",
                            new XAttribute("left", string.Format("    {0} x {1}", voucherType.Count, voucherType.Sum / voucherType.Count)),
                            new XAttribute("right", string.Format("{0}", voucherType.Count * (voucherType.Sum / voucherType.Count)))));
                    }
                }
            }

            printData.Add(new XElement("np"));
            printData.Add(new XElement("left", Language.TotalByVouchers));

            // Type 2 vouchers count as electronic. Every voucher that Except leaves over counts as
            // paper, so types other than 2 land in the paper totals.
            var findElettronicVoucher = vouchers?.Where(p => p.Type == 2)?.ToList();
            var findPaperVoucher = vouchers?.Except(findElettronicVoucher)?.ToList();

            var countPaperVoucher = 0;
            var sumPaperVoucher = new Decimal(default(Int32));
            var countElettronicVoucher = 0;
            var sumElettronicVoucher = new Decimal(default(Int32));

            // Each of the two sub-blocks appears only when it has vouchers. Its count and sum stay
            // 0 otherwise, so the grand total below is still right.
            if (findElettronicVoucher.Any())
            {
                countElettronicVoucher = findElettronicVoucher.Sum(s1 => s1.Count) ?? default(short);
                sumElettronicVoucher = findElettronicVoucher.Sum(s => s.TotalSum) ?? default(Int32);

                printData.Add(new XElement("left", " " + Language.PrintElettronico));
                printData.Add(new XElement("pair",
                        new XAttribute("left", Language.Vouchers),
                        new XAttribute("right", countElettronicVoucher)));
                printData.Add(new XElement("pair",
                        new XAttribute("left", Language.Sum),
                        new XAttribute("right", sumElettronicVoucher.ToString("F"))));
            }

            if (findPaperVoucher.Any())
            {
                countPaperVoucher = findPaperVoucher.Sum(s1 => s1.Count) ?? default(short);
                sumPaperVoucher = findPaperVoucher.Sum(s => s.TotalSum) ?? default(Int32);

                printData.Add(new XElement("left", " " + Language.PrintCartaceo));
                printData.Add(new XElement("pair",
                        new XAttribute("left", Language.Vouchers),
                        new XAttribute("right", countPaperVoucher)));
                printData.Add(new XElement("pair",
                        new XAttribute("left", Language.Sum),
                        new XAttribute("right", sumPaperVoucher.ToString("F"))));
            }

            // The grand total adds the paper and electronic counts and sums. For example, 2
            // electronic vouchers for 20.00 and 3 paper vouchers for 15.00 print 5 and 35.00.
            printData.Add(new XElement("left", Language.Total));
            printData.Add(new XElement("pair",
                    new XAttribute("left", Language.Vouchers),
                    new XAttribute("right", countPaperVoucher + countElettronicVoucher)));
            printData.Add(new XElement("pair",
                    new XAttribute("left", Language.Sum),
                    new XAttribute("right", (sumPaperVoucher + sumElettronicVoucher).ToString("F"))));
        }

        /// <summary>
        /// Finds the first active product that allows an open price, is a DISH, and has the Number
        /// set in settings. If none matches, it throws with a message telling the user the special
        /// dish is not configured.
        /// </summary>
        public static IProduct GetAdditionalDishToMealVoucher()
        {
            PluginContext.Log.Debug("GetAdditionalDishToMealVoucher started.");

            var mealVoucherProduct = PluginContext.Operations.GetActiveProducts()
                        .FirstOrDefault((prod) => prod.CanSetOpenPrice && prod.Number.Equals(Settings.Default.ProductNumber) && prod.Type == ProductType.DISH);

            PluginContext.Log.Debug("GetAdditionalDishToMealVoucher finished.");

            if (mealVoucherProduct == null)
            {
                throw new Exception(Language.SpecialDishNotConfiguredOperationHalted);
            }

            return mealVoucherProduct;
        }

        /// <summary>
        /// Обновляет позиции "специальное блюдо" в заказе
        /// </summary>
        /// <param name="operationService"></param>
        /// <param name="order"></param>
        public static void RecalculateAddons(IOperationService operationService, IOrder order)
        {
            PluginContext.Log.Debug("PluginHelpers.RecalculateAddons :: started.");

            // The split state tells which guest to work on and whether the payment is split.
            // Without it, the payment action fails.
            var gCtx = LoadPaymentScreenUpdateContext(order.Id);
            if (gCtx == null)
            {
                throw new PaymentActionFailedException(string.Format(Language.MealVoucherPaymentProcessor_OnPaymentAdded_PaymentSplitDataNotLoaded, PaymentSystemName), false);
            }

            // Если в заказе присутствует "специальное блюдо", которое уже было добавлено для конкретного гостя
            PluginContext.Log.Debug("PluginHelpers.RecalculateAddons.GetExistAdditionalDishToMealVoucherByGuestId :: started.");
            // The order is fetched again by id at each step here instead of reusing the order
            // passed in. Only non-deleted DISH product items are looked at for the special dish.
            var multiFiscalProducts = operationService.GetOrderById(order.Id)?.Items
                  ?.Where(x => !x.Deleted)
                  ?.OfType<IOrderProductItem>()
                  ?.Where(p => p.Product.Type == ProductType.DISH);

            decimal keptAddonSum = 0;
            foreach (var productItem in multiFiscalProducts)
            {
                // Only the first matching special dish is handled. If it has already left
                // NotPrinted, it stays, and its sum is kept so it is subtracted from the new
                // change. An unprinted one is deleted, so the change is added again in full below.
                if (GetExistAdditionalDishToMealVoucherByGuestId(gCtx.GuestId, productItem))
                {
                    PluginContext.Log.Debug("PluginHelpers.RecalculateAddons :: Find " + MealVoucherPaymentPlugin.MealVoucherProduct.Name);
                    PluginContext.Log.Debug(string.Format("PluginHelpers.RecalculateAddons :: Product {0} had status {1}", MealVoucherPaymentPlugin.MealVoucherProduct.Name, productItem.Status));

                    if (productItem.Status != OrderItemStatus.NotPrinted)
                    {
                        keptAddonSum = productItem.ResultSum;
                        break;
                    }

                    operationService.DeleteOrderItem(operationService.GetOrderById(order.Id), productItem, operationService.GetCredentials());
                    break;
                }
            }
            PluginContext.Log.Debug("PluginHelpers.RecalculateAddons.GetExistAdditionalDishToMealVoucherByGuestId :: finished.");

            // Расчитываем разницу, между тем сколько денег занесено ваучерами и сколько денег осталось по заказу (минус деньги, введенные безнала)
            var allNotMealVouchersPayments = operationService.GetOrderById(order.Id)?.Payments
                 ?.Where(p => p.Type.Id != MealVoucherPaymentPlugin.PaymentType.Id);

            IEnumerable<IPaymentItem> currentGuestPayments = allNotMealVouchersPayments;
            List<Vouchers> vouchers = null;
            IOrderGuestItem currentGuest = null;

            PluginContext.Log.Debug(string.Format("PluginHelpers.RecalculateAddons :: PaymentSplitMode {0}", gCtx.PaymentSplitMode));
            // Если разделение
            if (gCtx.PaymentSplitMode != PaymentSplitMode.NoSplit)
            {
                currentGuestPayments = currentGuestPayments?.Where(g => g.GuestId == gCtx.GuestId);
                vouchers = DBVoucher.GetGuestInOrder(order, gCtx.GuestId)?.Vouchers?.ToList();
                currentGuest = operationService.GetOrderById(order.Id).Guests.FirstOrDefault(g => g.Id == gCtx.GuestId.Value);
            }
            else
            {
                currentGuest = operationService.GetOrderById(order.Id).Guests.FirstOrDefault();
                vouchers = DBVoucher.GetGuestInOrder(order, null)?.Vouchers?.ToList();
            }

            var otherPaymentsInOrderSum = currentGuestPayments?.Sum(s => s.Sum) ?? 0;
            var voucherCollectionSum = vouchers?.Sum(s => s.TotalSum) ?? 0;
            // The owed sum leaves out the special dish, so the dish added earlier does not raise
            // the base it is priced from.
            var resultSumOnOrderGuest = CalculateResultSumOnGuest(operationService.GetOrderById(order.Id), gCtx.GuestId);
            // Extra money the vouchers bring beyond what this guest still owes after other
            // payments. For example, the guest owes 30.00, a card already paid 10.00 and vouchers
            // total 25.00: 25.00 - (30.00 - 10.00) = 5.00.
            // A special dish that was kept above already covers part of that extra money.
            var change = voucherCollectionSum - (resultSumOnOrderGuest - otherPaymentsInOrderSum) - keptAddonSum;

            PluginContext.Log.Debug(string.Format("PluginHelpers.RecalculateAddons :: Sums : otherPaymentsInOrderSum = {0} / voucherCollectionSum = {1} / change = {2}", otherPaymentsInOrderSum, voucherCollectionSum, change));
            // Если какой-то платеж лишний - добавляем "специальное блюдо"
            if (change > 0)
            {
                PluginContext.Log.Debug(string.Format("PluginHelpers.RecalculateAddons ::  Change found {0}. Add product  {1}", change, MealVoucherPaymentPlugin.MealVoucherProduct.Name));
                // Adds one unit of the special dish for the chosen guest, then sets its open price
                // to the change. For example, a change of 5.00 adds a dish priced 5.00.
                var productItem = operationService.AddOrderProductItem(
                   1.0M,
                   MealVoucherPaymentPlugin.MealVoucherProduct,
                   operationService.GetOrderById(order.Id),
                   currentGuest,
                   null,
                   operationService.GetCredentials(),
                   OrderItemCourse.Default,
                   null);

                operationService.SetOpenPrice(change, productItem, operationService.GetOrderById(order.Id), operationService.GetCredentials());

                PluginContext.Log.Debug(string.Format("PluginHelpers.RecalculateAddons :: Product {0} added with sum {1}", MealVoucherPaymentPlugin.MealVoucherProduct.Name, change));

                operationService.GetOrderById(order.Id);
            }

            PluginContext.Log.Debug("PluginHelpers.RecalculateAddons :: finished.");
        }

        /// <summary>
        /// Общая сумма всех элементов заказа по гостю, с учётом вложенных элементов: модификаторы, вложенные и т.д.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="guestId"></param>
        /// <returns></returns>
        public static decimal CalculateResultSumOnGuest(IOrder order, Guid? guestId)
        {
            // Adds up the non-deleted items of one guest, or of every guest when guestId is null.
            // The special dish is left out.
            decimal result = 0.0M;

            List<IOrderRootItem> guestOrderItems = null;

            if (!guestId.HasValue)
            {
                guestOrderItems = order?.Items?.Where(p => !p.Deleted)?.ToList();
            }
            else
            {
                guestOrderItems = order?.Items?.Where(g => !g.Deleted && g.Guest.Id == guestId.Value)?.ToList();
            }

            if (guestOrderItems.Any())
            {
                foreach (var item in guestOrderItems)
                {
                    if (item.Deleted)
                        continue;
                    // A product item counts its ResultSum plus the ResultSum of each assigned
                    // modifier.
                    if (item is IOrderProductItem productItem)
                    {
                        if (productItem.Product.Id == MealVoucherPaymentPlugin.MealVoucherProduct.Id)
                        {
                            continue;
                        }
                        result += productItem.ResultSum;
                        if (productItem.AssignedModifiers.Any())
                            result += productItem.AssignedModifiers.Sum(modifierItem => modifierItem.ResultSum);
                        continue;
                    }

                    //посчет компаунда с модификаторами и вложенными через костыль, который упростил код в 3 раза
                    //вложенные умножаются на 0.5, если 2 ингридиента или на 1 если один

                    if (item is IOrderCompoundItem compoundItem)
                    {
                        // A compound item with two components counts half of each component's
                        // ResultSum, and one with only a primary counts it in full. Common and
                        // component modifiers always count in full. For example, components of
                        // 8.00 and 6.00 give 4.00 + 3.00 = 7.00 plus modifiers.
                        var primaryComponent = compoundItem.PrimaryComponent;
                        var secondaryComponent = compoundItem.SecondaryComponent;
                        decimal multiplier = secondaryComponent != null ? 0.5M : 1.0M;

                        if (compoundItem.CommonModifiers.Any())
                        {
                            result += compoundItem.CommonModifiers.Sum(modifierItem => modifierItem.ResultSum);
                        }

                        if (primaryComponent != null)
                        {
                            result += multiplier * primaryComponent.ResultSum;
                            if (primaryComponent.Modifiers.Any())
                            {
                                result += primaryComponent.Modifiers.Sum(modifierItem => modifierItem.ResultSum);
                            }
                        }

                        if (secondaryComponent != null)
                        {
                            result += multiplier * secondaryComponent.ResultSum;
                            if (secondaryComponent.Modifiers.Any())
                                result += secondaryComponent.Modifiers.Sum(modifierItem => modifierItem.ResultSum);
                        }
                        continue;
                    }

                    // Service items count their ResultSum. Root items of any other kind add
                    // nothing.
                    if (item is IOrderServiceItem orderServiceItem)
                    {
                        result += orderServiceItem.ResultSum;
                    }
                }
            }
            PluginContext.Log.Debug(string.Format("PluginHelpers.CalculateResultSumOnGuest :: ResultSum : {0}", result));
            return result;
        }

        /// <summary>
        /// Picks the printer by the PrinterIiko setting. 1 is the receipt printer, 2 the bill
        /// printer and 3 the report printer. Any other value waits one second and then takes the
        /// receipt printer.
        /// </summary>
        internal static IPrinterQueueRef GetPrinter()
        {
            PluginContext.Log.Debug($"PrinterIiko :: {Settings.Default.PrinterIiko}.");

            IPrinterQueueRef printerRef = null;

            switch (Settings.Default.PrinterIiko)
            {
                default:
                    Thread.Sleep(1000);
                    printerRef = PluginContext.Operations.TryGetReceiptChequePrinter(true);
                    break;
                case 1:
                    printerRef = PluginContext.Operations.TryGetReceiptChequePrinter(true);
                    break;
                case 2:
                    printerRef = PluginContext.Operations.TryGetBillPrinter(null, false);
                    break;
                case 3:
                    printerRef = PluginContext.Operations.GetReportPrinter();
                    break;
            }

            return printerRef;
        }

        #region Приватные методы.

        /// <summary>
        /// Проверяет содержит ли заказ позицию "специальное блюдо"
        /// </summary>
        /// <param name="guestId"></param>
        /// <param name="productItem"></param>
        /// <returns></returns>
        private static bool GetExistAdditionalDishToMealVoucherByGuestId(Guid? guestId, IOrderProductItem productItem)
        {
            // With a guest id, the item must be the special dish, belong to that guest and not be
            // deleted. Without one, any non-deleted special dish matches, whoever its guest is.
            if (guestId.HasValue)
            {
                if (productItem.Product.Id == MealVoucherPaymentPlugin.MealVoucherProduct.Id)
                {
                    if (productItem.Guest?.Id == guestId.Value)
                    {
                        return !productItem.Deleted;
                    }
                }

                return false;
            }

            return productItem.Product.Id == MealVoucherPaymentPlugin.MealVoucherProduct.Id && !productItem.Deleted;
        }


        /// <summary>
        /// Save the payment split state of the parent order for a child order created from it
        /// </summary>
        /// <param name="parentOrderId">order the child order was split from</param>
        /// <param name="childOrderId">created child order</param>
        /// <param name="guestId">guest of the child order</param>
        /// <param name="resultSum"> current sum of order with discounts</param>
        public static void ProcessChildOrderCreated(Guid parentOrderId,  Guid childOrderId, Guid guestId, decimal resultSum)
        {
            // If the parent order has no stored state, nothing is saved for the child.
            var gCtx = LoadPaymentScreenUpdateContext(parentOrderId);

            if (gCtx == null)
            {
                return;
            }

            // when order is split for a current guest, save data to rollback when the order is cancellation
            SavePaymentSplitState(childOrderId, guestId, gCtx.PaymentSplitMode, resultSum, gCtx.IsEInvoice);
        }

        /// <summary>
        /// Writes a state built from explicit values to the order's file under the shared lock,
        /// replacing any earlier file. A write failure is logged, and the state is still returned
        /// as if it had been saved.
        /// </summary>
        public static PaymentSplitState SavePaymentSplitState(Guid orderId, Guid? guestId, PaymentSplitMode paymentSplitMode, decimal resultSum, bool isEInvoice)
        {
            var paymentSplitState = new PaymentSplitState();
            lock (lockSave)
            {
                try
                {
                    paymentSplitState = new PaymentSplitState()
                    {
                        OrderId = orderId,
                        GuestId = guestId,
                        PaymentSplitMode = paymentSplitMode,
                        ResultSum = resultSum,
                        IsEInvoice = isEInvoice
                    };

                    File.WriteAllText(orderId.getFileNamePaymentScreenUpdateContext(),
                        JsonConvert.SerializeObject(paymentSplitState));

                    PluginContext.Log.Debug("PluginHelper.SavePaymentScreenUpdateContext :: PaymentScreenUpdatedContext saved to " + orderId.getFileNamePaymentScreenUpdateContext());
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("PluginHelper.SavePaymentScreenUpdateContext", ex);
                }

                return paymentSplitState;
            }
        }

        #endregion
    }
}
