/*
 * Builds the PUT for one receipt: path `receipt/{head id}` and the full request serialized as
 * JSON.
 */
using Brarovo.Front.Api.FiskalyService.Dto;
using Brarovo.Front.Api.FiskalyService.Fiskaly;

namespace Brarovo.Front.Api.FiskalyService
{
	public static class PutCommandsEReciept
	{
		public static CommandPair CreateReceipt(ERequest request)
		{
			return new CommandPair(
								$"receipt/{request.Schema.EkabsV0.Head.Id}",
								Newtonsoft.Json.JsonConvert.SerializeObject(request));
		}
	}
}
