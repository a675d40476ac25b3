using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.RenleVex.Data
{
	public sealed class ResponseHelper
	{
		private static readonly XmlSerializer ticketSerializer = new XmlSerializer(typeof (TicketResult));
		private static readonly XmlSerializer commonSerializer = new XmlSerializer(typeof (CommonResult));

		/// <summary>
		/// Parse failures come back as a CommonResult with code -1 rather than as exceptions.
		/// </summary>
		public static IResult FromBytes(byte[] response)
		{
			var str = Encoding.UTF8.GetString(response);
			PluginContext.Log.InfoFormat("Res: {0}", str);
			// Anything before the first < is dropped; a reply with no < is kept whole
			// and fails to parse inside the try.
			var substr = str.Substring(Math.Max(0, str.IndexOf("<")));
			using (StringReader reader = new StringReader(substr))
			{
				try
				{
					// Only a reply with a selection element is read as TicketResult.
					if (!str.Contains("<selection>"))
					{
						return (IResult) commonSerializer.Deserialize(reader);
					}
					return (IResult) ticketSerializer.Deserialize(reader);
				}
				catch (Exception e)
				{
					PluginContext.Log.Error(e.Message, e);
					// тут могут вылезать ошибки по T (ограничения по doubl'у и int'у простые и явные)
					return new CommonResult
					{
						ErrorCode = -1,
						ErrorDescription = e.Message
					};
				}
			}
		}
	}
}
