/*
 * Fetches terminal settings by POSTing the organization fingerprint and host terminal id as JSON
 * to each candidate endpoint in turn, stopping at the first that returns a non-null update. Data,
 * JSON and invalid-operation errors are traced and HTTP request failures skipped silently, so the
 * next endpoint is tried; other exceptions, including cancellation, propagate. If no endpoint
 * yields data the result is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Trace = System.Diagnostics.Trace;

namespace Brarovo.Front.Api.Configurator.Support
{
    internal class CloudBasedSettingsProvider: ISettingsProvider
    {
        /// <summary>
        /// Serialized as the request body; a null Fingerprints is left out because default values
        /// are ignored.
        /// </summary>
        internal record RequestInfo(string Fingerprints, Guid TerminalId);

        private const string MediaTypeApplicationJson = "application/json";
        private const string TerminalSettingsApiMethodRoute = "/api/front/terminal_settings";

        private readonly HttpClient client;
        private readonly IOperationService operations;

        public CloudBasedSettingsProvider(HttpClient client, IOperationService operations)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
        }

        public async Task<SettingsUpdateInfo> GetSettingsAsync(CancellationToken token)
        {
            // May be null if the fingerprint could not be read; the request is still sent.
            var fingerprint = GetFingerprint();
            var terminalId = operations.GetHostTerminal().Id;

            SettingsUpdateInfo result = null;
            foreach (var uri in GetEndpoints())
                try
                {
                    result = await GetSettingsAsync(uri, fingerprint, terminalId, token);
                    if (result != null)
                        break;
                }
                catch (InvalidDataException ide)
                {
                    Trace.TraceError($"Unexpected error on data request: {ide}");
                }
                catch (JsonException je)
                {
                    Trace.TraceError($"Unexpected error on data request: {je}");
                }
                catch (InvalidOperationException invalidOp)
                {
                    Trace.TraceError($"Request handling error: {invalidOp}");
                }
                catch (HttpRequestException)
                {
                }
            return result;
        }

        /// <summary>
        /// Returns null unless the status is a success and Content-Length is known and positive, so
        /// an empty or length-less reply moves the caller on to the next endpoint. A
        /// positive-length reply with a non-JSON media type throws InvalidDataException, which the
        /// caller traces.
        /// </summary>
        private async Task<SettingsUpdateInfo> GetSettingsAsync(Uri uri, string fingerprint, Guid terminalId, CancellationToken token)
        {
            var request = new RequestInfo(fingerprint, terminalId);

            HttpRequestMessage httpRequest;
            HttpResponseMessage response;
            SettingsUpdateInfo update = null;

            httpRequest = GetHttpRequest(uri, TerminalSettingsApiMethodRoute, request);
            response = await client.SendAsync(httpRequest, token);

            if (response?.IsSuccessStatusCode == true
                && response.Content?.Headers?.ContentLength > 0)
            {
                if ((response.Content.Headers.ContentType?.MediaType) != MediaTypeApplicationJson)
                {
                    throw new InvalidDataException("JSON-object content expected in call response.");
                }

                var json = await response.Content.ReadAsStringAsync();

                update = JsonConvert.DeserializeObject<SettingsUpdateInfo>(json);
            }

            return update;
        }

        private static HttpRequestMessage GetHttpRequest<T>(Uri baseUri, string route, T request)
        {
            var body = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
            // The route begins with a slash, so new Uri(baseUri, route) replaces any path already
            // on the base address.
            var message = new HttpRequestMessage(HttpMethod.Post, route)
            {
                RequestUri = new Uri(baseUri, route),
                Content = new StringContent(body, Encoding.UTF8, MediaTypeApplicationJson),
            };

            return message;
        }

        private string GetFingerprint()
        {
            // Stays null when the fingerprint bytes are missing or any call here throws.
            string fingerprint = null;
            try
            {
                byte[] fingerprints = operations.GetOrganizationFingerprint();
                if (fingerprints == null || fingerprints.Length == 0)
                    throw new InvalidDataException("Fingerprints are undefined. Turn on the server instance if it is off.");

                // Each byte becomes two lowercase hex digits, followed by ';' and the terminals
                // group id: bytes {0x0A, 0xFF} with group id G give "0aff;G".
                fingerprint = fingerprints
                    .Aggregate(new StringBuilder(), (builder, b) => builder.Append(b.ToString("x2")))
                    .Append($";{operations.GetHostTerminalsGroup().Id}")
                    .ToString();
            }
            catch (Exception e)
            {
                Trace.TraceError($"Unable to get fingerprints from RMS: {e}");
                // fail silently
            }

            return fingerprint;
        }

        /// <summary>
        /// A well-formed absolute custom server URI replaces the built-in list entirely; otherwise
        /// the two built-in endpoints are tried in the order yielded.
        /// </summary>
        private IEnumerable<Uri> GetEndpoints()
        {
            string customUri = operations.GetTransportSettings().ServerUri;

            if (!string.IsNullOrEmpty(customUri) && Uri.IsWellFormedUriString(customUri, UriKind.Absolute))
            {
                yield return new Uri(customUri);
                yield break;
            }

            yield return new Uri("https://ts-ru.settings.example");
            yield return new Uri("https://ts-eu.settings.example");
        }
    }
}
