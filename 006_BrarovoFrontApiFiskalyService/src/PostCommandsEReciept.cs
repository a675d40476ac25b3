using Newtonsoft.Json;
using Brarovo.Front.Api.FiskalyService.Fiskaly;

namespace Brarovo.Front.Api.FiskalyService
{
	public static class PostCommandsEReciept
	{
		/// <summary>
		/// Encoding that should be used for all characters in all printed data. These are
        /// the language code that can be found here http://www.loc.gov/standards/iso639-2/php/code_list.php
        /// and country codes found here http://download.geonames.org/export/dump/countryInfo.txt.
        /// Example: de or de-DE or de-At
		/// </summary>
		public static CommandPair ConfigurationLanguage()
		{
            // The body is {"language":"de"}, with the anonymous property name as the JSON key.
            // Only the bare language code is sent, with no country part.
            return new CommandPair(
                                $"configuration/language",
								Newtonsoft.Json.JsonConvert.SerializeObject(new { language = "de" }));//DE
		}
	}
}
