using System;
using System.Globalization;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using static Brarovo.Front.Api.FiskalyService.Transaction;

namespace Brarovo.Front.Api.FiskalyService.Fiskaly
{
    /// <summary>
    /// Interface to Fiskaly backend.
    /// </summary>
    public static class GetCommandsSetDSFinVK
    {
        /// <summary>
        /// Tokenized command url/command to withdraw all vat definitions.
        /// </summary>
        public static string ListVat => "vat_definitions";

        /// <summary>
        /// Tokenized command url/command to retrieve concrete vat definition
        /// </summary>
        public static string RetrieveVat(int vatDefinitionExportId) => $"vat_definitions/{vatDefinitionExportId}";

        /// <summary>
        /// Request to retrieve the current values of the metadata of the vat definition.
        /// </summary>
        public static string RetrieveVatMetadata(int vatDefinitionExportId) => $"vat_definitions/{vatDefinitionExportId}/metadata";

        /// <summary>
        /// Tokenized command url/command to withdraw all cashRegisters.
        /// </summary>
        public static string ListAllCashRegister => "cash_registers";

        /// <summary>
        /// Tokenized command url/command to retrieve concrete cash register data
        /// </summary>
        public static string RetrieveCashRegister(Guid clientId) => $"cash_registers/{clientId}";

        /// <summary>
        /// Request to retrieve all current cash point closings.
        /// <returns>PaginationResult- array of of cash point closings.</returns> 
        /// </summary>
        public static string ListAllCashPointClosings => "cash_point_closings";

        /// <summary>
        /// Request to retrieve the current representation of a cash point closing including all executions of finished packets with their starting date time and all shelf entries while cash point closing is not completed.
        /// </summary>
        public static string RetrieveCashPointClosings(Guid closingId) => $"cash_point_closings/{closingId}";

        /// <summary>
        /// Request to retrieve the current representation of a cash point closing including all executions of finished packets with their starting date time and all shelf entries while cash point closing is not completed.
        /// </summary>
        public static string RetrieveCashPointClosingsDetails(Guid closingId) => $"cash_point_closings/{closingId}/details";

        /// <summary>
        /// Get list of all exports 
        /// </summary>
        public static string ListAllExports => "exports";

        /// <summary>
        /// Request to retrieve the export as downloadable zip archive with only one file.
        /// </summary>
        public static string RetrieveExports(Guid exportId) => $"exports/{exportId}";
    }

    /// <summary>
    /// Class for output specific PUT requests for Kassensicherung api
    /// </summary>
    public static class PutCommandsSetDSFinVK
    {
        /// <summary>
        /// Request to create vat definition.
        /// </summary>
        /// <param name="vatDefinitionExportId">Unique id of the vat definition</param>
        /// <param name="percentage">VAT Percentage, will be rounded to 2 digits</param>
        /// <param name="description">optional, sets description.</param>
        /// <returns>url for PUT</returns>
        public static CommandPair CreateUpdateVatDefinition(int vatDefinitionExportId, decimal percentage, string description = "")
        {
            // Percentage uses banker's rounding. With two digits, 7.125 becomes 7.12 and 7.135
            // becomes 7.14.
            string descriptionJson = !string.IsNullOrEmpty(description) ? ",\"description\":\"" + description.Truncate(55) + "\"" : "";
            return new CommandPair($"vat_definitions/{vatDefinitionExportId}", $"{{\"percentage\":{decimal.Round(percentage, FiskalyService.DigitsAfterComma, MidpointRounding.ToEven).ToString(CultureInfo.InvariantCulture)}{descriptionJson}}}");
        }

        /// <summary>
        /// Request to update metadata for a particular vat definition
        /// </summary>
        public static CommandPair CreateUpdateVatDefinitionMetadata(int vatDefinitionExportId, string description = "")
        {
            // The description is sent as the whole request body, so the caller must pass JSON
            // text.
            return new CommandPair($"vat_definitions/{vatDefinitionExportId}/metadata", description);
        }

        /// <summary>
        /// Request to create cash register.
        /// </summary>
        public static CommandPair CreateUpdateCashRegister(
            Guid clientId,
            string cashRegisterType,
            Guid? tssId,
            Guid? masterClientId)
        {
            // The type is matched case-insensitively against the enum names. MASTER adds tss_id,
            // SLAVE_WITHOUT_TSS adds master_client_id, SLAVE_WITH_TSS adds both, and any other
            // type adds neither. A null Guid prints as an empty string.
            return new CommandPair($"cash_registers/{clientId}",
                @"{
    ""cash_register_type"": {
        ""type"":""" + cashRegisterType + @"""
" +
                (cashRegisterType.Equals(EnumCashRegisterTypes.MASTER.ToString(), StringComparison.InvariantCultureIgnoreCase)
                    ? $",\r\n        \"tss_id\": \"{tssId}\""
                    : (cashRegisterType.Equals(EnumCashRegisterTypes.SLAVE_WITHOUT_TSS.ToString(),
                        StringComparison.InvariantCultureIgnoreCase)
                        ? $",\r\n        \"master_client_id\": \"{masterClientId}\""
                        : (cashRegisterType.Equals(EnumCashRegisterTypes.SLAVE_WITH_TSS.ToString(),
                            StringComparison.InvariantCultureIgnoreCase)
                            ? $",\r\n        \"tss_id\": \"{tssId}\"," +
                              $"\r\n        \"master_client_id\": \"{masterClientId}\"" : ""))) +
                @"
    },
    ""brand"":""braratro v." + PluginContext.Integration.GetApplicationVersion() + @""",
    ""model"":""Brarovo.Front.Api.FiskalyService v." + VersionInformation.Version + @""",
    ""software"":{
    ""brand"":""" + Name.CashRegisterName + @""",
    ""version"": """ + VersionInformation.Version + @"""
},
    ""base_currency_code"": ""EUR"",
""sign_api_version"": 2
}");
        }

        /// <summary>
        /// Submission of a cash point closing to supply all report and statistics numbers.
        /// </summary>
        public static CommandPair InsertCashPointClosings(Guid closingId, DCashPointClosingsRequest dCashPointClosings)
        {
            // PluginHelpers.JsonIgnore is global. It is false only for this serialization and then
            // set to true, whatever its previous value was.
            PluginHelpers.JsonIgnore = false;
            string serializedCashPointClosingsRequest =
                Newtonsoft.Json.JsonConvert.SerializeObject(dCashPointClosings);
            PluginHelpers.JsonIgnore = true;
            return new CommandPair($"cash_point_closings/{closingId}", serializedCashPointClosingsRequest);
        }

        /// <summary>
        /// Triggers a new export of packets. Multiple exports can be triggered for the same client and point of time if needed. All clients have the right to create exports.
        /// The first client has additional permission to create and also delete all exports in a tss.
        /// Exports that are not downloaded within 120 hours are automatically deleted.
        /// Maximal 50 packets per export - maybe several exports are needed.
        /// </summary>
        public static CommandPair TriggerAnExport(Guid guid, ExportsRequest exportsRequest)
        {
            // Serialized with Newtonsoft defaults; no JsonIgnore switch is made here.
            return new CommandPair($"exports/{guid}", Newtonsoft.Json.JsonConvert.SerializeObject(exportsRequest));
        }
    }
}
