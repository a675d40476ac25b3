using System.Collections.Specialized;
using System.Configuration;

namespace Brarovo.Front.Api.FiskalyService.Properties
{
    /// <summary>
    /// Reads the application-scoped settings from the applicationSettings section of the configuration file of the
    /// AppDomain the plug-in runs in, as .NET Framework's own provider does. (Mono's provider reads the entry
    /// program's .exe.config instead, so a host that runs the plug-in with the plug-in's .dll.config would not see
    /// them.) Settings missing from the file keep their default values; nothing is written back.
    /// </summary>
    internal sealed class AppConfigSettingsProvider : SettingsProvider
    {
        public override string ApplicationName { get; set; }

        public override void Initialize(string name, NameValueCollection config) =>
            base.Initialize(name ?? nameof(AppConfigSettingsProvider), config);

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection properties)
        {
            var section = ConfigurationManager.GetSection("applicationSettings/" + context["GroupName"]) as ClientSettingsSection;
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in properties)
            {
                var value = new SettingsPropertyValue(property);
                var element = section?.Settings.Get(property.Name);
                if (element != null)
                    value.SerializedValue = element.SerializeAs == SettingsSerializeAs.String ? element.Value.ValueXml.InnerText : element.Value.ValueXml.InnerXml;
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection values)
        {
        }
    }
}
