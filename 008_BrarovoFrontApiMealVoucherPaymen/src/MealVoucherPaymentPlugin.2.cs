/*
 * Plugin entry point that wires a meal-voucher terminal payment system into the host. The
 * constructor checks the payment-type setup, sets cultures, prepares storage and configuration,
 * then registers the shared processor and host notifications, keeping the handles that Dispose
 * releases. Before a cheque prints for a new or billed order, the change left on a configured
 * product line is passed to voucher storage with an expiry, and a slip carrying the returned QR
 * string is printed. Scanning that JSON payload while editing another order turns the change into
 * a flexible-sum discount. Session opening and closing drive the shift record, and closing prints
 * the used vouchers first.
 */
using System;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using System.Collections.Generic;
using System.Linq;
using System.Data.Linq.Mapping;
using System.Xml.Linq;
using System.Globalization;
using System.Data.SqlClient;
using System.Threading;
using Newtonsoft.Json;
using Microsoft.Win32;
using Brarovo.Front.Api.MealVoucherPaymentPlugin.Resources;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
  [PluginLicenseModuleId(21045618)]
  public sealed class MealVoucherPaymentPlugin : IFrontPlugin
  {
    /// <summary>
    /// Assigned only inside the constructor's try block, so it stays null when registration or a
    /// subscription throws. Dispose checks for that.
    /// </summary>
    private readonly List<IDisposable> subscriptions;
    /// <summary>
    /// Static, so every handler and the log lines share the processor created by the most recent
    /// construction.
    /// </summary>
    public static MealVoucherPaymentProcessor mvPayment { get; set; } = null;

    /// <summary>
    /// Queried again on every read: the first terminal payment type whose system key is
    /// "MealVoucherPayment", or null when there is none.
    /// </summary>
    public static IPaymentType PaymentType
    {
      get
      {
        IPaymentType paymentType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(pType => pType.Kind == PaymentTypeKind.Terminal && PluginContext.Operations.GetPaymentSystemKey(pType) == "MealVoucherPayment");
        return paymentType == null ? null : paymentType;
      }
    }
    /// <summary>
    /// Matched by exact, case-sensitive name against the configured DiscountSystem and queried
    /// again on every read. A null result disables barcode handling entirely.
    /// </summary>
    public static IDiscountType DiscountType
    {
      get
      {
        IDiscountType discount = PluginContext.Operations.GetDiscountTypes().FirstOrDefault(discountType => discountType.Name.Equals(PluginHelpers.Config.DiscountSystem));
        return discount == null ?  null : discount;
      }
    }

    public MealVoucherPaymentPlugin()
    {
      // Only more than one matching payment type aborts start-up; zero is allowed here. On abort
      // the error is shown, the host plugin is shut down and the exception stops the rest of
      // initialisation.
      if (PluginContext.Operations.GetPaymentTypes().Where(pType => pType.Kind == PaymentTypeKind.Terminal && PluginContext.Operations.GetPaymentSystemKey(pType) == "MealVoucherPayment").Count() > 1)
      {
        PluginContext.Operations.AddErrorMessage(Language.PluginConfiguredTwiceOrMorePleaseDeleteOther, "MealVoucher Payment");
        PluginContext.Shutdown(Language.PluginConfiguredTwiceOrMore);
        throw new PaymentSystemRegistrationException(Language.PluginConfiguredTwiceOrMore);
      }

      // set correct culture
      CultureInfo culture = PluginContext.Operations.GetHostTerminalSettings().Culture;
      // Sets both the current thread and the default for threads created later, so resource
      // strings read on other threads also follow the terminal culture.
      Thread.CurrentThread.CurrentUICulture = culture;
      Thread.CurrentThread.CurrentCulture = culture;
      CultureInfo.DefaultThreadCurrentUICulture = culture;
      CultureInfo.DefaultThreadCurrentCulture = culture;

      // SQL40 is initialised before the two CreateDB calls, and configuration is loaded before the
      // processor is built or any handler reads PluginHelpers.Config.
      SQL40.Initialize();

      MealVoucher.CreateDB();
      OrderStateStorage.CreateDB();

      PluginContext.Log.Info("Load configuration...");
      PluginHelpers.ReloadConfig();
      PluginContext.Log.Info("Configuration loaded");


      mvPayment = new MealVoucherPaymentProcessor();

      try
      {
        ScreenChanged screenChanged = new ScreenChanged();

        subscriptions = new List<IDisposable>
        {
            PluginContext.Operations.RegisterPaymentSystem(mvPayment, false),
            PluginContext.Notifications.CafeSessionOpening.Subscribe(CafeSessionOpening),
            PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing),
            PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x => this.NavigatingToPaymentScreen(x)),
            PluginContext.Notifications.BeforeDoCheque.Subscribe(x => this.BeforeDoCheque(x.Order, x.OperationService, x.ViewManager)),
            PluginContext.Notifications.OrderEditBarcodeScanned.Subscribe(x => OrderEditBarcodeScanned(x)),
            PluginContext.Notifications.ScreenChanged.Subscribe(screenChanged),
            PluginContext.Notifications.CurrentCultureChanged.Subscribe(x => {
                // Item1 carries the formatting culture and Item2 the UI culture, applied to the
                // current thread and to future threads alike.
                CultureInfo.CurrentCulture = x.Item1;
                CultureInfo.CurrentUICulture = x.Item2;
                CultureInfo.DefaultThreadCurrentCulture = x.Item1;
                CultureInfo.DefaultThreadCurrentUICulture = x.Item2;
            })
        };

        PluginContext.Log.Info(mvPayment.PaymentSystemName + " registred.");
        PluginContext.Log.Info("Subscribtions finished");
        PluginContext.Log.Info("MealVoucher Payment initialized.");
      }
      catch (LicenseRestrictionException exception)
      {
        PluginContext.Log.Warn(exception.Message);
        // The constructor returns without the success log, and the plugin stays loaded with a null
        // subscription list.
        return;
      }
      catch (PaymentSystemRegistrationException e)
      {
        PluginContext.Log.Warn("Payment system '" + mvPayment.PaymentSystemKey + "': '" + mvPayment.PaymentSystemName + "' wasn't registered. Reason: " + e.Message);
        return;
      }
      // Logs an empty id when no matching payment type exists yet.
      PluginContext.Log.Info(string.Format("Payment system '{0}': '{1}' {2} was successfully registered on server.", mvPayment.PaymentSystemKey, mvPayment.PaymentSystemName, PaymentType?.Id));
    }

    public void Dispose()
    {
      if (subscriptions != null)
      {
        foreach (var subscription in subscriptions)
        {
          subscription?.Dispose();
        }
      }
      PluginContext.Log.Info("MealVoucher Payment finished.");
    }

    #region BeforeDoCheque
    /// <summary>
    /// Runs only when the EnableBeforeDoPrint setting is on and the order status is New or Bill.
    /// </summary>
    private void BeforeDoCheque(IOrder order, IOperationService os, IViewManager vm)
    {
      if (Properties.Settings.Default.EnableBeforeDoPrint)
      {
        if (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill)
        {
          // Fetched before the search; when it is null the slip is still built and UpdateOrder
          // still runs, but only an error is logged.
          IPrinterRef _cheque = PluginContext.Operations.TryGetReceiptChequePrinter(true);

          decimal? change = null;
          // Items are reread by order id. The first non-deleted product whose Number equals
          // ProductNumber supplies the change as its ResultSum, and later matches are ignored.
          // With no match, nothing is stored or printed.
          foreach (IOrderRootItem itemRoot in PluginContext.Operations.TryGetOrderById(order.Id)?.Items)
          {
            if (itemRoot is IOrderProductItem productItem)
            {
              if (productItem.Product.Number.Equals(PluginHelpers.Config.ProductNumber) && !productItem.Deleted)
              {
                change = productItem.ResultSum;
                break;
              }
            }
          }

          if (change != null)
          {
            XElement div = new XElement("doc");
            IRestaurant restaurant = PluginContext.Operations.GetHostRestaurant();
            div.Add(new XElement("center", restaurant.CompanyName));
            div.Add(new XElement("center", restaurant.Name));
            div.Add(new XElement("center", restaurant.Address));
            div.Add(new XElement("pair", new XAttribute("left", "Order No."), new XAttribute("right", order.Number)));
            div.Add(new XElement("pair", new XAttribute("left", "Open time"), new XAttribute("right", order.OpenTime.ToString("yyyy-MM-dd HH:mm:ss"))));
            div.Add(new XElement("pair", new XAttribute("left", "Close time"), new XAttribute("right", (order?.CloseTime ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss"))));
            div.Add(new XElement("pair", new XAttribute("left", "Waiter"), new XAttribute("right", order.Waiter.Name)));

            div.Add(new XElement("np"));


            Extensions.Debug(PluginContext.Log, string.Format("Found change {0}", change));
            // Expiry is the end of a day counted from today, for example DateBeforeAt 7 gives
            // today plus 7 days at 23:59:59. A negative value moves it into the past.
            DateTime day7 = DateTime.Now.Date.AddDays(PluginHelpers.Config.DateBeforeAt).AddHours(23).AddMinutes(59).AddSeconds(59);

            // The string returned here is the one printed as the QR code.
            string qrCode = PluginHelpers.DBVoucher.UpdateOrder(order.Id, change, day7);

            try
            {
              if (PluginHelpers.Config.ClientCheque.Any())
              {
                foreach (string line in PluginHelpers.Config.ClientCheque)
                {
                  // The F format follows the current culture's decimal digits, so with two digits
                  // a change of 5.5 prints as "5.50". The date placeholder becomes day-month-year.
                  string _line = line.Replace("{{LeftSum}}", change.Value.ToString("F")).Replace("{{DateBefore}}", day7.ToString("dd-MM-yyyy"));
                  // A template line containing {{QRCode}} is replaced wholly by a qrcode element,
                  // or dropped when QR printing is disabled. Any other text on that line is lost.
                  if (_line.Contains("{{QRCode}}"))
                  {
                    if (Properties.Settings.Default.EnablePrintQRCode)
                    {
                      div.Add(new XElement("qrcode", qrCode));
                    }
                  }
                  else
                  {
                    div.Add(new XElement("left", _line));
                  }
                }
              }
            }
            catch
            {

            }

            Document document = new Document()
            {
              Markup = div
            };
            if (_cheque != null)
            {
              Extensions.Debug(PluginContext.Log, "Try to print.");
              os.Print(_cheque, document);
              Extensions.Debug(PluginContext.Log, "Printed.");
            }
            else
            {
              PluginContext.Log.Error("Printer not configured.");
            }
          }

        }
      }
    }
    #endregion

    #region Navigating to Payment Screen
    private void NavigatingToPaymentScreen((IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, Brarovo.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext) x)
    {
    }
    #endregion

    #region CafeSessionClosing
    /// <summary>
    /// Print Voucher Payment from shift
    /// </summary>
    /// <param name="obj"></param>
    private void CafeSessionClosing((IReceiptPrinter, IViewManager) obj)
    {
      // With no open shift, nothing prints and CloseShift is not called.
      if (PluginHelpers.DBVoucher.GetOpenShift() == null)
      {
        return;
      }

      if (obj.Item1 != null)
      {
        // The slip is built from the open shift's id, and CloseShift still runs afterwards when no
        // printer is supplied.
        var receiptSlip = new ReceiptSlip
        {
          Doc = PluginHelpers.PrintUsedVouchersInSession(obj.Item1, PluginHelpers.DBVoucher.GetOpenShift().Id, true)
        };
        obj.Item1.Print(receiptSlip);
      }

      PluginHelpers.DBVoucher.CloseShift();
    }
    #endregion

    #region CafeSessionOpening
    /// <summary>
    /// Create Shift before to close
    /// </summary>
    /// <param name="obj"></param>
    private void CafeSessionOpening((IReceiptPrinter, IViewManager) obj)
    {
      // Its result is ignored, so only the call itself matters.
      PluginHelpers.DBVoucher.GetOpenShift();
    }
    #endregion

    #region OrderEditBarcodeScanned
    /// <summary>
    /// Does nothing when no discount type matches the configuration, and returns true only for an
    /// empty scan.
    /// </summary>
    private bool OrderEditBarcodeScanned((string barcode, IOrder order, IOperationService os, IViewManager vm) obj)
    {
      bool Result = false;

      if (DiscountType != null)
      {
        try
        {
          Extensions.Debug(PluginContext.Log, obj.barcode);

          if (string.IsNullOrEmpty(obj.barcode))
          {
            PluginContext.Operations.AddErrorMessage(Language.CalnoZaPaymentPlugin_OrderEditBarcodeScanned_NothingToRead, "Brarovo.Front.Api.MealVoucherPlugin");
            return true;
          }

          string barcode = obj.barcode;

          // Braces are added where missing, so a payload scanned without them, such as
          // "OrderId":…,"Change":5 , still parses as a JSON object.
          if (!barcode.StartsWith("{"))
          {
            barcode = "{" + barcode;
          }

          if (!barcode.EndsWith("}"))
          {
            barcode += "}";
          }

          Extensions.Debug(PluginContext.Log, barcode);

          if (string.IsNullOrEmpty(barcode))
          {
            return false;
          }

          // Malformed text throws a JsonException, which is only logged at debug level, so
          // unrelated barcodes are ignored without a popup.
          QRCodeClass qrCodeObject = JsonConvert.DeserializeObject<QRCodeClass>(barcode);

          // Checks run in order: already used, then expired (BeforeAt at or before now), then a
          // change of zero or less. Each throws an ArgumentException whose message the general
          // catch shows in a popup.
          if (PluginHelpers.DBVoucher.GetChangeInOrder(qrCodeObject))
          {
            throw new ArgumentException(Language.ChangeFromOrderCanTBeAddedThisDiscountAddedInOtherOrder);
          }

          if (qrCodeObject.BeforeAt <= DateTime.Now)
          {
            throw new ArgumentException(Language.ChangeFromOrderCanTBeAddedDateExpiried);
          }

          if (qrCodeObject.Change <= 0)
          {
            throw new ArgumentException(Language.ChangeFromOrderCanTBeAddedChangeCanTBeLess0);
          }

          // The discount is submitted before the use is recorded. If submission throws,
          // AddChangeToOrder never runs.
          IEditSession session = obj.os.CreateEditSession();
          session.AddFlexibleSumDiscount(qrCodeObject.Change, DiscountType, PluginContext.Operations.TryGetOrderById(obj.order.Id));
          obj.os.SubmitChanges(session);
          PluginHelpers.DBVoucher.AddChangeToOrder(obj.order.Id, qrCodeObject);
          PluginContext.Log.Info(string.Format(Language.ChangeFromOrder0SuccessfulAddedTo1, qrCodeObject.OrderId, obj.order.Id));
        }
        catch (JsonException e)
        {
          Extensions.Debug(PluginContext.Log, e);
        }
        catch (Exception e)
        {
          PluginContext.Log.Error("OrderEditBarcodeScanned :: Error description started.");
          Extensions.Debug(PluginContext.Log, e);
          obj.vm.ShowErrorPopup(e.Message);
          PluginContext.Log.Error("OrderEditBarcodeScanned :: Error description finished.");
        }
      }

      return Result;
    }
    #endregion
  }
}
