using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Dalsanor.Client;
using Brarovo.Front.Api.Dalsanor.Client.Exceptions;
using Brarovo.Front.Api.UI;
using Device = Brarovo.Front.Api.Data.Device;


namespace Brarovo.Front.Api.Dalsanor
{
	internal sealed class DalsanorCashRegister : MarshalByRefObject, ICashRegister
	{
		#region fields

		/// <summary>
		/// Клиент для работы
		/// </summary>
		private DalsanorClient omniboxClient;

		/// <summary>
		/// Идентификатор устройства
		/// </summary>
		private readonly Guid deviceId;

		/// <summary>
		/// Настройка устройства
		/// </summary>
		private CashRegisterSettings cashRegisterSettings;

		/// <summary>
		/// Наименование устройства
		/// </summary>
		private const string DeviceFriendlyName = "VELRIRIO.DalsaNor";

		/// <summary>
		/// Returning null gives the remoting proxy an unlimited lease, so the host's cross-domain
		/// reference never expires while the device lives.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Подписки
		/// </summary>
		private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
		/// <summary>
		/// Состояние
		/// </summary>
		private Device.State state = Device.State.Stopped;

		/// <summary>
		/// Объект для блокирования доступа к операциям с ККТ
		/// </summary>
		private readonly object lockObject = new object();

		#endregion


		#region ctors

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="deviceId"></param>
		/// <param name="cashRegisterSettings"></param>
		public DalsanorCashRegister(Guid deviceId, CashRegisterSettings cashRegisterSettings)
		{
			this.deviceId = deviceId;
			this.cashRegisterSettings = cashRegisterSettings;
		}

		#endregion

		#region Implementation of IDevice

		/// <summary>
		/// Идентификатор устройства
		/// </summary>
		public Guid DeviceId
		{
			get { return deviceId; }
		}

		/// <summary>
		/// Наименование устройства
		/// </summary>
		public string DeviceName
		{
			get { return DeviceFriendlyName; }
		}

		/// <summary>
		/// Проверяет состояние устройства
		/// </summary>
		private void CheckStarted()
		{
			if (state != Device.State.Started)
				throw new DeviceNotStartedException("Device not started");
		}

		/// <summary>
		/// Запрашивает информации об устройстве
		/// </summary>
		/// <returns></returns>
		public DeviceInfo GetDeviceInfo()
		{
			var di = new DeviceInfo
			{
				State = state,
				Comment = "Работает",
				Settings = cashRegisterSettings
			};
			return di;
		}

		/// <summary>
		/// Запускает устройство
		/// </summary>
		public void Start()
		{
			var cashRegisterOptions = new DalsanorCashRegisterSettings(cashRegisterSettings);
			//Запуск клиента Omniboxx
			omniboxClient = new DalsanorClient(cashRegisterOptions.IpAddressSetting.Value, (int)cashRegisterOptions.TimeOutSetting.Value, (int)cashRegisterOptions.DebugSetting.Value);
			// The state becomes Started only after the client is built, so a failing constructor
			// leaves the device stopped.
			state = Device.State.Started;
			PluginContext.Log.Info(String.Format("Device: '{0} ({1})' was started.", DeviceName, deviceId));
		}

		/// <summary>
		/// Останавливает устройство
		/// </summary>
		public void Stop()
		{
			//Останавливаем устройство
			state = Device.State.Stopping;
			// The client reference is cleared under the lock shared with device operations.
			lock (lockObject)
			{
				if (omniboxClient != null)
				{
					omniboxClient = null;
				}
			}

			state = Device.State.Stopped;
			PluginContext.Log.Info(String.Format("Device: '{0} ({1})' was stopped.", DeviceName, deviceId));
		}

		/// <summary>
		/// Устанавливает новые настройки устройства
		/// и перезапускает его
		/// </summary>
		/// <param name="newSettings">новые настройки устройства</param>
		public void Setup(DeviceSettings newSettings)
		{
			if (newSettings == null)
				throw new ArgumentNullException("newSettings");
			// The cast throws InvalidCastException if the settings are not cash register settings.
			cashRegisterSettings = (CashRegisterSettings)newSettings;
			var cashRegisterOptions = new DalsanorCashRegisterSettings(cashRegisterSettings);

			//Пересоздаем клиент с новыми конфигурационными параметрами
			omniboxClient = new DalsanorClient(cashRegisterOptions.IpAddressSetting.Value, (int)cashRegisterOptions.TimeOutSetting.Value, (int)cashRegisterOptions.DebugSetting.Value);
			PluginContext.Log.InfoFormat("Device: '{0} ({1})' was setup", DeviceName, deviceId);
		}

