using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Reflection;

namespace Brarovo.Front.Api.FiskalyService
{
    /// <summary>
    ///     Фабрика для создания экземпляров ККМ.
    /// </summary>
    internal class FiskalyFactory : ICashRegisterFactory
    {
        /// <summary>
        ///     Наименование драйвера, с помощью которого новая ККМ будет зарегистрирована на сервере ресторана.
        /// </summary>
        public string CodeName => "Fiskaly Service (V2Sign)";

        /// <summary>
        /// Built once in the constructor; the factory serves the same instance for every device.
        /// </summary>
        public DeviceSettings DefaultDeviceSettings { get; }

        /// <summary>
        ///     Создает новый экземпляр ККМ с драйвером, обозначаемым данной фабрикой.
        /// </summary>
        /// <param name="settings">
        ///     Настройки создаваемой ККМ. В случае, если драйвер ККМ не поддерживает никаких настроек, то
        ///     объект может быть равен null.
        /// </param>
        /// <returns>Новый экземпляр ККМ с драйвером, обозначаемым данной фабрикой.</returns>
        /// <exception cref="ArgumentException">
        ///     Описание исключения можно найти в библиотеке MSDN "#ArgumentException Class".
        ///     Если значение <paramref name="settings" /> не удовлетворяет описанным в документации на интерфейс
        ///     ограничениям, то выбрасывается исключение.
        /// </exception>
        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            // This driver reads its settings, so null is rejected even though the interface allows
            // it.
            if (settings is null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            return new FiskalyService(deviceId, settings);
        }

        public FiskalyFactory()
        {
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        /// <summary>
        /// The list of settings is gathered by reflection from every private static field of
        /// FiskalySettings. Each such field must hold a DeviceSetting, or the cast throws while the
        /// factory is built.
        /// </summary>
        private DeviceSettings InitDefaultDeviceSettings()
        {
            var retVal = new CashRegisterSettings
            {
                Code = CodeName,
                Settings = new List<DeviceSetting>(
                    typeof(FiskalySettings)
                        .GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                        .Select(info => (DeviceSetting)info.GetValue(null))),
                FiscalRegisterPaymentTypes = FiskalyService.DefaultPayments,
                FiscalRegisterTaxItems = FiskalyService.DefaultTaxItems
            };

            return retVal;
        }
    }
}
