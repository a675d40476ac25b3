namespace Brarovo.Front.Api.MealVoucherPaymentPlugin.Properties {
    
    
    internal sealed partial class Settings {
        
        /// <summary>
        /// Print the change slip (with its QR code) before the cheque.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool EnableBeforeDoPrint {
            get {
                return ((bool)(this["EnableBeforeDoPrint"]));
            }
        }
    }
}
