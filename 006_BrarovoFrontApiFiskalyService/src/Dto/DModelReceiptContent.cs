/*
 * Builds the JSON request body for an electronic receipt: a root object wraps a schema whose
 * ekabs_v0 member holds language, head, data and security sections. The full ERequest constructor
 * builds the whole tree in one step. It hands the transaction to the head, the order and
 * transaction to the data section, and the TSE serial number, public key and finished-transaction
 * result to the TSE section. Names on the wire come from the JsonProperty attributes, not from the
 * C# property names.
 */
using Brarovo.Front.Api.Data.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader.DifferenceAmounts;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.FiskalyService.Dto
{
    public class ERequest
    {
        [JsonProperty("schema")]
        public ERequestSchema Schema { get; set; }
        /// <summary>
        /// Leaves Schema null. The full constructor chains here before filling it, and
        /// Newtonsoft.Json uses this public parameterless constructor when reading JSON back.
        /// </summary>
        public ERequest() { }

        public ERequest(
            string tssSerialNumber,
            string publicKey,
            IOrder order,
            DTransaction transaction,
            TransactionFinishedResult result) : this()
        {
            // Language keeps its default, and Log is created by the TSE section's parameterless
            // constructor, so neither needs to be set here.
            Schema = new ERequestSchema
            {
                EkabsV0 = new EReceiptRequest
                {
                    Head = new EReceiptRequestHead(transaction),
                    Data = new EReceiptRequestData(order, transaction),
                    Security = new EReceiptRequestSecurity
                    {
                        Tse = new EReceiptRequestSecurityTse(tssSerialNumber, publicKey, result),
                    },
                }
            };
        }
    }

    public class ERequestSchema
    {
        [JsonProperty("ekabs_v0")]
        public EReceiptRequest EkabsV0 { get; set; }

        public ERequestSchema() { }
    }

    public class EReceiptRequest
    {
        [JsonProperty("language")]
        public string Language { get; set; } = "de";

        [JsonProperty("head")]
        public EReceiptRequestHead Head { get; set; }

        [JsonProperty("data")]
        public EReceiptRequestData Data { get; set; }

        [JsonProperty("security")]
        public EReceiptRequestSecurity Security { get; set; }

        public EReceiptRequest() { }
    }

    public class EReceiptRequestSecurity
    {
        /// <summary>
        /// Declared as a public field rather than a property, which Newtonsoft.Json still
        /// serializes under the "tse" name.
        /// </summary>
        [JsonProperty("tse")]
        public EReceiptRequestSecurityTse Tse;

        public EReceiptRequestSecurity() { }
    }

    public class EReceiptRequestSecurityTse
    {
        /// <summary>
        /// string
        /// required minLength: 0 maxLength: 60
        /// </summary>
        [JsonProperty("client_serial_number")]
        public string ClientSerialNumber { get; set; }
        /// <summary>
        /// TSE counter (=> from Transaction) Mandatory “Einutzbarkeitsmerkmal”
        /// integer (int32) required
        /// </summary>
        [JsonProperty("first_order")]
        public int FirstOrder { get; set; }

        /// <summary>
        /// string
        /// required minLength: 0 maxLength: 1000
        /// [Mandatory on all receipt; "Maschinenlesbarer Code" + "Hinweis zum automatischen lesen"]
        /// </summary>
        [JsonProperty("legal_text", NullValueHandling = NullValueHandling.Ignore)]
        public string LegalText { get; set; }

        /// <summary>
        /// object (Log) required
        /// </summary>
        [JsonProperty("log")]
        public EReceiptRequestSecurityTseLog Log { get; set; }

        /// <summary>
        /// signature counter
        /// integer (int32) required
        /// </summary>
        [JsonProperty("number")]
        public long Number { get; set; }

        /// <summary>
        /// string
        /// required minLength: 0 maxLength: 90
        /// </summary>
        [JsonProperty("qr_code_data")]
        public string QrCodeData { get; set; }

        /// <summary>
        /// object (Signature) required
        /// </summary>
        [JsonProperty("signature")]
        public EReceiptRequestSecurityTseSignature Signature { get; set; }

        /// <summary>
        /// @time of the finish status
        /// integer (int64) required
        /// </summary>
        [JsonProperty("time_end")]
        public long TimeEnd { get; set; }

        /// <summary>
        /// @time of the start status
        /// integer (int64) required
        /// </summary>
        [JsonProperty("time_start")]
        public long TimeStart { get; set; }

        /// <summary>
        /// string
        /// required minLength: 0 maxLength: 255
        /// [Fiskaly TSE serial number]
        /// </summary>
        [JsonProperty("tss_serial_number")]
        public string TssSerialNumber { get; set; }

        /// <summary>
        /// Creating Log here means timestamp_format is always present in the JSON. Neither
        /// constructor sets FirstOrder or LegalText, so FirstOrder serializes as 0 and LegalText,
        /// while null, is omitted.
        /// </summary>
        public EReceiptRequestSecurityTse() { Log = new EReceiptRequestSecurityTseLog(); }

        public EReceiptRequestSecurityTse(string tssSerialNumber, string publicKey, TransactionFinishedResult result) : this()
        {
            // Start and finish times are copied unchanged from the result; the Log section
            // declares their format as unixTime.
            TimeStart = result.StartTime;
            TimeEnd = result.FinishTime;
            TssSerialNumber = tssSerialNumber;
            ClientSerialNumber = result.ClientId;
            Number = result.Number;
            QrCodeData = result.QrCode;
            // Pairs the caller's public key with the signature value from the result; Algorithm
            // keeps its fixed default.
            Signature = new EReceiptRequestSecurityTseSignature { PublicKey = publicKey, Value = result.Signature };
        }
    }

    public class EReceiptRequestSecurityTseSignature
    {
        [JsonProperty("algorithm")] 
        public string Algorithm { get; set; } = "ecdsa-plain-SHA256";

        [JsonProperty("public_key")]
        public string PublicKey { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        public EReceiptRequestSecurityTseSignature() { }
    }

    public class EReceiptRequestSecurityTseLog
    {
        [JsonProperty("timestamp_format")]
        public string TimestampFormat { get; set; } = "unixTime";

        public EReceiptRequestSecurityTseLog() { }
    }
}
