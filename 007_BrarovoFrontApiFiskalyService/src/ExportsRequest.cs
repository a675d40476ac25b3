/*
 * Payload for triggering an export, which SendExportsRequest hands to
 * PutCommandsSetDSFinVK.TriggerAnExport; the dates are plain long values.
 */
using Newtonsoft.Json;
using System;

namespace Brarovo.Front.Api.FiskalyService
{
    public class ExportsRequest
    {
        [JsonProperty("start_date")]
        public long StartDate { get; set; }

        [JsonProperty("end_date")]
        public long EndDate { get; set; }

        [JsonProperty("client_id")]
        public Guid ClientId { get; set; }

        [JsonProperty("sign_api_version")]
        public int SignApiVersion { get; set; }
    }

}
