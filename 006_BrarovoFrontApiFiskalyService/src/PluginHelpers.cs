/*
 * Static state and logging helpers shared across the plugin. The storage, archive and queue
 * properties are assigned elsewhere and read by other classes, such as DBQueue in
 * CommandExecuterDSFinVk. The Debug overloads log at Info level with a "(DEBUG)" prefix only when
 * the passed flag is true. The object overload serializes its data to JSON, ignoring reference
 * loops, and prefixes the caller member, file name and line.
 */
namespace Brarovo.Front.Api.FiskalyService
{
    using System.IO;
    using Brarovo.Front.Api.Data.Device;
    using Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage;
    using Brarovo.Front.Api.FiskalyService.OrdersStorage;
    using Brarovo.Front.Api.FiskalyService.ShiftControl;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;
    using System.Runtime.CompilerServices;

    internal static class PluginHelpers
    {
        public static CashRegisterCloseEncashmentSetup CloseEncashmentSetup { get; set; }
        public static FiskalyChequeArchive DBArchive { get; set; }
        public static ShiftControlDBContext DBContent { get; set; }
        public static ShiftControlQueue DBQueue { get; set; }

        public static OrderStateStorage OrderStateStorage { get; set; }
        public static FiskalyOrdersStorage FiskalyOrdersStorage { get; set; }

        public static bool DebugMode { get; set; } = false;
        public static string PaymentBIKName { get; } = "Bar im Kasse";

        /// <summary>
        /// The caller-info parameters are filled by the compiler. A string argument binds to the
        /// string overload instead, as the closer match. Serialization runs even when debugMode is
        /// false.
        /// </summary>
        public static void Debug(this ILog log, object data,
            bool debugMode,
            [CallerMemberName] string ClassName = "",
            [CallerLineNumber] long LineNumber = 0,
            [CallerFilePath] string filename = ""
        )
        {
            var jsonData = JsonConvert.SerializeObject(data, new JsonSerializerSettings()
                {ReferenceLoopHandling = ReferenceLoopHandling.Ignore});

            Debug(log, $"{ClassName} (file:{Path.GetFileName(filename)} , line {LineNumber}) ::\n{jsonData}", debugMode);
        }

        public static void Debug(this ILog log, string text, bool debugMode)
        {
            if (debugMode)
                log.Info($@"(DEBUG) {text}");
        }

        /// <summary>
        /// Same loop-ignoring settings as Debug, so objects with back references serialize without
        /// throwing on the cycle.
        /// </summary>
        public static string ToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj, new JsonSerializerSettings()
                {ReferenceLoopHandling = ReferenceLoopHandling.Ignore});
        }

        public static bool JsonIgnore = true;
        public static int DbLimitDays = -185;
    }
}
