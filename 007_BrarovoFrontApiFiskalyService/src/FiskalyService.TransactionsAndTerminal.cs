/*
 * This code runs the fiscal order and receipt transactions for each order and answers the
 * cash-register host's status and driver-parameter queries. It also keeps a per-order terminal
 * lock as JSON in the order's external data and writes cheque data into the DSFinVK database.
 * Order and receipt helpers check stored start/finish state before they send an update through
 * UpdateTransaction. The terminal lock lets only the host's single point of sale change an order,
 * and DeleteOrder and CheckAndTrySetOrderTerminal enforce it. DeleteOrder serializes its work on
 * orderChangeLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

using Transaction = Brarovo.Front.Api.FiskalyService.Transaction;
using OrderDiffParser = Brarovo.Front.Api.FiskalyService.OrderDiffParser;
using Language = Brarovo.Front.Api.FiskalyService.Resources.Language;
using Newtonsoft.Json;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using Brarovo.Front.Api.FiskalyService.OrdersStorage;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System.Collections.Concurrent;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.View;

namespace Brarovo.Front.Api.FiskalyService
{
	internal partial class FiskalyService : ICashRegister
	{
		#region output

		private void SetTerminalByNonblockingEvent(IOrder order, IViewManager viewManager, IOperationService nonblockingService, string eventName)
		{
			// Exceptions from the lock check are logged and swallowed, so a nonblocking event
			// never fails. viewManager is not used here.
			PluginContext.Log.Info($"SetTerminalByNonblockingEvent Event: {eventName}, nonblockingService order id: {order.Id}");
			try
			{
				CheckAndTrySetOrderTerminal(order, nonblockingService);
			}
			catch(Exception e)
			{
				PluginContext.Log.Warn($"SetTerminalByNonblockingEvent failed with suppressed exception: {e}");
			}
		}

		private void DeleteOrder(IOrder order, IViewManager viewManager)
		{
			PluginContext.Log.Info($"DeleteOrder order #{order.Number} [{order.Id}]");

			// This check runs before orderChangeLock is taken. An order with no terminal record
			// can be deleted from any terminal.
			if (IsOrderTerminalSet(order.Id) && !IsOrderForCurrentTerminal(order.Id))
			{
				throw new OperationCanceledException(
					string.Format(Language.OrderLockedByOtherTerminalError, GetOrderTerminalName(order.Id)));
			}

			lock (orderChangeLock)
			{
				viewManager.ChangeProgressBarMessage(Language.CancellingOrderInProgress);
				// The three steps run in order inside one try. If CancelOrder throws, the stored
				// state is not removed and the receipt is not cancelled, and the error is only
				// logged.
				try
				{
					CancelOrder(order.Id);
					PluginHelpers.OrderStateStorage.RemoveOrder(order.Id);
					CancelReceipt(order.Id);
				}
				catch (Exception ex)
				{
					PluginContext.Log.Error($"DeleteOrder failed with exception (supressed): {ex}");
				}
			}
		}

		#endregion output

		/// <summary>
		/// Each Sync/non-Sync pair calls one core method. The Sync form passes true and returns its
		/// TransactionFinishedResult, and the other passes false and discards it.
		/// </summary>
		private TransactionFinishedResult StartReceiptIfRequiredSync(Guid orderId)
		{
			return StartReceiptIfRequired(orderId, true);
		}

		private void StartReceiptIfRequired(Guid orderId)
		{
			StartReceiptIfRequired(orderId, false);
		}

		private TransactionFinishedResult StartOrderIfRequiredSync(Guid orderId)
		{
			return StartOrderIfRequired(orderId, true);
		}

		private void StartOrderIfRequired(Guid orderId)
		{
			StartOrderIfRequired(orderId, false);
		}

		private TransactionFinishedResult UpdateOrderSync(Guid orderId, List<Transaction.LineItem> items)
		{
			return UpdateOrder(orderId, items, true);
		}

		private void UpdateOrder(Guid orderId, List<Transaction.LineItem> items)
		{
			UpdateOrder(orderId, items, false);
		}

		/// <summary>
		/// Sends a storno only for an order that was started and not yet finished, and returns
		/// whether it sent one. resultRequired is passed on to UpdateTransaction.
		/// </summary>
		private bool CancelOrder(Guid orderId, bool resultRequired = false)
		{
			if (IsOrderStarted(orderId) && !IsOrderFinished(orderId))
			{
				PluginContext.Log.Info($"Cancelling Fiskaly Order (storning) orderId: {orderId}");

				var order = PluginHelpers.OrderStateStorage.GetOrder(orderId);
				// Each stored item becomes a pair of lines that cancel each other. For example,
				// quantity 2 at price 5 gives (name, 2, 5) and ("Storno", -2, 5), which net to 0.
				// An order with no items is sent as Canceled with an empty line list instead of
				// Active.
				var data = new Transaction.RootTransaction
				{
					ClientId = uploader.ClientData.Id,
					State = order.Items.Any() ? Transaction.TransactionState.Active : Transaction.TransactionState.Canceled,
					Transaction = new Transaction.TransactionData
					{
						StandartData = new Transaction.StandardV1Data
						{
							Order = new Transaction.V1Order
							{
								LineItems = order.Items.Any()
									? order.Items.SelectMany(item => new List<Transaction.LineItem>
									{
										new Transaction.LineItem(item.Name, item.Quantity, item.Price),
										new Transaction.LineItem("Storno", -item.Quantity, item.Price)
									}).ToList()
									: new List<Transaction.LineItem>()
							}
						}
					}
				};

				UpdateTransaction(data, orderId, FiskalyTransactionType.Order, resultRequired);

				// Stored items are cleared after the storno is sent, so a later diff against
				// storage starts from an empty order.
				order.Items = new List<OrderDiffParser.Storage.OrderStateItem>();
				PluginHelpers.OrderStateStorage.SaveOrUpdateOrder(order);

				return true;
			}

			return false;
		}

		private bool CancelReceipt(Guid orderId, bool resultRequired = false)
		{
			// Same guard as CancelOrder, but for the receipt transaction. The receipt is sent as a
			// Cancellation with empty VAT and payment amount lists.
			if (IsReceiptStarted(orderId) && !IsReceiptFinished(orderId))
			{
				PluginContext.Log.Info($"Cancelling Fiskaly Receipt with orderId: {orderId}");

				var data = new Transaction.RootTransaction
				{
					ClientId = uploader.ClientData.Id,
					State = Transaction.TransactionState.Canceled,
					Transaction = new Transaction.TransactionData
					{
						StandartData = new Transaction.StandardV1Data
						{
							Receipt = new Transaction.V1Receipt
							{
								Type = Transaction.ReceiptType.Cancellation,
								AmountsPerVatRate = new List<Transaction.AmountPerVat>(),
								AmountsPerPaymentType = new List<Transaction.AmountPerPayment>()
							}
						}
					}
				};

				UpdateTransaction(data, orderId, FiskalyTransactionType.Receipt, resultRequired);

				return true;
			}

			return false;
		}

		private TransactionFinishedResult FinishOrderSync(Guid orderId, List<Transaction.LineItem> items)
		{
			return FinishOrder(orderId, items, true);
		}

		private void FinishOrder(Guid orderId, List<Transaction.LineItem> items)
		{
			FinishOrder(orderId, items, false);
		}

		private TransactionFinishedResult FinishReceiptSync(Guid orderId, List<Transaction.AmountPerPayment> paymentItems, List<Transaction.AmountPerVat> vatItems)
		{
			return FinishReceipt(orderId, paymentItems, vatItems, true);
		}

		private void FinishReceipt(Guid orderId, List<Transaction.AmountPerPayment> paymentItems, List<Transaction.AmountPerVat> vatItems)
		{
			FinishReceipt(orderId, paymentItems, vatItems, false);
		}

		#region [ICashRegister]

		public CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields)
		{
			PluginContext.Log.Info("GetCashRegisterStatus");
			var res = new CashRegisterStatus();
			res.StatusBarInfo = "Fiskaly V2Sign";
			// Only the fields the host requested are filled. Others keep their defaults from the
			// new CashRegisterStatus.
			foreach (var field in statusFields)
			{
				switch (field)
				{
					case CashRegisterStatusField.SessionStatus:
						// The session counts as open when the plugin database reports an open
						// shift.
						res.SessionStatus = PluginHelpers.DBContent.ShiftIsOpen();
						PluginContext.Log.Info($"SessionStatus: {res.SessionStatus}");
						break;
					case CashRegisterStatusField.RestaurantMode:
						res.RestaurantMode = true;
						break;
				}
			}
			return res;
		}

		public CashRegisterDriverParameters GetCashRegisterDriverParameters()
		{
			PluginContext.Log.Info("GetCashRegisterDriverParameters");
			// Side effect: caches the register's CloseEncashmentSetup in PluginHelpers each time
			// the host asks for parameters.
			PluginHelpers.CloseEncashmentSetup = PluginContext.Operations.GetCashRegisterInfoById(deviceId).CloseEncashmentSetup;
			PluginContext.Log.Info(PluginHelpers.CloseEncashmentSetup.ToString());

			// All printing features are reported as unsupported. All three font widths come from
			// the Font0Width setting, or from defaultFontWidth when it is unset.
			return new CashRegisterDriverParameters
			{
				CanPrintText = false,
				CanPrintBarcode = false,
				CanPrintLogo = false,
				CanPrintQRCode = false,
				CanUseFontSizes = false,
				Font0Width = (int)(cashRegisterSettings.CashRegisterSettings.Font0Width?.Value ?? defaultFontWidth),
				Font1Width = (int)(cashRegisterSettings.CashRegisterSettings.Font0Width?.Value ?? defaultFontWidth),
				Font2Width = (int)(cashRegisterSettings.CashRegisterSettings.Font0Width?.Value ?? defaultFontWidth),
				IsCancellationSupported = false,
				ZeroCashOnClose = true,
				IsBillTaskSupported = true,
				NeedToCheckBillNumber = false,
				SupportsPayInAfterSessionClose = false,
				IsRegisterStatusSupported = true
			};
		}

		#endregion [ICashRegister]

		#region Terminal data

		private bool IsOrderTerminalSet(Guid orderId)
		{
			return GetOrderTerminal(orderId) != null;
		}

		/// <summary>
		/// Returns false when no single current terminal can be found, or when the order has no
		/// terminal record, because a null Id never equals a real one.
		/// </summary>
		private bool IsOrderForCurrentTerminal(Guid orderId)
		{
			var currentTerminal = GetCurrentTerminal();
			if (currentTerminal == null)
			{
				return false;
			}

			var res = GetOrderTerminal(orderId)?.Id == currentTerminal.Id;

			if (DebugMode)
			{
				PluginContext.Log.Info($"Order {orderId} is locked for current terminal: {res}");
			}

			return res;
		}

		private string GetOrderTerminalName(Guid orderId)
		{
			var termId = GetOrderTerminal(orderId)?.Id;
			// Returns an empty string when the order has no terminal record.
			return termId.HasValue ? PluginContext.Operations.GetPointOfSaleById((Guid)termId).Name : "";
		}

		private Terminal GetOrderTerminal(Guid orderId)
		{
			// The lock is stored under the PluginName key as serialized Terminal JSON. A null or
			// empty value means no terminal has claimed the order.
			var terminalJsonObj = PluginContext.Operations.TryGetOrderExternalDataByKey(
				PluginContext.Operations.TryGetOrderById(orderId), PluginName);

			if (!string.IsNullOrEmpty(terminalJsonObj))
			{
				return JsonConvert.DeserializeObject<Terminal>(terminalJsonObj);
			}

			return null;
		}

		private Terminal GetCurrentTerminal()
		{
			// A terminal is only determined when the host has exactly one point of sale. With zero
			// or several, null is returned, and callers treat that as unsupported or as not this
			// terminal.
			var pointOfSales = PluginContext.Operations.GetHostTerminalPointsOfSale();
			Terminal currentTerminal = null;

			if (pointOfSales.Count == 1)
			{
				currentTerminal = new Terminal { Id = pointOfSales[0].Id };
			}

			return currentTerminal;
		}

		/// <summary>
		/// Returns null, with a warning, when the order has no terminal record or its point of sale
		/// cannot be found.
		/// </summary>
		private IPointOfSale GetBillTaskPos(IOrder order)
		{
			var orderTerminal = GetOrderTerminal(order.Id);
			if (orderTerminal == null)
			{
				PluginContext.Log.Warn($"No Terminal for order #{order.Number} [{order.Id}].");
				return null;
			}

			var pos = PluginContext.Operations.TryGetPointOfSaleById(orderTerminal.Id);
			if (pos == null)
			{
				PluginContext.Log.Warn($"No Bill POS for order #{order.Number} [{order.Id}]. Terminal {orderTerminal.Id}.");
				return null;
			}

			PluginContext.Log.Info($"Bill POS for order #{order.Number} [{order.Id}] : {pos.Name} [{pos.Id}].");

			return pos;
		}

		private void CheckAndTrySetOrderTerminal(IOrder order, IOperationService nonblockingService = null)
		{
			var orderId = order.Id;
			var serverOrder = PluginContext.Operations.GetOrderById(orderId);
			// An unclaimed order is claimed by this terminal, or rejected if the host has no
			// single point of sale. An order claimed by another terminal is rejected, naming that
			// terminal.
			if (!IsOrderTerminalSet(orderId))
			{
				var term = GetCurrentTerminal();
				if (term != null)
				{
					SetOrderTerminal(serverOrder, nonblockingService);
				}
				else 
				{
					throw new DeviceException(Language.TerminalNotSupportedError);
				}
			}
			else if (!IsOrderForCurrentTerminal(orderId))
			{
				throw new DeviceException(Language.OrderLockedByOtherTerminalError, GetOrderTerminalName(orderId));
			}
		}

		/// <summary>
		/// Writes current terminal data to order extra data.
		/// </summary>
		private bool SetOrderTerminal(IOrder order, IOperationService nonblockingService)
		{
			// Without a single current terminal, curTer is null and the log line below
			// dereferences it, so callers check GetCurrentTerminal first.
			var curTer = GetCurrentTerminal();
			var terString = JsonConvert.SerializeObject(curTer);
			bool isnotSaved = true;
			do 
			{
				try
				{ 
					// The order is fetched again on each attempt so that the write goes against
					// its latest revision after a concurrent modification.
					var orderFresh = PluginContext.Operations.GetOrderById(order.Id);
					// With no nonblockingService, nothing is written and the loop ends. The method
					// still logs the lock and returns true.
					if(nonblockingService == null)
					{
						PluginContext.Log.Warn($"SetOrderTerminal order #{order.Number} [{order.Id}] can't be locked without nonblockingService");
					} 
					else 
					{
						nonblockingService.AddOrderExternalData(PluginName, terString, true, orderFresh, 
							OperationServiceExtensions.GetCredentials(PluginContext.Operations));
					}
				} 
				catch (EntityModifiedException e)
				{
					PluginContext.Log.Warn($"SetOrderTerminal Attempt to save order #{order.Number} [{order.Id}] failed. {e.Message}. Retrying.");
					// continue jumps to the while check with isnotSaved still true, so the write
					// is retried with no attempt limit. Any other exception propagates.
					continue;
				} 

				isnotSaved = false;
			} while (isnotSaved);

			PluginContext.Log.Info(
				$" SetOrderTerminalOrder #{order.Number} [{order.Id}] locked by current terminal [{curTer.Id}].");
			return true;
			
		}

		#endregion

		/// <summary>
		/// Converts seconds since the Unix epoch into a UTC DateTime. Negative values give times
		/// before the epoch.
		/// </summary>
		public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
		{
			System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
			dtDateTime = dtDateTime.AddSeconds(unixTimeStamp);
			return dtDateTime;
		}


		#region Cleanup logic

		/// <summary>
		/// Unsubscribes from events.
		/// </summary>
		private void Unsubscribe()
		{
			// Null-safe, so it can run even if the subscriptions were never created.
			subscriptions?.Dispose();
		}

		#endregion

		#region Bon + DB

		/// <summary>
		/// Builds a DSFinVK transaction for a cheque. A first prepayment id on a non-delivery order
		/// only adds prepayments. Otherwise it sets the head type, payments, item lines, tip lines
		/// and per-VAT totals, then calls transaction.Update().
		/// </summary>
		private void DoChequeInjection(IOrder orderData, ChequeTask chequeTask, bool isReturnGoods, Guid transactionId)
		{
			var sRefVz = chequeTask.IsCancellation || chequeTask.IsRefund ? -1 : 1; //коэф. r для определения отрицательных/положительных сумм в транзакции
																	
			PluginHelpers.Debug(PluginContext.Log, "DoChequeInjection started");
			PluginHelpers.Debug(PluginContext.Log, $"Write order info.");
			PluginHelpers.Debug(PluginContext.Log, orderData); // log order data

			//БД для хранения информации
			var data = PluginHelpers.DBContent.UpdateDSFinVKTransaction(orderData, transactionId, cashRegisterSettings.ClientId.Value, chequeTask, isReturnGoods);
			var transaction = data.dTransaction;
			var wrtTransactionID = data.sequenceValue;

			//шапка-тело чека
			bool isDeliveryOrder = true;
			// isDeliveryOrder stays true for non-delivery orders and for delivery orders of any
			// other service type. It becomes false only for takeaway (DeliveryByClient) and
			// courier delivery.
			var deliveryOrderType = EnumDeliveryType.InHaus; //по умочанию

			if (orderData is IDeliveryOrder)
			{
				isDeliveryOrder = false;
				var doServiceType = (orderData as IDeliveryOrder).OrderType.OrderServiceType;
				if (doServiceType.Equals(OrderServiceTypes.DeliveryByClient))
				{
					deliveryOrderType = EnumDeliveryType.Takeaway;
				}
				else if (doServiceType.Equals(OrderServiceTypes.DeliveryByCourier))
				{
					deliveryOrderType = EnumDeliveryType.Delivery;
				}
				else isDeliveryOrder = true;
				//order is delivery
			}

			//добавим предоплату в чек
			if (chequeTask.PrepaymentIds.GetPrepaymentId(0).HasValue && !(orderData is IDeliveryOrder))
			{
				transaction.AddPrepayments(chequeTask, chequeTask.IsCancellation || chequeTask.IsRefund, wrtTransactionID);
			}
			else
			{
				//действия по Цепочке чека
				transaction.DeliveryType = deliveryOrderType; //тип доставки вынесем за пределы структуры
				// A refund becomes AVBelegstorno and a cancellation AVBelegabbruch. Both set
				// isReturnGoods and negate the total and discount, so payments and lines below are
				// built as returns.
				if (chequeTask.IsCancellation || chequeTask.IsRefund)
				{
					if (chequeTask.IsRefund)
						transaction.Head.Type = EnumTransactionHeadsType.AVBelegstorno;
					else
						transaction.Head.Type = EnumTransactionHeadsType.AVBelegabbruch;
					isReturnGoods = true;
					transaction.Data.FullAmountInclVat *= sRefVz;
					transaction.Data.DiscountSum *= sRefVz;
				}

				//Платежи
				var paymentstatus = isReturnGoods ? PaymentStatus.Refund : PaymentStatus.Normal;
				// sRefVz is passed on so the recalculated payments keep the same sign as the
				// negated totals.
				transaction.Data.PaymentTypes = RecalculatePayments(orderData, isReturnGoods, sRefVz);
				transaction.Data.Lines.AddRange(DSFinVKAddItemWithSubItems(orderData, isReturnGoods, paymentstatus, isDeliveryOrder));

				//чаевые
				if (orderData.Donations.Any() && transaction.Head.Type == EnumTransactionHeadsType.Beleg)
				{
					foreach (var item in orderData.Donations)
					{
						// Any status other than Normal marks the tip line as a return.
						var r = item.Status == PaymentStatus.Normal ? false : true;
						var currency = "Bar"; //Payment Type Name
						if (!item.Type.Kind.Equals(PaymentTypeKind.Cash))
							currency = item.Type.Name;
						var paymentTypeNumber = EnumPaymentTypes.Keine; //тип оплаты

						// Cash maps to Bar and Card to Kreditkarte. Credit, Writeoff, Voucher and
						// External map to Unbar, and any other kind falls back to Kreditkarte.
						switch (item.Type.Kind)
						{
							case PaymentTypeKind.Cash:
								paymentTypeNumber = EnumPaymentTypes.Bar;
								break;
							case PaymentTypeKind.Card:
								paymentTypeNumber = EnumPaymentTypes.Kreditkarte;
								break;
							case PaymentTypeKind.Credit:
								paymentTypeNumber = EnumPaymentTypes.Unbar;
								break;
							case PaymentTypeKind.Writeoff:
								paymentTypeNumber = EnumPaymentTypes.Unbar;
								break;
							case PaymentTypeKind.Voucher:
								paymentTypeNumber = EnumPaymentTypes.Unbar;
								break;
							case PaymentTypeKind.External:
								paymentTypeNumber = EnumPaymentTypes.Unbar;
								break;
							default:
								paymentTypeNumber = EnumPaymentTypes.Kreditkarte;
								break;
						}

						transaction.Data.Lines.Add(new TransactionDataLine(
							EnumBusinessCasesType.TrinkgeldAG,
							5,
							"1",
							r,
							currency,
							"00",
							item.Sum,
							1,
							0,
							"",
							null,
							isDeliveryOrder,
							paymentTypeNumber));
					}
				}


				// Sums VAT amounts from all non-tip lines per VatDefinitionExportId, so each VAT
				// definition appears once in the transaction totals.
				foreach (var bt in transaction.Data.Lines.Select(bt => bt.BusinessCase))
				{
					if (!bt.Type.Equals(EnumBusinessCasesType.TrinkgeldAG))
					{
						foreach (var itemVat in bt.AmountsPerVatIds)
						{
							var existingIdVT = transaction.Data.AmountsPerVatIds.FirstOrDefault(vt => vt.VatDefinitionExportId.Equals(itemVat.VatDefinitionExportId));
							if (existingIdVT == null)
							{
								// ExclVat is InclVat / (1 + TaxPercent/100). For example, with 2
								// digits, 11.90 at 19 gives ExclVat 10.00 and Vat 1.90. Each value
								// uses banker's rounding.
								transaction.Data.AmountsPerVatIds.Add(new DAmountsPerVatId
								{
									InclVat = Decimal.Round(itemVat.InclVat, DigitsAfterComma, MidpointRounding.ToEven),
									ExclVat = Decimal.Round(itemVat.InclVat / (1 + itemVat.TaxPercent / 100), DigitsAfterComma, MidpointRounding.ToEven),
									Vat = Decimal.Round(itemVat.InclVat - (itemVat.InclVat / (1 + itemVat.TaxPercent / 100)), DigitsAfterComma, MidpointRounding.ToEven),
									VatDefinitionExportId = itemVat.VatDefinitionExportId,
									TaxPercent = itemVat.TaxPercent
								});
							}
							else
							{
								// Each contribution is rounded before it is added, so a total is a
								// sum of rounded parts rather than a rounded sum.
								existingIdVT.InclVat += Decimal.Round(itemVat.InclVat, DigitsAfterComma, MidpointRounding.ToEven);
								existingIdVT.ExclVat += Decimal.Round(itemVat.InclVat / (1 + itemVat.TaxPercent / 100), DigitsAfterComma, MidpointRounding.ToEven);
								existingIdVT.Vat += Decimal.Round((itemVat.InclVat - (itemVat.InclVat / (1 + itemVat.TaxPercent / 100))), DigitsAfterComma, MidpointRounding.ToEven);
							}
						}
					}
				}

				// Runs after all lines and VAT totals are in place, so it sees the complete
				// transaction.
				transaction.Update();
				PluginHelpers.Debug(PluginContext.Log, JsonConvert.SerializeObject(transaction));
				//конец расчетов
			}
			PluginHelpers.Debug(PluginContext.Log, "DoChequeInjection finished");
		}

		#endregion
	}
}
