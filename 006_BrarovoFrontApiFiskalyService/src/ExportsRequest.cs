/*
 * Body of the export trigger PUT, serialized by TriggerAnExport for SendExportsRequest. The dates
 * are numeric longs and the client is a Guid.
 */
using System;
using Newtonsoft.Json;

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
