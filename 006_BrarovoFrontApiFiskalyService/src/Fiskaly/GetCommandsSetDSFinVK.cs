using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.FiskalyService.Fiskaly
{
    /// <summary>
    /// Relative paths for read calls to the DSFinV-K side of the service: VAT definitions, cash
    /// registers, cash point closings and exports. Registers are addressed by the client id of the
    /// signing client. Closings and exports are addressed by the Guid chosen when they were created
    /// through PutCommandsSetDSFinVK, so that id must be kept to read them back. VAT definitions
    /// are keyed by their numeric export id, not by a Guid.
    /// </summary>
    public static class GetCommandsSetDSFinVK
    {
        // GET vat_definitions
        /// <summary>
        /// List all vat definitions belonging to the organization.
        /// </summary>
        public static string ListVat => "vat_definitions";

        // GET vat_definitions/{vat_definition_export_id}
        /// <summary>
        /// Retrieve a specific vat definition.
        /// </summary>
        /// <param name="vatDefinitionExportId">Ein numerischer Wert, der anzeigt, welchem DSFinVK-Feld der Umsatzsteuerdefinition zugeordnet ist.</param>
        public static string RetrieveVat(int vatDefinitionExportId) => $"vat_definitions/{vatDefinitionExportId}";

        // GET vat_definitions/{vat_definition_export_id}/metadata
        /// <summary>
        /// fiskaly stores a basic metadata containing its revision number for every vat definition - 
        /// unique combination of vat definition export ID and vat rate. 
        /// This record is used internally to ensure all parties interacting with that vat definition get concurrent updates. 
        /// If an interaction tries to update an outdated version of the vat definition, it results in a 409. 
        /// The metadata_revision number must be fetched from this endpoint and provided in the update call to the vat definition.
        /// </summary>
        /// <param name="vatDefinitionExportId">Ein numerischer Wert, der anzeigt, welchem DSFinVK-Feld der Umsatzsteuerdefinition zugeordnet ist.</param>
        public static string RetrieveVatMetadata(int vatDefinitionExportId) => $"vat_definitions/{vatDefinitionExportId}/metadata";

        // GET cash_registers
        /// <summary>
        /// Alle Kassen auflisten, die unter Ihrem Konto aus der Kassenverwaltung bekannt ist
        /// </summary>
        public static string ListAllCashRegister => "cash_registers";

        // GET cash_registers/{client_id}
        /// <summary>
        /// Nach einer bestimmten Kasse anhand su suchen
        /// </summary>
        /// <param name="clientId"></param>
        public static string RetrieveCashRegister(Guid clientId) => $"cash_registers/{clientId}";

        // GET cash_point_closings
        /// <summary>
        /// Alle Kassenabschlüsse auflisten
        /// </summary>
        public static string ListAllCashPointClosings => "cash_point_closings";

        // GET cash_point_closings
        /// <param name="closingId"></param>
        public static string RetrieveCashPointClosings(Guid closingId) => $"cash_point_closings/{closingId}";

        // GET cash_point_closings
        /// <param name="closingId"></param>
        public static string RetrieveCashPointClosingsDetails(Guid closingId) => $"cash_point_closings/{closingId}/details";

        // GET exports
        /// <summary>
        /// Alle Exporte auflisten, die unter Ihrem Konto aus der Kassenverwaltung bekannt ist
        /// </summary>
        public static string ListAllExports => "exports";

        // GET exports
        /// <summary>
        /// Nach einem bestimmten Export anhand der Id suchen
        /// </summary>
        /// <param name="exportId"></param>
        public static string RetrieveExports(Guid exportId) => $"exports/{exportId}";
    }
}
