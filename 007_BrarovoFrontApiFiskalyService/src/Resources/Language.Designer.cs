namespace Brarovo.Front.Api.FiskalyService.Resources
{
    /// <summary>
    ///   Класс ресурсов со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс был автоматически создан генератором классов StronglyTypedResourceBuilder
    // класс с помощью таких средств, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Language
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Language()
        {
        }

        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager => resourceMan ?? (resourceMan = new global::System.Resources.ResourceManager("Brarovo.Front.Api.FiskalyService.Resources.Language", typeof(Language).Assembly));

        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture потока текущего 
        ///   потока для всех обращений к ресурсу с помощью этого класса ресурсов со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на &quot;Поиск&quot;.
        /// </summary>
        public static string Button_SearchCommand => ResourceManager.GetString("Button_SearchCommand", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Отмена.
        /// </summary>
        public static string Cancel => ResourceManager.GetString("Cancel", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Отмена заказа / выполняется.
        /// </summary>
        public static string CancellingOrderInProgress => ResourceManager.GetString("CancellingOrderInProgress", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Тип кассы.
        ///Файл настроек Fiskaly.Brarovo.json.
        ///Возможные значения 1, 2.
        ///1 - Интегрированная касса.
        ///2 - Цифровая касса..
        /// </summary>
        public static string CashRegisterTypeSettings => ResourceManager.GetString("CashRegisterTypeSettings", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Client UUID.
        /// </summary>
        public static string ClientIdSetting => ResourceManager.GetString("ClientIdSetting", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Debug mode.
        /// </summary>
        public static string DebugModeSetting => ResourceManager.GetString("DebugModeSetting", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Не выбраны операции..
        /// </summary>
        public static string EM_OperationNotSelected => ResourceManager.GetString("EM_OperationNotSelected", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Неправильные даты. Разница начальной и конечной дат периода должна быть не более 30 дней..
        /// </summary>
        public static string EM_WrongDatesMoreThan30Days => ResourceManager.GetString("EM_WrongDatesMoreThan30Days", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Неправильные даты или время первой и последней операций..
        /// </summary>
        public static string EM_WrongDatesOrTimesOfFirstAndLastOperations => ResourceManager.GetString("EM_WrongDatesOrTimesOfFirstAndLastOperations", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Одна из доступных в списке опций не относится к одному из доступных в Fiskaly видов налогов, проверьте конфигурацию номенклатуры в braratro Back-Office и проведите инвентаризацию данных в braratro Front-Office для того, чтобы налоги были доступны..
        /// </summary>
        public static string ErrorUnknownVat => ResourceManager.GetString("ErrorUnknownVat", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Fiskaly: пожалуйста, подождите, пока закончатся транзакции в очереди....
        /// </summary>
        public static string ErrorWaitForQueue => ResourceManager.GetString("ErrorWaitForQueue", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Тип версии.
        ///Файл настроек Fiskaly.Brarovo.json.
        ///Возможные значения 1, 2, 3.
        ///1 - Только MWST (стандартная версия).
        ///2 - MWST + KassenSichV (Standard + Kassensicherungsverordnung).
        ///3 - MWST + KassenSichV + MWPflicht (Premium + MwstPflicht)..
        /// </summary>
        public static string FiskalyVersionTypeSettings => ResourceManager.GetString("FiskalyVersionTypeSettings", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Master ClientUUID не может быть пустым, укажите его..
        /// </summary>
        public static string MasterClientIdCantBeNull => ResourceManager.GetString("MasterClientIdCantBeNull", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Master ClientUUID.
        /// </summary>
        public static string MasterClientIdSetting => ResourceManager.GetString("MasterClientIdSetting", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка! Учётная запись данных пользователя используется другим сотрудником. 
        ///Закройте активную учётную запись на используемом ранее терминале..
        /// </summary>
        public static string OrderLockedByOtherTerminalError => ResourceManager.GetString("OrderLockedByOtherTerminalError", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Опция предоплат не подразумевает необходимость указания ставки НДС, вы указали %VAT%. Отмена действия.
        ///Процессинг флаг - STR(*7)- (USt. nicht ermittelbar)..
        /// </summary>
        public static string PrepaymentVatIsIncorrect => ResourceManager.GetString("PrepaymentVatIsIncorrect", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Напечатать бегевирсбелег.
        /// </summary>
        public static string PrintBewirtungsBeleg => ResourceManager.GetString("PrintBewirtungsBeleg", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Напечатать последний документ.
        /// </summary>
        public static string PrintLastDocument => ResourceManager.GetString("PrintLastDocument", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Напечатать QR-код.
        /// </summary>
        public static string PrintQrCode => ResourceManager.GetString("PrintQrCode", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Private Key.
        /// </summary>
        public static string PrivateKeySetting => ResourceManager.GetString("PrivateKeySetting", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Зарезервировать номер процессинга STR(*7).
        ///Файл настроек Fiskaly.Brarovo.json.
        ///Возможные значения true/false.
        ///Если параметр false, то при отправке в Fiskaly nomenclature.[название.vatPercent] = 7
        ///то будет указываться последний актуальный процессинг флаг для указанного НДС.
        ///Если параметр true, то при отправке в Fiskaly nomenclature.[название.vatPercent] = 7
        ///и номенклатуре braratro указано название.vatPercent = 7, то будет указываться процессинг STR(*7) для [название.vatPercent].
        ///7 - процент вату, может быть любой от 0 до 100..
        /// </summary>
        public static string ProcessingFlagUmsatzsteuerNichtErmittelbarSettings => ResourceManager.GetString("ProcessingFlagUmsatzsteuerNichtErmittelbarSettings", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Public Key.
        /// </summary>
        public static string PublicKeySetting => ResourceManager.GetString("PublicKeySetting", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Retry time.
        /// </summary>
        public static string RetryTimeSetting => ResourceManager.GetString("RetryTimeSetting", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Поиск документа в БД....
        /// </summary>
        public static string SearcDocumentInDB => ResourceManager.GetString("SearcDocumentInDB", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Сервис не может быть запущен. Касса типа &quot;ЭККА (ИФП)&quot; не найдена.
        ///Значение настройки ВводБезКассы  установлено равным &quot;.доступна только карта&quot;.
        ///Необходимо сообщить об ошибке разработчику braratro..
        /// </summary>
        public static string ServiceCantStartWithoutCashRegisterError => ResourceManager.GetString("ServiceCantStartWithoutCashRegisterError", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Терминал не поддерживается.
        /// </summary>
        public static string TerminalNotSupportedError => ResourceManager.GetString("TerminalNotSupportedError", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на TSS UUID.
        /// </summary>
        public static string TssIdSetting => ResourceManager.GetString("TssIdSetting", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Cancel.
        /// </summary>
        public static string Window_ButtonCancel => ResourceManager.GetString("Window_ButtonCancel", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Закрыть.
        /// </summary>
        public static string Window_ButtonClose => ResourceManager.GetString("Window_ButtonClose", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на OK.
        /// </summary>
        public static string Window_ButtonOK => ResourceManager.GetString("Window_ButtonOK", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать.
        /// </summary>
        public static string Window_ButtonPrint => ResourceManager.GetString("Window_ButtonPrint", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Реквизиты ИП - скоро.
        /// </summary>
        public static string Window_ButtonPrintWithAddons => ResourceManager.GetString("Window_ButtonPrintWithAddons", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Сброс.
        /// </summary>
        public static string Window_ButtonReset => ResourceManager.GetString("Window_ButtonReset", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Поиск.
        /// </summary>
        public static string Window_ButtonSearch => ResourceManager.GetString("Window_ButtonSearch", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Окончание.
        /// </summary>
        public static string Window_DataGrid_FinishDateAndTime => ResourceManager.GetString("Window_DataGrid_FinishDateAndTime", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Операция.
        /// </summary>
        public static string Window_DataGrid_Operation => ResourceManager.GetString("Window_DataGrid_Operation", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на № заказа.
        /// </summary>
        public static string Window_DataGrid_OrderNumber => ResourceManager.GetString("Window_DataGrid_OrderNumber", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Начало.
        /// </summary>
        public static string Window_DataGrid_StartDateAndTime => ResourceManager.GetString("Window_DataGrid_StartDateAndTime", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Сумма.
        /// </summary>
        public static string Window_DataGrid_Sum => ResourceManager.GetString("Window_DataGrid_Sum", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Номер TSE.
        /// </summary>
        public static string Window_DataGrid_TSENumber => ResourceManager.GetString("Window_DataGrid_TSENumber", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Дата.
        /// </summary>
        public static string Window_LabelDate => ResourceManager.GetString("Window_LabelDate", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Номер документа.
        /// </summary>
        public static string Window_LabelDocumentNumber => ResourceManager.GetString("Window_LabelDocumentNumber", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Тип документа.
        /// </summary>
        public static string Window_LabelDocumentType => ResourceManager.GetString("Window_LabelDocumentType", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Первая операция.
        /// </summary>
        public static string Window_LabelFirstOperationDT => ResourceManager.GetString("Window_LabelFirstOperationDT", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на ФП.
        /// </summary>
        public static string Window_LabelFiscalID => ResourceManager.GetString("Window_LabelFiscalID", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Час.
        /// </summary>
        public static string Window_LabelHour => ResourceManager.GetString("Window_LabelHour", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Последняя операция.
        /// </summary>
        public static string Window_LabelLastOperationDT => ResourceManager.GetString("Window_LabelLastOperationDT", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Минута.
        /// </summary>
        public static string Window_LabelMinute => ResourceManager.GetString("Window_LabelMinute", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Месяц.
        /// </summary>
        public static string Window_LabelMonth => ResourceManager.GetString("Window_LabelMonth", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Секунда.
        /// </summary>
        public static string Window_LabelSecond => ResourceManager.GetString("Window_LabelSecond", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Год.
        /// </summary>
        public static string Window_LabelYear => ResourceManager.GetString("Window_LabelYear", resourceCulture);

        /// <summary>
        ///   Ищет локализованную строку, похожую на Операции.
        /// </summary>
        public static string Window_ListViewOperation => ResourceManager.GetString("Window_ListViewOperation", resourceCulture);
    }
}
