// Stand-in for the point-of-sale host program's device API (cash registers and their data), written for this project:
// called members only, plain classes with settable properties.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Devices
{
    public interface IDevice
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        DeviceInfo GetDeviceInfo();
        void Start();
        void Stop();
        void Setup(DeviceSettings newSettings);
        void RemoveDevice();
    }

    public interface ICashRegister : IDevice
    {
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        CashRegisterResult GetCashRegisterData();
        CashRegisterResult DoXReport(IUser user, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession cafeSession, IUser user, bool printEklzReport, IViewManager viewManager);
        CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields);
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
        void DoOpenSession(IUser user, IViewManager viewManager);
        CashRegisterResult DoPayIn(decimal sum, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(decimal sum, IUser cashier, IViewManager viewManager);
        void OpenDrawer(IUser user, IViewManager viewManager);
        bool IsDrawerOpened();
        void PrintText(string text);
        QueryInfoResult GetQueryInfo();
        DirectIoResult DirectIo(CommandExecute execute);
        void DoCorrection(CorrectionTask task, IViewManager viewManager);
        CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task);
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
    }

    public interface ICashRegisterFactory
    {
        string CodeName { get; }
        DeviceSettings DefaultDeviceSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public enum State { Stopped, Starting, Started, Stopping, Error, Running }

    public class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Settings
{
    [Serializable]
    public class DeviceSettings
    {
        public string Code { get; set; }
        public bool Autorun { get; set; }
        public string FriendlyName { get; set; }
        public List<DeviceSetting> Settings { get; set; } = new List<DeviceSetting>();
        public CustomerDisplaySettings CustomerDisplaySettings { get; set; }
    }

    [Serializable]
    public class CashRegisterSettings : DeviceSettings
    {
        public DeviceNumberSetting Font0Width { get; set; }
        public DeviceCustomEnumSetting OfdProtocolVersion { get; set; }
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; } = new List<FiscalRegisterPaymentType>();
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; } = new List<FiscalRegisterTaxItem>();
    }

    [Serializable] public class CustomerDisplaySettings { public bool IsEnabled { get; set; } }
    [Serializable] public class InternalCustomerDisplaySettings : CustomerDisplaySettings { }

    [Serializable]
    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public enum DeviceNumberSettingKind { Integer, Decimal, Int = Integer }

    [Serializable]
    public class DeviceNumberSetting : DeviceSetting
    {
        public decimal? Value { get; set; }
        public decimal MaxValue { get; set; }
        public decimal MinValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    [Serializable]
    public class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
        public int MaxLength { get; set; }
    }

    [Serializable]
    public class DeviceBooleanSetting : DeviceSetting
    {
        public bool Value { get; set; }
    }

    [Serializable]
    public partial class DeviceCustomEnumSetting : DeviceSetting
    {
        public List<DeviceCustomEnumSettingValue> Values { get; set; } = new List<DeviceCustomEnumSettingValue>();
    }

    [Serializable]
    public class DeviceCustomEnumSettingValue
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool IsDefault { get; set; }
    }

    [Serializable]
    public class FiscalRegisterPaymentType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public partial class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem() { }
        public FiscalRegisterTaxItem(string id, bool isVat, bool isException, decimal rate, string name)
        {
            Id = id; IsVat = isVat; IsException = isException; Rate = rate; Name = name;
        }
        public string Id { get; set; }
        public bool IsVat { get; set; }
        public bool IsException { get; set; }
        public decimal Rate { get; set; }
        public string Name { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    [Serializable]
    public class CashRegisterResult
    {
        public CashRegisterResult() { }
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? sessionNumber, string serialNumber, int? documentNumber, int? billNumber, int? spentDocumentsCount, string documentDateTime)
        {
            CashSum = cashSum; TotalIncomeSum = totalIncomeSum; SessionNumber = sessionNumber; SerialNumber = serialNumber;
            DocumentNumber = documentNumber; BillNumber = billNumber; SpentDocumentsCount = spentDocumentsCount; DocumentDateTime = documentDateTime;
        }
        public decimal? CashSum { get; set; }
        public decimal? TotalIncomeSum { get; set; }
        public int? SessionNumber { get; set; }
        public string SerialNumber { get; set; }
        public int? DocumentNumber { get; set; }
        public int? BillNumber { get; set; }
        public int? SpentDocumentsCount { get; set; }
        public string DocumentDateTime { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public override string ToString() =>
            $"Success={Success} Message={Message} Cash={CashSum} TotalIncome={TotalIncomeSum} Session={SessionNumber} Serial={SerialNumber} Document={DocumentNumber} Bill={BillNumber}";
    }

    public enum CashRegisterStatusField { SessionNumber, UnsentDocumentsCount, SerialNumber, SessionStatus, RestaurantMode }

    [Serializable]
    public partial class CashRegisterStatus
    {
        public int? SessionNumber { get; set; }
        public string SerialNumber { get; set; }
    }

    [Serializable]
    public partial class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
        public bool SupportsPayInAfterSessionClose { get; set; }
    }

    [Serializable]
    public class SupportedCommand { public string Name { get; set; } }

    [Serializable]
    public class QueryInfoResult
    {
        public QueryInfoResult(List<SupportedCommand> supportedCommands, bool isDirectIoSupported)
        {
            SupportedCommands = supportedCommands; IsDirectIoSupported = isDirectIoSupported;
        }
        public List<SupportedCommand> SupportedCommands { get; }
        public bool IsDirectIoSupported { get; }
    }

    [Serializable]
    public class DirectIoResult
    {
        public DirectIoResult(Document document, string message) { Document = document; Message = message; }
        public Document Document { get; }
        public string Message { get; }
    }

    [Serializable] public class CheckFfd12MarkingResult { }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    [Serializable]
    public class Document
    {
        public XElement Markup { get; set; }
    }

    [Serializable] public class CommandExecute { public string Name { get; set; } }
    [Serializable] public class CorrectionTask { }
    [Serializable] public class CheckFfd12MarkingTask { }
    [Serializable] public class CustomerDisplayTextTask { public string Text { get; set; } }
}
