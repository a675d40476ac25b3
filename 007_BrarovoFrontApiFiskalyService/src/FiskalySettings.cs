/*
 * Gives typed access to the fiscal plugin's device settings held in a CashRegisterSettings. Each
 * property looks its setting up by name on every read, so changes to the underlying list are seen
 * without a refresh. A static constructor builds one default object per setting, taking each Name
 * from nameof of the matching property, so the defaults and the lookups use the same keys. The tax
 * items are not read from the settings list but come from FiskalyService.DefaultTaxItems.
 */
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.FiskalyService.Resources;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.FiskalyService.ShiftControl;

namespace Brarovo.Front.Api.FiskalyService
{
    class FiskalySettings
    {
        /// <summary>
        /// Held by reference and read on every property access; nothing is cached.
        /// </summary>
        readonly CashRegisterSettings cashRegisterSettings;
        /// <summary>
        /// Shared by all instances and built once in the static constructor. Each Name has to equal
        /// the matching property name, or GetSetting will never find a setting saved under it.
        /// </summary>
        static readonly DeviceStringSetting DefaultPublicKey;
        static readonly DeviceStringSetting DefaultPrivateKey;
        static readonly DeviceStringSetting DefaultTssId;
        static readonly DeviceStringSetting DefaultClientId;
        static readonly DeviceNumberSetting DefaultRetryTime;
        static readonly DeviceCustomEnumSetting DefaultCashRegisterType;
        static readonly DeviceStringSetting DefaultMasterClientId;
        static readonly DeviceBooleanSetting DefaultProcessingFlagUmsatzsteuerNichtErmittelbar;
        static readonly DeviceBooleanSetting DefaultPrintQrCode;
        static readonly DeviceBooleanSetting DefaultPrintBewirtungsBeleg;
        static readonly DeviceBooleanSetting DefaultDebugMode;

        public FiskalySettings(CashRegisterSettings cashRegisterSettings)
        {
            this.cashRegisterSettings = cashRegisterSettings;
        }

        public CashRegisterSettings CashRegisterSettings => cashRegisterSettings;
        /// <summary>
        /// Scans the list linearly and returns the first setting with that name, or null when none
        /// exists; a duplicate name resolves to the first entry. The cast is a reference cast, so a
        /// setting with the right name but another type throws InvalidCastException instead of
        /// returning null.
        /// </summary>
        T GetSetting<T>(string name) where T : DeviceSetting
        {
            return (T)cashRegisterSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }

        #region Settings

        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get { return FiskalyService.DefaultTaxItems; } }
        public DeviceStringSetting PublicKey => GetSetting<DeviceStringSetting>(nameof(PublicKey));
        public DeviceStringSetting PrivateKey => GetSetting<DeviceStringSetting>(nameof(PrivateKey));
        public DeviceStringSetting TssId => GetSetting<DeviceStringSetting>(nameof(TssId));
        public DeviceStringSetting ClientId => GetSetting<DeviceStringSetting>(nameof(ClientId));
        public DeviceNumberSetting RetryTime => GetSetting<DeviceNumberSetting>(nameof(RetryTime));
        public DeviceCustomEnumSetting CashRegisterType => GetSetting<DeviceCustomEnumSetting>(nameof(CashRegisterType));
        public DeviceStringSetting MasterClientId => GetSetting<DeviceStringSetting>(nameof(MasterClientId));
        public DeviceBooleanSetting ProcessingFlagUmsatzsteuerNichtErmittelbar => GetSetting<DeviceBooleanSetting>(nameof(ProcessingFlagUmsatzsteuerNichtErmittelbar));
        public DeviceBooleanSetting PrintQrCode => GetSetting<DeviceBooleanSetting>(nameof(PrintQrCode));
        public DeviceBooleanSetting PrintBewirtungsBeleg => GetSetting<DeviceBooleanSetting>(nameof(PrintBewirtungsBeleg));
        public DeviceBooleanSetting DebugMode => GetSetting<DeviceBooleanSetting>(nameof(DebugMode));

        static FiskalySettings()
        {
            // RetryTime defaults to 15 and is declared with the Int number kind, so it is meant to
            // hold whole numbers.
            var retryTimeDefaultValue = 15;
            DefaultPublicKey = new DeviceStringSetting() { Name = nameof(PublicKey), Value = "", Label = Language.PublicKeySetting };
            DefaultPrivateKey = new DeviceStringSetting() { Name = nameof(PrivateKey), Value = "", Label = Language.PrivateKeySetting};
            DefaultTssId = new DeviceStringSetting() { Name = nameof(TssId), Value = "", Label = Language.TssIdSetting };
            DefaultClientId = new DeviceStringSetting() { Name = nameof(ClientId), Value = "", Label = Language.ClientIdSetting };
            DefaultRetryTime = new DeviceNumberSetting() { Name = nameof(RetryTime), Value = retryTimeDefaultValue, SettingKind = DeviceNumberSettingKind.Int, Label = Language.RetryTimeSetting, };
            // Offers three choices whose Names are the EnumCashRegisterTypes member names, so a
            // stored value maps back to the enum by name. Master is the only entry marked as the
            // default.
            DefaultCashRegisterType = new DeviceCustomEnumSetting()
            {
                IsList = true,
                Label = Language.CashRegisterTypeSettings,
                Name = nameof(CashRegisterType),
                Values = new List<DeviceCustomEnumSettingValue>()
                {
                    new DeviceCustomEnumSettingValue()
                    {
                        IsDefault = true,
                        Label = "Master",
                        Name = EnumCashRegisterTypes.MASTER.ToString()
                    },
                    new DeviceCustomEnumSettingValue()
                    {
                        IsDefault = false,
                        Label = "Slave without TSS",
                        Name = EnumCashRegisterTypes.SLAVE_WITHOUT_TSS.ToString()
                    },
                    new DeviceCustomEnumSettingValue()
                    {
                        IsDefault = false,
                        Label = "Slave with TSS",
                        Name = EnumCashRegisterTypes.SLAVE_WITH_TSS.ToString()
                    }
                }
            };
            DefaultMasterClientId = new DeviceStringSetting() { Name = nameof(MasterClientId), Value = "", Label = Language.MasterClientIdSetting };
            // Like the other boolean settings built here, this flag defaults to false.
            DefaultProcessingFlagUmsatzsteuerNichtErmittelbar = new DeviceBooleanSetting() 
            {
                Label = Language.ProcessingFlagUmsatzsteuerNichtErmittelbarSettings,
                Name = nameof(ProcessingFlagUmsatzsteuerNichtErmittelbar),
                Value = false
            };
            DefaultPrintQrCode = new DeviceBooleanSetting() { Name = nameof(PrintQrCode), Value = false, Label = Language.PrintQrCode };
            DefaultPrintBewirtungsBeleg = new DeviceBooleanSetting() { Name = nameof(PrintBewirtungsBeleg), Value = false, Label = Language.PrintBewirtungsBeleg };
            DefaultDebugMode = new DeviceBooleanSetting() { Name = nameof(DebugMode), Value = false, Label = Language.DebugModeSetting };
        }

        #endregion
    }
}
