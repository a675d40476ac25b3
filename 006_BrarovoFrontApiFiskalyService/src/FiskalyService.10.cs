using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.FiskalyService
{
	/// <summary>
	/// Фискализатор через Fiskaly Service (V2Sign)
	/// </summary>
	internal partial class FiskalyService : ICashRegister
	{
	}
}
