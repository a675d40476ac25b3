/*
 * Holds plugin settings: the admin PIN, the last session and cheque numbers, and two report header
 * line lists, which the constructor starts empty rather than null.
 */
using System.Collections.Generic;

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
