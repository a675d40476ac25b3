/*
 * Bundles the uploader's settings into a mutable value type. The identifier strings it receives
 * are turned into Guids when it is constructed, so code that reads it never parses them.
 */
using System;

namespace Brarovo.Front.Api.FiskalyService.FiskalyUploader
{
    struct FiskalyServiceConfig
    {
        public Guid TssId;
        public Guid ClientId;
        public string PublicKey;
        public string PrivateKey;
        public int ResendTime;
        public string CashRegisterType;
        public Guid MasterClientId;
        public bool ProcessingFlagUmsatzsteuerNichtErmittelbar;

        /// <summary>
        /// Keys, resend time and register type are stored exactly as given, with no validation or
        /// trimming.
        /// </summary>
        public FiskalyServiceConfig(string privateKey, string publicKey, string tssId, string clientId, int resendTime,
             string cashRegisterType, string masterClientId, bool processingFlagUmsatzsteuerNichtErmittelbar)
        {
            PrivateKey = privateKey;
            PublicKey = publicKey;
            // Guid.TryParse does not throw on null or malformed text, so input such as
            // "not-a-guid" leaves the id as Guid.Empty. The same applies to the client and master
            // client ids below.
            TssId = Guid.TryParse(tssId, out var parsedTssId) ? parsedTssId : Guid.Empty;
            ClientId = Guid.TryParse(clientId, out var parsedClientId) ? parsedClientId : Guid.Empty;
            ResendTime = resendTime;
            CashRegisterType = cashRegisterType;
            MasterClientId = Guid.TryParse(masterClientId, out var parsedMasterClientId) ? parsedMasterClientId : Guid.Empty;
            ProcessingFlagUmsatzsteuerNichtErmittelbar = processingFlagUmsatzsteuerNichtErmittelbar;
        }
    }
}
