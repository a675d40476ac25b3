/*
 * Write-only Newtonsoft converter for decimals that writes an unquoted number with exactly five
 * decimals in invariant culture, so 12.5 becomes 12.50000; reading throws.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    public class DecimalFormatConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(decimal);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The invariant format always uses a dot separator, and extra digits are rounded away,
            // so 1.234567 is written as 1.23457.
            writer.WriteRawValue(FormattableString.Invariant($"{value:0.00000}"));
        }

        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
