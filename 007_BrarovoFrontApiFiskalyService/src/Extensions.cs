/*
 * Extension helpers for the Fiskaly cash-register driver: error enums, XML string serialization,
 * Unix time, HTTP verb wrappers, decimal rounding, and database writes for transactions and
 * prepayments. The four request wrappers share one pattern: they UTF-8 encode the payload, call
 * client.Request and, on a FiskalyError, log it and rethrow a DeviceException whose code and
 * message come from GetFiskalyError. Update and AddPrepayments run inside
 * PluginHelpers.DBContent.ExecuteDatabaseOperation. Each stores UTF-8 JSON bytes in a Text
 * property: the whole DTransaction for Update, and a TransactionDataLine for AddPrepayments.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Serialization;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using Brarovo.Front.Api.FiskalyService.ShiftControl;

namespace Brarovo.Front.Api.FiskalyService
{
    public static class Extensions
    {  
        #region Enums

        /// <summary>
        ///     Describes error code detected in client side (see FiskalyClient's errors list)
        /// </summary>
        private enum FiskalyClientErrorCode
        {
            /// <summary>
            ///     Parsing response body failed -32603 https://docs.fiskaly.com/en/rest-api-v2/structure/error-handling-v2
            /// </summary>
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            InternalServerError = -32603
        }

        /// <summary>
        ///     Error kind happening in device.
        /// </summary>
        public enum FiskalyDeviceError
        {
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            Unknown = -1,
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            None = 0,
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            ConnectionProblem = 1,
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            HttpNotFoundError,
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            RevisionError, // comparison failed
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            TransactionInTerminalState,
            /// <summary>
            /// HttpNotFoundError, RevisionError and TransactionInTerminalState take 2, 3 and 4
            /// implicitly, so the explicit 5 continues the sequence without a gap.
            /// </summary>
            TransactionDoesNotExist = 5,
            Forbidden = 6,
            TssDisabled = 7,
            TssDeleted = 8,
            TssDefective = 9,
            // The TSS state checks of CommandExecuter.InitTss report these.
            CheckTssStateDisabled = TssDisabled,
            CheckTssStateDeleted = TssDeleted,
            CheckTssStateDefective = TssDefective
        }

        /// <summary>
        ///     Error statuses received with FiskalyHttpError https://docs.fiskaly.com/en/rest-api-v2/structure/error-handling-v2
        /// </summary>
        private enum FiskalyHttpErrorStatus
        {
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            BadRequest = 400,
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            Unauthorized = 401,
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            Forbidden = 403,
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            ResourceDoesNotExist = 404,
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            Conflict = 405,
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            Locked = 423,
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            UseMiddleware = 432,
            [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
            InternalServerError = -20000
        }

        #endregion

        #region Guid

        /// <summary>
        /// The result is null only when the list itself is null; an index outside the list makes
        /// ElementAtOrDefault return default(Guid), which is wrapped as a non-null value.
        /// </summary>
        public static Guid? GetPrepaymentId(this List<Guid> guids, int index = 0)
        {
            return guids?.ElementAtOrDefault(index);
        }
        #endregion
        #region Serialize/Deserialize

        public static string XmlSerializeToString(this object objectInstance)
        {
            // The runtime type is used, so a derived object serializes with its own members; a
            // null instance throws NullReferenceException at GetType.
            var serializer = new XmlSerializer(objectInstance.GetType());
            var sb = new StringBuilder();

            // StringWriter reports UTF-16 as its encoding, so the XML declaration in the result
            // names utf-16 whatever encoding the string is later saved in.
            using (TextWriter writer = new StringWriter(sb))
            {
                serializer.Serialize(writer, objectInstance);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Delegates to the Type overload and casts the returned object to T.
        /// </summary>
        public static T XmlDeserializeFromString<T>(this string objectData)
        {
            return (T)XmlDeserializeFromString(objectData, typeof(T));
        }

        public static object XmlDeserializeFromString(this string objectData, Type type)
        {
            var serializer = new XmlSerializer(type);
            object result;

            using (TextReader reader = new StringReader(objectData))
            {
                // Deserialize throws InvalidOperationException when the text is not well-formed
                // XML or its root does not match the type.
                result = serializer.Deserialize(reader);
            }

            return result;
        }

        #endregion

        #region Timestamp

        private static readonly DateTime UnixBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToUnixTime(this DateTime utcDateTime)
        {
            // The Kind isn't checked, so a local time is treated as if it were UTC. The cast
            // truncates toward zero: 1.9 seconds after the epoch gives 1, and times before 1970
            // give negative values.
            return (long)utcDateTime.Subtract(UnixBaseTime).TotalSeconds;
        }

        #endregion

        /// <summary>
        /// Reads the first custom attribute of the enum member and returns its EnumMember Value,
        /// e.g. "ACTIVE" for TransactionState.Active; the first attribute must be an
        /// EnumMemberAttribute or the cast throws, and a member with no attributes yields null.
        /// </summary>
        public static object GetEnumMemberAttribute(this Enum enumItem)
        {
            var attributes = enumItem.GetType()
                .GetMember(enumItem.ToString())[0]
                .GetCustomAttributes(false);

            return attributes != null && attributes.Length > 0 ? ((EnumMemberAttribute)attributes[0]).Value : null;
        }

        #region RequestExtensions

        public static FiskalyHttpResponse PatchRequest(this FiskalyHttpClient client, string url, string payload,
            Dictionary<string, string> headers = null,
            Dictionary<string, object> query = null)
        {
            try
            {
                // GetBytes throws ArgumentNullException on a null payload; that is not a
                // FiskalyError, so it passes the catch unchanged.
                var response = client.Request("PATCH", url, Encoding.UTF8.GetBytes(payload), headers, query);
                return response;
            }
            catch (FiskalyError ex)
            {
                // The full exception is logged here because the DeviceException keeps only the
                // code and message.
                PluginContext.Log.Error($"PatchRequest() FiskalyHttpError: {ex}{Environment.NewLine}Message:{ex.Message}{Environment.NewLine}");
                var fiskalyError = GetFiskalyError(ex);

                throw new DeviceException(fiskalyError.code, fiskalyError.message);
            }
        }

        public static FiskalyHttpResponse PostRequest(this FiskalyHttpClient client, string url, string payload,
            Dictionary<string, string> headers = null,
            Dictionary<string, object> query = null)
        {
            try
            {
                // Same flow as PatchRequest; the payload is passed as is, so it must not be null.
                var response = client.Request("POST", url, Encoding.UTF8.GetBytes(payload), headers, query);
                return response;
            }
            catch (FiskalyError ex)
            {
                PluginContext.Log.Error($"PostRequest() FiskalyHttpError: {ex}{Environment.NewLine}Message:{ex.Message}{Environment.NewLine}");
                var fiskalyError = GetFiskalyError(ex);

                throw new DeviceException(fiskalyError.code, fiskalyError.message);
            }
        }

        public static FiskalyHttpResponse PutRequest(this FiskalyHttpClient client, string url, string payload,
            Dictionary<string, string> headers = null,
            Dictionary<string, object> query = null)
        {
            try
            {
                // PUT maps a null payload to an empty body, so GetBytes yields an empty array
                // instead of throwing.
                if (string.IsNullOrEmpty(payload))
                {
                    payload = string.Empty;
                }

                var response = client.Request("PUT", url, Encoding.UTF8.GetBytes(payload), headers, query);
                return response;
            }
            catch (FiskalyError ex)
            {
                PluginContext.Log.Error($"PutRequest() FiskalyHttpError: {ex}{Environment.NewLine}Message:{ex.Message}{Environment.NewLine}");
                var fiskalyError = GetFiskalyError(ex);

                throw new DeviceException(fiskalyError.code, fiskalyError.message);
            }
        }

        public static FiskalyHttpResponse GetRequest(this FiskalyHttpClient client, string url,
            Dictionary<string, string> headers = null,
            Dictionary<string, object> query = null)
        {
            try
            {
                // GET sends no body and passes null, not an empty array.
                var response = client.Request("GET", url, null, headers, query);
                return response;
            }
            catch (FiskalyError ex)
            {
                PluginContext.Log.Error($"GetRequest() FiskalyHttpError: {ex}{Environment.NewLine}Message:{ex.Message}{Environment.NewLine}");
                var fiskalyError = GetFiskalyError(ex);

                throw new DeviceException(fiskalyError.code, fiskalyError.message);
            }
        }

        /// <summary>
        ///     Retrieves error's code and message to send to front for further processing after possible exceptions happened in
        ///     request
        /// </summary>
        /// <param name="fiskalyError">See FiskalyError</param>
        /// <returns>Error details</returns>
        private static (int code, string message) GetFiskalyError(FiskalyError fiskalyError)
        {
            // A timeout becomes (-1, "E_CONNECTION_PROBLEM"). An HTTP error keeps its status code
            // and joins error name and message with ". ", so error "X" with message "Y" gives "X.
            // Y". Any other FiskalyError becomes (-2, "UNKNOWN_ERROR").
            switch (fiskalyError)
            {
                case FiskalyHttpTimeoutError _:
                    return (-1, "E_CONNECTION_PROBLEM");
                case FiskalyHttpError httpError:
                    return (httpError.StatusCode, httpError.Error + ". " + httpError.Message);
                default:
                    return (-2, "UNKNOWN_ERROR");
            }
        }

        #endregion

        #region Rounding

        public static decimal Round2(this decimal sum)
        {
            // Banker's rounding sends midpoints to the even digit: 2.345 gives 2.34 and 2.355
            // gives 2.36.
            return Math.Round(sum, 2, MidpointRounding.ToEven);
        }

        public static decimal Round5(this decimal sum)
        {
            // Same rule at five places: 0.000015 gives 0.00002.
            return Math.Round(sum, 5, MidpointRounding.ToEven);
        }

        #endregion

        public static void Update(this DTransaction dTransaction)
        {
            // Picks the newest row (highest Id) whose OrderId equals Head.TransactionExportId and
            // whose TransactionId equals Head.TxId, both compared as strings. It overwrites that
            // row's Text and submits. First throws InvalidOperationException when no row matches.
            PluginHelpers.DBContent.ExecuteDatabaseOperation(() =>
            {
                var updateTransaction = PluginHelpers.DBContent.Transactions
                               .OrderByDescending(s => s.Id)
                               .First(order => order.OrderId.Equals(dTransaction.Head.TransactionExportId.ToString()) && order.TransactionId.Equals(dTransaction.Head.TxId.ToString()));
                updateTransaction.Text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dTransaction));

                PluginHelpers.DBContent.SubmitChanges();
            });
        }

        public static void AddPrepayments(this DTransaction dTransaction, ChequeTask chequeTask, bool isReturnGoods, int trnId)
        {
            // Sales must hold at least one line. Its VAT rate, with null read as 0, selects the
            // key whose value equals it in predefinedVatRates; Single throws when no rate or more
            // than one rate matches.
            var tax = FiskalyService.predefinedVatRates.Single(x => x.Value == chequeTask.Sales[0].Vat.GetValueOrDefault()).Key;
            // For returns every amount and the unit price become negative.
            int sign = isReturnGoods ? -1 : 1;

            // Only the first sale line is used. Storno follows IsRefund or IsCancellation on its
            // own, independently of isReturnGoods.
            var transactionDataLine = new TransactionDataLine 
            {
                BusinessCase = new DBusinessCase()
                {
                    Type = isReturnGoods ? EnumBusinessCasesType.Anzahlungsaufloesung : EnumBusinessCasesType.Anzahlungseinstellung,
                    Name = isReturnGoods ? nameof(EnumBusinessCasesType.Anzahlungsaufloesung) : nameof(EnumBusinessCasesType.Anzahlungseinstellung),
                    AmountsPerVatIds = new List<DAmountsPerVatId> 
                    {
                        new DAmountsPerVatId
                        {
                            // The export id is the rate key plus one. Net and VAT are extracted from
                            // the gross sum: a sum of 119 at 19 gives a VAT of 19 and a net of 100.
                            VatDefinitionExportId = (int)tax + 1,
                            ExclVat= sign * (chequeTask.Sales[0].Sum.GetValueOrDefault() - chequeTask.Sales[0].Sum.GetValueOrDefault() * chequeTask.Sales[0].Vat.GetValueOrDefault() / (100 + chequeTask.Sales[0].Vat.GetValueOrDefault())),
                            InclVat = sign * chequeTask.Sales[0].Sum.GetValueOrDefault(),
                            Vat = sign * (chequeTask.Sales[0].Sum.GetValueOrDefault() * chequeTask.Sales[0].Vat.GetValueOrDefault() / (100 + chequeTask.Sales[0].Vat.GetValueOrDefault())),
                        }
                    }
                },
                LineitemExportId = chequeTask.OrderId.ToString(),
                Storno = chequeTask.IsRefund || chequeTask.IsCancellation,
                Text = chequeTask.Sales[0].Name,
                Item = new TransactionDataLineItem
                {
                    PricePerUnit = sign * chequeTask.Sales[0].Price.GetValueOrDefault(),
                    Number = chequeTask.PrepaymentIds.GetPrepaymentId().ToString(),
                    Quantity = chequeTask.Sales[0].Amount.GetValueOrDefault()
                }
            };
            
            // The same JSON string is logged and stored, so the debug log shows exactly what is
            // persisted.
            string jsonPrepayment = JsonConvert.SerializeObject(transactionDataLine);
            PluginHelpers.Debug(PluginContext.Log, $"Add prepayment:\n{jsonPrepayment}");

            PluginHelpers.DBContent.ExecuteDatabaseOperation(() =>
            {
                // Single throws when no transaction, or more than one, in the open shift has this
                // Id.
                var activeTransaction = PluginHelpers.DBContent.GetOpenShift()
                            .Transactions.Single(id => id.Id.Equals(trnId));
                
                // PrepaymentId is the first Guid of PrepaymentIds; a null list gives an empty
                // string, since a null Guid? prints as "".
                activeTransaction.Prepayments.Add(new ShiftControl.Prepayments
                {
                    OrderId = chequeTask.OrderId.ToString(),
                    PrepaymentId = chequeTask.PrepaymentIds.GetPrepaymentId().ToString(),
                    Text = Encoding.UTF8.GetBytes(jsonPrepayment)
                });
            });            
        }

        /// <summary>
        /// Each value's first space-separated word must be exactly "OK", case-sensitive. Any other
        /// word marks the result unhealthy and is logged, so "OK 12ms" passes while "ERROR timeout"
        /// fails. All services are checked and logged before returning, and an empty dictionary
        /// returns true.
        /// </summary>
        public static bool GetFiskalyStatus(this Dictionary<string, string> services)
        {
            var healthy = true;
            foreach (var service in services)
            {
                var status = service.Value.Split(' ').ToList();
                if (status.Count > 0)
                {
                    if (!status[0].Equals("OK"))
                    {
                        healthy = false;
                        PluginHelpers.Debug(PluginContext.Log, $"No connection with {service.Key} - {status[0]}");
                    }
                }
                else
                {
                    healthy = false;
                }
            }
            return healthy;
        }

        public static string Truncate(this string s, uint maxLength)
        {
            // Returns null for null input and otherwise at most maxLength characters: "abcdef"
            // with 4 gives "abcd". A maxLength above int.MaxValue turns negative in the cast, and
            // Substring then throws ArgumentOutOfRangeException.
            return s?.Substring(0, Math.Min(s.Length, (int)maxLength));
        }
    }
}
