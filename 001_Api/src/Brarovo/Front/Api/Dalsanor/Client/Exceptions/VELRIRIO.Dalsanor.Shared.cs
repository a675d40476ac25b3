namespace Brarovo.Front.Api.Dalsanor.Client.Exceptions
{
    using System.Runtime.CompilerServices;
    using Brarovo.Front.Api.Exceptions;

    /// DalsanorDBException
    internal class DalsanorDBException : DeviceException
    {
        /// <summary>
        /// The constructor never returns: it logs the details and then throws a plain
        /// DeviceException, so callers never receive an DalsanorDBException itself. The caller's
        /// method name and line are filled in by the compiler unless passed explicitly.
        /// </summary>
        public DalsanorDBException(string message, [CallerMemberName] string methodname = "", [CallerLineNumber] int linenumber = 0)
        {
            // The full message goes only to the log; the cashier sees a short text without it.
            PluginContext.Log.Error(string.Format("DBException in {0} line {1}\r\n{2}", methodname, linenumber, message));
            // Above debug level 1 the cashier's message names the failing method and line;
            // otherwise only a generic text is shown.
            if (DalsanorClient.DebugLevel > 1)
            {
                throw new DeviceException(string.Format($"Сбой при работе с БД в методе {methodname} строка {linenumber}. " +
                                                        $"Подробности в log файле."));
            }
            else
            {
                // At low debug levels a database failure is shown with the same wording as a
                // register failure, so only the log tells them apart.
                throw new DeviceException(string.Format($"Сбой при работе c ФР. Подробности в log файле."));
            }
        }
    }
}

namespace Brarovo.Front.Api.Dalsanor.Client.Exceptions
{
    using System.Runtime.CompilerServices;
    using global::Brarovo.Front.Api.Exceptions;
    using global::Brarovo.Front.Api.Dalsanor.JSON;

    /// Ошибка ФР
    public class DalsanorException : DeviceException
    {
        /// <summary>
        /// Like the database variant, this constructor always throws a DeviceException after
        /// logging, so the object under construction is never handed back to the caller.
        /// </summary>
        internal DalsanorException(string message = "", [CallerMemberName] string methodname = "", [CallerLineNumber] int linenumber = 0)
        {
            // Logging happens before the throw, so the details are recorded at every debug level.
            PluginContext.Log.Error(string.Format("Exception in {0} line {1}\r\n{2}", methodname, linenumber, message));
            if (DalsanorClient.DebugLevel > 1)
            {
                throw new DeviceException(string.Format($"Сбой при работе с ФР в методе {methodname} строка {linenumber}. " +
                                                        $"Подробности в log файле."));
            }
            else
            {
                throw new DeviceException(string.Format($"Сбой при работе c ФР. Подробности в log файле."));
            }
        }

        /// Ошибка ФР
        /// <param name="answer">Код ошибки</param>
        /// <param name="methodname">Имя метода</param>
        /// <param name="linenumber">Номер строки в файле</param>
        internal DalsanorException(JsonResponseClass answer, [CallerMemberName] string methodname = "", [CallerLineNumber] int linenumber = 0)
        {
            // The message starts empty and each case appends to it; exactly one case runs, so it
            // holds a single text.
            var msg = string.Empty;
            // Only codes 504 and 1200 get a cashier-friendly wording; any other code is shown
            // together with the register's own message text.
            switch (answer.Code)
            {
                case 504:
                    {
                        msg += "Смена открыта более 24 часов.";
                        break;
                    }
                case 1200:
                    {
                        msg += "Закончилась бумага в принтере.";
                        break;
                    }
                default:
                    {
                        // For example, code 17 with message "Busy" gives "Code: 17 Message: Busy".
                        msg += $"Code: {answer.Code} Message: {answer.Message}";
                        break;
                    }
            }

            // Unlike the string constructor, this one writes nothing to the log, so the register's
            // code reaches only the message of the thrown exception.
            if (DalsanorClient.DebugLevel > 1)
            {
                // The trailing period in the format follows the message, so messages that end in a
                // period, such as those for 504 and 1200, end with two.
                throw new DeviceException(string.Format("Сбой при обмене данными с ФР в методе {0} строка {1}. {2}.", methodname, linenumber, msg));
            }
            else
            {
                // At low debug levels the translated message is still appended, so the cashier
                // sees the shift or paper problem even without method details.
                throw new DeviceException("Сбой при работе c ФР. " + msg);
            }
        }
    }
}

namespace Brarovo.Front.Api.Dalsanor
{
    /// Наименование плагина
    public static class Name
    {
        /// Наименование короткое плагина
        public const string DeviceName = "VELRIRIO.DalsaNor";
        /// Наименование полное плагина
        public const string DeviceFullName = "Dalsanor";
    }
}

