/*
 * Carries the header text and the separator-key setting into a keypad controller; that setting
 * starts as true unless a caller clears it.
 */
namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public class KeypadWindowRequest
    {
        // Заголовок формы 
        public string HeaderMessage { get; set; }

        // Возможность изменения десятичного разделителя
        public bool DotOrCommaIsEnabled { get; set; }

        public KeypadWindowRequest ()
        {
            DotOrCommaIsEnabled = true;
        }
    }
}