		/// <summary>
		/// Вызывается при удалении устройства в офисе
		/// </summary>
		public void RemoveDevice()
		{
			Stop();
			PluginContext.Log.InfoFormat("Device: '{0} ({1})' was removed", DeviceName, deviceId);
		}

		#endregion

		#region Implementation of ICashRegister

		/// <summary>
		/// Печатает чек
		/// </summary>
		/// <param name="chequeTask">чек</param>
		/// <param name="viewManager">менеджер UI</param>
		/// <returns>результаты печати чека</returns>
		public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager)
		{
			// Number of units split off into a separate line when the rounded total does not
			// match.
			var oneToPrintRangeAsDecimal = 1;
			CheckStarted();
			if (omniboxClient != null)
			{
				PluginContext.Log.InfoFormat("Device: '{0} ({1})'. Cheque printed.", DeviceName, deviceId);

				var sales = new List<ChequeSale>();
				foreach (var item in chequeTask.Sales)
				{
					// The unit price is rounded to 2 places, so price times amount can drift from
					// the line sum. A zero or missing Amount makes this throw.
					decimal itemSumPrice = Math.Round((item.Sum.GetValueOrDefault() / item.Amount.Value), 2, MidpointRounding.ToEven);
					decimal itemSum = Math.Round(itemSumPrice * item.Amount.Value, 2, MidpointRounding.ToEven);
					var contractor = new Contractor(item?.Contractor?.Name, item?.Contractor?.TaxpayerId, item?.Contractor?.PhoneNumber);

					// Example: Sum 10.00 for 3 units gives price 3.33 and total 9.99; delta 0.01
					// makes one unit cost 3.34, leaving 6.66 for the remaining 2 units at 3.33.
					if (item.Sum != itemSum)
					{
						var delta = item.Sum.Value - itemSum;
						var sum = itemSumPrice + delta;

						// The task's own item is changed here, so the sum and amount left over go
						// into the main line below.
						item.Sum = item.Sum - sum;
						item.Amount = item.Amount - oneToPrintRangeAsDecimal;

						sales.Add(new ChequeSale(item.Name, item.Code, sum, oneToPrintRangeAsDecimal, item.GuestName, item.Section, item.Vat, item.DiscountSum, item.IncreaseSum, sum, item.TaxId)
						{
							Comment = item.Comment,
							CommodityCode = item.CommodityCode,
							Contractor = contractor,
							Discount = item?.Discount,
							GtinCode = item?.GtinCode,
							IsTaxable = item.IsTaxable,
							Increase = item?.Increase,
							ItemCategory = item.ItemCategory,
							ProductId = item.ProductId,
							TransferType = item.TransferType
						});
					}

					// For a split item this line holds the remaining units at the rounded price;
					// otherwise it is the unchanged item.
					sales.Add(new ChequeSale(item.Name, item.Code, itemSumPrice, item.Amount, item.GuestName, item.Section, item.Vat, item.DiscountSum, item.IncreaseSum, item.Sum, item.TaxId)
					{
						Comment = item.Comment,
						CommodityCode = item.CommodityCode,
						Contractor = contractor,
						Discount = item?.Discount,
						GtinCode = item?.GtinCode,
						IsTaxable = item.IsTaxable,
						Increase = item?.Increase,
						ItemCategory = item.ItemCategory,
						ProductId = item.ProductId,
						TransferType = item.TransferType
					});

				}
				// The task's sale list is replaced with the split lines before it is sent to the
				// device.
				chequeTask.Sales = sales;

				return omniboxClient.CreateDocumentCommand(chequeTask, viewManager);
			}

			// A missing client stops the device before reporting the error, so later calls fail at
			// CheckStarted.
			Stop();
			throw new DalsanorException("Device is not started", "DoCheque", 284);
		}

		/// <summary>
		/// Возвращает результат подсчета сумм ККМ. Используется при закрытии смены.
		/// </summary>
		/// <returns></returns>
		public CashRegisterResult GetCashRegisterData()
		{
			if (omniboxClient != null)
			{
				return omniboxClient.GetCashRegisterResult();
			}

			Stop();
			throw new DalsanorException("Device is not started", "GetCashRegisterData", 312);
		}

