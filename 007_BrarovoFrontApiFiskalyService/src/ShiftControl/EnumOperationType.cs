/*
 * Operation kinds, from sales and refunds to deposits, withdrawals and X/Z reports.
 */
namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    public enum EnumOperationType
    {
        Sale,
        Cancel,
        Refund,
        Deposit,
        Withdraw,
        XReport,
        ZReport
    }
}
