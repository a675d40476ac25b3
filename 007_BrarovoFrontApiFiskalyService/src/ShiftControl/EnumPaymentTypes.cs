/*
 * Payment means, which Newtonsoft.Json writes as their EnumMember strings. Those strings match the
 * member names, so a renamed member keeps its JSON text only if its EnumMember value stays.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumPaymentTypes
    {
        [EnumMember(Value = "Bar")]
        Bar,
        [EnumMember(Value = "Unbar")]
        Unbar,
        [EnumMember(Value = "ECKarte")]
        ECKarte,
        [EnumMember(Value = "Kreditkarte")]
        Kreditkarte,
        [EnumMember(Value = "ElZahlungsdienstleister")]
        ElZahlungsdienstleister,
        [EnumMember(Value = "GuthabenKarte")]
        GuthabenKarte,
        /// <summary>
        /// Keine is last, so an unset value defaults to Bar (0), not to Keine.
        /// </summary>
        [EnumMember(Value = "Keine")]
        Keine
    }
}
