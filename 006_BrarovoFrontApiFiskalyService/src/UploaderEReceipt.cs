/*
 * Front-facing wrapper for e-receipts: it logs each call and hands it to a CommandExecuterEReciept
 * built from the same settings. InitEReciept discards the executer's success flag, and
 * CreateEReceipt lets its exceptions propagate.
 */
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.FiskalyService.Dto;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;

namespace Brarovo.Front.Api.FiskalyService
{
    internal class UploaderEReceipt
    {
        private readonly Uploader receiptUploader;
        private readonly CommandExecuterEReciept executer;
        private readonly FiskalySettings config;

        public UploaderEReceipt(FiskalySettings _config)
        {
            // The executer creates its own Fiskaly HTTP client from these settings, so each
            // UploaderEReceipt has a separate client.
            executer = new CommandExecuterEReciept(_config);
            config = _config;
        }

        public void InitEReciept()
        {
            PluginContext.Log.Info($"UploaderEReciept.InitEReciept :: execute");
            executer.InitEReciept();
        }

        public void CreateEReceipt(ERequest request)
        {
            PluginContext.Log.Info($"UploaderEReciept.InitEReciept :: execute");
            executer.CreateEReciept(request);
        }
    }
}
