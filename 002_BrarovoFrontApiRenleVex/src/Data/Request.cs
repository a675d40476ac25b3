/*
 * Serializes a command for the TS host into a command element with action and iikohwnd children;
 * WelleVikService posts this text over HTTP.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.RenleVex.Data
{
	/// <summary>
	/// Запрос к TS.
	/// </summary>
	[XmlRoot(Namespace = "", ElementName = "command")]
	public class Request
	{
		[XmlElement("action")]
		public CommandType Action;

		[XmlElement("iikohwnd")]
		public string Iikohwnd;

		private XmlSerializer serializer = new XmlSerializer(typeof (Request));

		public string ToXml()
		{
			using (StringWriter writer = new StringWriter())
			using (XmlWriter xmlWriter = XmlWriter.Create(writer))
			{
				serializer.Serialize(xmlWriter, this);
				return writer.ToString();
			}
		}
	}
}
