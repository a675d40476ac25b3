/*
 * Maps the JSON body returned for a cash point closing onto properties through Newtonsoft.Json
 * names, with an optional nested Error that holds a code and a message.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    public class DCashPointClosingResponse
    {
        [JsonProperty("closing_id")]
        public Guid ClosingId { get; set; }

        [JsonProperty("cash_point_closing_export_id")]
        public int CashPointClosingExportId { get; set; }

        [JsonProperty("state", ItemConverterType = typeof(StringEnumConverter))]
        public EnumCashPointClosingState State { get; set; }

        /// <summary>
        /// When deserializing, a missing error field leaves Error null. When serializing, a null
        /// Error is omitted.
        /// </summary>
        [JsonProperty("error", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public Error Error { get; set; }

        [JsonProperty("client_id")]
        public Guid ClientId { get; set; }

        [JsonProperty("first_transaction_export_id")]
        public string FirstTransactionExportId { get; set; }

        [JsonProperty("last_transaction_export_id")]
        public string LastTransactionExportId { get; set; }

        [JsonProperty("export_creation_date")]
        public long ExportCreationDate { get; set; }

        [JsonProperty("full_amount")]
        public decimal FullAmount { get; set; }

        [JsonProperty("cash_amount")]
        public decimal CashAmount { get; set; }

        [JsonProperty("time_creation")]
        public long TimeCreation { get; set; }

        [JsonProperty("time_update")]
        public long TimeUpdate { get; set; }

        [JsonProperty("_type")]
        public string Type { get; set; }

        [JsonProperty("_env")]
        public string Env { get; set; }

        [JsonProperty("_version")]
        public string Version { get; set; }
    }

    /// <summary>
    /// A code/message pair filled only when the closing response reports an error.
    /// </summary>
    public class Error
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
