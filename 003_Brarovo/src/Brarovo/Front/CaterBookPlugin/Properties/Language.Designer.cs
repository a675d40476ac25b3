namespace Brarovo.Front.CaterBookPlugin.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Language {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Language() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Brarovo.Front.CaterBookPlugin.Properties.Language", typeof(Language).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AreYouSure {
            get {
                return ResourceManager.GetString("AreYouSure", resourceCulture);
            }
        }
        
        public static string ButtonOnPrintOrder {
            get {
                return ResourceManager.GetString("ButtonOnPrintOrder", resourceCulture);
            }
        }
        
        public static string ButtonReport {
            get {
                return ResourceManager.GetString("ButtonReport", resourceCulture);
            }
        }
        
        public static string ButtonRestoreConnection {
            get {
                return ResourceManager.GetString("ButtonRestoreConnection", resourceCulture);
            }
        }
        
        public static string ClosedShiftsMenuDetails {
            get {
                return ResourceManager.GetString("ClosedShiftsMenuDetails", resourceCulture);
            }
        }
        
        public static string ConfigurationLoaded {
            get {
                return ResourceManager.GetString("ConfigurationLoaded", resourceCulture);
            }
        }
        
        public static string ConfigurationNotLoaded {
            get {
                return ResourceManager.GetString("ConfigurationNotLoaded", resourceCulture);
            }
        }
        
        public static string DetailedReportChequeBookingID {
            get {
                return ResourceManager.GetString("DetailedReportChequeBookingID", resourceCulture);
            }
        }
        
        public static string DetailedReportChequeGuest {
            get {
                return ResourceManager.GetString("DetailedReportChequeGuest", resourceCulture);
            }
        }
        
        public static string DetailedReportChequeModifiers {
            get {
                return ResourceManager.GetString("DetailedReportChequeModifiers", resourceCulture);
            }
        }
        
        public static string DetailedReportChequeOrderNo {
            get {
                return ResourceManager.GetString("DetailedReportChequeOrderNo", resourceCulture);
            }
        }
        
        public static string DetailedReportChequePaymentReceipt {
            get {
                return ResourceManager.GetString("DetailedReportChequePaymentReceipt", resourceCulture);
            }
        }
        
        public static string DetailedReportChequeRefundReceipt {
            get {
                return ResourceManager.GetString("DetailedReportChequeRefundReceipt", resourceCulture);
            }
        }
        
        public static string DetailedReportChequeRoomID {
            get {
                return ResourceManager.GetString("DetailedReportChequeRoomID", resourceCulture);
            }
        }
        
        public static string DetailedReportChequeTitle {
            get {
                return ResourceManager.GetString("DetailedReportChequeTitle", resourceCulture);
            }
        }
        
        public static string DetailedReportFullTotal {
            get {
                return ResourceManager.GetString("DetailedReportFullTotal", resourceCulture);
            }
        }
        
        public static string DetailedReportSubtotal {
            get {
                return ResourceManager.GetString("DetailedReportSubtotal", resourceCulture);
            }
        }
        
        public static string DetailedReportTotalRefunds {
            get {
                return ResourceManager.GetString("DetailedReportTotalRefunds", resourceCulture);
            }
        }
        
        public static string DetailedReportTotalSales {
            get {
                return ResourceManager.GetString("DetailedReportTotalSales", resourceCulture);
            }
        }
        
        public static string EnterDateAsLike {
            get {
                return ResourceManager.GetString("EnterDateAsLike", resourceCulture);
            }
        }

        public static string ErrorFatalInPlugin
        {
            get
            {
                return ResourceManager.GetString("ErrorFatalInPlugin", resourceCulture);
            }
        }

        public static string ErrorIncorrectConfigFile {
            get {
                return ResourceManager.GetString("ErrorIncorrectConfigFile", resourceCulture);
            }
        }
        
        public static string ErrorOrderNotFound {
            get {
                return ResourceManager.GetString("ErrorOrderNotFound", resourceCulture);
            }
        }
        
        public static string ErrorParsing {
            get {
                return ResourceManager.GetString("ErrorParsing", resourceCulture);
            }
        }
        
        public static string ErrorPaymentSystemNotFound {
            get {
                return ResourceManager.GetString("ErrorPaymentSystemNotFound", resourceCulture);
            }
        }
        
        public static string ErrorPluginNotWorkWithClosedShifts {
            get {
                return ResourceManager.GetString("ErrorPluginNotWorkWithClosedShifts", resourceCulture);
            }
        }
        
        public static string ErrorRefundInBookingId {
            get {
                return ResourceManager.GetString("ErrorRefundInBookingId", resourceCulture);
            }
        }
        
        public static string ErrorRefundWithGuest {
            get {
                return ResourceManager.GetString("ErrorRefundWithGuest", resourceCulture);
            }
        }
        
        public static string GeneralMenuClearEmergencyRefund {
            get {
                return ResourceManager.GetString("GeneralMenuClearEmergencyRefund", resourceCulture);
            }
        }
        
        public static string GeneralMenuDetailReport {
            get {
                return ResourceManager.GetString("GeneralMenuDetailReport", resourceCulture);
            }
        }
        
        public static string GeneralMenuPrintClosedShifts {
            get {
                return ResourceManager.GetString("GeneralMenuPrintClosedShifts", resourceCulture);
            }
        }
        
        public static string GeneralMenuPrintCurrentShift {
            get {
                return ResourceManager.GetString("GeneralMenuPrintCurrentShift", resourceCulture);
            }
        }
        
        public static string GeneralMenuSummaryReport {
            get {
                return ResourceManager.GetString("GeneralMenuSummaryReport", resourceCulture);
            }
        }
        
        public static string NotificationFoundAndRemoveNonClosingRefund {
            get {
                return ResourceManager.GetString("NotificationFoundAndRemoveNonClosingRefund", resourceCulture);
            }
        }
        
        public static string OnlyOnePaymentSystem {
            get {
                return ResourceManager.GetString("OnlyOnePaymentSystem", resourceCulture);
            }
        }
        
        public static string OrdersDetailMenuAllOrders {
            get {
                return ResourceManager.GetString("OrdersDetailMenuAllOrders", resourceCulture);
            }
        }
        
        public static string PrintOrdersPrinting {
            get {
                return ResourceManager.GetString("PrintOrdersPrinting", resourceCulture);
            }
        }
        
        public static string ReportChequeDate {
            get {
                return ResourceManager.GetString("ReportChequeDate", resourceCulture);
            }
        }
        
        public static string ReportChequeShift {
            get {
                return ResourceManager.GetString("ReportChequeShift", resourceCulture);
            }
        }
        
        public static string ReportChequeTerminal {
            get {
                return ResourceManager.GetString("ReportChequeTerminal", resourceCulture);
            }
        }
        
        public static string ReportChequeTime {
            get {
                return ResourceManager.GetString("ReportChequeTime", resourceCulture);
            }
        }
        
        public static string ReportChequeTotal {
            get {
                return ResourceManager.GetString("ReportChequeTotal", resourceCulture);
            }
        }
        
        public static string SelectTypeByList {
            get {
                return ResourceManager.GetString("SelectTypeByList", resourceCulture);
            }
        }
        
        public static string SelectTypeByName {
            get {
                return ResourceManager.GetString("SelectTypeByName", resourceCulture);
            }
        }
        
        public static string SelectTypeByRoom {
            get {
                return ResourceManager.GetString("SelectTypeByRoom", resourceCulture);
            }
        }
        
        public static string SendMsgAnswerHadErrors {
            get {
                return ResourceManager.GetString("SendMsgAnswerHadErrors", resourceCulture);
            }
        }
        
        public static string SendMsgAnswerNotRecieved {
            get {
                return ResourceManager.GetString("SendMsgAnswerNotRecieved", resourceCulture);
            }
        }
        
        public static string SendMsgBadStatusCode {
            get {
                return ResourceManager.GetString("SendMsgBadStatusCode", resourceCulture);
            }
        }
        
        public static string SendMsgConnectionRestored {
            get {
                return ResourceManager.GetString("SendMsgConnectionRestored", resourceCulture);
            }
        }
        
        public static string SendMsgDetailsNotFoundForRefund {
            get {
                return ResourceManager.GetString("SendMsgDetailsNotFoundForRefund", resourceCulture);
            }
        }
        
        public static string SendMsgHttpNotInitialize {
            get {
                return ResourceManager.GetString("SendMsgHttpNotInitialize", resourceCulture);
            }
        }
        
        public static string SendMsgLogCantWorkWithPrepayment {
            get {
                return ResourceManager.GetString("SendMsgLogCantWorkWithPrepayment", resourceCulture);
            }
        }
        
        public static string SendMsgNullStringToSend {
            get {
                return ResourceManager.GetString("SendMsgNullStringToSend", resourceCulture);
            }
        }
        
        public static string SendMsgRestoreConnectionOperation {
            get {
                return ResourceManager.GetString("SendMsgRestoreConnectionOperation", resourceCulture);
            }
        }
        
        public static string SendMsgServerNotAnswer {
            get {
                return ResourceManager.GetString("SendMsgServerNotAnswer", resourceCulture);
            }
        }
        
        public static string SendMsgSumShouldBeEquialent {
            get {
                return ResourceManager.GetString("SendMsgSumShouldBeEquialent", resourceCulture);
            }
        }
        
        public static string SetPasswordMenu {
            get {
                return ResourceManager.GetString("SetPasswordMenu", resourceCulture);
            }
        }
        
        public static string SetPropertyIDMenu {
            get {
                return ResourceManager.GetString("SetPropertyIDMenu", resourceCulture);
            }
        }
        
        public static string SetProviderMenu {
            get {
                return ResourceManager.GetString("SetProviderMenu", resourceCulture);
            }
        }
        
        public static string SettingsMenu {
            get {
                return ResourceManager.GetString("SettingsMenu", resourceCulture);
            }
        }
        
        public static string ShiftsNotFound {
            get {
                return ResourceManager.GetString("ShiftsNotFound", resourceCulture);
            }
        }
        
        public static string ShowConfigurationMenu {
            get {
                return ResourceManager.GetString("ShowConfigurationMenu", resourceCulture);
            }
        }
        
        public static string SummaryReportChequeRoomAndBooking {
            get {
                return ResourceManager.GetString("SummaryReportChequeRoomAndBooking", resourceCulture);
            }
        }
        
        public static string SummaryReportChequeRoomTotal {
            get {
                return ResourceManager.GetString("SummaryReportChequeRoomTotal", resourceCulture);
            }
        }
        
        public static string SummaryReportChequeTitle {
            get {
                return ResourceManager.GetString("SummaryReportChequeTitle", resourceCulture);
            }
        }
        
        public static string SummaryReportNotificationNothingToSelect {
            get {
                return ResourceManager.GetString("SummaryReportNotificationNothingToSelect", resourceCulture);
            }
        }
        
        public static string SummaryReportNotificationOrdersNotFound {
            get {
                return ResourceManager.GetString("SummaryReportNotificationOrdersNotFound", resourceCulture);
            }
        }
        
        public static string SummaryReportNotificationShiftsNotFound {
            get {
                return ResourceManager.GetString("SummaryReportNotificationShiftsNotFound", resourceCulture);
            }
        }
        
        public static string SummaryReportShowPopUpShiftsSelection {
            get {
                return ResourceManager.GetString("SummaryReportShowPopUpShiftsSelection", resourceCulture);
            }
        }
        
        public static string ThisPluginNotWorkWithPrepaid {
            get {
                return ResourceManager.GetString("ThisPluginNotWorkWithPrepaid", resourceCulture);
            }
        }
        
        public static string WarningTitle {
            get {
                return ResourceManager.GetString("WarningTitle", resourceCulture);
            }
        }
        
        public static string WindowContinuePaymentString {
            get {
                return ResourceManager.GetString("WindowContinuePaymentString", resourceCulture);
            }
        }
        
        public static string WindowContinuePaymentTitle {
            get {
                return ResourceManager.GetString("WindowContinuePaymentTitle", resourceCulture);
            }
        }
        
        public static string WindowMenuDetailReportTitle {
            get {
                return ResourceManager.GetString("WindowMenuDetailReportTitle", resourceCulture);
            }
        }
        
        public static string WindowSearchByNameTitle {
            get {
                return ResourceManager.GetString("WindowSearchByNameTitle", resourceCulture);
            }
        }
        
        public static string WindowSearchByRoomTitle {
            get {
                return ResourceManager.GetString("WindowSearchByRoomTitle", resourceCulture);
            }
        }
        
        public static string WindowSelectRoomTitle {
            get {
                return ResourceManager.GetString("WindowSelectRoomTitle", resourceCulture);
            }
        }
        
        public static string WindowSelectTypeError {
            get {
                return ResourceManager.GetString("WindowSelectTypeError", resourceCulture);
            }
        }
        
        public static string WindowSelectTypeTitle {
            get {
                return ResourceManager.GetString("WindowSelectTypeTitle", resourceCulture);
            }
        }
        
        public static string WindowsSelectRoomNotFound {
            get {
                return ResourceManager.GetString("WindowsSelectRoomNotFound", resourceCulture);
            }
        }
    }
}
