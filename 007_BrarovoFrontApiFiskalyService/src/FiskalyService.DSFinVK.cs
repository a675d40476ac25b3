/*
 * Turns POS orders and cash movements into DSFinV-K data and Fiskaly transactions, and hosts a WPF
 * search window for reprinting archived documents. Order items become Umsatz lines with nested
 * modifier sub-items, and every tax percentage is mapped to a predefined VAT rate key by
 * DSFinVKGetTaxes. Pay-ins, pay-outs, order starts, updates and finishes, and receipt starts are
 * all sent through UpdateTransaction under the order id, with the transaction state (Active or
 * Finished) set first. When a closed order is updated, its stored tip lines are rebuilt from the
 * order's donations. Payment totals are recalculated per payment type, with the cash line reduced
 * by change given.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.FiskalyService;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using Brarovo.Front.Api.FiskalyService.OrdersStorage;
using Brarovo.Front.Api.FiskalyService.Resources;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Brarovo.Front.Api.UI;
using Transaction = Brarovo.Front.Api.FiskalyService.Transaction;

namespace Brarovo.Front.Api.FiskalyService
{
    using System.Text;
    using System.Windows;
    using System.Windows.Interop;

    internal partial class FiskalyService : ICashRegister
    {
        #region DECSS

        /// <summary>
        /// Builds one line per non-deleted product item and one or two lines per compound item;
        /// root items of any other kind add nothing. isReturnGoods is passed unchanged to every
        /// line and sub-item. Every line is an Umsatz case with "1" as its third argument and no
        /// payment type. An order with no items, or only deleted ones, returns an empty list.
        /// </summary>
        public List<TransactionDataLine> DSFinVKAddItemWithSubItems(IOrder order, bool isReturnGoods, PaymentStatus paymentStatus, bool inhouse = true)
        {
            List<TransactionDataLine> lines = new List<TransactionDataLine>();
            foreach (IOrderRootItem orderRootItem in order.Items)
            {
                if (!orderRootItem.Deleted)
                {
                    // A plain product becomes one line, and its assigned modifiers are passed in
                    // as that line's sub-items.
                    if (orderRootItem is IOrderProductItem orderProductItem)
                    {
                        List<TransactionDataLineItemSubItem> subItems = new List<TransactionDataLineItemSubItem>();
                        foreach (IOrderModifierItem assignedModifier in orderProductItem.AssignedModifiers)
                        {
                            int NumTax = DSFinVKGetTaxes(assignedModifier.TaxPercent);
                            subItems.Add(new TransactionDataLineItemSubItem(NumTax, isReturnGoods, assignedModifier.Product.Name, assignedModifier.Product.Number, assignedModifier.ResultSum, assignedModifier.Amount, assignedModifier.TaxPercent.GetValueOrDefault(), assignedModifier.Product.MeasuringUnitName));
                        }
                        int ItemNumTax = DSFinVKGetTaxes(orderProductItem.TaxPercent);
                        lines.Add(new TransactionDataLine(EnumBusinessCasesType.Umsatz, ItemNumTax, "1", isReturnGoods, orderProductItem.Product.Name, orderProductItem.Product.Number, orderProductItem.ResultSum, orderProductItem.Amount, orderProductItem.TaxPercent.GetValueOrDefault(), orderProductItem.Product.MeasuringUnitName, subItems, inhouse, EnumPaymentTypes.Keine));
                    }
                    else if (orderRootItem is IOrderCompoundItem orderCompoundItem)
                    {
                        // A compound with two components books each half as 0.5 of a unit, so the
                        // pair adds up to one item. A compound with only a primary component books
                        // that component as 1.
                        decimal amount = orderCompoundItem.SecondaryComponent != null ? 0.5M : 1M;
                        List<TransactionDataLineItemSubItem> primarySubItems = new List<TransactionDataLineItemSubItem>();
                        IOrderCompoundItemComponent primaryComponent = orderCompoundItem.PrimaryComponent;
                        // Common modifiers are attached only to the primary line, together with
                        // the primary component's non-deleted modifiers, so they are not counted
                        // twice on a split compound.
                        foreach (IOrderModifierItem commonModifier in orderCompoundItem.CommonModifiers)
                        {
                            int NumTax = DSFinVKGetTaxes(commonModifier.TaxPercent);
                            primarySubItems.Add(new TransactionDataLineItemSubItem(NumTax, isReturnGoods, commonModifier.Product.Name, commonModifier.Product.Number, commonModifier.ResultSum, commonModifier.Amount, commonModifier.TaxPercent.GetValueOrDefault(), commonModifier.Product.MeasuringUnitName));
                        }
                        foreach (IOrderModifierItem modifier in primaryComponent.Modifiers.Where<IOrderModifierItem>(modifierItem => !modifierItem.Deleted))
                        {
                            int NumTax = DSFinVKGetTaxes(modifier.TaxPercent);
                            primarySubItems.Add(new TransactionDataLineItemSubItem(NumTax, isReturnGoods, modifier.Product.Name, modifier.Product.Number, modifier.ResultSum, modifier.Amount, modifier.TaxPercent.GetValueOrDefault(), modifier.Product.MeasuringUnitName));
                        }
                        int ItemNumTax = DSFinVKGetTaxes(primaryComponent.TaxPercent);
                        lines.Add(new TransactionDataLine(EnumBusinessCasesType.Umsatz, ItemNumTax, "1", isReturnGoods, primaryComponent.Product.Name, primaryComponent.Product.Number, primaryComponent.ResultSum, amount, primaryComponent.TaxPercent.GetValueOrDefault(), primaryComponent.Product.MeasuringUnitName, primarySubItems, inhouse, EnumPaymentTypes.Keine));
                        // The second line carries only the secondary component's own non-deleted
                        // modifiers and the same 0.5 amount as the primary line.
                        if (orderCompoundItem.SecondaryComponent != null)
                        {
                            List<TransactionDataLineItemSubItem> secondarySubItems = new List<TransactionDataLineItemSubItem>();
                            IOrderCompoundItemComponent secondaryComponent = orderCompoundItem.SecondaryComponent;
                            foreach (IOrderModifierItem modifier in secondaryComponent.Modifiers.Where<IOrderModifierItem>(modifierItem => !modifierItem.Deleted))
                            {
                                int NumTax = DSFinVKGetTaxes(modifier.TaxPercent);
                                secondarySubItems.Add(new TransactionDataLineItemSubItem(NumTax, isReturnGoods, modifier.Product.Name, modifier.Product.Number, modifier.ResultSum, modifier.Amount, modifier.TaxPercent.GetValueOrDefault(), modifier.Product.MeasuringUnitName));
                            }
                            int SecondaryNumTax = DSFinVKGetTaxes(secondaryComponent.TaxPercent);
                            lines.Add(new TransactionDataLine(EnumBusinessCasesType.Umsatz, SecondaryNumTax, "1", isReturnGoods, secondaryComponent.Product.Name, primaryComponent.Product.Number, secondaryComponent.ResultSum, amount, secondaryComponent.TaxPercent.GetValueOrDefault(), secondaryComponent.Product.MeasuringUnitName, secondarySubItems, inhouse, EnumPaymentTypes.Keine));
                        }
                    }
                }
            }
            return lines;
        }

        /// <summary>
        /// Returns the integer value of the VAT rate key whose predefined percentage exactly equals
        /// tax. A missing tax returns VatRate.Null. If no predefined rate matches, or more than one
        /// does, Single throws and the catch returns 1.
        /// </summary>
        private int DSFinVKGetTaxes(decimal? tax)
        {
            if (!tax.HasValue)
            {
                PluginContext.Log.Error(string.Format("Wrong VAT :{0}", tax));
                return (int)Transaction.VatRate.Null;
            }
            try
            {
                // Single requires exactly one entry with this percentage. For example, a tax of 19
                // returns that entry's key cast to int only if 19 appears once in
                // predefinedVatRates.
                KeyValuePair<Transaction.VatRate, decimal> keyValuePair = predefinedVatRates.Single<KeyValuePair<Transaction.VatRate, decimal>>(x =>
                {
                    if (x.Value == tax.GetValueOrDefault())
                        return tax.HasValue;
                    return false;
                });
                PluginHelpers.Debug(PluginContext.Log, string.Format("DSFinVKGetTaxes() tax=>{0}  =>{1} {2} {3}", tax, (int)keyValuePair.Key, keyValuePair.Key, keyValuePair.Value));
                return (int)keyValuePair.Key;
            }
            catch
            {
                PluginContext.Log.Error(string.Format("Wrong VAT :{0}", tax));
                return 1;
            }
        }

        /// <summary>
        /// Sends a cash movement as a complete receipt: the first UpdateTransaction starts it as
        /// Active, and the second sends the same object again as Finished. Only the finishing
        /// result is returned, together with the transaction id stored for this order and the
        /// Receipt type.
        /// </summary>
        private (Guid, TransactionFinishedResult) PayInOutOrderRecieptStartAndFinish(
          EnumOperationType paymentType,
          decimal sum,
          Guid orderId)
        {
            // Withdrawals are booked as negative amounts. For example, withdrawing 50 puts -50 on
            // both the Null VAT rate and the cash payment, while a deposit of 50 puts +50 on both.
            int sign = paymentType.Equals(EnumOperationType.Withdraw) ? -1 : 1;
            PluginContext.Log.Info(string.Format("{0} Fiskaly Receipt with orderId: {1}", paymentType, orderId));
            Transaction.RootTransaction rootTransaction = new Transaction.RootTransaction()
            {
                ClientId = uploader.ClientData.Id,
                State = Transaction.TransactionState.Active,
                Transaction = new Transaction.TransactionData()
                {
                    StandartData = new Transaction.StandardV1Data()
                    {
                        Receipt = new Transaction.V1Receipt()
                        {
                            Type = Transaction.ReceiptType.Receipt,
                            AmountsPerVatRate = new List<Transaction.AmountPerVat>()
                            {
                                new Transaction.AmountPerVat(Transaction.VatRate.Null, sign * sum)
                            },
                            AmountsPerPaymentType = new List<Transaction.AmountPerPayment>()
                            {
                                new Transaction.AmountPerPayment(Transaction.PaymentType.Cash, sign * sum, EnumBusinessCasesType.Geldtransit.ToString())
                            }
                        }
                    }
                }
            };
            // The receipt must be started as Active before it can be finished, so these two calls
            // must stay in this order.
            UpdateTransaction(rootTransaction, orderId, FiskalyTransactionType.Receipt, true);
            rootTransaction.State = Transaction.TransactionState.Finished;
            TransactionFinishedResult finishedResult = UpdateTransaction(rootTransaction, orderId, FiskalyTransactionType.Receipt, true);
            return (PluginHelpers.FiskalyOrdersStorage.GetTransactionId(orderId, FiskalyTransactionType.Receipt), finishedResult);
        }

        /// <summary>
        /// Reacts only to updates of orders that are already closed. It first removes tip lines
        /// from the stored transactions of the storned order, if one exists, and then rebuilds the
        /// tip lines of this order from its donations.
        /// </summary>
        private void TrackLocalOrderChangesInject(EntityChangedEventArgs<IOrder> orderArgs)
        {
            if (orderArgs.EventType != EntityEventType.Updated || orderArgs.Entity.Status != OrderStatus.Closed)
                return;
            PluginContext.Log.Info("TrackLocalOrderChangesInject.");
            Guid? stornedOrderId = orderArgs.Entity.StornedOrderId;
            if (stornedOrderId.HasValue)
            {
                PluginHelpers.Debug(PluginContext.Log, string.Format("TrackLocalOrderChangesInject. New order id {0} / Storned order id : {1}", orderArgs.Entity.Id, orderArgs.Entity.StornedOrderId));
                stornedOrderId = orderArgs.Entity.StornedOrderId;
                var transactionByOrderId = PluginHelpers.DBContent.GetAllTransactionByOrderId(stornedOrderId.Value);
                // Only the storned order's transactions that actually lost tip lines are written
                // back. A null line list falls back to the -12345678 value, which is not above
                // zero, so that transaction is left untouched.
                if (transactionByOrderId.Count > 0)
                {
                    PluginContext.Log.Info("TrackLocalOrderChangesInject. Recalculate old tips...");
                    foreach (KeyValuePair<int, DTransaction> keyValuePair in transactionByOrderId)
                    {
                        List<TransactionDataLine> lines = keyValuePair.Value?.Data?.Lines;
                        int? stornoTipsRemoved = lines != null ? lines.RemoveAll(t => t.BusinessCase.Type == EnumBusinessCasesType.TrinkgeldAG) : new int?();
                        if ((stornoTipsRemoved.HasValue ? stornoTipsRemoved.GetValueOrDefault() : -12345678) > 0)
                            PluginHelpers.DBContent.UpdateTransactionByOrderId(keyValuePair.Key, keyValuePair.Value);
                    }
                }
            }
            // Tip lines are removed before new ones are added from the current donations. This
            // keeps repeated update events from piling up duplicate tip lines.
            DTransaction orderTransaction = PluginHelpers.DBContent.GetTransactionByOrderId(orderArgs.Entity.Id);
            List<TransactionDataLine> orderLines = orderTransaction?.Data?.Lines;
            int? tipsRemoved;
            // RemoveAll yields null only when there is no stored transaction or it has no line
            // list. In that case nothing is rebuilt or saved. A count of zero still goes on to the
            // else branch.
            if (!(tipsRemoved = orderLines != null ? orderLines.RemoveAll(t => t.BusinessCase.Type == EnumBusinessCasesType.TrinkgeldAG) : new int?()).HasValue)
            {
                PluginContext.Log.Info("TrackLocalOrderChangesInject. No tips to delete.");
            }
            else
            {
                bool isInHouse = orderTransaction.DeliveryType == EnumDeliveryType.InHaus;
                EnumTransactionHeadsType type = orderTransaction.Head.Type;
                // Tips are added only for Beleg heads. For any other head type, or when there are
                // no donations, the transaction is still saved below, now without tip lines.
                if (orderArgs.Entity.Donations.Any<IPaymentItem>() && type == EnumTransactionHeadsType.Beleg)
                {
                    PluginContext.Log.Info("TrackLocalOrderChangesInject. Add tips...");
                    foreach (IPaymentItem donation in orderArgs.Entity.Donations)
                    {
                        // The return-goods slot of the line is filled with the donation's not-paid
                        // flag, so unpaid tips are marked the same way as returns.
                        bool notPaid = donation.Status != PaymentStatus.Paid;
                        string paymentName = "Bar";
                        PaymentTypeKind kind = donation.Type.Kind;
                        if (!kind.Equals(PaymentTypeKind.Cash))
                            paymentName = donation.Type.Name;
                        // Unlike RecalculatePayments, an unknown payment kind is booked here as
                        // Kreditkarte, not Bar.
                        EnumPaymentTypes type1 = EnumPaymentTypes.Keine;
                        kind = donation.Type.Kind;
                        switch (kind)
                        {
                            case PaymentTypeKind.Cash:
                                type1 = EnumPaymentTypes.Bar;
                                break;
                            case PaymentTypeKind.Card:
                                type1 = EnumPaymentTypes.Kreditkarte;
                                break;
                            case PaymentTypeKind.Credit:
                                type1 = EnumPaymentTypes.Unbar;
                                break;
                            case PaymentTypeKind.Writeoff:
                                type1 = EnumPaymentTypes.Unbar;
                                break;
                            case PaymentTypeKind.Voucher:
                                type1 = EnumPaymentTypes.Unbar;
                                break;
                            case PaymentTypeKind.External:
                                type1 = EnumPaymentTypes.Unbar;
                                break;
                            default:
                                type1 = EnumPaymentTypes.Kreditkarte;
                                break;
                        }
                        // Tip lines use the Null VAT rate, number "00", quantity 1 and zero tax,
                        // with the donation sum as their amount.
                        orderTransaction.Data.Lines.Add(new TransactionDataLine(EnumBusinessCasesType.TrinkgeldAG, (int)Transaction.VatRate.Null, "1", notPaid, paymentName, "00", donation.Sum, 1M, 0M, string.Empty, null, isInHouse, type1));
                    }
                }
                // Saves the transaction whenever a line list exists, even if no tips were removed
                // or added.
                PluginHelpers.DBContent.UpdateTransactionByOrderId(orderArgs.Entity.Id, orderTransaction);
            }
        }
        #endregion

        /// <summary>
        /// Collects payments whose status matches the direction (Paid for sales, Refunded for
        /// returns) and multiplies every amount by exp. Non-cash payments are grouped by their
        /// mapped type and name, and all cash becomes one Bar line. Currency is always EUR.
        /// </summary>
        private List<DPaymentType> RecalculatePayments(IOrder orderData, bool isReturnGoods, int exp)
        {
            // Payments with any other status, for example pending ones, are left out of every
            // total below.
            PaymentStatus status = isReturnGoods ? PaymentStatus.Refunded : PaymentStatus.Paid;
            var paymentTypes = new List<DPaymentType>();
            var nonCashPayments = orderData.Payments.Where(s => !s.Type.Kind.Equals(PaymentTypeKind.Cash) && s.Status.Equals(status));
            if (nonCashPayments.Any())
            {
                PluginHelpers.Debug(PluginContext.Log, string.Format("Find {0} payment(s) with status {1}", nonCashPayments.Count(), status));
                foreach (var payment in nonCashPayments)
                {
                    var type = EnumPaymentTypes.Keine;
                    switch (payment.Type.Kind)
                    {
                        case PaymentTypeKind.Cash:
                            type = EnumPaymentTypes.Bar;
                            break;
                        case PaymentTypeKind.Card:
                            type = EnumPaymentTypes.Kreditkarte;
                            break;
                        case PaymentTypeKind.Credit:
                            type = EnumPaymentTypes.Unbar;
                            break;
                        case PaymentTypeKind.Writeoff:
                            type = EnumPaymentTypes.Unbar;
                            break;
                        case PaymentTypeKind.Voucher:
                            type = EnumPaymentTypes.Unbar;
                            break;
                        case PaymentTypeKind.External:
                            type = EnumPaymentTypes.Unbar;
                            break;
                        default:
                            type = EnumPaymentTypes.Bar;
                            break;
                    }
                    // The list holds at most one entry per type and name pair, which is what keeps
                    // SingleOrDefault from throwing. For example, two card payments named the same
                    // (10 and 5) become one entry of 15 times exp.
                    var paymentType = paymentTypes.SingleOrDefault(pay => pay.Type.Equals(type) && pay.Name.Equals(payment.Type.Name));
                    if (paymentType != null)
                        paymentType.Amount += exp * payment.Sum;
                    else
                        paymentTypes.Add(new DPaymentType
                        {
                            Amount = exp * payment.Sum,
                            CurrencyCode = "EUR",
                            Name = payment.Type.Name,
                            Type = type
                        });
                }
            }
            else
                PluginHelpers.Debug(PluginContext.Log, string.Format("Payments with PaymentStatus {0} not found.", status));
            decimal nonCashSum = orderData.Payments.Where(s => !s.Type.Kind.Equals(PaymentTypeKind.Cash) && s.Status.Equals(status)).Sum(s => s.Sum);
            decimal cashSum = orderData.Payments.Where(s1 => s1.Type.Kind.Equals(PaymentTypeKind.Cash) && s1.Status.Equals(status)).Sum(s => s.Sum);
            // Cash change: cash tendered minus what was left after non-cash payments. Example:
            // ResultSum 30, card 20, cash 15 gives cashChange = 15 - (30 - 20) = 5, so the cash line
            // books 15 - 5 = 10.
            decimal cashChange = cashSum - (orderData.ResultSum - nonCashSum);
            // cashSum minus cashChange works out to ResultSum minus nonCashSum. On a return paid
            // back fully by card, for example ResultSum 30, card 30, cash 0 and exp -1, the Bar
            // line is still added with amount 0.
            if (cashSum != 0.0M || isReturnGoods)
            {
                paymentTypes.Add(new DPaymentType
                {
                    Amount = exp * (cashSum - cashChange),
                    CurrencyCode = "EUR",
                    Name = "Bar",
                    Type = EnumPaymentTypes.Bar
                });
            }

            return paymentTypes;
        }

        /// <summary>
        /// Shows a two-option chooser. Id 10000 reprints the archived cheque with the highest Id,
        /// and id 20000 opens the search window. If the popup is dismissed, nothing happens.
        /// </summary>
        private void FiskalyButton(IViewManager viewManager, IReceiptPrinter receiptPrinter)
        {
            var listActionButtons = new List<FiscalButtonMenu>
                    {
                        new FiscalButtonMenu(10000, Language.PrintLastDocument),
                        new FiscalButtonMenu(20000, Language.SearcDocumentInDB),
                    };
            var result = viewManager.ShowChooserPopup("Fiskaly Service (V2Sign)", listActionButtons, menuSelect, null, ButtonWidth.Collapsed);
            if (result != null)
            {
                switch(result.Id)
                {
                    case 10000:
                        // An empty archive yields null, and the method falls through without
                        // printing.
                        var fChequesData = PluginHelpers.DBArchive.Cheques.OrderByDescending(d => d.Id).FirstOrDefault();
                        if (fChequesData != null)
                        {
                            // just print
                            var elementchequesData = Extensions.XmlDeserializeFromString<XElement>(Encoding.UTF8.GetString(fChequesData.Text.ToArray()));
                            PrintDocument(elementchequesData);
                            return;
                        }
                        break;
                    case 20000:
                        ShowDialogToSearch();
                        break;
                    default:
                        break;
                }
            }
        }


        /// <summary>
        /// Closes the window first and then shuts down its dispatcher, which ends the message loop
        /// on the search thread.
        /// </summary>
        private void Close()
        {
            window.Close();
            DisposeWindow();
        }

        private void DisposeWindow()
        {
            if (window != null)
            {
                // Shutting down the dispatcher and interrupting its thread lets the STA thread
                // started by ShowDialogToSearch finish, so its Join can return.
                window.Dispatcher.InvokeShutdown();
                window.Dispatcher.Thread.Interrupt();
                PluginHelpers.Debug(PluginContext.Log, "closed other wpf window");
            }
        }

        void EntryPointToSearch()
        {
            // A borderless, topmost window at 0,0 that is resized and re-parented once it has
            // loaded, so that it covers the main application window.
            window = new SearchWindow
            {
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                WindowStyle = WindowStyle.None,
                ShowActivated = true,
                Top = 0,
                Left = 0,
            };

            window.Loaded += (sender, args) =>
            {
                // SingleOrDefault expects at most one process with this name. If there is none,
                // the window keeps its initial size and stays unparented.
                var parentProcess = Process.GetProcessesByName(AppProcessName).SingleOrDefault();
                if (parentProcess == null)
                {
                    return;
                }

                var parentHwnd = parentProcess.MainWindowHandle;
                // The window is sized from the parent's screen rectangle. For example, a rectangle
                // from 0,0 to 1920,1080 gives a window 1920 wide and 1080 high.
                WindowHelpers.GetWindowRect(parentHwnd, out var rect);
                window.Height = rect.Bottom - rect.Top;
                window.Width = rect.Right - rect.Left;

                var childHwnd = new WindowInteropHelper(window).Handle;
                // Makes the WPF window a Win32 child of the main application window, so it moves
                // and stays with that window.
                WindowHelpers.SetParent(childHwnd, parentHwnd);
            };

            window.Closed += (s, e) => Close();
            // ShowDialog blocks this STA thread until the window closes.
            window.ShowDialog();
        }
        /// <summary>
        /// Runs the search window on its own STA background thread, as WPF windows need one. Join
        /// blocks the caller until the window closes, and then any XElement the user chose is
        /// printed. The window field is shared between both threads and must still hold the
        /// SearchWindow when Join returns.
        /// </summary>
        public void ShowDialogToSearch()
        {
            var thread = new Thread(() =>
            {
                EntryPointToSearch();
            })
            {
                IsBackground = true
            };
            
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (((SearchWindow)window).ResultXElement != null)
            {
                PrintDocument(((SearchWindow)window).ResultXElement);
            }
        }

        /// <summary>
        /// Replaces the register's fiscal payment types and tax items with the service defaults,
        /// overwriting any existing values.
        /// </summary>
        private void SetupParameters()
        {
            cashRegisterSettings.CashRegisterSettings.FiscalRegisterPaymentTypes = FiskalyService.DefaultPayments;
            cashRegisterSettings.CashRegisterSettings.FiscalRegisterTaxItems = FiskalyService.DefaultTaxItems;
        }

        /// <summary>
        /// Opens an Active receipt transaction with no data only if none is open for this order
        /// yet. When one is already started it returns null, so callers must allow for a null
        /// result.
        /// </summary>
        private TransactionFinishedResult StartReceiptIfRequired(
          Guid orderId,
          bool resultRequired)
        {
            if (!this.IsReceiptStarted(orderId))
            {
                PluginContext.Log.Info(string.Format("Start Fiskaly Receipt orderId: {0}", orderId));
                Transaction.RootTransaction transactionData = new Transaction.RootTransaction()
                {
                    ClientId = this.uploader.ClientData.Id,
                    State = Transaction.TransactionState.Active
                };
                return UpdateTransaction(transactionData, orderId, FiskalyTransactionType.Receipt, resultRequired);
            }
            return null;
        }

        /// <summary>
        /// Same as StartReceiptIfRequired but for the Order transaction type. It also returns null
        /// when the order was already started.
        /// </summary>
        private TransactionFinishedResult StartOrderIfRequired(
          Guid orderId,
          bool resultRequired)
        {
            if (!this.IsOrderStarted(orderId))
            {
                PluginContext.Log.Info(string.Format("Start Fiskaly Order orderId: {0}", orderId));
                Transaction.RootTransaction transactionData = new Transaction.RootTransaction()
                {
                    ClientId = this.uploader.ClientData.Id,
                    State = Transaction.TransactionState.Active
                };
                return UpdateTransaction(transactionData, orderId, FiskalyTransactionType.Order, resultRequired);
            }
            return null;
        }

        /// <summary>
        /// Sends the current line items while keeping the order transaction Active, so it can be
        /// updated again before FinishOrder closes it.
        /// </summary>
        private TransactionFinishedResult UpdateOrder(
          Guid orderId,
          List<Transaction.LineItem> items,
          bool resultRequired)
        {
            PluginContext.Log.Info(string.Format("UpdateOrder orderId: {0} items count: {1}", orderId, items.Count));
            Transaction.RootTransaction transactionData = new Transaction.RootTransaction()
            {
                ClientId = uploader.ClientData.Id,
                State = Transaction.TransactionState.Active,
                Transaction = new Transaction.TransactionData()
                {
                  StandartData = new Transaction.StandardV1Data()
                  {
                    Order = new Transaction.V1Order() {
                      LineItems = items
                    }
                  }
                }
            };
            return UpdateTransaction(transactionData, orderId, FiskalyTransactionType.Order, resultRequired);
        }

        /// <summary>
        /// Sends the final line items with the Finished state, which closes the order transaction
        /// for this order id.
        /// </summary>
        private TransactionFinishedResult FinishOrder(
          Guid orderId,
          List<Transaction.LineItem> items,
          bool resultRequired)
        {
            PluginContext.Log.Info(string.Format("Finishing Fiskaly Order with orderId: {0}", orderId));
            Transaction.RootTransaction transactionData = new Transaction.RootTransaction()
            {
                ClientId = this.uploader.ClientData.Id,
                State = Transaction.TransactionState.Finished,
                Transaction = new Transaction.TransactionData()
                {
                  StandartData = new Transaction.StandardV1Data()
                  {
                      Order = new Transaction.V1Order() {
                        LineItems = items
                      }
                  }
                }
            };
            return UpdateTransaction(transactionData, orderId, FiskalyTransactionType.Order, resultRequired);
        }

    }
}
