/*
 * Runs one call against the loyalty SOAP service and disposes the client afterwards. Settings give
 * the URL, certificate file and password. A client certificate is attached when a path is
 * configured; otherwise the binding's security mode is set to None. The caller's delegate makes
 * the actual request with the client. On success the client is closed; on any exception it is
 * aborted and the exception propagates.
 */
using System;
using System.ServiceModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Brarovo.Front.Api.MidaLin.GetService;
using Brarovo.Front.Api.MidaLin.Properties;

namespace Brarovo.Front.Api.MidaLin
{
    class CftMethods
    {
        public static TResult CallCft<TResult, TRequest>(Func<CFTLoyaltyPCPoints_SoapPortTypeClient, TRequest, TResult> func, TRequest request)
        {
            string serviceUrl = Settings.Default.ServiceURL;
            string certificatePath = Settings.Default.Certificate;
            string certificatePassword = Settings.Default.CertificatePassword;

            CFTLoyaltyPCPoints_SoapPortTypeClient client = null;
            var success = false;
            try
            {
                // The named binding configuration must exist in the application's config file, or
                // this constructor throws.
                var binding = new BasicHttpBinding("CFTLoyaltyPCPoints_SoapBinding");
                var endpointAddress = new EndpointAddress(serviceUrl);

                client = new CFTLoyaltyPCPoints_SoapPortTypeClient(binding, endpointAddress);

                if (client.ClientCredentials != null && !string.IsNullOrEmpty(certificatePath))
                {
                    // The configured certificate path is resolved under a GarraraCertificate
                    // folder beside the assembly, not the working directory.
                    var fullCertPath = Path.Combine(GetCurrentDirPath(), certificatePath);

                    client.ClientCredentials.ClientCertificate.Certificate = new X509Certificate2(fullCertPath, certificatePassword);
                }
                else
                {
                    binding.Security.Mode = BasicHttpSecurityMode.None;
                }

                var tResult = func(client, request);
                success = true;
                return tResult;
            }
            finally
            {
                // A WCF client whose call failed may be faulted and would throw on Close, so it is
                // aborted instead; client is null only if construction itself failed.
                if (success)
                {
                    client.Close();
                }
                else if (client != null)
                {
                    client.Abort();
                }
            }
        }

        public static string GetCurrentDirPath()
        {
            // CodeBase is a file URI, so its path is unescaped before being used as a directory.
            UriBuilder uri = new UriBuilder(Assembly.GetCallingAssembly().CodeBase);
            var path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)) + @"\GarraraCertificate";

            return path ?? throw new Exception("Failed to get current directory");
        }
    }
}
