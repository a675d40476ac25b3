/*
 * Constants for the payment system's key and display name, both "CaterBook".
 */
namespace Brarovo.Front.CaterBookPlugin
{
    public static class Name
    {
        public const string PaymentSystemKey = "CaterBook";
        public const string PaymentSystemName = "CaterBook";
    }
}
