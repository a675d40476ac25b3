/*
 * Implements the cash-register operations of the fiskaly device: cash pay-outs, X and Z reports,
 * and reading the current register totals. A pay-out runs a withdraw transaction, records it as
 * DSFinV-K data, lowers the open shift's cash, and prints and archives a receipt. X and Z reports
 * both build a cash point closing request, render it with GenerateRecieptDocXZ, print it and
 * archive it. Only the Z-report uploads the closing and closes the shift. Each operation returns
 * GetCashRegisterData, except that a failing Z-report falls back to a minimal result.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using static Brarovo.Front.Api.FiskalyService.PluginHelpers;

namespace Brarovo.Front.Api.FiskalyService
{

    internal partial class FiskalyService : ICashRegister
    {
        /// <summary>
        /// Регистрация выплаты из кассы
        /// </summary>
        public Api.Data.Device.Results.CashRegisterResult DoPayOut(Api.Data.Device.Tasks.PayOutTask payOutTask, IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. PayOut.", DeviceName, deviceId);

            // One operation id is generated here and passed both to the transaction call and to
            // the DSFinV-K record, so the two entries for this pay-out share the same id.
            Guid operationId = Guid.NewGuid();
            var (transactionId, res) = PayInOutOrderRecieptStartAndFinish(EnumOperationType.Withdraw, payOutTask.Sum, operationId);
            PluginHelpers.DBContent.PayInOutDSFinVKTransaction(EnumBusinessCasesType.Geldtransit, payOutTask.Sum, cashier, fiskalySettings.ClientId.Value.Trim(), operationId, transactionId, true);

            // Lowers the open shift's counters by the paid-out sum, booked under the Geldtransit
            // business case.
            PluginHelpers.DBContent.DecreaseOpenShiftCRR(payOutSum: payOutTask.Sum, businessCase: EnumBusinessCasesType.Geldtransit);
            IEnumerable<XElement> receiptDoc = GenerateRecieptDocDoPayInOut(payOutTask.Sum, cashier, "Entnahme von Bargeld", $"Erfolgte Barauszahlung");
            PrintDocument(receiptDoc, buildImageFormat: true, isCopy: false);
            // The receipt is archived together with the transaction result returned above.
            PluginHelpers.DBArchive.AddCheque(receiptDoc, EnumOperationType.Withdraw, res, 0, payOutTask.Sum, true);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Формирование Х-отчета
        /// </summary>
        public Api.Data.Device.Results.CashRegisterResult DoXReport(Api.Data.Device.Tasks.XReportTask xReportTask, IUser user, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. X-report started.", DeviceName, deviceId);

            // Only the request is kept; the closing id and the "created" flag are discarded, so an
            // X-report never uploads a closing.
            var (_, cashPointRequest, _) = GetDCashPointClosingsRequest();
            Debug(PluginContext.Log, cashPointRequest, fiskalySettings.DebugMode.Value);

            var shift = PluginHelpers.DBContent.GetOpenShift();
            // ClientId must parse as a Guid; otherwise a DeviceException is thrown before anything
            // is printed or archived.
            var isClientGuid = Guid.TryParse(fiskalySettings.ClientId.Value.Trim(), out var clientId);

            if (!isClientGuid)
                throw new DeviceException($"Invalid ClientId Guid '{fiskalySettings.ClientId.Value}'");

            // The user may be null here and then "TEST" is printed. DoZReport reads user.Name
            // directly, so it needs a non-null user.
            var cashCash = user?.Name ?? "TEST";
            var request = cashPointRequest;
            // A shift without a stored cash sum reports 0, and one without an opening time uses
            // the current time.
            var cashSum = shift.CashSum.GetValueOrDefault(0m);
            var payInOutOpen = shift.Opened ?? DateTime.Now;
            int? cafeSession = GetCafeSession();

            Guid? nullClientId = clientId;
            // No closing time is passed because the X-report leaves the shift open; DoZReport
            // passes the current time and the extra true flag.
            DateTime? nullDateTime = null;

            var doc = GenerateRecieptDocXZ(cashCash, request, cashSum, payInOutOpen, nullDateTime, cafeSession, nullClientId);
            PrintDocument(doc);
            DBArchive.AddCheque(doc, EnumOperationType.XReport, null, 0, cashPointRequest.CashStatement.Payment.FullAmount);

            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. X-report finished.", DeviceName, deviceId);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Распечатать Z-отчет  и на текущем кафе-сеансе
        /// </summary>
        public Api.Data.Device.Results.CashRegisterResult DoZReport(ICafeSession cafeSession, Api.Data.Device.Tasks.ZReportTask zReportTask, IUser user, IViewManager viewManager)
        {
            PluginContext.Log.Info($"Device: '{DeviceName} ({deviceId})'. Z-report printed. {user.Name} print Z-Report drawer.");

            // Finished orders and prepayments are removed before the closing request is built, so
            // the request is built after this cleanup.
            RemoveFinishedOrders();
            RemoveFinishedPrepayments();

            var (zReportID, request, zReportCreated) = GetDCashPointClosingsRequest();
            // The closing is uploaded only when GetDCashPointClosingsRequest reports that it
            // created a new one.
            if (zReportCreated)
                uploaderDSFinVk.SendCashRegisterClosing(zReportID, request);

            Shifts shift = PluginHelpers.DBContent.GetOpenShift();
            var isClientGuid = Guid.TryParse(fiskalySettings.ClientId.Value.Trim(), out Guid clientId);
            if (!isClientGuid)
                throw new DeviceException($"Invalid ClientId Guid '{fiskalySettings.ClientId.Value}'");

            var cashCash = user.Name;
            var dCashPointClosingsRequest = request;
            var shiftCashSum = shift.CashSum;
            var shiftOpened = shift.Opened;
            decimal cashSum = shiftCashSum == null ? 0 : (decimal)shiftCashSum;
            DateTime shiftOpenedDate = shiftOpened == null ? DateTime.Now : (DateTime)shiftOpened;
            DateTime shiftClosedDate = DateTime.Now;
            int? cafeSessionNumber = GetCafeSession();

            var doc = GenerateRecieptDocXZ(cashCash, dCashPointClosingsRequest, cashSum, shiftOpenedDate, shiftClosedDate, cafeSessionNumber, clientId, true);
            PrintDocument(doc);
            DBArchive.AddCheque(doc, EnumOperationType.ZReport, null, 0, request.CashStatement.Payment.FullAmount);

            Api.Data.Device.Results.CashRegisterResult data;
            // Totals are read before the shift is closed, so they describe the shift being ended.
            // Any exception from either call is swallowed. A result with only the serial number
            // and the current time is returned, and Success is left unset. If GetCashRegisterData
            // throws, the shift stays open.
            try
            {
                data = GetCashRegisterData();
                //после Z-отчета - закрыть смену
                PluginHelpers.DBContent.CloseOpenedShift();
            }
            catch
            {
                decimal? emptySum = default;
                var model = uploader.ClientData;
                var serialNumber = model.SerialNumber;
                var now = DateTime.Now.ToString();
                data = new Api.Data.Device.Results.CashRegisterResult(emptySum, emptySum, default, serialNumber, default, default, default, now, default, default, default);
            }

            return data;
        }

        /// <summary>
        /// Получить номер кафе-сеанса кассы с учетом последнего сохраненного номера
        /// </summary>
        private int? GetCafeSession()
        {
            // The number is the register's current cafe session number, or 0 if it has none, plus
            // the stored LastCafeSession offset. For example, session 5 with an offset of 100
            // gives 105.
            var cashRegister = PluginContext.Operations.GetCashRegisterInfoById(this.deviceId);
            var cafeSession = PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegister);
            int cafeSessionNumber = cafeSession == null ? 0 : cafeSession.Number;
            int lastCafeSession = 0;
            try
            {
                // If the settings have no LastCafeSession property, the offset stays 0.
                lastCafeSession = FiskalyPlugin.pluginSettings.LastCafeSession;
            }
            catch (System.Configuration.SettingsPropertyNotFoundException)
            {
            }

            return cafeSessionNumber + lastCafeSession;
        }

        public Api.Data.Device.Results.CashRegisterResult GetCashRegisterData()
        {
            Debug(PluginContext.Log, "GetCashRegisterData", fiskalySettings.DebugMode.Value);

            // All totals come from the open shift in the local database, not from the fiskaly
            // service.
            var (cashSum, payOutSum, fiscalShiftNumber) = PluginHelpers.DBContent.GetOpenShiftCRR();

            var clientId = fiskalySettings.ClientId.ToString();
            var now = DateTime.Now.ToString();

            // Success is set to true only on this path; the fallback result built in DoZReport
            // leaves it at its default.
            var data = new Brarovo.Front.Api.Data.Device.Results.CashRegisterResult(cashSum, payOutSum, fiscalShiftNumber, clientId, default, default, default, now, default, default, default)
            {
                Success = true
            };

            return data;

        }
    }
}
