namespace Brarovo.Front.Api.Dalsanor
{
    using System.Linq;

    using Brarovo.Front.Api.Data.Device.Settings;

    /// <summary>
    /// Encapsulates settings specific for cash register.
    /// </summary>
    public class DalsanorCashRegisterSettings
    {
        /// <summary>
        /// Default IP address setting
        /// </summary>
        public static readonly DeviceStringSetting DefaultIpAddressSetting = new DeviceStringSetting
        {
            Name = "IpAddressSetting",
            Label = "Dalsanor IP address ",
            Value = "http://192.168.89.255:8989",
            MaxLength = 200
        };

        /// <summary>
        /// Default timeout value.
        /// </summary>
        public static readonly DeviceNumberSetting DefaultTimeOutSetting = new DeviceNumberSetting
        {
            Name = "TimeOutSetting",
            Value = 5, // В секундах
            Label = "Timeout (sec)",
            MaxValue = 60,
            MinValue = 1,
            SettingKind = DeviceNumberSettingKind.Integer
        };

        /// <summary>
        /// Default debug.
        /// </summary>
        public static readonly DeviceNumberSetting DefaultDebugSetting = new DeviceNumberSetting
        {
            Name = "DebugSetting",
            Value = 2,
            Label = "Level of debug",
            MaxValue = 5,
            MinValue = 0,
            SettingKind = DeviceNumberSettingKind.Integer
        };

        /// <summary>
        /// Held by reference, not copied; each property reads the live Settings list, so later
        /// changes to that list are seen.
        /// </summary>
        private readonly CashRegisterSettings deviceSettings;

        /// <summary>
        /// Initializes a new instance of the <see cref="DalsanorCashRegisterSettings"/> class.
        /// </summary>
        /// <param name="settings">
        /// The settings.
        /// </param>
        public DalsanorCashRegisterSettings(CashRegisterSettings settings)
        {
            this.deviceSettings = settings;
        }

        /// <summary>
        /// IP-адрес Омнисофт
        /// </summary>
        public DeviceStringSetting IpAddressSetting
        {
            get
            {
                // This key must equal the Name of DefaultIpAddressSetting; the three lookups here
                // and the Default* names are tied, and a rename on one side makes the lookup
                // return null.
                return this.GetSetting<DeviceStringSetting>("IpAddressSetting");
            }
        }

        /// <summary>
        /// Время ожидания
        /// </summary>
        public DeviceNumberSetting TimeOutSetting
        {
            get
            {
                return this.GetSetting<DeviceNumberSetting>("TimeOutSetting");
            }
        }

        /// <summary>
        /// Уровень отладки
        /// </summary>
        public DeviceNumberSetting DebugSetting
        {
            get
            {
                return this.GetSetting<DeviceNumberSetting>("DebugSetting");
            }
        }

        /// <summary>
        /// Returns null when no setting has this name. A setting with this name but of another
        /// DeviceSetting subclass throws InvalidCastException.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting
        {
            return (T)this.deviceSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }
    }
}
