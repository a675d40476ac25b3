/*
 * Exposes the plugin's version as one fixed string through a read-only static property, with no
 * file, registry or network lookup.
 */
using Brarovo.Front.Api.FiskalyService.Resources;
using Brarovo.Front.Api.FiskalyService.Serializers;
using Microsoft.Win32;
using System.Net.Http;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Front.Api.FiskalyService.Settings;
using System;
using System.Security.Cryptography;
using Brarovo.Framework.ObsoleteCode.System.Xml.Parsers;

namespace Brarovo.Front.Api.FiskalyService
{
	internal static class VersionInformation
	{
		internal static string Version => "01.22.10.051";
	}
}
