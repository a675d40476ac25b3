/*
 * Newtonsoft.Json shape of the cash register record returned by the DSFinV-K API; InitCashRegiser
 * reads a GET reply into it and compares its fields with the plugin settings to decide whether the
 * record must be rewritten.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.FiskalyService
{

    public class CashRegisterResponse
    {
        [JsonProperty("cash_register_type")]
        public string CashRegisterType { get; set; }

        /// <summary>
        /// Non-nullable, so a reply without this field gives Guid.Empty, whose string then differs
        /// from any non-empty configured client id.
        /// </summary>
        [JsonProperty("client_id")]
        public Guid ClientId { get; set; }

        [JsonProperty("revision")]
        public long Revision { get; set; }

        [JsonProperty("tss_id")]
        public Guid TssId { get; set; }

        [JsonProperty("brand")]
        public string Brand { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("software")]
        public Software Software { get; set; }

        [JsonProperty("base_currency_code")]
        public string BaseCurrencyCode { get; set; }

        [JsonProperty("processing_flags")]
        public ProcessingFlags ProcessingFlags { get; set; }

        /// <summary>
        /// Nullable; with no value, ToString() yields an empty string, which the comparison in
        /// InitCashRegiser matches only against an empty trimmed setting.
        /// </summary>
        [JsonProperty("master_client_id")]
        public Guid? MasterClientId { get; set; }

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

        /// <summary>
        /// Defaults to 0 when absent, which fails the equality check with 2 in InitCashRegiser.
        /// </summary>
        [JsonProperty("sign_api_version")]
        public int SignApiVersion { get; set; }
    }

    public class ProcessingFlags
    {
        [JsonProperty("UmsatzsteuerNichtErmittelbar")]
        public bool UmsatzsteuerNichtErmittelbar { get; set; }
    }

    public class Software
    {
        [JsonProperty("brand2")]
        public string Brand2 { get; set; }

        [JsonProperty("brand")]
        public string Brand { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
