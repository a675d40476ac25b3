using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    /// <summary>
    /// StringEnumConverter writes the EnumMember value, so renaming a member keeps the JSON text
    /// unless its EnumMember value is changed too.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumTransactionHeadsType
    {
        /// <summary>
        /// Automatische Generierung eines Einzahlungsbelegs
        /// </summary>
        [EnumMember(Value = "Beleg")]
        Beleg,

        /// <summary>
        /// Übertragung in den AV
        /// </summary>
        [EnumMember(Value = "AVTransfer")]
        AVTransfer,

        /// <summary>
        /// Auftrag im AV
        /// </summary>
        [EnumMember(Value = "AVBestellung")]
        AVBestellung,

        /// <summary>
        /// Trainingsaufträge wurden (bei den Abbildungssystemen (Kasse/AV), die dies enthalten) gedruckt
        /// </summary>
        [EnumMember(Value = "AVTraining")]
        AVTraining,

        /// <summary>
        /// Belegstorno
        /// </summary>
        [EnumMember(Value = "AVBelegstorno")]
        AVBelegstorno,

        /// <summary>
        /// Belegabbruch
        /// </summary>
        [EnumMember(Value = "AVBelegabbruch")]
        AVBelegabbruch,

        /// <summary>
        /// Sachbezug
        /// </summary>
        [EnumMember(Value = "AVSachbezug")]
        AVSachbezug,

        /// <summary>
        /// Weitere im AV nutzbare Transaktionen, z.B. die Buchung eines optionalen TSE-Selbsttests
        /// </summary>
        [EnumMember(Value = "AVSonstige")]
        AVSonstige,

        /// <summary>
        /// Rechnung aus POS generiert
        /// </summary>
        [EnumMember(Value = "AVRechnung")]
        AVRechnung
    }
}
