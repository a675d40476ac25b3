/*
 * Settings holder for the plugin: the Fiskaly admin PIN, the last cafe session and cheque numbers,
 * and two report header line lists, which the constructor creates as empty lists rather than null.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.FiskalyService.Resources;
using System.Xml.XPath;
using Brarovo.Front.Api.FiskalyService.Serializers;
using System.Xml.Serialization;
using Brarovo.Framework.Attributes.JetBrains;

namespace Brarovo.Front.Api.FiskalyService.Settings
{
	public class PluginSettings
	{
		public string FiskalyAdminPin { get; set; }
		public int LastCafeSession { get; set; }
		public int LastCheque { get; set; }
		public List<string> Header1Report { get; set; }
		public List<string> Header2Report { get; set; }

		public PluginSettings()
		{
			Header1Report = new List<string>();
			Header2Report = new List<string>();
		}
	}
}
