using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using Brarovo.Front.Api.FiskalyService.Resources;
using System.Text;
using System.Net;
using System.Configuration;
using System.Diagnostics;
using static System.String;

namespace Brarovo.Front.Api.FiskalyService.RestClientV2
{

    /// <summary>
    /// Implements a very basic HTTP Client.
    /// </summary>
    public class FiskalyHttpClient
    {
        /// <summary>
        /// Context of the requests made by this HttpClient.
        /// 
        /// This has no effect on logic.
        /// </summary>

        private string Context { get; set; }


        /// <summary>
        /// Whether the initial context has been set.
        /// </summary>
        private bool InitialContextSet { get; set; }

        /// <summary>
        /// The HTTP client.
        /// </summary>
        private RestClient Client { get; set; }

        /// <summary>
        /// The API key assigned to the Subject.
        /// </summary>
        private string ApiKey { get; }

        /// <summary>
        /// The API secret assigned to the Subject.
        /// </summary>
        private string ApiSecret { get; }

        /// <summary>
        /// The base URL of the API.
        /// </summary>

        private string BaseUrl { get; }

        /// <summary>
        /// First auth parametr.
        /// </summary>
        private string Email { get; set; }

        /// <summary>
        /// Second auth parametr.
        /// </summary>
        private string Password { get; set; }

        /// <summary>
        /// Third auth parametr.
        /// </summary>
        private string OrganizationId { get; set; }

        /// <summary>
        /// forth auth parametr.
        /// </summary>
        private string Environment { get; set; }

        /// <summary>
        /// TokenTTL after this Time we should to update token.
        /// </summary>
        private DateTime? TokenExpiriedDateTime { get; set; }

        /// <summary>
        /// The current access token.
        /// </summary>

