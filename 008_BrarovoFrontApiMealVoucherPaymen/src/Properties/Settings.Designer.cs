namespace Brarovo.Front.Api.MealVoucherPaymentPlugin.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.8.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("MV Discount")]
        public string DiscountSystem {
            get {
                return ((string)(this["DiscountSystem"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool DebugMode {
            get {
                return ((bool)(this["DebugMode"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00349")]
        public string ProductNumber {
            get {
                return ((string)(this["ProductNumber"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8")]
        public int MaxPaperVoucherInOrder {
            get {
                return ((int)(this["MaxPaperVoucherInOrder"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("9")]
        public int DateBeforeAt {
            get {
                return ((int)(this["DateBeforeAt"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <string>After using mealvoucher</string>
  <string>you have left a {{LeftSum}} EUR</string>
  <string>You can use this amount in our</string>
  <string>restaurant no later than {{DateBefore}}</string>
  <string>{{QRCode}}</string>
</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection ClientCheque {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["ClientCheque"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <string>TCK|Ticket Restaurant</string>
  <string>BCH|Buonchef</string>
  <string>QUI|Qui Ticket</string>
  <string>SDX|Sodexo Passlunch</string>
  <string>BLU|BLUBlu ticket</string>
  <string>PEL|Pellegrini</string>
  <string>RMT|Ristomat</string>
  <string>DAY|Day</string>
  <string>CTM|City Time</string>
  <string>BKT|Break Time</string>
  <string>REP|Repas</string>
  <string>SOG|Sogart</string>
  <string>EPS|EP</string>
  <string>MIG|Migros</string>
  <string>LNT|Lunch Time</string>
  <string>EUR|EuroTicket Centro Italia</string>
  <string>RMTSDX|Ristomat da fatturare a Sodexo</string>
</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection Emitents {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Emitents"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int PrinterIiko {
            get {
                return ((int)(this["PrinterIiko"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool EnablePrintQRCode {
            get {
                return ((bool)(this["EnablePrintQRCode"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowInNonFiscal {
            get {
                return ((bool)(this["ShowInNonFiscal"]));
            }
        }
    }
}