namespace Brarovo.Front.Api.Dalsanor
{
    /// Версия зависимостей
    internal struct VersionInfo
    {
        /// Структура БД
        public const string VersionDB = "10";
        /// Сведения о приложении
        public const string Title = "Brarovo.Front.Api.Dalsanor";
        /// Сведения о приложении
        public const string Company = "";
        /// Сведения о приложении
        public const string Copyright = "";
        /// Сведения о приложении
        public const string ProductName = "Brarovo.Front.Api.Dalsanor";
        /// Сведения о приложении
        public const string SpecialBuild = "";
        /// Сведения о приложении
        public const string ProductConfiguration = "";
        /// Сведения о приложении
        public const string ProductCode = "IP-20200301DALSANOR";
        /// Сведения о приложении
        public const string ProductUrl = "";
        /// Сведения о приложении
        public const string ProductEmail = "";
        /// Сведения о приложении
        public const string ProductVendor = "";
        /// Сведения о приложении
        public const string ProductDescription = "Plugin to connection iiko via Dalsanor";
        /// Сведения о продукте
        internal struct Product
        {
            /// Версия плагина
            public const string FileVersion = "01.21";
        }

        /// Сведения о компоненте
        internal struct SDK
        {
            /// Версия SDK для которого собирался плагин (Минимальная версия для работы плагина, не ниже указанной)
            public const string FileVersion = "06.241";
        }
    }
}

namespace Brarovo.Front.Api.Dalsanor.Enums
{
    /// Виды проверки данных
    public enum EnumCheckTokenData
    {
        /// проверка данных
        CheckData,
        /// получение токена
        TokenData,
        /// Проверка и получение токена
        CheckAndTokenData
    }
}

namespace Brarovo.Front.Api.Dalsanor.Enums
{
    using System.ComponentModel;

    /// Типы чеков
    public enum EnumCheckType
    {
        /// Вид чека - Продажа
        [Description("sale")]
        Sale = 1,
        /// Вид чека - Возврат
        [Description("money_back")]
        MoneyBack = 100,
        /// Вид чека - Внесения
        [Description("deposit")]
        Deposit = 7,
        /// Вид чека - Выемка
        [Description("withdraw")]
        Withdraw = 8,
        /// Вид чека - Аннулирование чека
        [Description("rollback")]
        Rollback = 10,
        /// Вид чека - X-отчет
        [Description("XReport")]
        XReport = 12,
        /// Вид чека - Z-отчет
        [Description("close_shift")]
        CloseShift = 13,
        /// Вид чека - Состояние смены
        [Description("shift_status")]
        ShiftStatus = 14,
        /// Вид чека - Чек коррекции
        [Description("correction")]
        Correction = 19,
        /// Вид чека - Вход меню кассира
        [Description("login")]
        Login = 40,
        /// Вид чека - Открытия смены
        [Description("open_shift")]
        OpenShift = 15,
        /// Вид чека - Копии чека
        [Description("reciept_copy")]
        RecieptCopy = 11,
        /// Вид чека - История операций
        [Description("transaction_history")]
        TransactionHistory = 17
    }
}

namespace Brarovo.Front.Api.Dalsanor.Enums
{
    /// Статус строки чека
    public enum EnumDalsaNorChequeState
    {
        /// Чек товарный
        Sale = 0,
        /// Чек возвратный
        Rollback = 1,
        /// Чек возвратный
        MoneyBack = 2,
        /// Чек комбинированный (предоплата)
        Prepayment = 10,
        /// Чек возвратный (предоплата)
        RollbackPrepayment = 11,
        /// Чек возвратный (предоплата)
        MoneyBackPrepayment = 12,
        /// Чек коррекции
        Correction = 20,
        /// Неизвестно
        Unknown = 255,
    }
}

namespace Brarovo.Front.Api.Dalsanor.Enums
{
    using System.ComponentModel;

    /// Типы платежей для ФР Dalsanor
    public enum EnumFiscalRegisterPaymentType
    {
        /// Наличными
        [Description("Cash")]
        Cash = 1,
        /// Без Наличные
        [Description("Cashless")]
        Cashless = 2,
        /// в кредит
        [Description("Credit")]
        Credit = 3,
        /// предоплатой (зачетом аванса и (или) предыдущих платежей)
        [Description("Prepayment")]
        Prepayment = 4,
        /// Бонусы
        [Description("Bonuses")]
        Bonuses = 5
    }
}

namespace Brarovo.Front.Api.Dalsanor.Enums
{
    /// <summary>
    /// Типы кода товара и   кода обработки ТТ
    /// </summary>
    public enum EnumItemCodeType
    {
        /// 0 Обычный текст
        PlainText = 0,
        /// 1 EAN8
        EAN8 = 1,
        /// 2 EAN16
        EAN16 = 2,
        /// 3 Услуга
        Service = 3,
        /// 4 предоплата
        Prepayment = 4,
        ///5 аванс.
        Credit = 5
    }
}

namespace Brarovo.Front.Api.Dalsanor.Enums
{
    /// <summary>
    /// Способы оплаты
    /// </summary>
    public enum EnumPaymentType
    {
        /// Вид платежа - Наличными
        CashPayment,
        /// Вид платежа - Картой
        CashlessPayment,
        /// Вид платежа - Бонусом
        BonusPayment,
        /// Вид платежа - Предоплата
        PrepaymentPayment,
        /// Вид платежа - Аванс
        CreditPayment
    }
}
