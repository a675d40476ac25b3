/*
 * Process-wide static state and logging helpers for the plugin. The storage objects, encashment
 * setup and flags are static properties that stay null or false until other code assigns them. The
 * Debug extension overloads on ILog wrap caller information and JSON around log.Info.
 */
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System;
using System.IO;

using Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage;
using Brarovo.Front.Api.FiskalyService.OrdersStorage;
using CloseEncashmentSetup = Brarovo.Front.Api.Data.Device.CashRegisterCloseEncashmentSetup;

namespace Brarovo.Front.Api.FiskalyService
{
    static class PluginHelpers
	{
		#region Serialization
		/// <summary>
		/// Logs at Info every time, ignoring DebugMode; a plain string argument binds to the string
		/// overload below instead.
		/// </summary>
		public static void Debug(this ILog log, Object data, [CallerMemberName] string ClassName = "", [CallerLineNumber] long LineNumber = 0, [CallerFilePath] string filename = "")
		{
			string mess = JsonConvert.SerializeObject(data);
			log.Info($"{ClassName} (file:{Path.GetFileName(filename)} , line {LineNumber}) ::\n{mess}");
			return;
		}
		public static void Debug(this ILog log, string text)
		{
			if (DebugMode)
				log.Info("(DEBUG) " + text);
		}
		/// <summary>
		/// Gated by the debugMode argument rather than the static flag. Ignoring reference loops
		/// lets object graphs that point back to themselves serialize instead of throwing.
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
		public static bool JsonIgnore = true;

		#endregion
		public static CloseEncashmentSetup CloseEncashmentSetup { get; set; }
		public static FiskalyChequeArchive DBArchive { get; set; }
		public static ShiftControlDBContext DBContent { get; set; }
		public static ShiftControlQueue DBQueue { get; set; }
		public static OrderStateStorage OrderStateStorage { get; set; }
		
		public static FiskalyOrdersStorage FiskalyOrdersStorage { get; set; }
		
		/// <summary>
		/// Set by the CommandExecuterDSFinVk constructor and read by Debug(ILog, string).
		/// </summary>
		public static bool DebugMode { get; set; }

		public static bool PrintQrCode { get; set; }
		public static string PaymentBIKName
		{
			get
			{
				return "Bar im Kasse";
			}
		}
    }
}