        private string AuthToken { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FiskalyHttpClient"/> class.
        /// </summary>
        /// <param name="baseUrl">The scheme, hostname, and post, e.g. 'http://127.0.0.1:8000/'.</param>
        /// <param name="apiKey">The API key of the Subject.</param>
        /// <param name="apiSecret">The API Secret of the Subject.</param>
        public FiskalyHttpClient(string apiKey, string apiSecret, string baseUrl)
        {

            // The full constructor chain ends in InitializeClient, which authenticates at once. A
            // failed token request therefore throws out of the constructor.
            ApiKey = apiKey ?? throw new ArgumentNullException("apiKey may not be null");
            ApiSecret = apiSecret ?? throw new ArgumentNullException("apiSecret may not be null");
            BaseUrl = baseUrl ?? throw new ArgumentNullException("baseUrl may not be null");

            // A null expiry makes the next Request fetch a token before sending anything.
            TokenExpiriedDateTime = null;
            InitializeClient();
        }

        /// <summary>
        /// Initializer with all auth parametr.
        /// </summary>
        public FiskalyHttpClient(string apiKey, string apiSecret, string baseUrl, string email, string password, string organizationId, string environment)
                                : this(apiKey, apiSecret, baseUrl)
        {
            // These four values are only stored. The token request uses only ApiKey and ApiSecret.
            Email = email;
            Password = password;
            OrganizationId = organizationId;
            Environment = environment;
        }


        /// <summary>
        /// Create the http client and perform authentication.
        /// </summary>
        private void InitializeClient()
        {
            PluginHelpers.Debug(PluginContext.Log, $"{GetType().Name}.InitializeClient :: Inititalize client starting...");

            // Every request must fill the addPath segment. For example, BaseUrl "B" and path
            // "auth" give "B/auth".
            Client = new RestClient($"{BaseUrl}/{{addPath}}") { Encoding = Encoding.UTF8 };

            // This runs before ConfigureClient can be called, so the first token request uses the
            // client's default timeout.
            CheckToken();
        }

        /// <summary>
        /// Request a new access token and set it as AuthToken.
        /// </summary>
        private void CheckToken()
        {
            // Posts key and secret to "auth". Expiry comes from the reply's lifetime in seconds,
            // e.g. 300 gives DateTime.Now plus 5 minutes.
            RestRequest request = new RestRequest(Method.POST)
            {
                RequestFormat = DataFormat.Json,
                Timeout = Client.Timeout,
            };

            request.AddUrlSegment("addPath", "auth", false);

            ApiKeyAuthRequest apiKeyRequest = new ApiKeyAuthRequest()
            {
                ApiKey = ApiKey,
                ApiSecret = ApiSecret
            };

            request.AddParameter("application/json", JsonConvert.SerializeObject(apiKeyRequest), ParameterType.RequestBody);

            IRestResponse restResponse = Client.Execute(request);
            try
            {
                var response = JsonConvert.DeserializeObject<ApiKeyAuthResponse>(restResponse.Content);
                AuthToken = response.AccessToken;
                TokenExpiriedDateTime = DateTime.Now.AddSeconds(response.AccessTokenExpiresIn);
            }
            catch
            {
                // A reply that does not deserialize, or a null reply, is passed to ThrowOnError so
                // an error status or transport failure is reported.
                ThrowOnError(restResponse);
            }
        }

        /// <summary>
        /// Performs a HTTP request against the backend server.
        /// </summary>
        /// <param name="method">The HTTP method to use.</param>
        /// <param name="path">The resource path (not full URI).</param>
        /// <param name="body">The HTTP body in bytes, defaults to zero bytes.</param>
        /// <param name="headers">Headers to set/pass.</param>
        /// <param name="query">The HTTP query parameters.</param>
        /// <returns></returns>
        public FiskalyHttpResponse Request(string method, string path, byte[] body = null, Dictionary<string, string> headers = null, Dictionary<string, object> query = null)
        {

            // The token is renewed only when its expiry has passed or is unknown. It is not
            // refreshed ahead of expiry.
            if (TokenExpiriedDateTime != null)
            {
                if (DateTime.Now > TokenExpiriedDateTime)
                {
                    PluginHelpers.Debug(PluginContext.Log, "FiscalyHttpClient.Request() Token expiried.");
                    CheckToken();
                }
                else
                {
                    PluginHelpers.Debug(PluginContext.Log, "FiscalyHttpClient.Request() Token good.");
                }
            }
            else
            {
                PluginHelpers.Debug(PluginContext.Log, "FiscalyHttpClient.Request() TokenExpiriedDateTime null.");
                CheckToken();
            }

            FiskalyHttpResponse httpResponse = new FiskalyHttpResponse();
            // Any method name outside the five below is sent as GET.
            var httpMethod = Method.GET;
            switch (method.ToUpper())
            {
                case "GET":
                    httpMethod = Method.GET;
                    break;
                case "POST":
                    httpMethod = Method.POST;
                    break;
                case "PUT":
                    httpMethod = Method.PUT;
                    break;
                case "DELETE":
                    httpMethod = Method.DELETE;
                    break;
                case "PATCH":
                    httpMethod = Method.PATCH;
                    break;
            }

            var request = new RestRequest(httpMethod)
            {
                RequestFormat = DataFormat.Json,
                Timeout = Client.Timeout,
            };

            request.AddUrlSegment("addPath", path, false);

            // Caller headers are added after this one.
            request.AddHeader("authorization", "Bearer " + AuthToken);

            IRestResponse restResponse;

            if (headers != null && headers.Any())
            {
                foreach (KeyValuePair<string, string> item in headers)
                {
                    request.AddParameter(item.Key, item.Value.ToString(), ParameterType.HttpHeader);
                }
            }

            if (query != null && query.Any())
            {
                foreach (KeyValuePair<string, object> item in query)
                {
                    // Every query value is sent via ToString, so a null value throws here.
                    request.AddParameter(item.Key, item.Value.ToString(), ParameterType.QueryString);
                }
            }

            if (body != null && body.Any())
            {
                request.AddParameter("application/json", Encoding.UTF8.GetString(body), ParameterType.RequestBody);
            }
            else if (httpMethod != Method.GET)
            {
                request.AddParameter("application/json", "{}", ParameterType.RequestBody);
            }

            restResponse = Client.Execute(request);

            ThrowOnError(restResponse);

            // Only the reply body is carried over. Status, reason and headers are fixed values,
            // not taken from the reply.
            httpResponse.Status = 0;
            httpResponse.Body = Encoding.UTF8.GetBytes(restResponse.Content);
            httpResponse.Reason = Empty;
            httpResponse.Headers = new Dictionary<string, string[]>();

            return httpResponse;

        }

        /// <summary>
        /// Throw the proper exception based on the wrapped exception.
        /// </summary>
        private void ThrowOnError(IRestResponse response)
        {
            // Only 200 counts as success here, so other 2xx codes such as 201 or 204 also raise.
            // Status 0 means no HTTP reply arrived. Such failures are caught by the transport
            // checks below.
            if (response.StatusCode != HttpStatusCode.OK && (int)response.StatusCode != 0)
            {
                try
                {
                    // The header name match is case-sensitive. An absent header yields an empty
                    // correlation id.
                    var correlationId = response?.Headers?.FirstOrDefault(s => s.Name.Equals("Request-Id"))?.Value.ToString() ?? Empty;
                    // If the error body is not the expected JSON, the deserializer's exception
                    // escapes instead of a FiskalyHttpError.
                    FiskalyHttpError fiskalyHttpError = JsonConvert.DeserializeObject<FiskalyHttpError>(response.Content);
                    throw new FiskalyHttpError(fiskalyHttpError.StatusCode, fiskalyHttpError.Error, fiskalyHttpError.Message, fiskalyHttpError.Code, correlationId);
                }
                catch
                {
                    throw;
                }
            }

            // No answer in time: the client's timeout error.
            if (response.ResponseStatus == ResponseStatus.TimedOut)
            {
                throw new FiskalyHttpTimeoutError(response.ErrorMessage);
            }

            if (response.ErrorException != null)
            {
                throw new FiskalyError(JsonConvert.SerializeObject(response.ErrorException));
            }

            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                throw new FiskalyError(response.ErrorMessage);
            }

            if (response.ResponseStatus != ResponseStatus.Completed)
            {
                var errorMessage = response.ResponseStatus;
                throw new FiskalyError(errorMessage.ToString());
            }

        }

