/*
 * Maps short result and issuer codes from a payment terminal to display text. Two lookups return
 * strings from the plugin's localized resources, and one returns fixed issuer names. Each starts
 * from a fallback text and replaces it only on an exact, case-sensitive match. An unmatched or
 * null code therefore returns the fallback instead of throwing.
 */
using Brarovo.Front.Api.MealVoucherPaymentPlugin.Resources;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public static class HelpersToResultCodes
    {
        /// <summary>
        /// Reads two-character command result codes. A code such as "0" or "000" matches no case
        /// and keeps the unknown-code text.
        /// </summary>
        public static string GetDescriptionByResult(string code)
        {
            string Description = Language.UnknownErrorCode;

            switch (code)
            {
                case "00":
                    Description = Language.ComandoEseguitoCorrettamente;
                    break;
                // "01" and "05" fall through to the same description.
                case "01":
                case "05":
                    Description = Language.NonSignificativo;
                    break;
                case "02":
                    Description = Language.ComandoNonPrevisto;
                    break;
                case "03":
                    Description = Language.ComandoNonPermessoNelloStatoDelTerminale;
                    break;
                case "04":
                    Description = Language.ComandoInterrottoConLaPressioneDiAnnullo;
                    break;
                case "06":
                    Description = Language.ProblemiDiConnessioneAlGT;
                    break;
                case "07":
                    Description = Language.ProblemiDiComunicazioneConIlGTInTxORx;
                    break;
            }

            return Description;
        }

        /// <summary>
        /// Reads three-character host codes. Unlike the command lookup, any code that is not
        /// approval or issuer-unreachable counts as a refusal, so "051" or an empty string returns
        /// the refused text rather than an unknown one.
        /// </summary>
        public static string GetDescriptionByResultGT(string code)
        {
            string Description = Language.TransazioneRifiutata;

            switch (code)
            {
                case "000":
                    Description = Language.TransazioneApprovata;
                    break;
                // Three separate codes share the issuer-unreachable description.
                case "910":
                case "911":
                case "912":
                    Description = Language.IssuerNonRaggiungibile;
                    break;
            }

            return Description;
        }

        /// <summary>
        /// Each issuer is listed twice, as an eight-digit zero-padded number and as a letter code,
        /// and both forms give the same name. Unpadded or lowercase forms such as "1" or "tck"
        /// return "Unknown Emitent", as do "00000016" and "00000017", which have no case.
        /// </summary>
        public static string GetDescriptionByEmitent(string code)
        {
            string Description = "Unknown Emitent";

            switch (code)
            {
                case "00000001":
                case "TCK":
                    Description = "Ticket Restaurant";
                    break;
                case "00000002":
                case "BCH":
                    Description = "Buonchef";
                    break;
                case "00000003":
                case "QUI":
                    Description = "Qui Ticket";
                    break;
                case "00000004":
                case "SDX":
                    Description = "Sodexo Passlunch";
                    break;
                case "00000005":
                case "BLU":
                    Description = "Blu ticket";
                    break;
                case "00000006":
                case "PEL":
                    Description = "Pellegrini";
                    break;
                case "00000007":
                case "RMT":
                    Description = "Ristomat";
                    break;
                case "00000008":
                case "DAY":
                    Description = "Day";
                    break;
                case "00000009":
                case "CTM":
                    Description = "City Time";
                    break;
                case "00000010":
                case "BKT":
                    Description = "Break Time";
                    break;
                case "00000011":
                case "REP":
                    Description = "Repas";
                    break;
                case "00000012":
                case "SOG":
                    Description = "Sogart";
                    break;
                case "00000013":
                case "EPS":
                    Description = "EP";
                    break;
                case "00000014":
                case "MIG":
                    Description = "Migros";
                    break;
                case "00000015":
                case "LNT":
                    Description = "Lunch Time";
                    break;
                case "00000018":
                case "EUR":
                    Description = "EuroTicket Centro Italia";
                    break;
                case "00000019":
                case "RMTSDX":
                    Description = "Ristomat da fatturare a Sodexo";
                    break;
            }

            return Description;
        }
    }
}
