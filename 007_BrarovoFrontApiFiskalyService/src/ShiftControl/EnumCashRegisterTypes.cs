/*
 * Register roles; unlike the neighbouring enums, no string JsonConverter is attached here.
 */
namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    public enum EnumCashRegisterTypes
    {
        MASTER,
        SLAVE_WITHOUT_TSS,
        SLAVE_WITH_TSS
    }
}
