using System.Collections.Generic;

namespace Brarovo.Front.Api.FiskalyService.Settings
{
    public class PluginSettings
    { 
        /// <summary>
        ///  Пароль для фискалама
        /// </summary>
        public string FiskalyAdminPin { get; set; }

        /// <summary>
        /// Последняя кафе сессия
        /// </summary>
        public int LastCafeSession { get; set; }

        /// <summary>
        /// Последний чек
        /// </summary>
        public int LastCheque { get; set; }

        /// <summary>
        /// header для отчетов
        /// </summary>
        public List<string> Header1Report { get; set; }

        /// <summary>
        /// header для отчетов
        /// </summary>
        public List<string> Header2Report { get; set; }

        /// <summary>
        /// A newly constructed instance starts with empty header lists instead of null, so report
        /// code can add or enumerate lines straight away.
        /// </summary>
        public PluginSettings()
        {
            Header1Report = new List<string>();
            Header2Report = new List<string>();
        }
    }
}
