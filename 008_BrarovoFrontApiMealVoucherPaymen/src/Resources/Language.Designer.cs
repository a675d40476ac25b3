namespace Brarovo.Front.Api.MealVoucherPaymentPlugin.Resources {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс был автоматически создан программой StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Language {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Language() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Brarovo.Front.Api.MealVoucherPaymentPlugin.Resources.Language", typeof(Language).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на 0 -- {0}%{1}NСФормат{0}%{1}NСумма {0}%{1}NВаучер. [пол более долгих имен ] (ОшибкаКодНомер сообщения) {0}%{1}NНекоторые технические ошибки.
        /// </summary>
        internal static string _0NResultSum1NVoucherSum2 {
            get {
                return ResourceManager.GetString("_0NResultSum1NVoucherSum2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Суммарно.
        /// </summary>
        internal static string Amount {
            get {
                return ResourceManager.GetString("Amount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Картой.
        /// </summary>
        internal static string ByCard {
            get {
                return ResourceManager.GetString("ByCard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не могу аутентифицировывыйся системному пользователю 
        ///проверьте введенный пинкода..
        /// </summary>
        internal static string CannotAuthenticateCheckPinForPluginUser {
            get {
                return ResourceManager.GetString("CannotAuthenticateCheckPinForPluginUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НЕ МОГУ ВЫПОЛНИТЬ ОПЕРАЦИЮ ПЛАТЕЖА СОВЕРШЕННОГО С ВАУЧЕРА.
        ///ИЗУЧИТЕ НИЖЕ ПРИВЕДНЫЕ ТЕХНИЧЕСКИЕ ИНФОРМАЦИИ?.
        /// </summary>
        internal static string CanTExecutePaymentWithThisVoucherInformation {
            get {
                return ResourceManager.GetString("CanTExecutePaymentWithThisVoucherInformation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НЕ МОГУ ВЫПОЛНИТЬ ОПЕРАЦИЮ ПЛАТЕЖА СОВЕРШЕННОГО С ВАУЧЕРА.
        ///ИЗУЧИТЕ НИЖЕ ПРИВЕДНЫЕ ТЕХНИЧЕСКИЕ ИНФОРМАЦИИ?.
        /// </summary>
        internal static string CanTExecutePaymentWithThisVoucherInformationFromCard {
            get {
                return ResourceManager.GetString("CanTExecutePaymentWithThisVoucherInformationFromCard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НЕ МОГУ ВЫПОЛНИТЬ ОПЕРАЦИЮ ПРОСМОТРА БАЛАНСА ПО КАРТЕ.
        ///ИЗУЧИТЕ НИЖЕ ПРИВЕДНЫЕ ТЕХНИЧЕСКИЕ ИНФОРМАЦИИ?.
        /// </summary>
        internal static string CanTGetBalanceInformationFromCard {
            get {
                return ResourceManager.GetString("CanTGetBalanceInformationFromCard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НЕ МОГУ ВЫПОЛНИТЬ ОПЕРАЦИЮ ПЛАТЕЖА ПО КАРТЕ.
        ///НАЖМИТЕ В К.П.О.ссылку [ПЕЧАТЬ ОТЧЕТНОЕ ИНФОРМАЦИИ] ВО ВРЕМЯ СЕССИИ .
        /// </summary>
        internal static string CanTMakePaymentActionByCard {
            get {
                return ResourceManager.GetString("CanTMakePaymentActionByCard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Номер карты.
        /// </summary>
        internal static string CardNumber {
            get {
                return ResourceManager.GetString("CardNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Изменение со счета {0} успешно добавлено на {1}.
        /// </summary>
        internal static string ChangeFromOrder0SuccessfulAddedTo1 {
            get {
                return ResourceManager.GetString("ChangeFromOrder0SuccessfulAddedTo1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Изменение со счета не может быть добавлено, изменение не может быть меньше {0}.
        /// </summary>
        internal static string ChangeFromOrderCanTBeAddedChangeCanTBeLess0 {
            get {
                return ResourceManager.GetString("ChangeFromOrderCanTBeAddedChangeCanTBeLess0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Изменение со счета не может быть добавлено, дата действия истекла.
        /// </summary>
        internal static string ChangeFromOrderCanTBeAddedDateExpiried {
            get {
                return ResourceManager.GetString("ChangeFromOrderCanTBeAddedDateExpiried", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Изменение со счета не может быть добавлено, этот вычет добавлен в другой заказ.
        /// </summary>
        internal static string ChangeFromOrderCanTBeAddedThisDiscountAddedInOtherOrder {
            get {
                return ResourceManager.GetString("ChangeFromOrderCanTBeAddedThisDiscountAddedInOtherOrder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Закрыть смену.
        /// </summary>
        internal static string CloseSession {
            get {
                return ResourceManager.GetString("CloseSession", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Comando eseguito correttamente.
        /// </summary>
        internal static string ComandoEseguitoCorrettamente {
            get {
                return ResourceManager.GetString("ComandoEseguitoCorrettamente", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Comando interrotto con la pressione di Annulla.
        /// </summary>
        internal static string ComandoInterrottoConLaPressioneDiAnnullo {
            get {
                return ResourceManager.GetString("ComandoInterrottoConLaPressioneDiAnnullo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Comando non permesso nello stato del terminale.
        /// </summary>
        internal static string ComandoNonPermessoNelloStatoDelTerminale {
            get {
                return ResourceManager.GetString("ComandoNonPermessoNelloStatoDelTerminale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Comando non previsto.
        /// </summary>
        internal static string ComandoNonPrevisto {
            get {
                return ResourceManager.GetString("ComandoNonPrevisto", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Невозможно принять данные.
        /// </summary>
        internal static string DataNotReading {
            get {
                return ResourceManager.GetString("DataNotReading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Удалить ВР.
        /// </summary>
        internal static string DebugDeleteAnyBPCartaceo {
            get {
                return ResourceManager.GetString("DebugDeleteAnyBPCartaceo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Система не работает с нулевой суммой.
        /// </summary>
        internal static string EM_SystemDoesnTWorkWithZeroSum {
            get {
                return ResourceManager.GetString("EM_SystemDoesnTWorkWithZeroSum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Экстренная Транзакция Бонусной карты Отправлена.
        /// </summary>
        internal static string EmergencyVouchersSender {
            get {
                return ResourceManager.GetString("EmergencyVouchersSender", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Введите сумму используемых ваучеров.
        /// </summary>
        internal static string EnterSumVoucher {
            get {
                return ResourceManager.GetString("EnterSumVoucher", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Просмотр баланса.
        /// </summary>
        internal static string GetBalanceCard {
            get {
                return ResourceManager.GetString("GetBalanceCard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Номер введенного ваучера достаточно для заказа.
        /// </summary>
        internal static string GM_NumbersOfVouchersAreEnoughtToOrder {
            get {
                return ResourceManager.GetString("GM_NumbersOfVouchersAreEnoughtToOrder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Хост было успешно авторизовано {0}.
        ///Ответ хоста: {1}.
        /// </summary>
        internal static string HostAnswer01HostMessage2 {
            get {
                return ResourceManager.GetString("HostAnswer01HostMessage2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не могу прочитать карту.
        /// </summary>
        internal static string HostAnswerCardCanTRead {
            get {
                return ResourceManager.GetString("HostAnswerCardCanTRead", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Хост не авторизовано {0}. 
        ///Ответ хоста: {1}. .
        /// </summary>
        internal static string HostAnswerGT01HostMessage2 {
            get {
                return ResourceManager.GetString("HostAnswerGT01HostMessage2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Баланс операции {0}.
        /// </summary>
        internal static string HostAnswerN0 {
            get {
                return ResourceManager.GetString("HostAnswerN0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Баланс операции {0}..
        /// </summary>
        internal static string HostAnswerN01 {
            get {
                return ResourceManager.GetString("HostAnswerN01", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на {0} Существуют ли ваучеры не для этого заказа.
        ///Вы хотите удалить ваучерю {1}?.
        /// </summary>
        internal static string HostAnswerNNoExistsVouchersOrSumEquals000 {
            get {
                return ResourceManager.GetString("HostAnswerNNoExistsVouchersOrSumEquals000", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Эмитент Не отвечает.
        /// </summary>
        internal static string IssuerNonRaggiungibile {
            get {
                return ResourceManager.GetString("IssuerNonRaggiungibile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать бумажной ваучербы.
        /// </summary>
        internal static string MenuAddBPCartaceo {
            get {
                return ResourceManager.GetString("MenuAddBPCartaceo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать электронного ваучера.
        /// </summary>
        internal static string MenuAddBPElettronico {
            get {
                return ResourceManager.GetString("MenuAddBPElettronico", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на &gt; Продолжать.
        /// </summary>
        internal static string MenuContinue {
            get {
                return ResourceManager.GetString("MenuContinue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Удалить ВР.
        /// </summary>
        internal static string MenuDeleteBPCartaceo {
            get {
                return ResourceManager.GetString("MenuDeleteBPCartaceo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Нет подключения к хосту.
        /// </summary>
        internal static string NoConnectionToHost {
            get {
                return ResourceManager.GetString("NoConnectionToHost", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не-имеющее значения.
        /// </summary>
        internal static string NonSignificativo {
            get {
                return ResourceManager.GetString("NonSignificativo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Открыть смену.
        /// </summary>
        internal static string OpenSession {
            get {
                return ResourceManager.GetString("OpenSession", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Пожалуйста, изменить статус этого заказа как ЧЕК на стандартный &quot;Новый&quot; (Bill -&gt; New).
        /// </summary>
        internal static string PleaseChangeStatusOfThisOrderFromBillToDefaultNew {
            get {
                return ResourceManager.GetString("PleaseChangeStatusOfThisOrderFromBillToDefaultNew", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Плагин настроен дважды или более.
        /// </summary>
        internal static string PluginConfiguredTwiceOrMore {
            get {
                return ResourceManager.GetString("PluginConfiguredTwiceOrMore", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Плагин настраивается дважды или более. Пожалуйста, перезагрузите клиента Front.
        ///Информацию настроек смотрите в файле конфигурации файл q-save-settings.xml. .
        /// </summary>
        internal static string PluginConfiguredTwiceOrMorePleaseDeleteOther {
            get {
                return ResourceManager.GetString("PluginConfiguredTwiceOrMorePleaseDeleteOther", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать бумажной ваучербы.
        /// </summary>
        internal static string PrintCartaceo {
            get {
                return ResourceManager.GetString("PrintCartaceo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать электронного ваучера.
        /// </summary>
        internal static string PrintElettronico {
            get {
                return ResourceManager.GetString("PrintElettronico", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать информации а по текущей смене.
        /// </summary>
        internal static string PrintReportToCurrentShift {
            get {
                return ResourceManager.GetString("PrintReportToCurrentShift", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проблемы связи с GT в TX/RX.
        /// </summary>
        internal static string ProblemiDiComunicazioneConIlGTInTxORx {
            get {
                return ResourceManager.GetString("ProblemiDiComunicazioneConIlGTInTxORx", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проблемы с подключением к GT.
        /// </summary>
        internal static string ProblemiDiConnessioneAlGT {
            get {
                return ResourceManager.GetString("ProblemiDiConnessioneAlGT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Блюдо {0} с опцией открытой цены не настроен,
        ///пожалуйста +20 не забудь{1} сделать это блюдо и записать в конфиг файл.
        /// </summary>
        internal static string Product0WithOpenPriceNotConfiguredDonTForgetCreateThisProductAndWriteIntoConfigurationFile {
            get {
                return ResourceManager.GetString("Product0WithOpenPriceNotConfiguredDonTForgetCreateThisProductAndWriteIntoConfigurationFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Блюдо {0} с опцией открытой цены не настроен,
        ///может отмена оплатой {1} будет продолжаться.
        /// </summary>
        internal static string Product0WithOpenPriceNotConfiguredWithOpenPriceNotConfiguredPaymentOperationCanTBeContinued {
            get {
                return ResourceManager.GetString("Product0WithOpenPriceNotConfiguredWithOpenPriceNotConfiguredPaymentOperationCanTBeContinued", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на штрих-код не настроен.
        ///.
        /// </summary>
        internal static string CalnoZaPaymentPlugin_OrderEditBarcodeScanned_NothingToRead {
            get {
                return ResourceManager.GetString("CalnoZaPaymentPlugin_OrderEditBarcodeScanned_NothingToRead", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Эмитент&quot;.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_CollectData_Emitent {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_Emitent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Эмитент не выбран .
        /// </summary>
        internal static string CalnoZaPaymentProcessor_CollectData_Emitent_not_selected_ {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_Emitent_not_selected_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Введите количество ваучеров - {0}.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_CollectData_EnterCountOfVouchers {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_EnterCountOfVouchers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Укажите бумажный ваучер {0}.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_CollectData_EnterPaperVoucherNumber {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_EnterPaperVoucherNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Неверная сумма ваучера.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_CollectData_InvalidVoucherSum {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_InvalidVoucherSum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выполнение операции остановлено пользователем.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_CollectData_OperationHaltedByUser {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_OperationHaltedByUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Бумажный ваучер {0} успешно добавлен в систему со статусом {1}.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_CollectData_PaperVoucher01HasBeenAddedWithState2 {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_PaperVoucher01HasBeenAddedWithState2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выбрать ваучер для удаления.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_CollectData_SelectVoucherToDelete {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_SelectVoucherToDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ваучер {0} успешно получен со статусом {1}.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_CollectData_Voucher0HasRefundedWithState1 {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_Voucher0HasRefundedWithState1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ваучеры не добавлены.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_CollectData_Vouchers_not_added_ {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_Vouchers_not_added_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вы не указали значение ваучера для каждого блюда в чеке.
        ///Плагин требует это поведение для работы совместно с UpServ.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_CollectData_YouDonTEnterCountOfVouchersValues {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_YouDonTEnterCountOfVouchersValues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Операция не может сработать от предоплаты.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_Pay_OperationCanTWorkFromPrepayments {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_Pay_OperationCanTWorkFromPrepayments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Возврат платежа в заказе {0} обнаружен. Электронный платеж к возврату не подлежит.
        /// </summary>
        internal static string CalnoZaPaymentProcessor_ReturnPayment_ReturnPaymentInOrder0FoundedElectronicPaymentTheirCanTBeReturned {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_ReturnPayment_ReturnPaymentInOrder0FoundedElectronicPaymentTheirCanTBe" +
                        "Returned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Просмотреть отчет по старой смене.
        /// </summary>
        internal static string SearchReportToOldShift {
            get {
                return ResourceManager.GetString("SearchReportToOldShift", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отчет.
        /// </summary>
        internal static string SessionReportCalnoZa {
            get {
                return ResourceManager.GetString("SessionReportCalnoZa", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Специальное блюдо для скидок не настроено,
        ///выполнение операции остановлено. Файл настроек .
        /// </summary>
        internal static string SpecialDishNotConfiguredOperationHalted {
            get {
                return ResourceManager.GetString("SpecialDishNotConfiguredOperationHalted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сумма.
        /// </summary>
        internal static string Sum {
            get {
                return ResourceManager.GetString("Sum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Итого.
        /// </summary>
        internal static string Total {
            get {
                return ResourceManager.GetString("Total", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Итог. эл-сом.
        /// </summary>
        internal static string TotalByVouchers {
            get {
                return ResourceManager.GetString("TotalByVouchers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Транзакция одобрена.
        /// </summary>
        internal static string TransazioneApprovata {
            get {
                return ResourceManager.GetString("TransazioneApprovata", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Транзакция отклонена.
        /// </summary>
        internal static string TransazioneRifiutata {
            get {
                return ResourceManager.GetString("TransazioneRifiutata", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Неизвестный код ошибки.
        /// </summary>
        internal static string UnknownErrorCode {
            get {
                return ResourceManager.GetString("UnknownErrorCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ваучер.
        /// </summary>
        internal static string Voucher {
            get {
                return ResourceManager.GetString("Voucher", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ваучер {0} успешно получен со статусом {1}(электрицки)
        ///Сообщение Хоста {2}.
        /// </summary>
        internal static string Voucher0HasRefundedWithState1 {
            get {
                return ResourceManager.GetString("Voucher0HasRefundedWithState1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ваучер существует в системе, пожалуйста выберите другой.
        /// </summary>
        internal static string VoucherExistsInSystemPleaseSelectOther {
            get {
                return ResourceManager.GetString("VoucherExistsInSystemPleaseSelectOther", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вауч. введенные.
        /// </summary>
        internal static string Vouchers {
            get {
                return ResourceManager.GetString("Vouchers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ваучер выполняются.
        /// </summary>
        internal static string VouchersInOperations {
            get {
                return ResourceManager.GetString("VouchersInOperations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на С не настроенной открытой ценой Продукт {0} 
        ///не забудь сделать этот продукт и записать в конфигурационный файл.
        /// </summary>
        internal static string WithOpenPriceNotConfiguredDonTForgetCreateThisProductAndWriteIntoConfigurationFile {
            get {
                return ResourceManager.GetString("WithOpenPriceNotConfiguredDonTForgetCreateThisProductAndWriteIntoConfigurationFile", resourceCulture);
            }
        }
    }
}