		/// <summary>
		/// Печатает Z-отчет
		/// </summary>
		/// <param name="cashierName">имя кассира</param>
		/// <param name="cashierTaxpayerId">ИНН кассира</param>
		/// <param name="printEklzReport"></param>
		/// <param name="viewManager">менеджер UI</param>
		/// <returns>результаты печати Z-отчета</returns>
		public CashRegisterResult DoZReport(string cashierName, string cashierTaxpayerId, bool printEklzReport, IViewManager viewManager)
		{
			CheckStarted();

			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. Z-report printed.", DeviceName, deviceId);

			if (omniboxClient != null)
			{
				return omniboxClient.CloseShiftCommand();
			}

			Stop();
			throw new DalsanorException("Device is not started", "DoZReport", 337);
		}

		/// <summary>
		/// Позволяет запросить текущее состояние ККМ: количество непереданных документов, номер смены и т.д.
		/// </summary>
		/// <param name="statusFields">список полей состояния ККМ, которые нужно вернуть в ответе</param>
		/// <returns>статус ККМ</returns>
		public CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields)
		{
			// Always returns an empty status whatever fields are asked for.
			return new CashRegisterStatus();
		}

		/// <summary>
		/// Печатает X-отчет
		/// </summary>
		/// <param name="cashierName">имя кассира</param>
		/// <param name="cashierTaxpayerId">ИНН кассира</param>
		/// <param name="viewManager">менеджер UI</param>
		/// <returns>результаты печати X-отчета</returns>
		public CashRegisterResult DoXReport(string cashierName, string cashierTaxpayerId, IViewManager viewManager)
		{
			CheckStarted();
			omniboxClient.GetXReportCommand();
			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. X-report printed.", DeviceName, deviceId);
			// After the X report the totals are returned from the same query used at shift close.
			return GetCashRegisterData();

		}

		/// <summary>
		/// Печатает текст пользовательского сообщения
		/// </summary>
		public void PrintText(string text)
		{
		}

		/// <summary>
		/// Открывает кассовую смену
		/// </summary>
		/// <param name="cashierName">имя кассира</param>
		/// <param name="cashierTaxpayerId">ИНН кассира</param>
		/// <param name="viewManager">менеджер UI</param>
		public void DoOpenSession(string cashierName, string cashierTaxpayerId, IViewManager viewManager)
		{
			// Only asks for the shift status; no opening command is sent here.
			CheckStarted();
			omniboxClient.GetShiftStatus();

			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. Session opened.", DeviceName, deviceId);
		}

		/// <summary>
		/// Пробивает внесение денег в кассу безналичными
		/// </summary>
		/// <param name="sum">сумма внесения</param>
		/// <param name="cashier">кассир</param>
		/// <param name="viewManager">менеджер UI</param>
		/// <returns>результаты внесения денег в кассу</returns>
		public CashRegisterResult DoPayIn(decimal sum, IUser cashier, IViewManager viewManager)
		{
			CheckStarted();
			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. PayIn.", DeviceName, deviceId);
			return omniboxClient.DepositCommand(sum, cashier);
		}

		/// <summary>
		/// Пробивает выплату денег из кассы безналичными
		/// </summary>
		/// <param name="sum">сумма выплаты</param>
		/// <param name="cashier">кассир</param>
		/// <param name="viewManager">менеджер UI</param>
		/// <returns>результаты выплаты денег из кассы</returns>
		public CashRegisterResult DoPayOut(decimal sum, IUser cashier, IViewManager viewManager)
		{
			CheckStarted();
			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. PayOut.", DeviceName, deviceId);
			return omniboxClient.WithdrawCommand(sum, cashier);
		}

		/// <summary>
		/// Открывает денежный ящик
		/// </summary>
		/// <param name="cashierName">имя кассира</param>
		/// <param name="cashierTaxpayerId">ИНН кассира</param>
		/// <param name="viewManager">менеджер UI</param>
		public void OpenDrawer(string cashierName, string cashierTaxpayerId, IViewManager viewManager)
		{
		}

		/// <summary>
		/// Возвращает информацию о том, открыт ли денежный ящик
		/// </summary>
		/// <returns>true, если денежный ящик открыт</returns>
		public bool IsDrawerOpened()
		{
			return false;
		}

		/// <summary>
		/// Запрос возможностей устройства
		/// </summary>
		/// <returns>Информация об возможностях устройства</returns>
		public QueryInfoResult GetQueryInfo()
		{
			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. Get query info.", DeviceName, deviceId);
			return new QueryInfoResult(
				new List<SupportedCommand>(), false);
		}

		/// <summary>
		/// Выполняет указанную команду
		/// </summary>
		/// <param name="execute">Информация о команде</param>
		/// <returns>Результат выполнения команды. Не может быть null.</returns>
		public DirectIoResult DirectIo(CommandExecute execute)
		{
			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. DirectIo.", DeviceName, deviceId);
			return new DirectIoResult(new Document(), "123123123");
		}
		/// <summary>
		/// Печатает счет
		/// </summary>
		/// <param name="billTask">счет</param>
		/// <param name="viewManager">менеджер UI</param>
		/// <returns>результат печати счета</returns>
		public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
		{
			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. BillCheque.", DeviceName, deviceId);
			return GetCashRegisterData();
		}

		/// <summary>
		/// Печатает чек коррекции
		/// </summary>
		/// <param name="task">чек коррекции</param>
		/// <param name="viewManager">менеджер UI</param>
		public void DoCorrection(CorrectionTask task, IViewManager viewManager)
		{
			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. Correction.", DeviceName, deviceId);
		}
		#endregion

		#region Implementation ICustomerDisplay

		/// <summary>
		/// Активирует режим ожидания для дисплея покупателя
		/// </summary>
		/// <param name="timeToIdle">время до активации режима</param>
		public void CustomerDisplayIdle(TimeSpan timeToIdle)
		{
			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. CustomerDisplayIdle.", DeviceName, deviceId);
		}

		/// <summary>
		/// Выводит текст на дисплей покупателя
		/// </summary>
		/// <param name="task">текст и время показа для дисплея покупателя</param>
		public void CustomerDisplayText(CustomerDisplayTextTask task)
		{
			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. CustomerDisplayText.", DeviceName, deviceId);
		}
		#endregion

		public CashRegisterDriverParameters GetCashRegisterDriverParameters()
		{
			// Keys in the configuration dictionary are looked up in upper case. A missing key
			// gives null, which falls back to the default passed to ToBoolOrDefault.
			DalsanorConfiguration.CashRegisterDriverParameters.TryGetValue(("IsCancellationSupported").ToUpper(), out var strIsCancellationSupported);
			var isCancellationSupported = strIsCancellationSupported.ToBoolOrDefault(false);

			DalsanorConfiguration.CashRegisterDriverParameters.TryGetValue(("ZeroCashOnClose").ToUpper(), out var strZeroCashOnClose);
			var zeroCashOnClose = strZeroCashOnClose.ToBoolOrDefault(true);

			PluginContext.Log.Info(String.Format("IsCancellationSupported = {0} / ZeroCashOnClose = {1}", isCancellationSupported, zeroCashOnClose));

			return new CashRegisterDriverParameters
			{
				CanPrintText = true,
				CanPrintBarcode = false,
				CanPrintLogo = false,
				CanPrintQRCode = false,
				CanUseFontSizes = false,
				Font0Width = 44,
				Font1Width = 42,
				Font2Width = 22,
				IsCancellationSupported = isCancellationSupported,
				ZeroCashOnClose = zeroCashOnClose,
				IsBillTaskSupported = false,
				SupportsPayInAfterSessionClose = false
			};
		}

		public CashRegisterResult DoXReport(IUser user, IViewManager viewManager) => DoXReport(user?.Name, user?.TaxpayerId, viewManager);
		public CashRegisterResult DoZReport(ICafeSession cafeSession, IUser user, bool printEklzReport, IViewManager viewManager) => DoZReport(user?.Name, user?.TaxpayerId, printEklzReport, viewManager);
		public void DoOpenSession(IUser user, IViewManager viewManager) => DoOpenSession(user?.Name, user?.TaxpayerId, viewManager);
		public void OpenDrawer(IUser user, IViewManager viewManager) => OpenDrawer(user?.Name, user?.TaxpayerId, viewManager);
		public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task) => new CheckFfd12MarkingResult();

		#region IDisposable Members
		/// <summary>
		/// Выполняет освобождение ресурсов
		/// </summary>
		public void Dispose()
		{
			// Subscriptions are disposed in reverse order of adding; remoting errors from a host
			// that is already gone are ignored so the rest still get disposed.
			while (subscriptions.Any())
			{
				var subscription = subscriptions.Pop();
				try
				{
					subscription.Dispose();
				}
				catch (System.Runtime.Remoting.RemotingException)
				{
					// ignored
				}
			}
		}

		#endregion
	}
}
