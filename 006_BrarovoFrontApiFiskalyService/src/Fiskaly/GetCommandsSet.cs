using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.FiskalyService.Fiskaly
{
    /// <summary>
    /// Relative request paths for read calls to the signing service; the caller adds the base
    /// address. Guid arguments appear in the default 36-character hyphenated form.
    /// ListTssTransactions takes the TSS id as a string and inserts it unchanged.
    /// RetrieveTransaction accepts only a Guid, so lookups here go by transaction id, not by
    /// number.
    /// </summary>
    public static class GetCommandsSet
    {
        /// <summary>
        ///  List all TSE(s) belonging to the organization. Shows the cash registers associated with TSEs.
        /// </summary>
        public static string ListTss => "tss";

        /// <summary>
        /// Retrieve a specific TSE in the organization.
        /// </summary>
        /// <param name="tssId"></param>
        public static string RetrieveTss(Guid tssId) => $"tss/{tssId}";

        /// <summary>
        /// Returns the clients for this TSS
        /// </summary>
        /// <param name="tssId"></param>
        public static string ListClientsOfTss(Guid tssId) => $"tss/{tssId}/client";

        /// <summary>
        ///  Retrieve the metadata of a specific TSE. For the initial creation (UNINITIALIZED state) of the TSE metadata
        ///  always return a 404.If a Client is associated with the TSS, you can use the client_id to retrieve some tse
        ///  meta - data.You can also sync the metadata every few(5 or 10) minutes.
        ///  !!!This endpoint is deprecated and will soon be replaced by TSS configurations(Config Groups).
        ///  Please contact our support team if you have questions or suggestions.!!!
        /// </summary>
        /// <param name="tssId"></param>
        public static string RetrieveTssMetadata(Guid tssId) => $"tss/{tssId}/metadata";

        /// <summary>
        ///  List all transactions in the organization ordered by the transaction number.The response can be limited
        ///  with cursor or pagination and can be filtered, so that the output contains only transactions on a single TSE.
        /// </summary>
        /// <param name="tssId"></param>
        public static string ListTssTransactions(string tssId) => "tss/" + tssId + "/tx";

        /// <summary>
        /// Retrieve a specific client
        /// </summary>
        /// <param name="tssId"></param>
        /// <param name="clientId"></param>
        public static string RetrieveClient(Guid tssId, Guid clientId) => $"tss/{tssId}/client/{clientId}";

        /// <summary>
        /// List all transactions in the organization ordered by the transaction number. 
        /// The response can be limited with cursor or pagination and can be filtered, 
        /// so that the output contains only transactions on a single TSE.
        /// </summary>
        public static string ListAllTransactions => "tx";

        /// <summary>
        /// Retrieve a transaction
        /// </summary>
        /// <param name="tssId"></param>
        /// <param name="txIdOrNum">either the transaction id or number is required</param>
        public static string RetrieveTransaction(Guid tssId, Guid txIdOrNum) => $"tss/{tssId}/tx/{txIdOrNum}";
    }
}
