using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.FiskalyService
{
    /// <summary>
    /// Описание объекта транзакции
    /// </summary>
    public class Transaction
    {
        /// <summary>
        /// Сущность экспортируемых данных V1
        /// </summary>
        public class ExportV1
        {
            [JsonProperty("client_id")]
            public string ClientId { get; set; }

            [JsonProperty("transaction_number")]
            public string TransactionNumber { get; set; }

            [JsonProperty("start_transaction_number")]
            public string StartTransactionNumber { get; set; }

            [JsonProperty("end_transaction_number")]
            public string EndTransactionNumber { get; set; }

            [JsonProperty("start_date")]
            public long StartDate { get; set; }

            [JsonProperty("end_date")]
            public long EndDate { get; set; }
        }

        /// <summary>
        /// Информация об TSS
        /// </summary>
        public class TssData
        {
            [JsonProperty("admin_puk")]
            public string AdminPuk { get; set; }

            /// <summary>
            /// Written and read as the EnumMember text, e.g. Initialized as "INITIALIZED", through
            /// the StringEnumConverter placed on the enum itself. ItemConverterType applies only to
            /// collection items. Unknown text fails deserialization.
            /// </summary>
            [JsonProperty("state", ItemConverterType = typeof(StringEnumConverter))]
            public TssState State { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("time_creation")]
            public long TimeCreation { get; set; }

            /// <summary>
            /// The "_id" value must parse as a Guid, or deserialization fails.
            /// </summary>
            [JsonProperty("_id")]
            public Guid Id { get; set; }
        }

        /// <summary>
        /// Сущность списка TSS
        /// </summary>
        public class TssList
        {
            [JsonProperty("data")]
            public IList<TssData> Data { get; set; }

            [JsonProperty("count")]
            public int Count { get; set; }

            [JsonProperty("_type")]
            public string TypeExt { get; set; }

            /// <summary>
            /// Only "TEST" and "LIVE" deserialize. Any other text throws.
            /// </summary>
            [JsonProperty("_env", ItemConverterType = typeof(StringEnumConverter))]
            public EnvironmentType Environment { get; set; }
        }

        /// <summary>
        /// Информация об касс.секции
        /// </summary>
        public class ClientData
        {
            [JsonProperty("serial_number")]
            public string SerialNumber { get; set; }

            [JsonProperty("time_creation")]
            public long TimeCreation { get; set; }

            [JsonProperty("time_update")]
            public long TimeUpdate { get; set; }

            [JsonProperty("tss_id")]
            public Guid TssId { get; set; }

            [JsonProperty("metadata")]
            public MetainfoData Metadata { get; set; }

            [JsonProperty("_id")]
            public Guid Id { get; set; }

            [JsonProperty("_type")]
            public string Type { get; set; }

            [JsonProperty("_env", ItemConverterType = typeof(StringEnumConverter))]
            public EnvironmentType Environment { get; set; }
        }

        public class RetrievedTransaction
        {
            /// <summary>
            /// State starts as Active, so a newly built object always carries a valid state.
            /// Required.Always makes reading fail when "state" is missing or null, and Include
            /// writes it even when it is still Active.
            /// </summary>
            public RetrievedTransaction()
            {
                State = TransactionState.Active;
            }

            /// <summary>
            /// Состояние
            /// </summary>
            [JsonProperty("state", Required = Required.Always, DefaultValueHandling = DefaultValueHandling.Include)]
            [DefaultValue(TransactionState.Active)]
            public TransactionState State { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("latest_revision")]
            public string LatestRevision { get; set; }
        }

        public class RootTransaction
        {
            /// <summary>
            /// Follows the same state rules as RetrievedTransaction: Active by default, always
            /// written, and required on read.
            /// </summary>
            public RootTransaction()
            {
                State = TransactionState.Active;
            }

            /// <summary>
            /// Состояние
            /// </summary>
            [JsonProperty("state", Required = Required.Always, DefaultValueHandling = DefaultValueHandling.Include)]
            [DefaultValue(TransactionState.Active)]
            public TransactionState State { get; set; }

            /// <summary>
            /// Required.Always makes deserialization fail without "client_id". An unset value is
            /// written as Guid.Empty.
            /// </summary>
            [JsonProperty("client_id", Required = Required.Always, ItemConverterType = typeof(GuidConverter))]
            public Guid ClientId { get; set; }

            /// <summary>
            /// When left null, "schema" is omitted from the written JSON.
            /// </summary>
            [JsonProperty("schema", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
            public TransactionData Transaction { get; set; }

            /// <summary>
            /// This is a public field, not a property. Json.NET still serializes it and omits it
            /// when null.
            /// </summary>
            [JsonProperty("metadata", NullValueHandling = NullValueHandling.Ignore)]
            public IDictionary<string, string> MetadataDictionary;
        }

        /// <summary>
        /// Сущность данных в транзакции
        /// </summary>
        public class TransactionData
        {
            /// <summary>
            /// Чек в формате v1
            /// </summary>
            [JsonProperty("standard_v1", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public StandardV1Data StandartData { get; set; }

            /// <summary>
            /// Команда аппарату
            /// </summary>
            [JsonProperty("raw", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public RawData BinaryData { get; set; }
        }

        /// <summary>
        /// Сущность данных в запросе в xml
        /// </summary>
        public class RawData
        {
            /// <summary>
            /// Each raw field is omitted when null, so only the fields that are set are sent.
            /// </summary>
            [JsonProperty("process_type", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string ProcessType { get; set; }

            [JsonProperty("process_data", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string ProcessData { get; set; }
        }

        /// <summary>
        /// Сущность данных в запросе по формату v1
        /// </summary>
        public class StandardV1Data
        {
            /// <summary>
            /// Receipt and order are each omitted when null, so one object can carry either one or
            /// both.
            /// </summary>
            [JsonProperty("receipt", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public V1Receipt Receipt { get; set; }

            [JsonProperty("order", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public V1Order Order { get; set; }
        }

        /// <summary>
        /// Описание чека
        /// </summary>
        public class V1Receipt
        {
            /// <summary>
            /// Тип чека
            /// </summary>
            [JsonProperty("receipt_type", ItemConverterType = typeof(StringEnumConverter))]
            public ReceiptType Type { get; set; }

            /// <summary>
            /// Суммы по ставкам НДС
            /// </summary>
            [JsonProperty("amounts_per_vat_rate")]
            public IList<AmountPerVat> AmountsPerVatRate { get; set; }

            /// <summary>
            /// Суммы по способам оплаты
            /// </summary>
            [JsonProperty("amounts_per_payment_type")]
            public IList<AmountPerPayment> AmountsPerPaymentType { get; set; }
        }

        /// <summary>
        /// Опеделние полей для запроса заказа
        /// </summary>
        public class V1Order
        {
            /// <summary>
            /// Позиции заказов
            /// </summary>
            [JsonProperty("line_items")]
            public IList<LineItem> LineItems { get; set; }
        }

        /// <summary>
        /// Схема для запроса AO (на завершение транжакций или экспорта)
        /// </summary>
        public class AoSchemaData
        {
            /// <summary>
            /// Тип чека
            /// </summary>
            [JsonProperty("receipt_type", ItemConverterType = typeof(StringEnumConverter))]
            public ReceiptType Type { get; set; }

            /// <summary>
            /// Позиции заказов
            /// </summary>
            [JsonProperty("line_items")]
            public IList<LineItem> LineItems { get; set; }

            /// <summary>
            /// Суммы по ставкам НДС
            /// </summary>
            [JsonProperty("amounts_per_vat_rate")]
            public IList<AmountPerVat> AmountsPerVatRate { get; set; }

            /// <summary>
            /// Суммы по способам оплаты
            /// </summary>
            [JsonProperty("amounts_per_payment_type")]
            public IList<AmountPerPayment> AmountsPerPaymentType { get; set; }
        }

        /// <summary>
        /// Определение комплексной суммы
        /// </summary>
        public class AmountPerPayment
        {
            /// <summary>
            /// Every payment amount is sent in this currency. The constructor always sets it, and
            /// Include writes it even though it equals the default.
            /// </summary>
            private const string DefaultCurrency = "EUR";

            public AmountPerPayment(PaymentType type, decimal amount, string paymentName)
            {
                this.Type = type;
                // The amount has at least two and at most three decimals, always with a dot: 5
                // becomes "5.00", 12.5 becomes "12.50", 1.2344 becomes "1.234". Any further digits
                // are rounded away.
                this.Amount = amount.ToString("#0.00#", CultureInfo.InvariantCulture);
                this.Currency = DefaultCurrency;
                // The name stays on the local side only; JsonIgnore keeps it out of the request.
                this.PaymentName = paymentName;
            }

            /// <summary>
            /// Наименование способа оплаты из системы Фронт (не для Fiscaly)
            /// </summary>
            [JsonIgnore]
            public string PaymentName { get; set; }

            /// <summary>
            /// Тип оплаты
            /// </summary>
            [JsonProperty("payment_type", ItemConverterType = typeof(StringEnumConverter))]
            public PaymentType Type { get; set; }

            /// <summary>
            /// Сумма
            /// </summary>
            [JsonProperty("amount")]
            public string Amount { get; set; }

            /// <summary>
            /// Тип валюты
            /// </summary>
            [JsonProperty("currency_code", DefaultValueHandling = DefaultValueHandling.Include)]
            [DefaultValue(DefaultCurrency)]
            public string Currency { get; set; }
        }

        /// <summary>
        /// Определение комплексной суммы
        /// </summary>
        public class AmountPerVat
        {
            /// <summary>
            /// VatRate members start at 1, so an unset VatRate (0) has no name, and
            /// StringEnumConverter writes it as the number 0. The mapping is Normal 1, Reduced1 2,
            /// Special1 3, Special2 4, Null 5.
            /// </summary>
            public AmountPerVat(VatRate vatRate, decimal amount)
            {
                this.VatRate = vatRate;
                // Uses the same format as payment amounts: 19 becomes "19.00", 7.125 becomes
                // "7.125".
                this.Amount = amount.ToString("#0.00#", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Ставка НДС
            /// </summary>
            [JsonProperty("vat_rate", ItemConverterType = typeof(StringEnumConverter))]
            public VatRate VatRate { get; set; }

            /// <summary>
            /// Сумма
            /// </summary>
            [JsonProperty("amount")]
            public string Amount { get; set; }
        }

        /// <summary>
        /// Описание товарной позиции
        /// </summary>
        public class LineItem
        {
            public LineItem(string name, decimal quantity, decimal pricePerUnit)
            {
                this.Text = name;
                // The quantity has one to three decimals: 2 becomes "2.0", 0.25 becomes "0.25",
                // 1.3333 becomes "1.333".
                this.Quantity = quantity.ToString("#0.0##", CultureInfo.InvariantCulture);
                // Formatted like the other amounts: 3.9 becomes "3.90".
                this.PricePerUnit = pricePerUnit.ToString("#0.00#", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Lets Json.NET create an empty item when reading, bypassing the formatting
            /// constructor.
            /// </summary>
            public LineItem()
            {
            }

            /// <summary>
            /// Кол-во
            /// </summary>
            [JsonProperty("quantity")]
            public string Quantity { get; set; }

            /// <summary>
            /// Наименование позиции
            /// </summary>
            [JsonProperty("text")]
            public string Text { get; set; }

            /// <summary>
            /// Цена за единицу
            /// </summary>
            [JsonProperty("price_per_unit")]
            public string PricePerUnit { get; set; }
        }

        /// <summary>
        /// Holds a transaction as the service reports it: its number, start and end times, state,
        /// revisions, signature and QR data.
        /// </summary>
        public class EditTransactionResponse
        {
            /// <summary>
            /// Порядковый номер транзакции
            /// </summary>
            [JsonProperty("number")]
            public long Number { get; set; }

            /// <summary>
            /// Время начала транзакции (UTC) timestamp format
            /// </summary>
            [JsonProperty("time_start")]
            public long TimeStartTimestamp { get; set; }

            /// <summary>
            /// Время конца транзакции (UTC) timestamp format
            /// </summary>
            [JsonProperty("time_end")]
            public long TimeEndTimestamp { get; set; }

            /// <summary>
            /// Серийный номер клиента
            /// </summary>
            [JsonProperty("client_serial_number")]
            public string ClientSerialNumber { get; set; }

            /// <summary>
            /// Серийный номер сертификата
            /// </summary>
            [JsonProperty("tss_serial_number")]
            public string CertificateSerial { get; set; }

            /// <summary>
            /// Тип транзакции
            /// </summary>
            [JsonProperty("type", DefaultValueHandling = DefaultValueHandling.Populate)]
            public string Type { get; set; }

            /// <summary>
            /// Статус транзакции
            /// </summary>
            [JsonProperty("state", ItemConverterType = typeof(StringEnumConverter))]
            public TransactionState State { get; set; }

            /// <summary>
            /// Уникальный идентификатор клиента (кассовой секции)
            /// </summary>
            [JsonProperty("client_id")]
            public Guid ClientId { get; set; }

            /// <summary>
            /// Данные транзакции
            /// </summary>
            [JsonProperty("schema")]
            public TransactionData Transaction { get; set; }

            /// <summary>
            /// Строка для создания QR-кода , описывающая транзакцию
            /// </summary>
            [JsonProperty("qr_code_data")]
            public string QrCodeData { get; set; }

            /// <summary>
            /// Ревизия транзакции
            /// </summary>
            [JsonProperty("revision"), DefaultValue(1)]
            public long Revision { get; set; }

            /// <summary>
            /// Ревизия транзакции
            /// </summary>
            [JsonProperty("latest_revision"), DefaultValue(1)]
            public ulong LatestRevision { get; set; }

            /// <summary>
            /// Исходные данные транзакции
            /// </summary>
            [JsonProperty("log")]
            public LogData Log { get; set; }

            /// <summary>
            /// Данные подписи
            /// </summary>
            [JsonProperty("signature")]
            public SignatureData Signature { get; set; }

            /// <summary>
            /// Идентификатор TSS (оборудования) на котором создана транзакция
            /// </summary>
            [JsonProperty("tss_id")]
            public Guid TssId { get; set; }

            /// <summary>
            /// Uses the same key-value container as ClientData.Metadata.
            /// </summary>
            [JsonProperty("metadata")]
            public MetainfoData Metadata { get; set; }

            /// <summary>
            /// Тип объекта
            /// </summary>
            [JsonProperty("_type")]
            public string TypeExt { get; set; }

            /// <summary>
            /// Идентификатор объекта
            /// </summary>
            [JsonProperty("_id")]
            public Guid Id { get; set; }

            /// <summary>
            /// Среда (тестовая или боевая)
            /// </summary>
            [JsonProperty("_env", ItemConverterType = typeof(StringEnumConverter))]
            public EnvironmentType Environment { get; set; }

            /// <summary>
            /// Версия протокола
            /// </summary>
            [JsonProperty("_version")]
            public string ProtocolVersion { get; set; }
        }

        /// <summary>
        /// Сущность исходных данных транзакции
        /// </summary>
        public class LogData
        {
            /// <summary>
            /// Тип операции
            /// </summary>
            [JsonProperty("operation", ItemConverterType = typeof(StringEnumConverter))]
            public OperationType Operation { get; set; }

            /// <summary>
            /// Временная метка
            /// </summary>
            [JsonProperty("timestamp")]
            public ulong Timestamp { get; set; }

            /// <summary>
            /// Формат временной метки
            /// </summary>
            [JsonProperty("timestamp_format")]
            public string TimestampFormat
            {
                // Getter-only, so "utcTime" is always written and any incoming value is ignored on
                // read.
                get { return "utcTime"; }
            }
        }

        /// <summary>
        /// Сущность данных подписи
        /// </summary>
        public class SignatureData
        {
            /// <summary>
            /// Значение подписи
            /// </summary>
            [JsonProperty("value")]
            public string Value { get; set; }

            /// <summary>
            /// Алгоритм подписи
            /// </summary>
            [JsonProperty("algorithm")]
            public string Algorithm
            {
                // Getter-only, so this constant is always written and the algorithm in a response
                // is not kept.
                get { return "ecdsa-plain-SHA256"; }
            }

            /// <summary>
            /// Счетчик подписей
            /// </summary>
            [JsonProperty("counter")]
            public ulong Counter { get; set; }

            /// <summary>
            /// Значения открытго ключа
            /// </summary>
            [JsonProperty("public_key")]
            public string PublicKey { get; set; }
        }

        /// <summary>
        /// Значения ошибок с кодами время ответа по запросу
        /// </summary>
        public class ErrorResult
        {
            /// <summary>
            /// Код ответа
            /// </summary>
            [JsonProperty("status_code")]
            public int StatusCode { get; set; }

            /// <summary>
            /// Ошибка
            /// </summary>
            [JsonProperty("error")]
            public string Error { get; set; }

            /// <summary>
            /// Код
            /// </summary>
            [JsonProperty("code")]
            public string Code { get; set; }

            /// <summary>
            /// Сообщение
            /// </summary>
            [JsonProperty("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Определение HTTP-ссылки
        /// </summary>
        public class LinkData
        {
            /// <summary>
            /// HTTP-метод
            /// </summary>
            [JsonProperty("method", DefaultValueHandling = DefaultValueHandling.Include, ItemConverterType = typeof(StringEnumConverter))]
            [DefaultValue(MethodType.Get)]
            public MethodType Method;

            /// <summary>
            /// Описание связи с данными
            /// </summary>
            [JsonProperty("rel", DefaultValueHandling = DefaultValueHandling.Include)]
            public string Rel { get; set; }

            /// <summary>
            /// Ссылка
            /// </summary>
            [JsonProperty("href", DefaultValueHandling = DefaultValueHandling.Include)]
            public string Href { get; set; }

            /// <summary>
            /// Заголовок
            /// </summary>
            [JsonProperty("title")]
            public string Title { get; set; }

            /// <summary>
            /// Опиание
            /// </summary>
            [JsonProperty("description")]
            public string Description { get; set; }
        }

        /// <summary>
        /// Сущность-контейнер для метаинформации
        /// </summary>
        public class MetainfoData
        {
            /// <summary>
            /// Коллекция для хранения данных в формате ключ-значение
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IDictionary<string, string> MetadataDictionary { get; set; } = new Dictionary<string, string>();

            /// <summary>
            /// Receives the keys of a flat metadata object while reading.
            /// </summary>
            [JsonExtensionData]
            private IDictionary<string, JToken> _flatMetadata = new Dictionary<string, JToken>();

            [OnDeserialized]
            private void OnDeserialized(StreamingContext context)
            {
                foreach (var item in _flatMetadata)
                {
                    MetadataDictionary[item.Key] = item.Value.Type == JTokenType.Null ? null : item.Value.ToString();
                }
                _flatMetadata.Clear();
            }
        }

        /// <summary>
        /// Коневертер, приводящий числовые типы данные к заданному формату
        /// </summary>
        public class DecimalFormatConverter : JsonConverter
        {
            /// <summary>
            /// Handles decimal values only. It is write-only: because CanRead is false, reading
            /// falls back to the default handling and ReadJson is never reached.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(decimal);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Writes a string, not a number, with up to five decimals and no leading zero. It
                // uses the current culture, so the separator follows the machine's settings: 0.5
                // becomes ".5", 12.25 becomes "12.25", 12.123456 becomes "12.12346".
                writer.WriteValue(String.Format("{0:.#####}", value));
            }

            public override bool CanRead
            {
                get { return false; }
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Преобразователь для перевода формата GUID в JSON
        /// </summary>
        public class GuidConverter : JsonConverter
        {
            /// <summary>
            /// Returns true for Guid and for any type a Guid can be assigned to, such as object.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                return objectType.IsAssignableFrom(typeof(Guid));
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // A null value is written as Guid.Empty instead of JSON null.
                serializer.Serialize(writer, value ?? Guid.Empty);
            }

            public override bool CanRead
            {
                // Write-only; reading uses the default Guid handling, so ReadJson is never
                // reached.
                get { return false; }
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Енум типов среды
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum EnvironmentType
        {
            /// <summary>
            /// Тестовое окружение
            /// </summary>
            [EnumMember(Value = "TEST")]
            Test,

            /// <summary>
            /// Основное окружение
            /// </summary>
            [EnumMember(Value = "LIVE")]
            Live
        }

        /// <summary>
        /// Енум типов методов обращения
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum MethodType
        {
            /// <summary>
            /// GET
            /// </summary>
            [EnumMember(Value = "GET")]
            Get,

            /// <summary>
            /// PUT
            /// </summary>
            [EnumMember(Value = "PUT")]
            Put,

            /// <summary>
            /// POST
            /// </summary>
            [EnumMember(Value = "POST")]
            Post,

            /// <summary>
            /// DELETE
            /// </summary>
            [EnumMember(Value = "DELETE")]
            Delete
        }

        /// <summary>
        /// Енум типов операции
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum OperationType
        {
            /// <summary>
            /// Начало транзакции
            /// </summary>
            [EnumMember(Value = "StartTransaction")]
            Start,

            /// <summary>
            /// Обновление(ревизия) транзакции
            /// </summary>
            [EnumMember(Value = "UpdateTransaction")]
            Update,

            /// <summary>
            /// Завершение транзакции
            /// </summary>
            [EnumMember(Value = "FinishTransaction")]
            Finish
        }

        /// <summary>
        /// Енам видов оплаты
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum PaymentType
        {
            /// <summary>
            /// Оплата наличными
            /// </summary>
            [EnumMember(Value = "CASH")]
            Cash,

            /// <summary>
            /// Оплата по карте
            /// </summary>
            [EnumMember(Value = "NON_CASH")]
            NonCash
        }

        /// <summary>
        /// Енам типа чека
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum ReceiptType
        {
            /// <summary>
            /// Чек
            /// </summary>
            [EnumMember(Value = "RECEIPT")]
            Receipt,

            /// <summary>
            /// Заказ
            /// </summary>
            [EnumMember(Value = "ORDER")]
            Order,

            /// <summary>
            /// Тестовый
            /// </summary>
            [EnumMember(Value = "TRAINING")]
            Training,

            /// <summary>
            /// Аннулированный
            /// </summary>
            [EnumMember(Value = "CANCELLATION")]
            Cancellation,

            /// <summary>
            /// Инвойс
            /// </summary>
            [EnumMember(Value = "INVOICE")]
            Invoice,

            /// <summary>
            /// Прочее
            /// </summary>
            [EnumMember(Value = "OTHER")]
            Other
        }

        /// <summary>
        /// Енам состояния транзакции
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum TransactionState
        {
            /// <summary>
            /// Транзакция создана
            /// </summary>
            [EnumMember(Value = "ACTIVE")]
            Active,

            /// <summary>
            /// Транзакция отменена
            /// </summary>
            [EnumMember(Value = "CANCELLED")]
            Canceled,

            /// <summary>
            /// Транзакция завершена
            /// </summary>
            [EnumMember(Value = "FINISHED")]
            Finished
        }

        /// <summary>
        /// Состояние TSS
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum TssState
        {
            /// <summary>
            /// Создано
            /// </summary>
            [EnumMember(Value = "CREATED")]
            Created,

            /// <summary>
            /// Не инициализировалось
            /// </summary>
            [EnumMember(Value = "UNINITIALIZED")]
            Uninitialized,

            /// <summary>
            /// Инциализированно
            /// </summary>
            [EnumMember(Value = "INITIALIZED")]
            Initialized,

            /// <summary>
            /// Отключен
            /// </summary>
            [EnumMember(Value = "DISABLED")]
            Disabled,

            /// <summary>
            /// Удален
            /// </summary>
            [EnumMember(Value = "DELETED")]
            Deleted,

            /// <summary>
            /// Неисправен
            /// </summary>
            [EnumMember(Value = "DEFECTIVE")]
            Defective,

            /// <summary>
            /// Причина не установлена
            /// </summary>
            [EnumMember(Value = "UNKNOWN")]
            Unknown
        }

        /// <summary>
        /// Ставки НДС
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum VatRate
        {
            /// <summary>
            /// Обычная ставка
            /// </summary>
            [EnumMember(Value = "NORMAL")]
            Normal = 1,

            /// <summary>
            /// Пониженная ставка
            /// </summary>
            [EnumMember(Value = "REDUCED_1")]
            Reduced1,

            /// <summary>
            /// Специальная ставка 1
            /// </summary>
            [EnumMember(Value = "SPECIAL_RATE_1")]
            Special1,

            /// <summary>
            /// Специальная ставка 2
            /// </summary>
            [EnumMember(Value = "SPECIAL_RATE_2")]
            Special2,

            /// <summary>
            /// Нулевая ставка
            /// </summary>
            [EnumMember(Value = "NULL")]
            Null
        }
    }
}
