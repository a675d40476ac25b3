// Stand-in for the response type of the third-party TSE REST client library that the Fiskaly part (006+007) was
// written against (no package serves it): the members RestClientV2/FiskalyHttpClient.cs and Extensions.cs use.
using System.Collections.Generic;

namespace Brarovo.Front.Api.FiskalyService.RestClientV2
{
    /// <summary>An HTTP response: status, reason, headers and the raw body.</summary>
    public class FiskalyHttpResponse
    {
        public int Status { get; set; }
        public string Reason { get; set; }
        public Dictionary<string, string[]> Headers { get; set; }
        public byte[] Body { get; set; }
    }
}
