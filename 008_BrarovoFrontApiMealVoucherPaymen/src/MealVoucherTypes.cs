using System;
using System.Runtime.InteropServices;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    /// <summary>
    /// Voucher states as stored in Vouchers.State.
    /// </summary>
    public enum EnumVoucherState
    {
        PaySent = 1000,
        PayUnsent = 1001,
        RefundSent = 2000,
        RefundUnsent = 2001
    }

    public enum EnumAuthType
    {
        Online,
        FallBack,
        Offline
    }

    /// <summary>
    /// Payment typology as stored in Vouchers.Type: 1 is printed as electronic, 2 are the paper vouchers
    /// entered by hand (listed for deletion), 2 and 3 are removed together.
    /// </summary>
    public enum EnumPagamentoTypology
    {
        Card = 1,
        VoucherHand = 2,
        Voucher = 3
    }

    /// <summary>
    /// Detail of a payment reply (electronic or voucher).
    /// </summary>
    public interface IStatusPPPayment
    {
    }

    public enum EnumCommand
    {
    }

    public enum EnumPPStateResponse
    {
    }

    /// <summary>
    /// Ids of the payment menu buttons.
    /// </summary>
    public static class MealVoucherPaymentButton
    {
        public const int Voucher = 1;
        public const int DelVoucher = 2;
        public const int Cancel = 3;
    }

    internal static class WindowHelpers
    {
        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        public static extern bool EnableWindow(IntPtr hWnd, bool bEnable);
    }
}
