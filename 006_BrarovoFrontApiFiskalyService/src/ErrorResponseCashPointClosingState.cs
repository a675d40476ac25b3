/*
 * Cash point closing state together with an error object. GetResponse parses a reply into it when
 * the ErrorResult parse fails, and it only logs Error.Message and Error.Code from it.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.FiskalyService
{
    public class ErrorResponseCashPointClosingState
    {
        [JsonProperty("closing_id")]
        public Guid ClosingId { get; set; }

        /// <summary>
        /// A long here, while the transaction export ids below are strings.
        /// </summary>
        [JsonProperty("cash_point_closing_export_id")]
        public long CashPointClosingExportId { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        /// <summary>
        /// Newtonsoft leaves this null when the reply has no "error" field, yet GetResponse's
        /// fallback reads it unconditionally.
        /// </summary>
        [JsonProperty("error")]
        public Error Error { get; set; }

        [JsonProperty("client_id")]
        public Guid ClientId { get; set; }

        [JsonProperty("first_transaction_export_id")]
        public string FirstTransactionExportId { get; set; }

        [JsonProperty("last_transaction_export_id")]
        public string LastTransactionExportId { get; set; }

        [JsonProperty("export_creation_date")]
        public long ExportCreationDate { get; set; }

        /// <summary>
        /// Amounts are doubles, so decimal cent values may not be exact.
        /// </summary>
        [JsonProperty("full_amount")]
        public double FullAmount { get; set; }

        [JsonProperty("cash_amount")]
        public double CashAmount { get; set; }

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


}
