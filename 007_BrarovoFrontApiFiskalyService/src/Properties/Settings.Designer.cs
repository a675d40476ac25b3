namespace Brarovo.Front.Api.FiskalyService.Properties
{
    /// <summary>
    /// The plug-in's application settings (values in the plug-in's app.config).
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.0.0.0")]
    [global::System.Configuration.SettingsProvider(typeof(AppConfigSettingsProvider))]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default => defaultInstance;

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("123456")]
        public string FiskalyAdminPin => ((string)(this["FiskalyAdminPin"]));

        /// <summary>PIN of the plug-in's own user in the point-of-sale system.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("12344321")]
        public string PluginUserPin => ((string)(this["PluginUserPin"]));

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int LastCafeSession => ((int)(this["LastCafeSession"]));

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int LastCheque => ((int)(this["LastCheque"]));

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>Brarovo Restaurant</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection Header1Report => ((global::System.Collections.Specialized.StringCollection)(this["Header1Report"]));

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>Musterstrasse 1, 10115 Berlin</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection Header2Report => ((global::System.Collections.Specialized.StringCollection)(this["Header2Report"]));

        /// <summary>Base URL of the TSE signing API v2; empty: the uploader's own default.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SignApiBaseUrl => ((string)(this["SignApiBaseUrl"]));

        /// <summary>Base URL of the DSFinV-K API v1; empty: the uploader's own default.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DsfinvkApiBaseUrl => ((string)(this["DsfinvkApiBaseUrl"]));
    }
}
