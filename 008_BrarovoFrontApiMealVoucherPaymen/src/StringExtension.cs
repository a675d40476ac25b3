/*
 * String extensions for loading an embedded image resource and for normalising or masking card
 * numbers.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public static class StringExtension
    {
        public static ImageSource DoGetImageSourceFromResource(this string psResourceName)
        {
            // Builds a pack URI into the executing assembly's own resources, so psResourceName is
            // a path relative to that assembly.
            BitmapImage bim = new BitmapImage(new Uri(@"pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + @";component/" + psResourceName, UriKind.RelativeOrAbsolute));
            return bim;
        }

        public static string RemoveNumberToHandEnter(this string cardNumber)
        {
            // Any string beginning with HANDENTER collapses to just that prefix.
            if(cardNumber.StartsWith("HANDENTER"))
            {
                return "HANDENTER";
            }
            return cardNumber;
        }

        public static string HideCardNumber(this string cardNumber) 
        {
            // Masks the middle six digits of a 16-digit number: "1234567890123456" becomes
            // "123456******3456". In the grouped form, the separator inside the match is starred
            // too, so "1234 5678 9012 3456" becomes "1234 56******* 3456".
            Regex rex = new Regex(@"(?<=\d{4}\d{2})\d{2}\d{4}(?=\d{4})|(?<=\d{4}( |-)\d{2})\d{2}\1\d{4}(?=\1\d{4})");
            return rex.Replace(cardNumber, m => new string('*', m.Length));
        }
    }
}
