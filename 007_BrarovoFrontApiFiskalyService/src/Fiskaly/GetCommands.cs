using System;
using System.IO;
using System.Linq;
using static Brarovo.Front.Api.FiskalyService.Transaction;

namespace Brarovo.Front.Api.FiskalyService.Fiskaly
{
    /// <summary>
    /// Interface to Fiskaly backend.
    /// </summary>
    public static class GetCommandsSet
    {
        /// <summary>
        /// Tokenized command url/command to withdraw all tss (for 1 server tss =1, maybe 2 backup).
        /// </summary>
        public static string ListTss => "tss";

        /// <summary>
        /// Tokenized command url/command to retrieve concrete tss
        /// </summary>
        public static string RetrieveTss(Guid tssId) => $"tss/{tssId}";

        /// <summary>
        /// Tokenized command url/command to retrieve clients
        /// </summary>
        public static string ListClientsOfTss(Guid tssId) => $"tss/{tssId}/client";

        /// <summary>
        /// Same path as PatchCommandSet.UpdateTssMetadata, but this one takes a Guid.
        /// </summary>
        public static string RetrieveTssMetadata(Guid tssId) => $"tss/{tssId}/metadata";

        /// <summary>
        /// Tokenized command url/command to list concrete tss transactions
        /// </summary>
        public static string ListTssTransactions(string tssId)
        {
            // The string id is inserted as given, without trimming or validation.
            return "tss/" + tssId + "/tx";
        }

        /// <summary>
        /// Tokenized command url/command to retrieve client
        /// </summary>
        public static string RetrieveClient(Guid tssId, Guid clientId) => $"tss/{tssId}/client/{clientId}";
       
        /// <summary>
        /// Tokenized command url/command to list concrete tss transactions
        /// </summary>
        public static string ListAllTransactions => "/tx";

        /// <summary>
        /// Tokenized command url/command to retrieve transaction by num or id
        /// </summary>
        public static string RetrieveTransaction(Guid tssId, Guid txIdOrNum) => $"tss/{tssId}/tx/{txIdOrNum}";
    }

    public static class PatchCommandSet
    {

        /// <summary>
        /// Tokenized command url/command to update tss with description and state.
        /// Required to unlock tss for further operations.
        /// </summary>
        /// <param name="tssId">tss id</param>
        /// <param name="state">tss state</param>
        /// <param name="desc">tss description</param>
        /// <returns></returns>
        public static CommandPair UpdateTss(Guid tssId, TssState state, string desc)
        {
            // desc is placed into the JSON text unescaped, so it must not contain quotes or
            // backslashes. The state is sent as its EnumMember value, not the enum name.
            return new CommandPair($"tss/{tssId}", $@"{{""description"": ""{desc}"", ""state"": ""{state.GetEnumMemberAttribute()}""}}");
        }

