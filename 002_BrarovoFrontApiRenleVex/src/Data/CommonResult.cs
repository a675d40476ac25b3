/*
 * Maps the XML result reply element to an error code and its description.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.RenleVex.Data
{
	/// <summary>
	/// Общий результат запроса.
	/// </summary>
	[XmlRoot(Namespace = "", ElementName = "result")]
	public sealed class CommonResult: IResult
	{
		/// <summary>
		/// WelleVikService treats 0 as success and logs any other value.
		/// </summary>
		[XmlElement("errorcode")]
		public int ErrorCode { get; set; }

		[XmlElement("errordescription")]
		public string ErrorDescription { get; set; }
	}
}
