/*
 * Delivery modes, written to JSON as member names such as "InHaus" rather than numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumDeliveryType
    {
        /// <summary>
        /// Unknown is value 0, so an unset field lands here.
        /// </summary>
        Unknown,
        InHaus,
        Takeaway,
        Delivery
    }
}
