/*
 * Holds the result of a finished transaction in public fields set once by the constructor: number,
 * start and finish times as long values, certificate serial, signature with its algorithm and time
 * format, public key, client id and QR code.
 */
using Newtonsoft.Json;
using RestSharp.Serializers;

namespace Brarovo.Front.Api.FiskalyService.FiskalyUploader
{
    public class TransactionFinishedResult
    {
        public long Number;
        public long StartTime;
        public long FinishTime;
        public string CertificateSerial;
        public string Signature;
        public string SignatureAlgorithm;
        public string TimeFormat;
        public string PublicKey;
        public string ClientId;
        public string QrCode;

        /// <summary>
        /// Each argument is copied into the field of the same name without checks or conversion.
        /// </summary>
        public TransactionFinishedResult(long number, long startTime, long finishTime, string certificateSerial, string signature, string signatureAlgorithm, string timeFormat, string publicKey, string clientId, string qrCode)
        {
            Number = number;
            StartTime = startTime;
            FinishTime = finishTime;
            CertificateSerial = certificateSerial;
            Signature = signature;
            SignatureAlgorithm = signatureAlgorithm;
            TimeFormat = timeFormat;
            PublicKey = publicKey;
            ClientId = clientId;
            QrCode = qrCode;
        }
    }
}
