using System;
using Newtonsoft.Json;
using Brarovo.Front.Api.FiskalyService.FiskalyUploader;
using Brarovo.Front.Api.FiskalyService.ShiftControl;

namespace Brarovo.Front.Api.FiskalyService.Fiskaly
{
    /// <summary>
    /// Relative paths and JSON bodies for PUT calls on the DSFinV-K side. Percentages are rounded
    /// to FiskalyService.DigitsAfterComma places with banker's rounding; at two places, 7.125
    /// becomes 7.12 and 7.135 becomes 7.14. For a cash register, the type decides which ids go in
    /// the body, compared case-insensitively. MASTER sends tss_id, SLAVE_WITHOUT_TSS sends
    /// master_client_id, SLAVE_WITH_TSS sends both, and any other type sends neither.
    /// sign_api_version 2 matches the value used in export requests.
    /// </summary>
    public static class PutCommandsSetDSFinVK
    {
        /// <summary>
        /// Create or Update a new VAT definition.
        /// </summary>
        /// <param name="vatDefinitionExportId"></param>
        /// <param name="percentage"></param>
        /// <param name="description"></param>
        public static CommandPair CreateUpdateVatDefinition(int vatDefinitionExportId, decimal percentage, string description = "")
            => new CommandPair($"vat_definitions/{vatDefinitionExportId}", $"{{\"percentage\":{decimal.Round(percentage,FiskalyService.DigitsAfterComma,MidpointRounding.ToEven).ToString(System.Globalization.CultureInfo.InvariantCulture)}{(!string.IsNullOrEmpty(description) ? ",\"description\":" + JsonConvert.SerializeObject(description.Truncate(55)) : "")}}}");

        /// <summary>
        /// Update the Metadata of vat_definition, only allow a single instance
        /// </summary>
        /// <param name="vatDefinitionExportId"></param>
        /// <param name="description"></param>
        public static CommandPair CreateUpdateVatDefinitionMetadata(int vatDefinitionExportId, string description = "")
            => new CommandPair($"vat_definitions/{vatDefinitionExportId}/metadata", description);

        /// <summary>
        /// Create P oder Update a new Cash Register.
        /// </summary>
        /// <param name="clientId">client identification =>clientid</param>
        /// <param name="cashRegisterType">Must be 'MASTER', 'SLAVE_WITH_TSS' or 'SLAVE_WITHOUT_TSS'</param>
        public static CommandPair CreateUpdateCashRegister(Guid clientId, string cashRegisterType, Guid? tssId, Guid? masterClientId) 
            => new CommandPair($"cash_registers/{clientId}",
                "{\r\n    \"cash_register_type\": {\r\n        \"type\":\"" + cashRegisterType + "\"\r\n" +
 (cashRegisterType.Equals(EnumCashRegisterTypes.MASTER.ToString(), StringComparison.InvariantCultureIgnoreCase)
                        ? $",\r\n        \"tss_id\": \"{tssId}\""
                        : cashRegisterType.Equals(EnumCashRegisterTypes.SLAVE_WITHOUT_TSS.ToString(), StringComparison.InvariantCultureIgnoreCase)
                            ? $",\r\n        \"master_client_id\": \"{masterClientId}\""
                            : cashRegisterType.Equals(EnumCashRegisterTypes.SLAVE_WITH_TSS.ToString(), StringComparison.InvariantCultureIgnoreCase)
                                ? $",\r\n        \"tss_id\": \"{tssId}\",\r\n        \"master_client_id\": \"{masterClientId}\""
                                : "") +
"\r\n    },\r\n    \"brand\":\"braratro v." + PluginContext.Integration.GetApplicationVersion() +
"\",\r\n    \"model\":\"Brarovo.Front.Api.FiskalyService v." + VersionInformation.Version +
"\",\r\n    \"software\":{\r\n    \"brand\":\"Fiskaly Service (V2Sign)\",\r\n    \"version\": \"" + VersionInformation.Version +
"\"\r\n},\r\n    \"base_currency_code\": \"EUR\",\r\n\"sign_api_version\": 2\r\n}"
        );

        /// <summary>
        /// Insert a new cash point closing.
        /// </summary>
        /// <param name="closingId"></param>
        /// <param name="dCashPointClosings"></param>
        public static CommandPair InsertCashPointClosings(Guid closingId, DCashPointClosingsRequest dCashPointClosings)
        {
            // JsonIgnore is a shared static switch. It is turned off only around this
            // serialization and set back to true, so other serializations run with it on.
            PluginHelpers.JsonIgnore = false;
            string payload = JsonConvert.SerializeObject(dCashPointClosings);
            PluginHelpers.JsonIgnore = true;
            return new CommandPair($"cash_point_closings/{closingId}", payload);
        }

        /// <summary>
        /// Trigger a new export request for the client specified in the payload.The exportClientId property of the response payload
        /// equals the property that should be set on transactions or cash point closings
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="exportsRequest"></param>
        public static CommandPair TriggerAnExport(Guid guid, ExportsRequest exportsRequest)
        {

            // guid becomes the export id in the path. UploaderDSFinVK passes the same id on to
            // ExportKassensich.
            return new CommandPair($"exports/{guid}", JsonConvert.SerializeObject(exportsRequest));
        }
    }
}
