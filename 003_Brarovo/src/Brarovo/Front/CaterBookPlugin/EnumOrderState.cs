using System.ComponentModel;

namespace Brarovo.Front.CaterBookPlugin
{
    /// <summary>
    /// Values are explicit and not consecutive. Keep them unchanged when adding members.
    /// </summary>
    public enum EnumOrderState
    {
        [Description("Sale")]
        Sale = 1,
        [Description("SaleRefund")]
        SaleRefund = 2,
        [Description("Refund")]
        Refund = 4,
        [Description("RefundClosed")]
        RefundClosed =5,
    }

}
