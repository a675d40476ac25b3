using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    /// <summary>
    /// StringEnumConverter writes each EnumMember value, which must stay the exact German name the
    /// fiscal export expects; the member order carries no meaning in JSON.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumBusinessCasesType
    {
        /// <summary>
        /// Geldeinlage Anfangsbestand pro ZE (Zahlungsmittel: Bar, Deno: 1, 2)
        /// </summary>
        [EnumMember(Value = "Anfangsbestand")]
        Anfangsbestand,

        /// <summary>
        /// Umsatz (Netto) mit KardinalUStID
        /// </summary>
        [EnumMember(Value = "Umsatz")]
        Umsatz,

        /// <summary>
        /// Pfand (1. Buchung des Pfands)
        /// </summary>
        [EnumMember(Value = "Pfand")]
        Pfand,

        /// <summary>
        /// Pfandrueckzahlung (2. Buchung des Pfands)
        /// </summary>
        [EnumMember(Value = "PfandRueckzahlung")]
        PfandRueckzahlung,

        /// <summary>
        /// Mehrzweckgutschein Kauf des Gutscheins
        /// </summary>
        [EnumMember(Value = "MehrzweckgutscheinKauf")]
        MehrzweckgutscheinKauf,

        /// <summary>
        /// Mehrzweckgutschein Einloesung des Gutscheins bzw. trifft bei kartenbasierten Gutscheine auf die Buchung bei Bon-Erzeugung zu
        /// </summary>
        [EnumMember(Value = "MehrzweckgutscheinEinloesung")]
        MehrzweckgutscheinEinloesung,

        /// <summary>
        /// Einzweckgutschein Kauf des Gutscheins
        /// </summary>
        [EnumMember(Value = "EinzweckgutscheinKauf")]
        EinzweckgutscheinKauf,

        /// <summary>
        /// Einzweckgutschein Einloesung des Gutscheins bzw. trifft bei kartenbasierten Gutscheine auf die Buchung bei Bon-Erzeugung zu
        /// </summary>
        [EnumMember(Value = "EinzweckgutscheinEinloesung")]
        EinzweckgutscheinEinloesung,

        /// <summary>
        /// Forderungsentstehung durch Bon-Erzeugung
        /// </summary>
        [EnumMember(Value = "Forderungsentstehung")]
        Forderungsentstehung,

        /// <summary>
        /// Forderungsaufloesung durch nachtraegliche Barzahlung bzw. trifft bei uns auf den Gutschein-Einloesungs-Beleg und den Beleg des Trinkgeldes ein
        /// </summary>
        [EnumMember(Value = "Forderungsaufloesung")]
        Forderungsaufloesung,

        /// <summary>
        /// Anzahlungseinstellung bzgl. Warenausgabe der bezahlten Ware
        /// </summary>
        [EnumMember(Value = "Anzahlungseinstellung")]
        Anzahlungseinstellung,

        /// <summary>
        /// Anzahlungsaufloesung bzgl. vorausbezahlter Bon und Wareausgabe
        /// </summary>
        [EnumMember(Value = "Anzahlungsaufloesung")]
        Anzahlungsaufloesung,

        /// <summary>
        /// Privateinlage in Kasse bzw. nicht in die Kasse
        /// </summary>
        [EnumMember(Value = "Privateinlage")]
        Privateinlage,

        /// <summary>
        /// Privateentnahme aus Kasse
        /// </summary>
        [EnumMember(Value = "Privatentnahme")]
        Privatentnahme,

        /// <summary>
        /// Wechsel von Geld in ein anderes Zahlungsmittel
        /// </summary>
        [EnumMember(Value = "Geldtransit")]
        Geldtransit,

        /// <summary>
        /// Differenz zwischen Soll- und Ist-Bestand zu den Zahlungsmitteln
        /// </summary>
        [EnumMember(Value = "DifferenzSollIst")]
        DifferenzSollIst,

        /// <summary>
        /// Trinkgeld im AG (ist im Unterschied zu TrinkgeldAuszahlenFuerAN Umsatz)
        /// </summary>
        [EnumMember(Value = "TrinkgeldAG")]
        TrinkgeldAG,

        /// <summary>
        /// Trinkgeld Auszahlen an AN (Auszahlung an AN und damit kein Umsatz)
        /// </summary>
        [EnumMember(Value = "TrinkgeldAN")]
        TrinkgeldAN,

        /// <summary>
        /// Sonstige Auszahlung
        /// </summary>
        [EnumMember(Value = "Auszahlung")]
        Auszahlung,

        /// <summary>
        /// Sonstige Einzahlung
        /// </summary>
        [EnumMember(Value = "Einzahlung")]
        Einzahlung,

        /// <summary>
        /// Nachtraeglicher Rabatt nach Abschluss des Bons
        /// </summary>
        [EnumMember(Value = "Rabatt")]
        Rabatt,

        /// <summary>
        /// Nachtraeglicher Aufschlag nach Abschluss des Bons
        /// </summary>
        [EnumMember(Value = "Aufschlag")]
        Aufschlag,

        /// <summary>
        /// Lohnzahlung
        /// </summary>
        [EnumMember(Value = "Lohnzahlung")]
        Lohnzahlung,

        /// <summary>
        /// Zuschuss (echter Zuschuss)
        /// </summary>
        [EnumMember(Value = "ZuschussEcht")]
        ZuschussEcht,

        /// <summary>
        /// Zuschuss (unechter Zuschuss)
        /// </summary>
        [EnumMember(Value = "ZuschussUnecht")]
        ZuschussUnecht
    }
}
