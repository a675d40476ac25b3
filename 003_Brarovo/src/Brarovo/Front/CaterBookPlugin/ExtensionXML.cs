/*
 * XML helpers built on XmlSerializer, plus the HTTP exchange with the server. RequestXml posts
 * request XML to CaterBookExternalPaymentProcessor.Url with its Timeout, logs both sides through
 * LogDebug and parses the reply into CloudHookEPOSAPIResponse.root via XmlToObject.
 * IsolatedSettingsFactory also uses the string round-trip helpers, serializing settings before
 * encrypting them.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Xml.Serialization;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.CaterBookPlugin.Properties;

namespace Brarovo.Front.CaterBookPlugin
{
    internal static class ExtensionXML
    {

        /// <summary>
        /// Creates a new XmlSerializer per call. The XML declaration reports utf-16 because
        /// StringWriter's encoding is UTF-16, unlike ObjectToXml.
        /// </summary>
        public static string XmlSerializeToString(this object objectInstance)
        {
            var serializer = new XmlSerializer(objectInstance.GetType());
            var sb = new StringBuilder();

            using (TextWriter writer = new StringWriter(sb))
            {
                serializer.Serialize(writer, objectInstance);
            }

            return sb.ToString();
        }

        public static T XmlDeserializeFromString<T>(this string objectData)
        {
            return (T)XmlDeserializeFromString(objectData, typeof(T));
        }

        /// <summary>
        /// Malformed XML, or a root that does not match type, makes Deserialize throw
        /// InvalidOperationException.
        /// </summary>
        public static object XmlDeserializeFromString(this string objectData, Type type)
        {
            var serializer = new XmlSerializer(type);
            object result;

            using (TextReader reader = new StringReader(objectData))
            {
                result = serializer.Deserialize(reader);
            }

            return result;
        }

        /// <summary>
        /// Serializes through ExtentedStringWriter, so the XML declaration reads UTF-8 like the body
        /// sent to the server.
        /// </summary>
        public static string ObjectToXml(this object objectInstance)
        {
            var serializer = new XmlSerializer(objectInstance.GetType());

            using (var writer = new ExtentedStringWriter())
            {
                serializer.Serialize(writer, objectInstance);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Alias of XmlDeserializeFromString&lt;T&gt;, paired with ObjectToXml.
        /// </summary>
        public static T XmlToObject<T>(this string objectData)
        {
            return objectData.XmlDeserializeFromString<T>();
        }

        /// <summary>
        /// POSTs the request XML to the PMS at Url, waiting Timeout seconds, and returns its root
        /// answer. No answer, a bad status and an answer with errors throw
        /// PaymentActionFailedException.
        /// </summary>
        public static CloudHookEPOSAPIResponse.root RequestXml(this string requestXml)
        {
            if (string.IsNullOrEmpty(requestXml))
            {
                throw new PaymentActionFailedException(Language.SendMsgNullStringToSend);
            }
            if (string.IsNullOrEmpty(CaterBookExternalPaymentProcessor.Url))
            {
                throw new PaymentActionFailedException(Language.SendMsgHttpNotInitialize);
            }

            PluginHelpers.LogDebug(requestXml);
            // A new HttpClient is made and disposed for each request. Because the call blocks on
            // .Result, a transport failure or an elapsed Timeout arrives as AggregateException,
            // not as PaymentActionFailedException.
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(CaterBookExternalPaymentProcessor.Timeout) })
            using (var response = client.PostAsync(CaterBookExternalPaymentProcessor.Url, new StringContent(requestXml, Encoding.UTF8, "text/xml")).Result)
            {
                // Any status outside 200 to 299 fails, and the numeric code goes into the message,
                // such as 500.
                if (!response.IsSuccessStatusCode)
                {
                    throw new PaymentActionFailedException(string.Format(Language.SendMsgBadStatusCode, (int)response.StatusCode));
                }
                string answer = response.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrEmpty(answer))
                {
                    throw new PaymentActionFailedException(Language.SendMsgAnswerNotRecieved);
                }
                PluginHelpers.LogDebug(answer);

                // A reply whose XML does not fit root throws InvalidOperationException from the
                // serializer.
                var result = answer.XmlToObject<CloudHookEPOSAPIResponse.root>();
                // The error entries are joined one per line into the exception message. The reply
                // is returned only when that list is empty.
                if (result.error.Count > 0)
                {
                    throw new PaymentActionFailedException(string.Format(Language.SendMsgAnswerHadErrors, string.Join("\n", result.error)));
                }
                return result;
            }
        }
    }
}
