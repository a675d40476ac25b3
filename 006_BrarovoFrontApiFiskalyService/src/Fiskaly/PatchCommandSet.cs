using static Brarovo.Front.Api.FiskalyService.FiskalyUploader.Transaction;

namespace Brarovo.Front.Api.FiskalyService.Fiskaly
{
    /// <summary>
    /// Relative paths and JSON bodies for updates to an existing TSS.
    /// </summary>
    public static class PatchCommandSet
    {
        /// <summary>
        /// Update the state and the description field of a TSE.
        /// </summary>
        public static CommandPair UpdateTss(System.Guid tssId, TssState state, string desc)
        {
            // The state is written through GetEnumMemberAttribute, not as the C# enum name.
            var payload = @"{""description"": """ + desc + 
                    @""", ""state"": """ + state.GetEnumMemberAttribute() + @"""}";
            return new CommandPair($"tss/{tssId}", payload);
        }

        /// <summary>
        /// Update the admin PIN to the tse.
        /// </summary>
        internal static CommandPair ChangeAdminPinTss(System.Guid tssId, string puk)
        {
            // The new admin PIN comes from the plugin settings. LoginAdmin later sends that same
            // setting, so both must read the same value.
            return new CommandPair($"tss/{tssId}/admin", @"{""admin_puk"": """ + puk + 
                     @""", ""new_admin_pin"": """ + FiskalyPlugin.pluginSettings.FiskalyAdminPin + @"""}");
        }

        /// <summary>
        /// Update the metadata stored in the Metadata record of a TSE. 
        /// Please read about the recommended design for these records or contact our technical support.
        /// !!!This endpoint is deprecated and will soon be replaced by TSS configurations(Config Groups).
        /// Please contact our support team if you have questions or suggestions.!!!
        /// </summary>
        /// <param name="tssId"></param>
        public static string UpdateTssMetadata(string tssId) => $"tss/{tssId}/metadata";
    }
}
