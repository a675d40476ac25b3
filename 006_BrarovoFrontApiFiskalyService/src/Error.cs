/*
 * Code and message of an API error; Code is parsed as an integer where used.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.FiskalyService
{
    public class Error
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

}