        /// <summary>
        /// Tokenized command url/command to change PIN for particular tss. Only utilized on setup but not required afterwards.
        /// </summary>
        /// <param name="tssId">id of tss</param>=
        /// <returns></returns>
        internal static CommandPair ChangeAdminPinTss(Guid tssId)
        {
            // The PUK is read from "<tssId>.puk" in the configs directory, and a missing file
            // throws. The file content is inserted verbatim, so it must hold only the PUK without
            // quotes or line breaks.
            var adminPuk = File.ReadAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), $"{tssId}.puk"));
            return new CommandPair($"tss/{tssId}/admin", "{\"admin_puk\": \"" + adminPuk + "\", \"new_admin_pin\": \"" + FiskalyPlugin.pluginSettings.FiskalyAdminPin + "\"}");
        }

        /// <summary>
        /// Tokenized command url/command to change metadata of particular tss. Required to be set only once.
        /// </summary>
        /// <param name="tssId">id of tss</param>=
        /// <returns></returns>
        public static string UpdateTssMetadata(string tssId)
        {
            return "tss/" + tssId + "/metadata";
        }
    }

    /// <summary>
    /// POST requests required to login in tss
    /// </summary>
    public static class PostCommandsSet
    {
        /// <summary>
        /// Tokenized command url/command to log out admin session.
        /// The token should be stored in memory and must be transmitted in subsequent administration requests, usually 5 minutes.
        /// </summary>
        /// <param name="tssId">id of tss</param>
        /// <returns></returns>
        public static string LogoutAdmin(Guid tssId) => $"tss/{tssId}/admin/logout";


        /// <summary>
        /// Tokenized command url/command to login admin session. The returned admin token shall contain bit "0" 
        /// which signalizes the default credentials that shall be changes in next post request.
        /// </summary>
        /// <param name="tssId">id of tss</param>
        /// <returns></returns>
        public static CommandPair LoginAdmin(Guid tssId)
        {
            // The admin PIN from plugin settings is inserted unescaped and must not contain
            // quotes.
            return new CommandPair($"tss/{tssId}/admin/auth", "{\"admin_pin\":\"" + FiskalyPlugin.pluginSettings.FiskalyAdminPin + "\"}");
        }
    }

    /// <summary>
    /// Class for output specific PUT requests for Kassensicherung api
    /// </summary>
    public static class PutCommandsSet
    {   
        /// <summary>
        ///  Tokenized command url/command to create tss with id.
        /// </summary>
        /// <param name="tssId">tss id</param>
        /// <returns>PUT url to create tss with id</returns>
        public static string CreateTss(string tssId)
        {
            // The string id is used as given in the path.
            return "tss/" + tssId;
        }

        /// <summary>
        ///  Tokenized command url/command to #
        /// </summary>
        /// <param name="tssId">tss for transaction</param>
        /// <param name="txIdOrNum">transaction id or number</param>
        /// <returns>url for PUT</returns>
        public static string StartEditTransaction(Guid tssId, Guid txIdOrNum) => $"tss/{tssId}/tx/{txIdOrNum}";

        /// <summary>
        ///  Tokenized command url/command to #
        /// </summary>
        /// <param name="tssId">tss for transaction</param>
        /// <param name="clientId">client who sends certain document</param>
        /// <returns>url for PUT</returns>
        public static string CreateDataExport(Guid tssId, Guid clientId, Guid sTran, Guid eTran) => $"tss/{tssId}/export/{Guid.NewGuid()}";

        /// <summary>
        /// Tokenized command url/command to create clients with some serial id
        /// </summary>
        /// <param name="tssId">parent tss id</param>
        /// <param name="clientId">id that will be assigned to client</param>
        /// <param name="serialNumber">serial number of device (software or hardware) that is connected to tss</param>
        public static CommandPair CreateUpdateClient(Guid tssId, Guid clientId, string serialNumber)
        {
            // The serial number is inserted unescaped and must not contain quotes.
            return new CommandPair($"tss/{tssId}/client/{clientId}", "{\"serial_number\": \"" + serialNumber + "\"}");
        }

        /// <summary>
        /// Triggers a new export of transactions. Multiple exports can be triggered for the same tss and period if needed.
        /// All clients have the right to create exports.
        /// The first client has additional permission to create and also delete all exports in a tss.
        /// Exports that are not downloaded within 120 hours are automatically deleted.
        /// </summary>
        /// <param name="tssId">id of tss exports are made from</param>
        /// <param name="exportGuid">exportNumber</param>
        public static string CreateExport(Guid tssId, Guid exportGuid)
        {
            // The caller chooses the export id, so the same id can be reused across requests.
            return $"tss/{tssId}/export/{exportGuid}";
        }
    }

    /// <summary>
    /// Trivial datum that keeps url and json payload
    /// </summary>
    public class CommandPair
    {
        /// <summary>
        /// Url/command to execute.
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// Payload to send. If command do not require payload leave it empty.
        /// </summary>
        public string Payload { get; }

        public CommandPair(string url, string payload)
        {
            Url = url;
            Payload = payload;
        }
    }
}
