/*
 * Declares two enums that Newtonsoft.Json reads and writes as strings rather than numbers. Each
 * member's EnumMember value equals its own name, so the JSON text is the member name.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
	/// <summary>
	/// StringEnumConverter uses the EnumMember value when one is present, so AVBelegstorno
	/// serializes as the string "AVBelegstorno", not the integer 4.
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum EnumTransactionHeadsType
	{
		[EnumMember(Value = "Beleg")]
		Beleg,
		[EnumMember(Value = "AVTransfer")]
		AVTransfer,
		[EnumMember(Value = "AVBestellung")]
		AVBestellung,
		[EnumMember(Value = "AVTraining")]
		AVTraining,
		[EnumMember(Value = "AVBelegstorno")]
		AVBelegstorno,
		[EnumMember(Value = "AVBelegabbruch")]
		AVBelegabbruch,
		[EnumMember(Value = "AVSachbezug")]
		AVSachbezug,
		[EnumMember(Value = "AVSonstige")]
		AVSonstige,
		[EnumMember(Value = "AVRechnung")]
		AVRechnung
	}

	/// <summary>
	/// Without this converter, Bar would serialize as 0 and Keine as 6.
	/// </summary>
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
		[EnumMember(Value = "Keine")]
		Keine
	}
}
