/*
 * Data types for the API health check: HealthFactory and Link describe the JSON body returned by
 * the root path, while HealthStatus and ComponentHealth hold the result the client builds from it.
 * With Required.Always, Json.NET throws when any of these properties is missing, and the health
 * check then leaves every status at "Error".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Brarovo.Front.Api.FiskalyService.RestClientV2
{
    public class HealthFactory
    {
        [JsonProperty("title", Required = Required.Always)]
        public string Title { get; set; }

        [JsonProperty("version", Required = Required.Always)]
        public string Version { get; set; }

        [JsonProperty("_links", Required = Required.Always)]
        public List<Link> Links { get; set; }
    }

    public class Link
    {

        [JsonProperty("rel", Required = Required.Always)]
        public string Rel { get; set; }

        [JsonProperty("href", Required = Required.Always)]
        public string Href { get; set; }

        [JsonProperty("title", Required = Required.Always)]
        public string Title { get; set; }
    }

    public class HealthStatus
    {
        public ComponentHealth Proxy { get; set; }

        public ComponentHealth Smaers { get; set; }

        /// <summary>
        /// Keyed by host name; each value is a status word followed by the host, such as "OK" and
        /// then the host.
        /// </summary>
        public Dictionary<string, string> Backend { get; set; }

    }

    public class ComponentHealth
    {
        public ComponentHealth(string status)
        {
            Status = status;
        }
        public string Status { get; }
    }

}
