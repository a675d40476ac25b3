/*
 * Supplies string and object helpers for the driver: lenient bool parsing, JSON serialization for
 * log output, JSON deserialization, enum descriptions, and RequestJson, which posts a JSON body
 * synchronously to the HttpClient's base address and returns the parsed reply. RequestJson logs
 * request and response bodies only when DalsanorClient.DebugLevel exceeds 1. It turns every
 * transport or parsing failure into a DalsanorException carrying a numeric code. Before
 * deserializing the response text into JsonResponseClass, it passes that text through LoadToken
 * and UnwrapEmbeddedJson.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Dalsanor.Client;
using Brarovo.Front.Api.Dalsanor.Client.Exceptions;
using Brarovo.Front.Api.Dalsanor.JSON;
using System;
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Brarovo.Front.Api.Dalsanor
{
    internal static class ParseExtensions
    {
        /// <summary>
        /// Parses the string value, if the value is empty, return default result.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="defaultValue">The default value in case of empty value.</param>
        /// <returns>The value.</returns>
        public static bool ToBoolOrDefault(this string value, bool defaultValue = false)
        {
            // Null or empty returns the default; whitespace such as " " is not empty, so it fails
            // to parse and returns false.
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            // An unparsable value such as "yes" yields false, not defaultValue, because the
            // TryParse result is ignored.
            bool.TryParse(value.ToLower(), out var result);

            return result;
        }
    }

    /// <summary>
    /// Возвращает сериализованный JSON (для логгирования)
    /// </summary>
    internal static class ObjectExtensions
    {
        /// <summary>
        /// Возвращает JSON
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ToJson(this object value)
        {
            // Null gives the literal text Null, not the JSON token null.
            if (value == null) return "Null";

            try
            {
                var dataJson = JsonConvert.SerializeObject(value, Formatting.None, new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    PreserveReferencesHandling = PreserveReferencesHandling.Objects
                });

                return dataJson;
            }
            catch (Exception)
            {
                // Any serialization failure yields the text Exception, so this method never throws
                // while a log message is being built.
                return "Exception";
            }
        }

        /// <summary>
        /// Расширение десериализация из JSON
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="_str"></param>
        /// <returns></returns>
        public static T FromJson<T>(this string _str)
        {
            var jsonTag = JsonConvert.DeserializeObject<T>(_str);
            return jsonTag;
        }

        /// <summary>
        /// Принимает запрос и обратно загружает результат
        /// </summary>
        /// <param name="_str">POST запрос</param>
        /// <returns>Класс</returns>
        public static JsonResponseClass RequestJson(this string _str, HttpClient httpClient, bool? sState = null)
        {
            // Bodies are logged only when DalsanorClient.DebugLevel is above 1, for example at 2
            // but not at 1.
            if (DalsanorClient.DebugLevel > 1)
            {
                PluginContext.Log.Info("Request >>:\n" + _str);
            }

            var content = new StringContent(_str, Encoding.UTF8, "application/json");
            HttpResponseMessage response = null;

            try
            {
                // Blocking on Result wraps failures of the request task, timeouts included, in
                // AggregateException. These reach the first catch and are reported as no
                // connection with code 118.
                response = httpClient.PostAsync(httpClient.BaseAddress, content).Result;
            }
            catch (AggregateException)
            {
                throw new DalsanorException($"Нет связи с сервером", nameof(RequestJson), 118);
            }
            catch (WebException webException)
            {
                throw new DalsanorException($"<<:\n" + webException.ToJson(), nameof(RequestJson), 123);
            }
            catch (HttpRequestException httpRequestException)
            {
                throw new DalsanorException($"<<:\n" + httpRequestException.ToJson(), nameof(RequestJson), 129);
            }
            catch (Exception commonException)
            {
                throw new DalsanorException($"{commonException.GetType().Name}) <<:\n" + commonException.ToJson(),
                    nameof(RequestJson), 134);
            }

            JsonResponseClass responseClass = null;

            if (response != null)
            {
                try
                {
                    // The HTTP status code is not checked; the body of any response is parsed.
                    var responseContentString = response.Content.ReadAsStringAsync().Result;
                    // A member holding JSON as an escaped string, e.g. "data":"{\"a\":1}",
                    // becomes the nested object "data":{"a":1}.
                    responseContentString = UnwrapEmbeddedJson(LoadToken(responseContentString)).ToString(Formatting.None);

                    if (DalsanorClient.DebugLevel > 1)
                    {
                        PluginContext.Log.Info("Response <<:\n" + responseContentString);
                    }
                    responseClass = responseContentString.FromJson<JsonResponseClass>();
                }
                catch (Exception responseReadingException)
                {
                    // Invalid JSON, or a body that does not fit JsonResponseClass, ends here with
                    // code 153.
                    throw new DalsanorException($"{responseReadingException.GetType().Name}) (Parsing) <<:\n" + responseReadingException.ToJson(),
                        nameof(RequestJson), 153);
                }
            }
            else
            {
                throw new DalsanorException("Response (Parsing) <<: Result is null ", nameof(RequestJson), 158);
            }

            return responseClass;

        }

        private static JToken LoadToken(string json)
        {
            // DateParseHandling.None keeps date-like strings as plain strings, so re-serializing
            // does not reformat them.
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.Load(reader);
            }
        }

        private static JToken UnwrapEmbeddedJson(JToken token)
        {
            if (token.Type == JTokenType.String)
            {
                var text = (string)token;
                // Only object-shaped text is unwrapped; an escaped array such as "[1,2]" stays a
                // string.
                if (text.StartsWith("{") && text.EndsWith("}"))
                {
                    try
                    {
                        // The recursion also unwraps JSON that was escaped more than once, as well
                        // as strings nested inside the parsed object.
                        return UnwrapEmbeddedJson(LoadToken(text));
                    }
                    catch (JsonReaderException)
                    {
                    }
                }
                // Text that looks like an object but fails to parse, e.g. "{abc}", is kept as the
                // original string.
                return token;
            }
            if (token is JObject jObject)
            {
                foreach (var property in jObject.Properties())
                {
                    // Assigning Value replaces the token in place without changing the property
                    // list, so the loop can continue.
                    property.Value = UnwrapEmbeddedJson(property.Value);
                }
            }
            else if (token is JArray jArray)
            {
                for (var i = 0; i < jArray.Count; i++)
                {
                    jArray[i] = UnwrapEmbeddedJson(jArray[i]);
                }
            }
            return token;
        }

        /// <summary>
        /// Описывает данные
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string GetDescription<T>(this T source)
        {
            // Works on enum values, where the field named by ToString carries the attribute: a
            // member with Description("Cash") returns Cash, and one without returns its name. A
            // value with no matching field, such as a combined flags value, makes GetField return
            // null.
            DescriptionAttribute[] fi = (DescriptionAttribute[])source.GetType().GetField(source.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

            if ((fi != null) && (fi.Length > 0))
                return fi[0].Description;
            else
                return source.ToString();
        }
    }
}
