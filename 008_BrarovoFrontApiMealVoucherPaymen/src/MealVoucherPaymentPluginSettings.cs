/*
 * Configuration shape read by the plugin. The constructor creates empty lists so that
 * ClientCheque.Any() and Emitents are never null before values are loaded.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public class MealVoucherPaymentPluginConfig
    {
        public MealVoucherPaymentPluginConfig()
        {
            Emitents = new List<Emitent>();
            ClientCheque = new List<string>();
        }
        public string DiscountSystem { get; set; }
        public bool DebugMode { get; set; }
        public string ProductNumber { get; set; }
        public long MaxPaperVoucherInOrder { get; set; }
        /// <summary>
        /// Number of days added to today when computing a voucher's expiry.
        /// </summary>
        public long DateBeforeAt { get; set; }
        /// <summary>
        /// Slip template lines that may contain the {{LeftSum}}, {{DateBefore}} and {{QRCode}}
        /// placeholders.
        /// </summary>
        public List<string> ClientCheque { get; set; }
        public List<Emitent> Emitents { get; set; }
    }

    public class Emitent
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
