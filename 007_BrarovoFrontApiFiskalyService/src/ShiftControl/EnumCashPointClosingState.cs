using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    /// <summary>
    /// Enum to describe the internal state of the cash point closing
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumCashPointClosingState
    {
        /// <summary>
        /// Default state when an cash point closing is created
        /// </summary>
        UNSENT,

        /// <summary>
        /// State to indicate that the execution state of the cash point closing is unknown
        /// </summary>
        UNKNOWN,

        /// <summary>
        /// State to indicate that the cash point closing sent but not being processed already
        /// </summary>
        PENDING,

        /// <summary>
        /// State to indicate that the cash point closing is being processed
        /// </summary>
        WORKING,

        /// <summary>
        /// State to indicate that the cash point closing processing has been successfully completed
        /// </summary>
        COMPLETED,

        /// <summary>
        /// State to indicate that the cash point closing processing has been cancelled (only for cash point closings)
        /// </summary>
        CANCELLED,

        /// <summary>
        /// State to indicate that the cash point closing processing has been expired
        /// </summary>
        EXPIRED,

        /// <summary>
        /// State to indicate that the cash point closing has been deleted. This can only occur if it was already
        /// in a non-final state
        /// </summary>
        DELETED,

        /// <summary>
        /// State to indicate that the processing of the cash point closing failed
        /// </summary>
        ERROR
    }
}
