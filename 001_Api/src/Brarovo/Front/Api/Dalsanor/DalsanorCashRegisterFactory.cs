/*
 * Supplies the plugin host with the Dalsanor cash register driver: a code name, one set of default
 * device settings and a way to create register instances from saved settings. The defaults are
 * built once, in the constructor, from the tax entries held by DalsanorConfiguration, so that
 * configuration must already be loaded when the factory is created. Create only checks its
 * settings for null and hands them to a new DalsanorCashRegister with the device id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Dalsanor.Enums;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Dalsanor
{
	/// <summary>
	/// Фабрика для создания драйвера ККМ
	/// </summary>
	internal sealed class DalsanorCashRegisterFactory : MarshalByRefObject, ICashRegisterFactory
	{
		#region fields

		private const string CashRegisterName = "Dalsanor";

		/// <summary>
		/// Returning null gives this remoted object an unlimited lifetime lease, so the remoting
		/// layer does not disconnect the factory after it has been idle.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		#endregion
		#region ctors

		/// <summary>
		/// Конструктор
		/// </summary>
		public DalsanorCashRegisterFactory()
		{
			// Computed only here, because DefaultDeviceSettings has no setter; tax entries added
			// to the configuration later are not seen by this instance.
			DefaultDeviceSettings = InitDefaultDeviceSettings();
		}

		#endregion

		#region Implementation of IDeviceFactory

		/// <summary>
		/// Уникальный код драйвера
		/// </summary>
		public string CodeName
		{
			get { return CashRegisterName; }
		}

		/// <summary>
		/// Настройки устройства по умолчанию
		/// </summary>
		public DeviceSettings DefaultDeviceSettings { get; }

		private CashRegisterSettings InitDefaultDeviceSettings()
		{
			// Font0Width below defaults to 42 characters per line and may be set from 10 to 100.
			const int minLineWidth = 42;
			const int maxLineWidth = 100;
			const int defaultLineWidth = 10;

			var fiscalTaxItems = new List<FiscalRegisterTaxItem>();

			// Entries are taken in key order, so the tax list always comes out sorted by key.
			foreach (var item in DalsanorConfiguration.FiscalRegisterTaxes.OrderBy(a => a.Key))
			{
				bool isTaxVat = false;
				bool isTaxException = false;
				decimal taxRateValue = 0;
				string taxApiTaxName = string.Empty;

				try
				{
					// Each value needs at least four fields split on ',' or ';': two booleans, a
					// decimal rate and a tax name, e.g. "true;false;20;VAT20" gives the item (key,
					// true, false, 20, "VAT20"). Any field that fails to parse throws, the catch
					// below swallows it, and that entry is dropped without a log message. The rate
					// is parsed with the current culture's number format.
					var valuesInItem = item.Value.Split(',', ';');
					if (valuesInItem.Length < 4)
						throw new ArgumentNullException();

					if (!bool.TryParse(valuesInItem[0].ToLower(), out isTaxVat))
						throw new ArgumentNullException();

					if (!bool.TryParse(valuesInItem[1].ToLower(), out isTaxException))
						throw new ArgumentNullException();

					if (!decimal.TryParse(valuesInItem[2], out taxRateValue))
						throw new ArgumentNullException();

					taxApiTaxName = valuesInItem[3];

					fiscalTaxItems.Add(new FiscalRegisterTaxItem(item.Key, isTaxVat, isTaxException, taxRateValue, taxApiTaxName));
				}
				catch
				{
					// ignored
				}
			}

			// поддерживаемы формы оплат
			var fiscalRegisterPaymentTypes = new List<FiscalRegisterPaymentType>
			{
				new FiscalRegisterPaymentType
				{
					// Each payment type id is the enum member's name and its display name is that
					// member's description.
					Id = EnumFiscalRegisterPaymentType.Cash.ToString(),
					Name = EnumFiscalRegisterPaymentType.Cash.GetDescription()
				},
				new FiscalRegisterPaymentType
				{
					Id = EnumFiscalRegisterPaymentType.Cashless.ToString(),
					Name = EnumFiscalRegisterPaymentType.Cashless.GetDescription()
				},
				new FiscalRegisterPaymentType
				{
					Id = EnumFiscalRegisterPaymentType.Credit.ToString(),
					Name = EnumFiscalRegisterPaymentType.Credit.GetDescription()
				},
				new FiscalRegisterPaymentType
				{
					Id = EnumFiscalRegisterPaymentType.Prepayment.ToString(),
					Name = EnumFiscalRegisterPaymentType.Prepayment.GetDescription()
				},
				new FiscalRegisterPaymentType
				{
					Id = EnumFiscalRegisterPaymentType.Bonuses.ToString(),
					Name = EnumFiscalRegisterPaymentType.Bonuses.GetDescription()
				}
			};

			// Settings is filled by reflection with every public static field of
			// DalsanorCashRegisterSettings, each cast to DeviceSetting, so adding such a field
			// there adds it to the device settings.
			var result = new CashRegisterSettings
			{
				Code = CodeName,
				Autorun = false,
				CustomerDisplaySettings = new InternalCustomerDisplaySettings { IsEnabled = false },
				FriendlyName = "VELRIRIO.DalsaNor",
				Settings = new List<DeviceSetting>(typeof(DalsanorCashRegisterSettings).GetFields(BindingFlags.Static | BindingFlags.Public).Select(info => (DeviceSetting)info.GetValue(null))),
				Font0Width =
					new DeviceNumberSetting
					{
						Name = "Font0Width",
						Value = minLineWidth,
						Label = "Символов в строке",
						MaxValue = maxLineWidth,
						MinValue = defaultLineWidth,
						SettingKind = DeviceNumberSettingKind.Integer
					},
				OfdProtocolVersion = new DeviceCustomEnumSetting
				{
					Name = "OfdProtocolVersion",
					Label = "Версия ФФД",
					Values = new List<DeviceCustomEnumSettingValue> {
										new DeviceCustomEnumSettingValue {Name=string.Empty, IsDefault = true, Label  = "Без ФФД" },
									}
				},
				FiscalRegisterPaymentTypes = fiscalRegisterPaymentTypes,
				FiscalRegisterTaxItems = fiscalTaxItems
			};

			return result;
		}

		/// <summary>
		/// Создает экземпляр драйвера с указанными настройками
		/// </summary>
		/// <param name="deviceId">Id устройства</param>
		/// <param name="settings">Настройки драйвера</param>
		/// <returns>Экземпляр драйвера с настройками</returns>
		/// <exception cref="ArgumentNullException">Если <paramref name="settings"/> равно null</exception>
		public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
		{
			// A null check is the only validation; the device id is passed on unchecked.
			if (settings == null)
				throw new ArgumentNullException("settings");
			return new DalsanorCashRegister(deviceId, settings);
		}


		#endregion
	}
}
