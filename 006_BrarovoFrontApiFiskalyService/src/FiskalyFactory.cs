/*
 * Creates FiskalyService cash registers for the front and publishes their default settings. The
 * defaults are built once in the constructor. They combine the factory code and description,
 * FiskalyService's default payment types and tax items, and an empty OfdProtocolVersion enum. They
 * also include every static non-public field of FiskalySettings, read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Settings;
using System.Reflection;
using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.FiskalyService
{
	/// <summary>
	/// Фабрика интерфейса, через который фронт получает доступ к фискализатору Fiskaly
	/// </summary>
	internal class FiskalyFactory : ICashRegisterFactory
	{
        public DeviceSettings DefaultDeviceSettings { get; }

		public string FactoryCode => "Fiskaly Service (V2Sign)";

		public string Description => "Fiskaly Service (V2Sign)";

		/// <summary>
		/// A null settings object is rejected; each call returns a new FiskalyService for the given
		/// device id.
		/// </summary>
		public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
		{
			if (settings == null)
				throw new ArgumentNullException("settings");
			return new FiskalyService(deviceId, settings);
		}

		public FiskalyFactory()
		{
			DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

		/// <summary>
		/// Построить настройки по умолчанию для фискализатора
		/// </summary>
		/// <returns>Настройки фискализатора</returns>
		private DeviceSettings InitDefaultDeviceSettings()
		{
			var settings = new CashRegisterSettings()
			{
				FactoryCode = FactoryCode,
				Description = Description,
				Settings = new List<DeviceSetting>(),
                FiscalRegisterPaymentTypes = FiskalyService.DefaultPayments,
                FiscalRegisterTaxItems = FiskalyService.DefaultTaxItems,
                OfdProtocolVersion = new DeviceCustomEnumSetting { Name = "OfdProtocolVersion", Values = new List<DeviceCustomEnumSettingValue>() }
            };

			// GetValue(null) reads static fields. Every such field must hold a DeviceSetting,
			// because the cast throws for any other type.
			settings.Settings.AddRange(
				typeof(FiskalySettings).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Select(info => (DeviceSetting)info.GetValue(null))
			);
			return settings;
		}
	}
}
