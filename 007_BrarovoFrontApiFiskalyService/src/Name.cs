namespace Brarovo.Front.Api.FiskalyService
{
    /// <summary>
    /// Information about given name of plugin.
    /// </summary>
    internal static class Name
    {
        /// <summary>
        /// Cash register name
        /// </summary>
        internal const string CashRegisterName = "Fiskaly Service (V2Sign)";
    }
}
