/*
 * Holds the process-wide isolated settings, which IsolatedSettingsFactory sets, and a debug logger
 * gated by CaterBookExternalPaymentProcessor.DebugLevel.
 */
using Brarovo.Front.Api;
using System.IO;
using System.Runtime.CompilerServices;

namespace Brarovo.Front.CaterBookPlugin
{
    internal static class PluginHelpers
    {
        public static PluginIsolatedSettings IsolatedSettings;

        /// <summary>
        /// Logs only when DebugLevel is above 3. When lines is true, the text is prefixed with the
        /// calling member's name, the file name without its directory and the caller's line.
        /// </summary>
        public static void LogDebug(string logText, bool lines = true, [CallerMemberName] string ClassName = "", [CallerLineNumber] long LineNumber = 0, [CallerFilePath] string filename = "")
        {
            if (CaterBookExternalPaymentProcessor.DebugLevel > 3)
            {
                if (lines)
                {
                    PluginContext.Log.Info($"{ClassName} (file:{Path.GetFileName(filename)} , line {LineNumber}) ::\n{logText}");
                }
                else
                {
                    PluginContext.Log.Info(logText);
                }
            }
        }
    }
}
