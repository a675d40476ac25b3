/*
 * Talks to the TS host over HTTP by posting a serialized Request that carries the front window
 * handle. GetInfo sends getselection synchronously and returns the parsed TicketResult, or null
 * after logging an error reply or any exception. PrintTickets and TabToWelleVikApp go through
 * DoOperation, which posts asynchronously and leaves ClientOnUploadDataCompleted to parse the
 * reply and log a nonzero error code.
 */
using System;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using Brarovo.Front.Api.RenleVex.Data;

namespace Brarovo.Front.Api.RenleVex
{
	/// <summary>
	/// Интеграция с TS.
	/// </summary>
	internal class WelleVikService
	{
		private readonly IntPtr _hwnd;
		private readonly string _tsHost;
		private readonly Uri _tsHostUri;

		public WelleVikService(IntPtr hwnd, string tsHost)
		{
			_hwnd = hwnd;
			_tsHost = tsHost;
			// Parsed once here, so a malformed TSHost setting throws from the constructor.
			_tsHostUri = new Uri(_tsHost);
		}

		/// <summary>
		/// Блокирующий запрос состояния печати билетов WelleVik.
		/// </summary>
		public TicketResult GetInfo()
		{
			try
			{
				using (WebClient client = new WebClient())
				{
					var request = new Request
					{
						Action = CommandType.getselection,
						Iikohwnd = _hwnd.ToString()
					};
					string xml = request.ToXml();
					PluginContext.Log.InfoFormat("Req: {0}", xml);

					// Posts to the host string with WebClient's default POST method and blocks
					// until the reply arrives.
					var bytes = client.UploadData(_tsHost, Encoding.UTF8.GetBytes(xml));
					var result = ResponseHelper.FromBytes(bytes);
					// A reply without a selection element parses as CommonResult and ends in the
					// null branch.
					var ticketResult = result as TicketResult;
					if (ticketResult != null)
					{
						return ticketResult;
					}
					PluginContext.Log.WarnFormat("Error answer: code '{0}', details '{1}'", result.ErrorCode, result.ErrorDescription);
					return null;
				}
			}
			catch (Exception e)
			{
				PluginContext.Log.Error("Fail to get info", e);
				return null;
			}
		}

		/// <summary>
		/// Печать билетов WelleVik в отдельном потоке с учетом возможности ошибок.
		/// </summary>
		public void PrintTickets()
		{
			PluginContext.Log.Info("Printing tickets");
			DoOperation(CommandType.printtickets);
		}

		/// <summary>
		/// Переключение на окно WelleVik.
		/// </summary>
		public void TabToWelleVikApp()
		{
			PluginContext.Log.Info("Switching to TS app.");
			DoOperation(CommandType.bringtofront);
		}

		private void DoOperation(CommandType action)
		{
			try
			{
				using (WebClient client = new WebClient())
				{
					var request = new Request
					{
						Action = action,
						Iikohwnd = _hwnd.ToString()
					};
					string xml = request.ToXml();
					PluginContext.Log.InfoFormat("Req: {0}", xml);

					client.UploadDataCompleted += ClientOnUploadDataCompleted;
					client.UploadDataAsync(_tsHostUri, Encoding.UTF8.GetBytes(xml));
				}
			}
			catch (Exception e)
			{
				PluginContext.Log.Error("Fail to do operation", e);
			}
		}

		private void ClientOnUploadDataCompleted(object sender, UploadDataCompletedEventArgs eventArgs)
		{
			try
			{
				// Reading Result throws when the request failed, and the catch logs that.
				var response = eventArgs.Result;
				var result = ResponseHelper.FromBytes(response);
				// ResponseHelper turns parse failures into code -1, so they are logged here too.
				if (result.ErrorCode == 0)
				{
					return;
				}
				PluginContext.Log.WarnFormat("Error answer: code '{0}', details '{1}'", result.ErrorCode, result.ErrorDescription);
			}
			catch (Exception e)
			{
				PluginContext.Log.Error("Fail to do operation", e);
			}
		}
	}
}
