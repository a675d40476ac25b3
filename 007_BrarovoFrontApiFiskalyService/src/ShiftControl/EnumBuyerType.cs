/*
 * Buyer kinds, which Newtonsoft.Json writes as their EnumMember strings, "Kunde" or "Mitarbeiter",
 * rather than as integers.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumBuyerType
    {
        [EnumMember(Value = "Kunde")]
        Kunde,

        [EnumMember(Value = "Mitarbeiter")]
        Mitarbeiter
    }
}
