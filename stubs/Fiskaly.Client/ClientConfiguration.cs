// Stand-in for the configuration and authentication types of the third-party TSE REST client library that the
// Fiskaly part (006+007) was written against (no package serves it): the members the part sets and reads.
using Newtonsoft.Json;

namespace Brarovo.Front.Api.FiskalyService.RestClientV2
{
    /// <summary>Timeouts of the client, in milliseconds.</summary>
    public class ClientConfiguration
    {
        public int ClientTimeout { get; set; }
        public int SmaersTimeout { get; set; }
    }

    /// <summary>The body of POST auth.</summary>
    public class ApiKeyAuthRequest
    {
        [JsonProperty("api_key")]
        public string ApiKey { get; set; }

        [JsonProperty("api_secret")]
        public string ApiSecret { get; set; }
    }

    /// <summary>The answer of POST auth: the bearer token and its lifetime in seconds.</summary>
    public class ApiKeyAuthResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("access_token_expires_in")]
        public long AccessTokenExpiresIn { get; set; }
    }
}
