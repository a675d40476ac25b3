namespace Brarovo.Front.Api.Dalsanor.JSON
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json;

    using Brarovo.Front.Api.Dalsanor.Enums;

    /// <summary>
    /// Данные запроса
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class JsonRequestClass
    {
        /// <summary>
        /// Инициализация данных
        /// </summary>
        /// <param name="_data">Входные данные</param>
        public JsonRequestClass(EnumCheckTokenData _data = EnumCheckTokenData.CheckAndTokenData)
        {
            // The default builds both tokenData and checkData; pass CheckData or TokenData to send
            // only one of them.
            this.RequestData = new RequestData(_data);
        }

        /// <summary>
        /// Данные запроса
        /// </summary>
        [JsonProperty("requestData")]
        public RequestData RequestData { get; set; }
    }

    /// <summary>
    /// Данные запроса
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class RequestData
    {
        /// <summary>
        /// Инициализация данных запроса
        /// </summary>
        /// <param name="_data">Входные данные</param>
        public RequestData(EnumCheckTokenData _data)
        {
            // The part that is not created stays null. Because these classes ignore null members,
            // it is left out of the JSON rather than sent as null. FiscalId is likewise omitted
            // until it is set.
            switch (_data)
            {
                case EnumCheckTokenData.CheckData:
                    this.CheckData = new CheckData();
                    break;
                case EnumCheckTokenData.TokenData:
                    this.TokenData = new TokenData();
                    break;
                // Any other value, including the default CheckAndTokenData, creates both parts.
                default:
                    this.TokenData = new TokenData();
                    this.CheckData = new CheckData();
                    break;
            }
        }

        /// <summary>
        /// Токен данных
        /// </summary>
        [JsonProperty("tokenData")]
        public TokenData TokenData { get; set; }

        /// <summary>
        /// Данные чека
        /// </summary>
        [JsonProperty("checkData")]
        public CheckData CheckData { get; set; }

        /// <summary>
        /// фискальный ID
        /// </summary>
        [JsonProperty("fiscalId")]
        public string FiscalId { get; set; }
    }

    /// <summary>
    /// Данные чека
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class CheckData
    {
        /// <summary>
        /// The nullable backing fields let an unset amount or type be left out of the request
        /// instead of being sent as 0. Wire keys come from the JsonProperty strings: renaming a
        /// property leaves the request unchanged, but editing an attribute string changes it.
        /// </summary>
        private decimal? paymnentAmount;
        private EnumPaymentType? paymentType;
        private EnumCheckType? checkType;
        private decimal? paymentChange;

        /// <summary>
        /// Данные заказа
        /// </summary>
        [JsonProperty("xorekaData")]
        public XorekaData XorekaData;

        /// <summary>
        /// Дополнительные данные
        /// </summary>
        [JsonProperty("additionalData")]
        public List<AdditionalData> AdditionalData;

        /// <summary>
        /// Сумма оплаты.
        /// </summary>
        [JsonProperty("paymnent_amount")]
        public decimal? PaymnentAmount
        {
            get => this.paymnentAmount;
            set => this.paymnentAmount = value;
        }

        /// <summary>
        /// Сдача.
        /// </summary>
        [JsonProperty("payment_change")]
        public decimal? PaymentChange
        {
            get => this.paymentChange;
            set => this.paymentChange = value;
        }

        /// <summary>
        /// Тип оплаты.
        /// </summary>
        [JsonProperty("payment_type")]
        [JsonConverter(typeof(EnumPaymentTypeConverter))]
        public EnumPaymentType? PaymentType { get => this.paymentType; set => this.paymentType = value; }

        /// <summary>
        /// Тип документа.
        /// </summary>
        [JsonProperty("check_type")]
        [JsonConverter(typeof(EnumCheckTypeConverter))]
        public EnumCheckType? CheckType { get => this.checkType; set => this.checkType = value; }
    }

    /// <summary>
    /// Дополнительные данные
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class AdditionalData
    {
        /// <summary>
        /// Код доп. данных, например: auto_close
        /// </summary>
        [JsonProperty("k")]
        public string K { get; set; }

        /// <summary>
        /// Значение доп. данных: true/false (в том же регистре!)
        /// </summary>
        [JsonProperty("v")]
        public string V { get; set; }
    }

    /// <summary>
    /// Данные заказа
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class XorekaData
    {
        /// <summary>
        /// Идентификатор заказа
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Номер стола
        /// </summary>
        [JsonProperty("tableno")]
        public string TableNo { get; set; }

        /// <summary>
        /// Имя или код кассира, обслужившего стол
        /// </summary>
        [JsonProperty("waiter")]
        public string Waiter { get; set; }

        /// <summary>
        /// Число гостей за столом
        /// </summary>
        [JsonProperty("guestsCount")]
        public string GuestCount { get; set; }
    }

    /// <summary>
    /// Токен данные запроса
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class TokenData
    {
        /// <summary>
        /// инициализация параметров
        /// </summary>
        public TokenData()
        {
            // Parameters is always created, so tokenData carries "parameters": {} even when
            // nothing else is set. Version is a non-nullable long and is always written, as 1
            // unless changed.
            this.Parameters = new Parameters();
            this.Version = 1L;
        }

        /// <summary>
        /// параметры
        /// </summary>
        [JsonProperty("parameters")]
        public Parameters Parameters { get; set; }

        /// <summary>
        /// id операции
        /// </summary>
        [JsonProperty("operationId")]
        public string OperationId { get; set; }

        /// <summary>
        /// версия
        /// </summary>
        [JsonProperty("version")]
        public long Version { get; set; }
    }

    /// <summary>
    /// Параметры API запроса
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class Parameters
    {
        /// <summary>
        /// Тип документа
        /// </summary>
        [JsonProperty("doc_type")]
        public string DocType { get; set; }

        /// <summary>
        /// Данные
        /// </summary>
        [JsonProperty("data")]
        public Data Data { get; set; }
    }

    /// <summary>
    /// Данные параметров
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class Data
    {
        /// <summary>
        /// All sums are nullable so that only the ones a document sets reach the JSON. A 0 is still
        /// written as 0, while null is omitted.
        /// </summary>
        private decimal? sum;
        private decimal? cashSum;
        private decimal? cashlessSum;
        private decimal? prepaymentSum;
        private decimal? creditSum;
        private decimal? bonusSum;

        /// <summary>
        /// Кассир
        /// </summary>
        [JsonProperty("cashier")]
        public string Cashier { get; set; }

        /// <summary>
        /// Валюта кассы
        /// </summary>
        [JsonProperty("currency")]
        public string Currency { get; set; }

        /// <summary>
        /// Список товаров
        /// </summary>
        [JsonProperty("items")]
        public List<Item> Items { get; set; }

        /// <summary>
        ///  Сумма операции
        /// </summary>
        [JsonProperty("sum")]
        public decimal? Sum
        {
            get => this.sum;
            set => this.sum = value;
        }

        /// <summary>
        /// Сумма операции наличными
        /// </summary>
        [JsonProperty("cashSum")]
        public decimal? CashSum
        {
            get => this.cashSum;
            set => this.cashSum = value;
        }

        /// <summary>
        /// Сумма операции безналичными
        /// </summary>
        [JsonProperty("cashlessSum")]
        public decimal? CashlessSum
        {
            get => this.cashlessSum;
            set => this.cashlessSum = value;
        }

        /// <summary>
        /// Сумма с лицевого счета(аванса)
        /// </summary>
        [JsonProperty("prepaymentSum")]
        public decimal? PrepaymentSum
        {
            get => this.prepaymentSum;
            set => this.prepaymentSum = value;
        }

        /// <summary>
        /// Сумма операции постоплатной
        /// </summary>
        [JsonProperty("creditSum")]
        public decimal? CreditSum
        {
            get => this.creditSum;
            set => this.creditSum = value;
        }

        /// <summary>
        /// Сумма операции встречным предоставлением
        /// </summary>
        [JsonProperty("bonusSum")]
        public decimal? BonusSum
        {
            get => this.bonusSum;
            set => this.bonusSum = value;
        }

        /// <summary>
        /// Список ставок налога и сумм
        /// </summary>
        [JsonProperty("vatAmounts")]
        public List<VatAmount> VatAmounts { get; set; }

        /// <summary>
        /// Время первой операции в UTC
        /// </summary>
        [JsonProperty("firstOperationAtUtc")]
        public string FirstOperationAtUtc { get; set; }

        /// <summary>
        /// Время последней операции в UTC
        /// </summary>
        [JsonProperty("lastOperationAtUtc")]
        public string LastOperationAtUtc { get; set; }

        /// <summary>
        /// Родительский документ
        /// </summary>
        [JsonProperty("parentDocument")]
        public string ParentDocument { get; set; }

        /// <summary>
        /// Номер документа возврата.
        /// </summary>
        [JsonProperty("refund_document_number")]
        public string RefundDocumentNumber { get; set; }

        /// <summary>
        /// Короткий фискальный код документа возврата
        /// </summary>
        [JsonProperty("refund_short_document_id")]
        public string RefundShortDocumentId { get; set; }
    }

    /// <summary>
    /// Позиция чека
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class Item
    {
        /// <summary>
        /// Наименование товара
        /// </summary>
        [JsonProperty("itemName")]
        public string ItemName { get; set; }

        /// <summary>
        /// Item members are omitted when null, like everywhere else. itemCodeType and
        /// itemQuantityType are sent as plain integers, with no mapping applied in this class.
        /// </summary>
        private int? itemCodeType;

        /// <summary>
        /// Тип кода товара
        /// </summary>
        [JsonProperty("itemCodeType")]
        public int? ItemCodeType
        {
            get => this.itemCodeType;
            set => this.itemCodeType = value;
        }

        /// <summary>
        /// Код товара
        /// </summary>
        [JsonProperty("itemCode")]
        public string ItemCode { get; set; }

        private int? itemQuantityType;

        /// <summary>
        /// Тип единицы измерения
        /// </summary>
        [JsonProperty("itemQuantityType")]
        public int? ItemQuantityType
        {
            get => this.itemQuantityType;
            set => this.itemQuantityType = value;
        }

        private decimal? itemQuantity;

        /// <summary>
        /// Количество секции
        /// </summary>
        [JsonProperty("itemQuantity")]
        public decimal? ItemQuantity
        {
            get => this.itemQuantity;
            set => this.itemQuantity = value;
        }

        private decimal? itemPrice;

        /// <summary>
        /// Цена секции
        /// </summary>
        [JsonProperty("itemPrice")]
        public decimal? ItemPrice
        {
            get => this.itemPrice;
            set => this.itemPrice = value;
        }

        private decimal? itemSum;

        /// <summary>
        /// Сумма секции
        /// </summary>
        [JsonProperty("itemSum")]
        public decimal? ItemSum
        {
            get => this.itemSum;
            set => this.itemSum = value;
        }

        private decimal? itemVatPercent;

        /// <summary>
        /// НДС для секции
        /// </summary>
        [JsonProperty("itemVatPercent")]
        public decimal? ItemVatPercent
        {
            get => this.itemVatPercent;
            set => this.itemVatPercent = value;
        }

        private decimal? discount;

        /// <summary>
        /// Скидка
        /// </summary>
        [JsonProperty("discount")]
        public decimal? Discount
        {
            get => this.discount;
            set => this.discount = value;
        }

        /// <summary>
        /// Дополнительные данные
        /// </summary>
        [JsonProperty("itemAddData")]
        public List<ItemAddData> ItemAddData { get; set; }

        /// <summary>
        /// Excluded from serialization in both directions; the value exists only on the object and
        /// never reaches the server.
        /// </summary>
        [JsonIgnore]
        public string IikoProductId { get; set; }
    }

    /// <summary>
    /// Данные секции
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class ItemAddData
    {
        /// <summary>
        /// Код доп. данных секции
        /// </summary>
        [JsonProperty("k")]
        public string K { get; set; }
    }

    /// <summary>
    /// Данные по ставке НДС
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class VatAmount
    {
        /// <summary>
        /// A null vatSum drops its key the same way as a null rate.
        /// </summary>
        private decimal? vatSum;

        /// <summary>
        /// Сумма по ставке
        /// </summary>
        [JsonProperty("vatSum")]
        public decimal? VatSum
        {
            get => this.vatSum;
            set => this.vatSum = value;
        }

        private decimal? vatPercent;

        /// <summary>
        /// Ставка НДС
        /// </summary>
        [JsonProperty("vatPercent", NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public decimal? VatPercent
        {
            // A null rate omits the vatPercent key, so the entry carries only vatSum.
            get => this.vatPercent;
            set => this.vatPercent = value;
        }
    }

    /// <summary>
    /// Результат операции
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class JsonResponseClass
    {
        /// <summary>
        /// Код результата
        /// </summary>
        [JsonProperty("code")]
        public long Code;

        /// <summary>
        /// Данные результата операции
        /// </summary>
        [JsonProperty("data")]
        public object Data { get; set; }

        /// <summary>
        /// Информационный ответ
        /// </summary>
        [JsonProperty("info")]
        public string Info { get; set; }

        /// <summary>
        /// Номер документа в смене
        /// </summary>
        [JsonProperty("document_number")]
        public int DocumentNumber;

        /// <summary>
        /// длинный код фискальное хранилище
        /// </summary>
        [JsonProperty("long_id")]
        public string LongId;

        /// <summary>
        /// Сообщение результата
        /// </summary>
        [JsonProperty("message")]
        public string Message;

        /// <summary>
        /// Номер смены
        /// </summary>
        [JsonProperty("shift_document_number")]
        public int ShiftDocumentNumber;

        /// <summary>
        /// Состояние смены
        /// </summary>
        private bool? shiftStatus;

        /// <summary>
        /// Короткий код фискальное хранилище
        /// </summary>
        [JsonProperty("short_id")]
        public string ShortId;

        /// <summary>
        /// Состояние смены
        /// </summary>
        [JsonProperty("shiftStatus")]
        public bool? ShiftStatus
        {
            // Nullable, so a response without shiftStatus can be told apart from false. The
            // non-nullable numeric fields of this class fall back to 0 when absent.
            get => this.shiftStatus;
            set => this.shiftStatus = value;
        }
    }

    /// <summary>
    /// Перечисление для EnumPaymentType
    /// </summary>
    internal class EnumPaymentTypeConverter : JsonConverter
    {
        /// <summary>
        /// Проверка на существующий тип
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(int);
        }

        /// <summary>
        /// Чтение данных
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="objectType"></param>
        /// <param name="existingValue"></param>
        /// <param name="serializer"></param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // JSON null maps to a null property. A number or numeric string such as "3" is
            // accepted, and other text throws FormatException. A fractional 2.5 is rounded to even
            // and becomes 2.
            if (reader.Value == null)
            {
                return null;
            }

            // The cast does not check that the number names a member; an unknown code passes
            // through as an undefined enum value.
            return (EnumPaymentType)Convert.ToInt32(reader.Value);
        }

        /// <summary>
        /// Запись JSON
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="value"></param>
        /// <param name="serializer"></param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes the underlying integer, so a member whose value is 2 goes out as 2, not as
            // its name. Null never reaches this method on write, because null members are skipped
            // first.
            var payType = (EnumPaymentType)value;
            writer.WriteValue((int)payType);
        }
    }

    /// <summary>
    /// Перечисление для EnumCheckType
    /// </summary>
    internal class EnumCheckTypeConverter : JsonConverter
    {
        /// <summary>
        /// Проверка на существующий тип
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(int);
        }

        /// <summary>
        /// Чтение данных
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="objectType"></param>
        /// <param name="existingValue"></param>
        /// <param name="serializer"></param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // Same rules as the payment type reader: null stays null, numeric text is accepted,
            // and unknown codes pass through unchecked.
            if (reader.Value == null)
            {
                return null;
            }

            return (EnumCheckType)Convert.ToInt32(reader.Value);
        }

        /// <summary>
        /// Запись JSON
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="value"></param>
        /// <param name="serializer"></param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Written as the underlying integer, never as the member name.
            var payType = (EnumCheckType)value;
            writer.WriteValue((int)payType);
        }
    }
}
