/*
 * Plain Newtonsoft.Json data shapes for replies from the fiscal service, with each property bound
 * to its wire key by JsonProperty. CommandExecuterDSFinVk deserializes cash register replies into
 * CashRegisterResponse and compares several of its fields against its configuration.
 * ErrorResponseCashPointClosingState and Error give GetResponse a second shape from which to read
 * an error code and message when the status-based read fails.
 */
using Newtonsoft.Json;
using System;

namespace Brarovo.Front.Api.FiskalyService
{
    /// <summary>
    /// A key missing from the reply leaves its property at the type default; a missing
    /// sign_api_version, read as 0, is enough on its own for InitCashRegiser to treat the register
    /// as out of date.
    /// </summary>
    public class CashRegisterResponse
    {
        [JsonProperty("cash_register_type")]
        public string CashRegisterType { get; set; }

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

        [JsonProperty("master_client_id")]
        public Guid MasterClientId { get; set; }

        /// <summary>
        /// Creation and update times arrive as plain integers and are kept unconverted.
        /// </summary>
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
        /// InitCashRegiser accepts the stored register only when this equals 2.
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



    /// <summary>
    /// GetResponse falls back to this shape when reading a status code fails, and logs Error.Code
    /// and Error.Message from it.
    /// </summary>
    public class ErrorResponseCashPointClosingState
    {
        [JsonProperty("closing_id")]
        public Guid ClosingId { get; set; }

        [JsonProperty("cash_point_closing_export_id")]
        public long CashPointClosingExportId { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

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
        /// Amounts are doubles, so they are binary floating point rather than exact decimals.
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

    /// <summary>
    /// Code stays a string; SendCashPointClosingRequest turns it into an int with int.TryParse, so
    /// a non-numeric code becomes 0 in the thrown DeviceException.
    /// </summary>
    public class Error
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
