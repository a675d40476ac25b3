/*
 * Static extension helpers for the plugin: they parse numeric strings, write JSON debug output to
 * a log only when PluginHelpers.Config.DebugMode is set, authenticate the plugin user by PIN and
 * submit edit sessions with those credentials, and convert strings to UTF-8 bytes, Base64 and
 * lowercase MD5 hex. Both Debug overloads read the shared DebugMode flag, and SubmitChanges gets
 * fresh credentials through GetCredentials on every call.
 */
using Brarovo.Front.Api.MealVoucherPaymentPlugin.Resources;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public static class Extensions
    {
        /// <summary>
        /// Преобразовать строку с суммой в копейках в сумму в рублях
        /// </summary>
        public static decimal ToCurrency(this string str, int decimals = 2)
        {
            // This is the divisor for minor units; with the default of 2 it is 100, so "12345"
            // becomes 123.45.
            var multiplier = (decimal)Math.Pow(10, decimals);

            // A string that fails to parse leaves result at 0, so the method returns 0 instead of
            // throwing.
            decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var result);

            // Banker's rounding keeps the requested decimals; for example "125.5" divided by 100
            // is 1.255, which rounds to 1.26.
            return decimal.Round(result / multiplier, decimals, MidpointRounding.ToEven);
        }

        /// <summary>
        /// Перевести строку в число
        /// </summary>
        /// <param name="str">Строка</param>
        public static int ToInt(this string str)
        {
            // Unparsable input leaves num at 0, and that 0 is returned.
            int.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var num);

            return num;
        }
        
        /// <summary>
        /// Выводит в лог строкового представления объекта, с предварительной сериализацией в json.
        /// </summary>
        public static void Debug(
            this ILog log,
            Object data,
            [CallerMemberName] string ClassName = "",
            [CallerLineNumber] long LineNumber = 0,
            [CallerFilePath] string filename = "")
        {
            // Serialization only happens in debug mode, so when logging is off the only cost is
            // the flag check.
            if (PluginHelpers.Config.DebugMode)
            {
                // Indented output keeps the log readable, and ignoring reference loops lets object
                // graphs with cycles serialize instead of throwing.
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };

                var serializeObject = JsonConvert.SerializeObject(data, settings);

                // The header holds the caller member name (filled by CallerMemberName), the file
                // name without its directory and the line number; the string overload then checks
                // DebugMode again.
                Debug(log, $"{ClassName} (file:{Path.GetFileName(filename)} , line {LineNumber}) ::\n{serializeObject}");
            }
        }

        public static void Debug(this ILog log, String text)
        {
            if (PluginHelpers.Config.DebugMode)
            {
                // Debug text is written at Info level, marked with a "(DEBUG) " prefix.
                log.Info("(DEBUG) " + text);
            }
        }
        
        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            if (operationService == null) throw new ArgumentNullException("operationService");
            try
            {
                // Authenticates with a fixed PIN on every call; nothing here caches the
                // credentials.
                return operationService.AuthenticateByPin("<plugin-user-pin>");
            }
            catch (AuthenticationException)
            {
                // Logs a localized warning and rethrows the same exception, so callers still see
                // the failure.
                PluginContext.Log.Warn(Language.CannotAuthenticateCheckPinForPluginUser);
                throw;
            }
        }

        public static ISubmittedEntities SubmitChanges(this IOperationService os, IEditSession session)
        {
            if (os == null) throw new ArgumentNullException("os");
            if (session == null) throw new ArgumentNullException("session");
            // Because credentials come from GetCredentials, an authentication failure is thrown
            // before anything is submitted.
            return os.SubmitChanges(os.GetCredentials(), session);
        }

        #region TOBYTE

        public static byte[] ToByte(this string text)
        {
            // Both ToByte overloads use UTF-8, so each reverses the other.
            return Encoding.UTF8.GetBytes(text);
        }

        public static string ToByte(this byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        #endregion

        #region base64

        /// <summary>
        /// Кодирует строку в Base64
        /// </summary>
        public static string Base64Encode(this string plainText)
        {
            // Null or empty input yields null, not an empty string, and Base64Decode does the
            // same.
            if (string.IsNullOrEmpty(plainText))
                return null;

            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Декодирует строку из Base64
        /// </summary>
        /// <param name="base64EncodedData">Строка в Base64.</param>
        public static string Base64Decode(this string base64EncodedData)
        {
            if (string.IsNullOrEmpty(base64EncodedData))
                return null;

            // Throws FormatException when the input is not valid Base64.
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);

            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        #endregion

        #region MD5

        public static string CreateMD5(this string input)
        {
            using (var md5 = MD5.Create())
            {
                // ASCII encoding turns each non-ASCII character into '?' before hashing.
                var inputBytes = Encoding.ASCII.GetBytes(input);
                var hashBytes = md5.ComputeHash(inputBytes);

                var sb = new StringBuilder();
                for (var i = 0; i < hashBytes.Length; i++)
                {
                    // Each of the 16 hash bytes becomes two uppercase hex digits, which are
                    // lowered at the end to give a 32-character string.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString().ToLower();
            }
        }

        #endregion
    }
}