        /// <summary>
        /// Applies the same value to both timeouts. It affects only requests made after this call.
        /// </summary>
        public ClientConfiguration ConfigureClient(ClientConfiguration configuration)
        {
            if (Client != null)
            {
                Client.Timeout = configuration.ClientTimeout;
                Client.ReadWriteTimeout = configuration.ClientTimeout;
                PluginHelpers.Debug(PluginContext.Log, $"{GetType().Name}.ConfigureClient :: Configuration loaded.");
            }
            return configuration;
        }

        /// <summary>
        /// Reports Error for every component unless the API root answers 200 with a body that
        /// matches HealthFactory. A transport failure is reported as Error too, not thrown.
        /// </summary>
        public HealthStatus HealthCheck()
        {
            RestRequest request = new RestRequest(Method.GET);
            // An empty segment sends the request to "B/", the API root.
            request.AddUrlSegment("addPath", Empty);

            HealthStatus healthStatus = new HealthStatus()
            {
                Smaers = new ComponentHealth("Error"),
                Proxy = new ComponentHealth("Error"),
                Backend = new Dictionary<string, string>()
            };
            healthStatus.Backend[Client.BaseUrl.Host] = $"Error {Client.BaseUrl.Host}";
            IRestResponse response = Client.Execute(request);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    HealthFactory healthFactory = JsonConvert.DeserializeObject<HealthFactory>(response.Content);
                    healthStatus.Smaers = new ComponentHealth("OK");
                    healthStatus.Proxy = new ComponentHealth("OK");
                    healthStatus.Backend[Client.BaseUrl.Host] = $"OK {Client.BaseUrl.Host}";
                }
                catch (Exception)
                {
                    PluginHelpers.Debug(PluginContext.Log, $" {nameof(HealthStatus)} is wrong.");
                }

            }
            return healthStatus;
        }

    }

    public class FiskalyHttpTimeoutError : FiskalyError
    {
        public FiskalyHttpTimeoutError(string message) : base(message)
        {
        }
    }
}
