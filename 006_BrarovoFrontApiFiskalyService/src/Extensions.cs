/*
 * Holds extension helpers shared by the Fiskaly service: XML string serialization, enum attribute
 * lookups, Unix time, rounding and Guid parsing. It also wraps FiskalyHttpClient so that every
 * FiskalyError raised by a PATCH, POST, PUT or GET is logged and rethrown as a DeviceException,
 * whose code and text come from GetFiskalyError. Two helpers write to PluginHelpers.DBContent: one
 * rewrites a stored transaction, the other adds a prepayment row. Both store their payload as
 * UTF-8 JSON bytes.
 */
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.FiskalyService
{
	public static class Extensions
	{
		private enum FiskalyClientErrorCode
		{
			InternalServerError = -32603
		}

		private enum FiskalyHttpErrorStatus
		{
			BadRequest = 400,
			Unauthorized = 401,
			Forbidden = 403,
			ResourceDoesNotExist = 404,
			Conflict = 405,
			Locked = 423,
			UseMiddleware = 432,

			InternalServerError = -20000
		}

		public enum FiskalyDeviceError
		{
			// Generic error
			Unknown = -1,
			None = 0,

			// Http handler
			ConnectionProblem = 1,
			HttpNotFoundError = 2,

			// Valid messages that can be handled
			RevisionError = 3, // Revision was already submitted
			TransactionInTerminalState = 4, // Transactions was already send with different revision (check Retry-After header)

			// Fail cases
			TransactionDoesNotExist = 5, // Cannot update a transaction that does not exist

			// Tse failure
			Forbidden = 6,
			TssDisabled = 7,
			TssDeleted = 8,
			TssDefective = 9,
		}

		/// <summary>
		/// Epoch used by ToUnixTime. Its Kind is UTC, but Subtract ignores Kind, so callers must
		/// already pass a UTC time.
		/// </summary>
		private static readonly DateTime UnixBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static Guid GetPrepaymentId(this List<Guid> guids, int index = 0)
		{
			// A null list and an index past the end both give Guid.Empty. For example, an empty
			// list with index 0 returns Guid.Empty.
			return guids?.ElementAtOrDefault(index) ?? Guid.Empty;
		}

		public static string XmlSerializeToString(this object objectInstance)
		{
			// The serializer is built from the runtime type, so a derived object is written with
			// its own members. A null instance fails at GetType. StringWriter reports UTF-16, so
			// the XML declaration names utf-16.
			var serializer = new XmlSerializer(objectInstance.GetType());
			var sb = new StringBuilder();

			using (TextWriter writer = new StringWriter(sb))
			{
				serializer.Serialize(writer, objectInstance);
			}

			return sb.ToString();
		}

		public static T XmlDeserializeFromString<T>(this string objectData)
		{
			return (T)XmlDeserializeFromString(objectData, typeof(T));
		}

		public static object XmlDeserializeFromString(this string objectData, Type type)
		{
			// Throws if the text does not match the type's XML shape. The non-generic form returns
			// object, so callers cast it themselves.
			var serializer = new XmlSerializer(type);
			object result;

			using (TextReader reader = new StringReader(objectData))
			{
				result = serializer.Deserialize(reader);
			}

			return result;
		}

		public static long ToUnixTime(this DateTime utcDateTime)
		{
			// The cast truncates toward zero: 1.9 seconds after the epoch gives 1, and 1.9 seconds
			// before it gives -1.
			return (long)utcDateTime.Subtract(UnixBaseTime).TotalSeconds;
		}

		public static object GetEnumMemberAttribute(this Enum enumItem)
		{
			// Looks only at the first custom attribute of the enum member. It returns null when
			// there is none, and the cast fails if that first attribute is not an
			// EnumMemberAttribute.
			var attributes = enumItem.GetType().GetMember(enumItem.ToString())[0].GetCustomAttributes(false);
			return (attributes == null || attributes.Length == 0) ? null : ((EnumMemberAttribute)attributes[0]).Value;
		}

		public static string GetEnumMemberValue<T>(this T value)
			where T : Enum
		{
			// Finds the member whose name equals the value's text, then returns its EnumMember
			// Value. It returns null when the member or the attribute is missing.
			var fi = typeof(T).GetTypeInfo().DeclaredMembers.SingleOrDefault(x => x.Name == value.ToString());
			return fi?.GetCustomAttribute<EnumMemberAttribute>(false)?.Value;
		}

		public static string GetName(this Enum value)
		{
			// Enum.GetName returns null for a value that matches no named constant.
			return Enum.GetName(value.GetType(), value);
		}

		#region Rest
		public static FiskalyHttpResponse PatchRequest(this FiskalyHttpClient client, string url, string payload, Dictionary<string, string> headers = null, Dictionary<string, object> query = null)
		{
			try
			{
				return client.Request("PATCH", url, Encoding.UTF8.GetBytes(payload), headers, query);
			}
			catch (FiskalyError fiskalyError)
			{
				PluginContext.Log.Error($"PatchRequest() FiskalyHttpError: {fiskalyError}{Environment.NewLine}Message:{fiskalyError.Message}{Environment.NewLine}");
				// Only FiskalyError is translated; other exceptions pass through unchanged. The
				// same pattern repeats in PostRequest, PutRequest and GetRequest.
				var result = GetFiskalyError(fiskalyError);
				throw new DeviceException(result.errorCode, result.errorMessage);
			}
		}

		public static FiskalyHttpResponse PostRequest(this FiskalyHttpClient client, string url, string payload, Dictionary<string, string> headers = null, Dictionary<string, object> query = null)
		{
			try
			{
				return client.Request("POST", url, Encoding.UTF8.GetBytes(payload), headers, query);
			}
			catch (FiskalyError fiskalyError)
			{
				PluginContext.Log.Error($"PostRequest() FiskalyHttpError: {fiskalyError}{Environment.NewLine}Message:{fiskalyError.Message}{Environment.NewLine}");
				var result = GetFiskalyError(fiskalyError);
				throw new DeviceException(result.errorCode, result.errorMessage);
			}
		}

		public static FiskalyHttpResponse PutRequest(this FiskalyHttpClient client, string url, string payload, Dictionary<string, string> headers = null, Dictionary<string, object> query = null)
		{
			try
			{
				// A null payload is replaced by an empty string, so GetBytes gets a string and the
				// PUT is sent with an empty body.
				if (string.IsNullOrEmpty(payload))
				{
					payload = string.Empty;
				}

				return client.Request("PUT", url, Encoding.UTF8.GetBytes(payload), headers, query);
			}
			catch (FiskalyError fiskalyError)
			{
				PluginContext.Log.Error($"PutRequest() FiskalyHttpError: {fiskalyError}{Environment.NewLine}Message:{fiskalyError.Message}{Environment.NewLine}");
				var result = GetFiskalyError(fiskalyError);
				throw new DeviceException(result.errorCode, result.errorMessage);
			}
		}

		public static FiskalyHttpResponse GetRequest(this FiskalyHttpClient client, string url, Dictionary<string, string> headers = null, Dictionary<string, object> query = null)
		{
			try
			{
				// A GET carries no body; only headers and query are forwarded.
				return client.Request("GET", url, null, headers, query);
			}
			catch (FiskalyError fiskalyError)
			{
				PluginContext.Log.Error($"GetRequest() FiskalyHttpError: {fiskalyError}{Environment.NewLine}Message:{fiskalyError.Message}{Environment.NewLine}");
				var result = GetFiskalyError(fiskalyError);
				throw new DeviceException(result.errorCode, result.errorMessage);
			}
		}

		/// <summary>
		/// A timeout is checked first and maps to (-1, "E_CONNECTION_PROBLEM"). Any other HTTP
		/// error keeps its status, so a 404 with Error "E_X" and Message "m" becomes (404, "E_X.
		/// m"). Everything else maps to (-2, "UNKNOWN_ERROR").
		/// </summary>
		private static (int errorCode, string errorMessage) GetFiskalyError(FiskalyError fiskalyError)
		{
			if (fiskalyError is FiskalyHttpTimeoutError fiskalyTimeoutError)
			{
				return (-1, $"E_CONNECTION_PROBLEM");
			}

			if (fiskalyError is FiskalyHttpError fiskalyHttpError)
			{
				return (fiskalyHttpError.StatusCode, $"{fiskalyHttpError.Error}. {fiskalyHttpError.Message}");
			}

			return (-2, $"UNKNOWN_ERROR");
		}
		#endregion

		public static Guid TryGuid(this string guid)
		{
			try
			{
				// Surrounding whitespace is trimmed first. A null string throws in Trim, is
				// caught, and yields Guid.Empty, as does any text that does not parse.
				if (Guid.TryParse(guid.Trim(), out var tmp))
				{
					return tmp;
				}
			}
			catch (Exception)
			{
			}
			return Guid.Empty;
		}

		public static decimal Round2(this decimal sum)
		{
			// Uses banker's rounding: 2.345 becomes 2.34 and 2.355 becomes 2.36.
			return decimal.Round(sum, 2, MidpointRounding.ToEven);
		}

		public static decimal Round5(this decimal sum)
		{
			// Uses the same to-even rule at five places: 0.123455 becomes 0.12346.
			return decimal.Round(sum, 5, MidpointRounding.ToEven);
		}

		public static void Update(this DTransaction dTransaction)
		{
			PluginHelpers.DBContent.ExecuteDatabaseOperation(() =>
			{
				var transactionExportIdStr = dTransaction.Head.TransactionExportId.ToString();
				var transactionTxId = dTransaction.Head.TxId.ToString();

				// Matches on the export id and TxId, both as strings, and takes the row with the
				// highest Id when several match. With no match, it logs a warning and changes
				// nothing.
				var trn = PluginHelpers.DBContent.Transactions.OrderByDescending(s => s.Id).FirstOrDefault(order => order.OrderId == transactionExportIdStr && order.TransactionId == transactionTxId);
				if (trn == null)
				{
					PluginContext.Log.Warn($"Transaction TransactionExportId: {dTransaction.Head.TransactionExportId} / TxId: {dTransaction.Head.TxId} not found");
					return;
				}

				// The whole DTransaction replaces the stored bytes; no earlier content is merged
				// in.
				trn.Text = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(dTransaction));

				PluginHelpers.DBContent.SubmitChanges();
			});
		}

		public static void AddPrepayments(this DTransaction dTransaction, ChequeTask chequeTask, bool isReturnGoods, int trnId, bool debugMode)
		{
			// Reads only the first sale. It takes the key of the single predefined rate whose
			// value equals that sale's VAT percentage, and SingleOrDefault throws if two rates
			// share the value.
			var vat = FiskalyService.predefinedVatRates.SingleOrDefault(x => x.Value == chequeTask.Sales[0].Vat.GetValueOrDefault()).Key;
			// A return flips the sign of every amount and price, and selects Anzahlungsaufloesung
			// instead of Anzahlungseinstellung.
			var prepaymentSign = isReturnGoods ? -1 : 1;
			var text = new TransactionDataLine
			{
				BusinessCase = new DBusinessCase
				{
					Type = isReturnGoods ? EnumBusinessCasesType.Anzahlungsaufloesung : EnumBusinessCasesType.Anzahlungseinstellung,
					Name = isReturnGoods ? EnumBusinessCasesType.Anzahlungsaufloesung.ToString() : EnumBusinessCasesType.Anzahlungseinstellung.ToString(),
					AmountsPerVatIds = new List<DAmountsPerVatId>
					{
						new DAmountsPerVatId
						{
							// The export id is the rate key plus one. The VAT is taken out of the
							// gross sum: Sum 119 at rate 19 gives Vat 119*19/119 = 19 and ExclVat
							// 100, or -19 and -100 for a return.
							VatDefinitionExportId = (int)vat + 1,
							ExclVat = prepaymentSign * (chequeTask.Sales[0].Sum.GetValueOrDefault() - chequeTask.Sales[0].Sum.GetValueOrDefault() * chequeTask.Sales[0].Vat.GetValueOrDefault() / (100 + chequeTask.Sales[0].Vat.GetValueOrDefault())),
							InclVat = prepaymentSign * chequeTask.Sales[0].Sum.GetValueOrDefault(),
							Vat = prepaymentSign * (chequeTask.Sales[0].Sum.GetValueOrDefault() * chequeTask.Sales[0].Vat.GetValueOrDefault() / (100 + chequeTask.Sales[0].Vat.GetValueOrDefault()))
						}
					}
				},
				LineitemExportId = chequeTask.OrderId.ToString(),
				Storno = chequeTask.IsRefund || chequeTask.IsCancellation,
				Text = chequeTask.Sales[0].Name,
				Item = new TransactionDataLineItem
				{
					PricePerUnit = prepaymentSign * chequeTask.Sales[0].Price.GetValueOrDefault(),
					Number = chequeTask.PrepaymentIds.GetPrepaymentId().ToString(),
					Quantity = chequeTask.Sales[0].Amount.GetValueOrDefault()
				}
			};

			var jsonPrepayment = Newtonsoft.Json.JsonConvert.SerializeObject(text);
			PluginHelpers.Debug(PluginContext.Log, $"Add prepayment:\n" + jsonPrepayment, debugMode);
			PluginHelpers.DBContent.ExecuteDatabaseOperation(() =>
			{
				// The row must exist exactly once among the open shift's transactions, or Single
				// throws. The prepayment is stored with the same order and prepayment ids as the
				// line.
				var trn = PluginHelpers.DBContent.GetOpenShift().Transactions.Single(id => id.Id.Equals(trnId));
				trn.Prepayments.Add(new Prepayments { OrderId = chequeTask.OrderId.ToString(), PrepaymentId = chequeTask.PrepaymentIds.GetPrepaymentId().ToString(), Text = Encoding.UTF8.GetBytes(jsonPrepayment) });
			});
		}


		public static bool GetFiskalyStatus(this Dictionary<string, string> services, bool debugMode)
		{
			var result = true;
			foreach (var serv in services)
			{
				// Only the first space-separated token of each status is checked. For example, "OK
				// 12ms" passes, while an empty string or "DOWN" sets the result to false and is
				// logged. An empty dictionary returns true.
				var status = serv.Value.Split(' ').ToList();
				if (status.Count > 0)
				{
					if (!status[0].Equals("OK"))
					{
						result = false;
						PluginHelpers.Debug(PluginContext.Log, $"No connection with {serv.Key} - {status[0]}", debugMode);
					}
				}
				else
				{
					result = false;
				}
			}
			return result;
		}

		public static string Truncate(this string s, uint maxLength)
		{
			// A null string stays null. A string shorter than the limit is kept whole, so "abcdef"
			// with 3 gives "abc" and "ab" with 3 gives "ab".
			return s?.Substring(0, Math.Min(s.Length, (int)maxLength));
		}
	}
}
