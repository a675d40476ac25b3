/*
 * Holds the plugin's version string as a single static property.
 */
namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public static class VersionInformation
    {
        public static string Version => "00.21.06.171";
    }
}
