namespace Brarovo.Front.CaterBookPlugin
{
    /// <summary>
    /// Класс для хранения настроек плагина. 
    /// Хранится в изолированном хранилище в виде xml. Каждый раз плагин загружает настройки при старте.
    /// Для доступа к настройкам из любой части плагина их можно получить из PluginHelpers.IsolatedSettings 
    /// </summary>
    public class PluginIsolatedSettings
    {
        public string PropertyID;
        public string Provider;
        public string Pass;

        /// <summary>
        /// Fields start empty rather than null, so the emptiness checks in Load see empty strings.
        /// </summary>
        public PluginIsolatedSettings()
        {
            PropertyID = string.Empty;
            Provider = string.Empty;
            Pass = string.Empty;
        }

        /// <summary>
        /// Copy constructor used by Save, so the shared settings get their own instance instead of
        /// the caller's object.
        /// </summary>
        public PluginIsolatedSettings(PluginIsolatedSettings settings)
        {
            PropertyID = settings.PropertyID;
            Provider = settings.Provider;
            Pass = settings.Pass;
        }

    }
}
