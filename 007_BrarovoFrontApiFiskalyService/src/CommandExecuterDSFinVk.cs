/*
 * Drives the cash register, export and cash point closing calls of the fiscal service over a
 * FiskalyHttpClient. Each call builds its URL and payload through GetCommandsSetDSFinVK or
 * PutCommandsSetDSFinVK and decodes the reply body as UTF-8. The body is logged in debug mode and
 * passed through GetResponse, which throws DeviceException for an out-of-range status in the body
 * before deserializing. InitCashRegiser reconciles the stored register with the configuration.
 * Closings the service accepts are queued in the shared PluginHelpers.DBQueue with state UNKNOWN.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.FiskalyService.Fiskaly;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using Brarovo.Front.Api.FiskalyService.RestClientV2;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DCashPointClosingsRequest = Brarovo.Front.Api.FiskalyService.ShiftControl.DCashPointClosingsRequest;
using EnumCashPointClosingState = Brarovo.Front.Api.FiskalyService.ShiftControl.EnumCashPointClosingState;
using DCashPointClosingResponse = Brarovo.Front.Api.FiskalyService.ShiftControl.DCashPointClosingResponse;
using TransactionDataLine = Brarovo.Front.Api.FiskalyService.ShiftControl.TransactionDataLine;
using Brarovo.Front.Api.FiskalyService.ShiftControl;

namespace Brarovo.Front.Api.FiskalyService
{
    class CommandExecuterDSFinVk
	{
		readonly FiskalyHttpClient client;
		readonly FiskalyServiceConfig config;
		readonly bool debugMode;

		public CommandExecuterDSFinVk(FiskalyHttpClient client, FiskalyServiceConfig _config, bool debugMode = false)
		{
			this.client = client;
			this.debugMode = debugMode;
			// Debug mode is copied into the static PluginHelpers.DebugMode, so the most recently
			// constructed executer sets it for every Debug(string) call in the process.
			PluginHelpers.DebugMode = debugMode;

			config = _config;
		}

		public HealthStatus HealthCheck()
		{
			PluginHelpers.Debug(PluginContext.Log, "HealthCheck");
			return client.HealthCheck();
		}
		/// <summary>
		/// Returns true on every path that does not throw. A 404 on retrieval triggers creation,
		/// and any mismatch found below triggers a create-or-update PUT.
		/// </summary>
		public bool InitCashRegiser()
        {
			PluginContext.Log.Info($"InitCashRegiser() RetrieveCashRegister {config.TssId}, {config.ClientId}");
			PluginHelpers.Debug(PluginContext.Log, $"RetrieveClient");
			 CashRegisterResponse messageObject = new CashRegisterResponse();
			var url = GetCommandsSetDSFinVK.RetrieveCashRegister(config.ClientId);
			try
			{
				var response = client.Request("GET", url);

				var content = System.Text.Encoding.UTF8.GetString(response.Body);
				PluginHelpers.Debug(PluginContext.Log, $"RetrieveCashRegister content: {content}");

				messageObject = GetResponse<CashRegisterResponse>(content);
			}
			catch (FiskalyError e)
            {
				if (e is FiskalyHttpError httpErr && httpErr.StatusCode == 404)
                {

						CreateCashRegisterDSFinVK();
					
				}
			}

			// The register counts as current only when all of these hold: sign API version 2, a
			// matching type ignoring case, matching client and master client ids, a brand built
			// from the application version, EUR as base currency, and a model built from this
			// plugin's version. For example, after an application update the brand no longer
			// matches and the register is rewritten.
			if (!(messageObject.SignApiVersion == 2 &&
				config.CashRegisterType.Equals(messageObject.CashRegisterType, StringComparison.InvariantCultureIgnoreCase) &&
				config.ClientId.Equals(messageObject.ClientId) &&
				config.MasterClientId.Equals(messageObject.MasterClientId) &&
				$"braratro v.{PluginContext.Integration.GetApplicationVersion()}".Equals(messageObject.Brand, StringComparison.InvariantCultureIgnoreCase) &&
				"EUR".Equals(messageObject.BaseCurrencyCode, StringComparison.InvariantCultureIgnoreCase) &&
				$"Brarovo.Front.Api.FiskalyService v.{VersionInformation.Version}".Equals(messageObject.Model, StringComparison.InvariantCultureIgnoreCase)))
			{
				// The log text pairs each expected value with the received one, as expected =
				// actual; the sign API version is not listed.
				var content = $"{config.CashRegisterType} = {messageObject.CashRegisterType}" +
					$"\r\n{config.ClientId} = {messageObject.ClientId}" +
					$"\r\n{config.MasterClientId} = {messageObject.MasterClientId}" +
					$"\r\nbraratro v.{PluginContext.Integration.GetApplicationVersion()} = {messageObject.Brand}" +
					$"\r\nEUR = {messageObject.BaseCurrencyCode}" +
					$"\r\nBrarovo.Front.Api.FiskalyService v.{VersionInformation.Version} = {messageObject.Model}\r\n";
				PluginHelpers.Debug(PluginContext.Log, content);


					CreateCashRegisterDSFinVK();

			}

            return true;
        }

		/// <summary>
		/// The reply goes through GetResponse only for its status check, which throws
		/// DeviceException on failure; the parsed object is discarded.
		/// </summary>
		private void CreateCashRegisterDSFinVK()
        {
			//Create Cash Register
			var cmd = PutCommandsSetDSFinVK.CreateUpdateCashRegister(config.ClientId, config.CashRegisterType, config.TssId, config.MasterClientId);
			PluginHelpers.Debug(PluginContext.Log, $"CashRegister is different. Changing data content: {cmd.Payload}");
			var respons = client.PutRequest(cmd.Url, cmd.Payload);
			var content = System.Text.Encoding.UTF8.GetString(respons.Body);
			PluginHelpers.Debug(PluginContext.Log, $"CashRegister request content: {content}");
			GetResponse<CashRegisterResponse>(content);
		}
		/// <summary>
		/// The reply is only logged; a failure is logged with the export id and rethrown unchanged.
		/// </summary>
		public void SendExportsRequest(Guid exportsId, ExportsRequest reqExp)
        {
			var cmd = PutCommandsSetDSFinVK.TriggerAnExport(exportsId, reqExp);
			PluginHelpers.Debug(PluginContext.Log, $"SendExportsRequest {cmd.Url} : {cmd.Payload}");
			try
			{
				var response = client.PutRequest(cmd.Url, cmd.Payload);
				var content = System.Text.Encoding.UTF8.GetString(response.Body);
				PluginHelpers.Debug(PluginContext.Log, $"SendExportsRequest response content: {content}");
				
			}
			catch (Exception e)
            {
				PluginContext.Log.Error($"SendExportsRequest {exportsId} failed: {e.Message}");
				throw;
            }
		}

		/// <summary>
		/// GetResponse can throw DeviceException here too, and SendCashPointClosingRequest calls
		/// this method from its catch block.
		/// </summary>
		public DCashPointClosingResponse GetCashPointClosingState(Guid closingId)
		{
			var resp = client.GetRequest(GetCommandsSetDSFinVK.RetrieveCashPointClosings(closingId));

			var content = System.Text.Encoding.UTF8.GetString(resp.Body);

			PluginHelpers.Debug(PluginContext.Log, $"GetCashPointClosingState request content:\n{content}");

			return GetResponse<ShiftControl.DCashPointClosingResponse>(content);
		}

		/// <summary>
		/// Returns true or throws DeviceException; it never returns false. Before sending, it edits
		/// the caller's request in place.
		/// </summary>
		public bool SendCashPointClosingRequest(Guid closingId, DCashPointClosingsRequest dCashPointClosings)
		{
			(from Transactions in dCashPointClosings.Transactions
			select Transactions.Data into a
				where a.Lines.Any()
				select a.Lines).ToList<List<TransactionDataLine>>().ForEach(delegate (List<TransactionDataLine> s1)
				{
					s1.ForEach(delegate (TransactionDataLine s2)
					{
						// Every line item with a null or empty Number, in transactions that have
						// lines, gets the fixed value below.
						if (string.IsNullOrEmpty(s2.Item.Number))
						{
							s2.Item.Number = "1978";
						}
					});
				});
			var cmd = PutCommandsSetDSFinVK.InsertCashPointClosings(closingId, dCashPointClosings);
			PluginHelpers.Debug(PluginContext.Log, $"CashPointClosing {cmd.Url} : {cmd.Payload}");

			string content;
			try
			{
				var resp = client.PutRequest(cmd.Url, cmd.Payload);
				content = System.Text.Encoding.UTF8.GetString(resp.Body);
				
			}
			catch
			{

				// When the PUT fails for any reason, the stored closing is read back and
				// re-serialized, so the error check below runs on the service's recorded state. If
				// this read fails too, its exception propagates.
				content = JsonConvert.SerializeObject(GetCashPointClosingState(closingId));
			}
			PluginHelpers.Debug(PluginContext.Log, $"CashPointClosing response content: {content}");
            

			DCashPointClosingResponse messageObject = GetResponse<DCashPointClosingResponse>(content);

			if (messageObject.Error == null)
			{
				PluginContext.Log.Info($"Message {closingId} to CashPointClosings has been send successful. Last state: {messageObject.State}");
				// Only closings without an error reach the queue, entered with state UNKNOWN.
				PluginHelpers.DBQueue.AddInQueue(closingId, dCashPointClosings, EnumCashPointClosingState.UNKNOWN);
            }
			else
			{
				// A parse failure leaves errCode at 0 instead of throwing.
				int.TryParse(messageObject.Error.Code, out int errCode);
				PluginContext.Log.Error($"Message {closingId}. Error code: {errCode}. {messageObject.Error.Message}");
				throw new DeviceException(errCode, messageObject.Error.Message);
			}
            return true;
		}
		/// <summary>
		/// Throws DeviceException when the reply carries a status code outside 200–299; a status of
		/// 0 counts as no status. Other failures to read the status are only logged, and the body
		/// is then deserialized into T.
		/// </summary>
		T GetResponse<T>(string message)
			where T : class
		{

			PluginHelpers.Debug(PluginContext.Log, "GetResponse parsing message");
			try
			{
				// A body without a status field reads as StatusCode 0 and skips the range check;
				// for example, 404 throws, while 201 passes.
				var errRes = JsonConvert.DeserializeObject<Transaction.ErrorResult>(message);
				if (errRes.StatusCode != 0)
				{
					if (errRes.StatusCode < 200 || errRes.StatusCode > 299)
					{
						PluginContext.Log.ErrorFormat($"Message: {errRes.Message}, StatusCode: {errRes.StatusCode}, Error: {errRes.Error}, res: {errRes}");
						throw new DeviceException(errRes.StatusCode, errRes.Message);
					}
				}
			}
			catch (DeviceException)
			{
				throw;
			}
			catch
			{
				var err = JsonConvert.DeserializeObject<ErrorResponseCashPointClosingState>(message);

				PluginContext.Log.ErrorFormat($"Message: {err.Error.Message}, StatusCode: {err.Error.Code},  res: {err}");
			}

			// This line is also reached after a logged parse failure, so the body is still
			// deserialized into T.
			var response = JsonConvert.DeserializeObject<T>(message);

			return response;
		}

	}
}
