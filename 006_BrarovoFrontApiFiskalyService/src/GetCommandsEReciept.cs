/*
 * Provides the relative path that InitEReciept uses to read the e-receipt configuration.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.FiskalyService.ShiftControl;

namespace Brarovo.Front.Api.FiskalyService
{
	public static class GetCommandsEReciept
	{
		public static string GetConfiguration()
		{
			return "configuration";
		}
	}
}
