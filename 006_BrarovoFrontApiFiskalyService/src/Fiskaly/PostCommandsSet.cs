using System;
using System.Linq;

namespace Brarovo.Front.Api.FiskalyService.Fiskaly
{
    /// <summary>
    /// Relative paths for POST calls. LoginAdmin reads the admin PIN from the plugin settings each
    /// time the command is built. It must equal the PIN set through ChangeAdminPinTss, which reads
    /// the same setting. LogoutAdmin returns only a path and carries no body.
    /// </summary>
    public static class PostCommandsSet
    {
        /// <summary>
        /// Logout the authenticated technician / administrator from the TSE. 
        /// No field in the operation payload is mandatory. If not specified otherwise in the documentation 
        /// of a TSE model, the admin_pin length must be between 5 and 100 digit. The default value is 1-2-3-4-5. 
        /// Blocking a technician / administrator only depends on the PIN and not on the PUK.
        /// Note, that it is not necessary to logout the admin before closing the connection.
        /// The reason for this endpoint being a 'POST' is that the status changes from 'SAME AS BEFORE' to 
        /// 'LOGGED OUT' if the action was successful. PUT & PATCH are supposed to be idempotent.
        /// </summary>
        /// <param name="tssId"></param>
        public static string LogoutAdmin(Guid tssId) => $"tss/{tssId}/admin/logout";

        /// <summary>
        /// Login an authenticated technician/admin to the TSE. No field in the payload is mandatory. 
        /// If not specified in the documentation of a TSE model, the adminPIN length must be between 5 and 100 digit. 
        /// The default value is 1-2-3-4-5.Blocking a technician/admin only depends on the PIN and not on the PUK.
        /// The reason for this endpoint being a POST is that the status changes from SAME AS BEFORE to AUTHENTICATED 
        /// if this endpoint is called, otherwise there will be a 422. PUT & PATCH are supposed to be idempotent.
        /// </summary>
        /// <param name="tssId"></param>
        public static CommandPair LoginAdmin(Guid tssId)
            => new CommandPair($"tss/{tssId}/admin/auth", @"{""admin_pin"":""" + FiskalyPlugin.pluginSettings.FiskalyAdminPin + @"""}");
    }
}
