// Stand-in for the error types of the third-party TSE REST client library that the Fiskaly part (006+007) was written
// against (no package serves it): FiskalyError for any failed request, FiskalyHttpError for an error answer of the
// server, read from its JSON body {status_code, error, message, code}.
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.FiskalyService.RestClientV2
{
    /// <summary>A request that failed (transport or client side).</summary>
    public class FiskalyError : Exception
    {
        public FiskalyError(string message) : base(message) { }
    }

    /// <summary>The server answered with an error.</summary>
    public class FiskalyHttpError : FiskalyError
    {
        [JsonConstructor]
        private FiskalyHttpError() : base(null) { }

        public FiskalyHttpError(int statusCode, string error, string message, string code, string requestId) : base(message)
        {
            StatusCode = statusCode;
            Error = error;
            ErrorMessage = message;
            Code = code;
            RequestId = requestId;
        }

        [JsonProperty("status_code")]
        public int StatusCode { get; private set; }

        [JsonProperty("error")]
        public string Error { get; private set; }

        [JsonProperty("message")]
        private string ErrorMessage { get; set; }

        [JsonProperty("code")]
        public string Code { get; private set; }

        [JsonIgnore]
        public string RequestId { get; private set; }

        public override string Message => ErrorMessage;
    }
}
