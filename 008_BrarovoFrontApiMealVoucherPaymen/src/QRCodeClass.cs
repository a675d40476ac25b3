/*
 * Payload parsed from a scanned QR code. Change must be positive and BeforeAt later than now to be
 * accepted.
 */
using System;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public class QRCodeClass
    {
        public Guid OrderId { get; set; }
        public decimal Change { get; set; }
        public DateTime BeforeAt { get; set; }
    }
}
