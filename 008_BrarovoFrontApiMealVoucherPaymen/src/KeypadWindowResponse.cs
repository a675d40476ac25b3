/*
 * Holds the number a keypad window returns; it stays null until it is set.
 */
namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public class KeypadWindowResponse
    {
        public decimal? Number { get; set; }
    }
}
