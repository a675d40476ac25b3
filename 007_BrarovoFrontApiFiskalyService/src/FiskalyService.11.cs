using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.FiskalyService
{
    internal partial class FiskalyService : ICashRegister
    {
    }
}
