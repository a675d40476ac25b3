using System;
using System.Linq;

namespace Brarovo.Front.Api.FiskalyService.Fiskaly
{
    /// <summary>
    /// Relative paths for PUT calls. CreateUpdateClient also returns its JSON body, as a
    /// CommandPair.
    /// </summary>
    public static class PutCommandsSet
    {
        /// <param name="tssId"></param>
        public static string CreateTss(string tssId) => "tss/" + tssId;

        /// <summary>
        /// Every transaction at the start (START state) and at the end (FINISHED or CANCELLED state) 
        /// must be updated individually.All client_ids must be valid and assigned to the TSE 
        /// from the target organization, otherwise there will be a 422 return code. 
        /// Any kind of metadata can be stored in the Log record.
        /// If an error occurs, the Error record can be used to save entries.The content of type, 
        /// code and message is not subject to enforced conventions, the vendor is free in their choice 
        /// if it's not specified in a regulation. 
        /// The reason for this endpoint being a "PUT" (and not a "POST") is because "PUT" and "PATCH" 
        /// are supposed to be idempotent.
        /// </summary>
        /// <param name="tssId"></param>
        /// <param name="txIdOrNum"></param>
        public static string StartEditTransaction(Guid tssId, Guid txIdOrNum) => $"tss/{tssId}/tx/{txIdOrNum}";

        /// <summary>
        /// creates a new data export request for specific client. 
        /// </summary>
        /// <param name="tssId"></param>
        /// <param name="clientId"></param>
        /// <param name="sTran"></param>
        /// <param name="eTran"></param>
        public static string CreateDataExport(Guid tssId, Guid clientId, Guid sTran, Guid eTran) => $"tss/{tssId}/export/{Guid.NewGuid()}";

        /// <summary>
        /// Create or Update a Client
        /// </summary>
        /// <param name="tssId"></param>
        /// <param name="clientId"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public static CommandPair CreateUpdateClient(Guid tssId, Guid clientId, string serialNumber)
            => new CommandPair($"tss/{tssId}/client/{clientId}", @"{""serial_number"": """ + serialNumber + @"""}");

        /// <summary>
        /// The caller chooses exportGuid, so it can look up the same export later under that id.
        /// </summary>
        public static string CreateExport(Guid tssId, Guid exportGuid)
             => $"tss/{tssId}/export/{exportGuid}";
    }

    /// <summary>
    /// An immutable pair of a relative request path and its already serialised JSON body.
    /// </summary>
    public class CommandPair
    {
        public string Url { get; }

        public string Payload { get; }

        public CommandPair(string url, string payload)
        {
            Url = url;
            Payload = payload;
        }
    }
}
