/*
 * Implements part of a cash-register device that records sales with a TSE (German fiscal signing
 * unit) and prints documents on a receipt printer. The constructor applies the host terminal's
 * culture and creates the per-device stores. The printing helpers build XML markup: a shared
 * header of logo and configured lines, plus either a TSE footer or a pay-in/pay-out body. That
 * markup is sent to the printer picked from the device settings. EnableAdditionalToPrint sets
 * one-shot flags that the sale print path reads. GetDeviceInfo refreshes parameters before
 * reporting the current state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.FiskalyService.OrdersStorage;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Brarovo.Front.Api.FiskalyService.Services;

using DeviceState = Brarovo.Front.Api.Data.Device.State;
using DeviceInfo = Brarovo.Front.Api.Data.Device.Results.DeviceInfo;

namespace Brarovo.Front.Api.FiskalyService
{

    #region FiskalyService

    internal partial class FiskalyService : ICashRegister
    {
        /// <summary>
        /// Starts as Stopped; GetDeviceInfo reports this value as it stands.
        /// </summary>
        private State state = DeviceState.Stopped;
        private object orderChangeLock = new object();
        private object serviceInitLock = new object();
        /// <summary>
        /// Projects a fiscal button menu item to its Name, for use wherever menu items are shown or
        /// compared as text.
        /// </summary>
        private readonly Func<FiscalButtonMenu, string> menuSelect = item => item.Name;
        private object lockObject = new object();

        /// <summary>
        /// Конструктор класса, вызывается при создании драйвера кассы.
        /// CashRegisterSettings - настройки, заданные пользователем в iikoOffice.
        /// </summary>
        public FiskalyService(Guid deviceId, CashRegisterSettings cashRegisterSettings)
        {
            // The terminal culture is applied to this thread and set as the default for new
            // threads, so number and date formatting follow the terminal, e.g. sum.ToString("F")
            // in the pay-in/out document.
            var terminalSettings = PluginContext.Operations.GetHostTerminalSettings();
            var culture = terminalSettings.Culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;

            // These fields must be set before the stores below are created, since every store is
            // keyed by the same deviceId.
            this.deviceId = deviceId;
            this.cashRegisterSettings = cashRegisterSettings;
            this.fiskalySettings = new FiskalySettings(cashRegisterSettings);
            diffParser = new FiskalyOrderParser();


            // Creates the five per-device stores on each construction: order state, orders, shift
            // control, shift queue and cheque archive.
            OrderStateStorage.CreateDB(deviceId);
            FiskalyOrdersStorage.CreateDB(deviceId);
            ShiftControlDBContext.CreateDB(deviceId);
            ShiftControlQueue.CreateDB(deviceId);
            FiskalyChequeArchive.CreateDB(deviceId);
        }

        /// <summary>
        /// Runs Unsubscribe when the garbage collector finalizes the instance, so event handlers
        /// are detached even without an explicit stop.
        /// </summary>
        ~FiskalyService()
        {
            Unsubscribe();
        }

        public Guid DeviceId
        {
            get { return deviceId; }
        }

        public string DeviceName
        {
            // A fixed display name, the same for every device instance.
            get { return "Fiskaly Service (V2Sign)"; }
        }

        /// <summary>
        /// Список типов оплат по умолчанию
        /// </summary>
        public static List<FiscalRegisterPaymentType> DefaultPayments
        {
            get
            {
                // Builds a new list on each call, one entry per enum member: Id is the numeric
                // value ("D") and Name is the identifier ("G"), so a member with value 2 yields Id
                // "2".
                return new List<FiscalRegisterPaymentType>(
                    Enum.GetValues(typeof(Transaction.PaymentType))
                        .Cast<Transaction.PaymentType>()
                        .Select(item => new FiscalRegisterPaymentType { Id = item.ToString("D"), Name = item.ToString("G") }));
            }
        }

        /// <summary>
        /// Формирует подвал чека с данными TSE и QR-кодом
        /// </summary>
        private static XElement GenerateReceiptTseFooter(TransactionFinishedResult receiptData, FiskalySettings fiskalySettings, int fontWidth)
        {
            // Each setting falls back to a default when it is missing or has no default entry:
            // mode "TSEQR", QR size "normal", correction "medium".
            var tseMode = fiskalySettings.PrintTseInformation?.Values?.FirstOrDefault(x => x.IsDefault)?.Name ?? "TSEQR";
            var qrSize = fiskalySettings.PrintQrCodeSize?.Values?.FirstOrDefault(x => x.IsDefault)?.Name ?? "normal";
            var qrCorrection = fiskalySettings.PrintQrCodeCorrection?.Values?.FirstOrDefault(x => x.IsDefault)?.Name ?? "medium";

            var footer = new XElement("center");
            // "TSEQR" prints both the TSE lines and the QR code, "TSONLY" prints just the lines,
            // and "QRONLY" prints just the QR code; any other mode returns an empty center
            // element.
            if (tseMode.Equals("TSEQR") || tseMode.Equals("TSONLY"))
            {
                footer.Add(new XElement("pair", new XAttribute("left", "TSE-Transaktionsnr."), new XAttribute("right", receiptData.Number)));
                // Start and finish times come in as Unix timestamps and are printed in the
                // invariant sortable pattern yyyy-MM-ddTHH:mm:ss.
                footer.Add(new XElement("pair", new XAttribute("left", "TSE-Start"),
                    new XAttribute("right", UnixTimeStampToDateTime(receiptData.StartTime).ToString("s", CultureInfo.InvariantCulture))));
                footer.Add(new XElement("pair", new XAttribute("left", "TSE-Finish"),
                    new XAttribute("right", UnixTimeStampToDateTime(receiptData.FinishTime).ToString("s", CultureInfo.InvariantCulture))));
                // Long values (serial, signature, public key) go through GetTablePairElements with
                // the font width, which may return several elements per value; each element is
                // added in order.
                foreach (var element in GetTablePairElements("TSE-Seriennummer", receiptData.CertificateSerial, fontWidth))
                    footer.Add(element);
                foreach (var element in GetTablePairElements("TSE-Signaturcount", receiptData.Signature, fontWidth))
                    footer.Add(element);
                footer.Add(new XElement("pair", new XAttribute("left", "TSE-Zeitformat"), new XAttribute("right", receiptData.TimeFormat)));
                footer.Add(new XElement("pair", new XAttribute("left", "TSE-Algorithmus"), new XAttribute("right", receiptData.SignatureAlgorithm)));
                foreach (var element in GetTablePairElements("TSE-PublicKey", receiptData.PublicKey, fontWidth))
                    footer.Add(element);
            }
            if (tseMode.Equals("TSEQR") || tseMode.Equals("QRONLY"))
            {
                footer.Add(new XElement("qrcode", new XAttribute("size", qrSize), new XAttribute("correction", qrCorrection), receiptData.QrCode));
            }
            return footer;
        }

        /// <summary>
        /// Формирует документ внесения / выемки денег
        /// </summary>
        private static IEnumerable<XElement> GenerateRecieptDocDoPayInOut(decimal? sum, IUser user, string operationName, string lowString)
        {
            // An iterator: nothing is built until the caller enumerates it, so DateTime.Now is
            // read at that moment and a null sum throws only then, from sum.Value.
            yield return new XElement("center",
                new XElement("np"),
                new XElement("line", new XAttribute("symbols", "-")),
                new XElement("f0", operationName),
                new XElement("line", new XAttribute("symbols", "-")),
                new XElement("np"));
            yield return new XElement("pair", new XAttribute("left", "Datum"), new XAttribute("right", DateTime.Now.ToString("dd.MM.yyyy HH:mm")));
            yield return new XElement("pair", new XAttribute("left", "Kassieren"), new XAttribute("right", user.Name));
            yield return new XElement("line", new XAttribute("symbols", "-"));
            // "F" uses the current culture set in the constructor, e.g. 12.5 prints as "12,50"
            // under a German culture.
            yield return new XElement("pair", new XAttribute("left", lowString), new XAttribute("right", sum.Value.ToString("F")));
            yield return new XElement("center", new XElement("f0", "ALLE SUMMEN IN EURO"));
        }

        private void PrintDocument(XElement document)
        {
            // When no printer is found, the name in the tuple still identifies the configured
            // setting, which is why the warning below can show it.
            var (printer, printerName) = GetPrinter();
            var printerId = printer?.Id;
            if (printer != null)
            {
                PluginHelpers.Debug(PluginContext.Log, string.Format("PrinterID  {0} ({1}).", printerName, printerId), fiskalySettings.DebugMode.Value);
                PluginHelpers.Debug(PluginContext.Log, string.Format("PrinterID  {0} ({1}) :: Generating report...", printerName, printerId), fiskalySettings.DebugMode.Value);
                // The header is rebuilt for each print, so changes to the logo or header lines
                // apply without a restart.
                var printDocument = new Document
                {
                    Markup = new XElement("doc", AddHeader(), document)
                };
                PluginHelpers.Debug(PluginContext.Log, string.Format("PrinterID  {0} ({1}) :: Report has been generated.", printerName, printerId), fiskalySettings.DebugMode.Value);
                PluginHelpers.Debug(PluginContext.Log, string.Format("PrinterID  {0} ({1}) :: Try to print...", printerName, printerId), fiskalySettings.DebugMode.Value);
                ILog Log = PluginContext.Log;
                // Passes false as the third argument to Print, and only logs the outcome; a failed
                // print is not reported to the caller.
                string str = PluginContext.Operations.Print(printer, printDocument, false)
                    ? string.Format("PrintDocument {0} ({1}) :: PrintCheque completed.", printerName, printerId)
                    : string.Format("PrintDocument {0} ({1}) :: PrintCheque not completed.", printerName, printerId);
                Log.Info(str);
                return;
            }
            PluginContext.Log.Warn(string.Format("PrinterID {0} ({1}) :: Receipt printer no configured.", printerName, printerId));
        }

        private void PrintDocument(IEnumerable<XElement> document, bool openCashDraw = false, bool isSale = false)
        {
            var (printer, printerName) = GetPrinter();
            var printerId = printer?.Id;
            if (printer == null)
            {
                PluginContext.Log.Warn(string.Format("PrintDocument {0} ({1}) :: No receipt printer configured.", printerName, printerId));
                return;
            }
            PluginHelpers.Debug(PluginContext.Log, string.Format("PrintDocument {0} ({1}).", printerName, printerId), fiskalySettings.DebugMode.Value);
            PluginHelpers.Debug(PluginContext.Log, string.Format("PrintDocument {0} ({1}) :: Generating report...", printerName, printerId), fiskalySettings.DebugMode.Value);

            // XElement enumerates the element sequence in its constructor. With openCashDraw the
            // sequence is enumerated a second time and this first markup is replaced.
            var markup = new XElement("doc", AddHeader(), document);
            if (openCashDraw)
            {
                // The empty "bell" attribute on the doc element is the only difference from the
                // plain markup.
                markup = new XElement("doc", new XAttribute("bell", ""), AddHeader(), document);
            }
            if (isSale)
            {
                // A sale gets the extra accounting data when the user chose it via
                // EnableAdditionalToPrint or the setting always asks for it. The flag is cleared
                // after one use, so the next sale does not inherit the choice.
                if (EnableAdditionalYesNo || fiskalySettings.PrintBewirtungsBeleg.Value)
                {
                    markup = AdditionalPrint.RefubrishData(markup);
                    EnableAdditionalYesNo = false;
                }
            }
            var printDocument = new Document { Markup = markup };

            PluginHelpers.Debug(PluginContext.Log, string.Format("PrintDocument {0} ({1}) :: Report has been generated.", printerName, printerId), fiskalySettings.DebugMode.Value);
            PluginHelpers.Debug(PluginContext.Log, string.Format("PrintDocument {0} ({1}) :: Try to print...", printerName, printerId), fiskalySettings.DebugMode.Value);
            ILog Log = PluginContext.Log;
            string str = PluginContext.Operations.Print(printer, printDocument, false)
                ? string.Format("PrintDocument {0} ({1}) :: PrintCheque completed.", printerName, printerId)
                : string.Format("PrintDocument {0} ({1}) :: PrintCheque not completed.", printerName, printerId);
            Log.Info(str);
        }

        /// <summary>
        /// Определяет принтер по настройке устройства
        /// </summary>
        private (IPrinterQueueRef, string) GetPrinter()
        {
            // The default entry's Name selects the printer kind: "1" receipt printer, "2" bill
            // printer, "3" document printer; any other Name returns a null printer along with the
            // entry's Label.
            var printerSetting = fiskalySettings.PrinterIiko.Values.FirstOrDefault(x => x.IsDefault);
            if (printerSetting == null)
                return (null, "No printer");

            IPrinterQueueRef printer = null;
            var printerName = printerSetting?.Label;
            switch (printerSetting?.Name)
            {
                case "1":
                    printer = PluginContext.Operations.TryGetReceiptChequePrinter(true);
                    break;
                case "2":
                    // A null section is passed for the bill and document printers, so no
                    // restaurant section is given in the lookup.
                    printer = PluginContext.Operations.TryGetBillPrinter((IRestaurantSection)null, false);
                    break;
                case "3":
                    printer = PluginContext.Operations.TryGetDocumentPrinter((IRestaurantSection)null, false);
                    break;
            }
            return (printer, printerName);
        }

        /// <summary>
        /// Заголовок документа: логотип и строки заголовка из настроек
        /// </summary>
        private XElement AddHeader()
        {
            var header = new XElement("center");
            header.Add(DocumentLogoService.Instance.Logo);
            // Each header list is read in its own try, so a failure reading one list skips only
            // the rest of that list; the logo and the other list are kept.
            try
            {
                // The first header lines use font "f2", the second ones "f0".
                foreach (var line in FiskalyPlugin.pluginSettings.Header1Report)
                    header.Add(new XElement("f2", line));
            }
            catch
            {
            }
            try
            {
                foreach (var line in FiskalyPlugin.pluginSettings.Header2Report)
                    header.Add(new XElement("f0", line));
            }
            catch
            {
            }
            return header;
        }

        private void ShowOkPopupOnPaymentScreen((IOrder, IOperationService, Brarovo.Front.Api.UI.IViewManager, (Guid, String, Boolean, String)) info)
        {
            // Unpacks the tuple and shows a fixed OK popup through the view manager it carries.
            var order = info.Item1;
            var operationService = info.Item2;
            var viewManager = info.Item3;
            viewManager.ShowOkPopup("Тестовое окно", "Сообщение показано с помощью SamplePlugin.");
        }

        /// <summary>
        /// Выбор дополнительной печати: бухгалтерская информация или печать чека на принтер
        /// </summary>
        private void EnableAdditionalToPrint(IOrder order, IOperationService os, IViewManager vm)
        {
            // Both flags are reset first, so cancelling or choosing nothing leaves neither flag
            // set from an earlier call.
            EnableAdditionalYesNo = false;
            EnablePrintAnywayYesNo = false;
            var options = new List<string>() { "Add Buchhaltungsinformationen" };
            // With no default receipt type, "0" is used, which offers only the accounting option.
            var receiptType = fiskalySettings.ReceiptType?.Values?.FirstOrDefault(x => x.IsDefault)?.Name ?? "0";
            if (receiptType.Equals("1") || receiptType.Equals("2"))
                options.Add("Print cheque to printer");

            // The chooser returns the index of the picked option: 0 is the accounting entry and 1
            // exists only when the receipt type is "1" or "2". Any other result leaves both flags
            // false.
            switch (vm.ShowChooserPopup(cashRegisterSettings.FriendlyName, options))
            {
                case 0:
                    // The choice is confirmed by a second Yes/No popup; only a Yes sets
                    // EnableAdditionalYesNo, which the next sale print reads and clears.
                    if (vm.ShowYesNoPopup(cashRegisterSettings.FriendlyName, "Möchten Sie die Buchhaltungsinformationen drucken?", null, null))
                        EnableAdditionalYesNo = true;
                    break;
                case 1:
                    if (vm.ShowYesNoPopup(cashRegisterSettings.FriendlyName, "Print cheque to printer ?", null, null))
                        EnablePrintAnywayYesNo = true;
                    break;
            }
        }

        /// <summary>
        /// Возвращает состояние и настройки устройства.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            // Parameters are refreshed before the state is read, so the reported settings reflect
            // the current configuration.
            SetupParameters();
            // Comment is "Running" only for the Running state; every other state, not just
            // Stopped, is reported as "Stopped".
            var deviceInfo = new DeviceInfo
            {
                State = this.state,
                Comment = state == DeviceState.Running ? "Running" : "Stopped",
                Settings = cashRegisterSettings
            };
            return deviceInfo;
        }
    }
}
#endregion
