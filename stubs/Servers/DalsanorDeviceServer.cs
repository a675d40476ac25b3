// Stand-in for the fiscal device that part 001 (Dalsanor) drives: JSON POSTs to the device's base URL, one command per
// request chosen by requestData.checkData.check_type (1 sale, 100 money back, 7 deposit, 8 withdraw, 10 rollback,
// 12 X report, 13 close shift, 14 shift status). It keeps its own shift (number, opening time; a Z report closes it and
// the next document opens the next shift), numbers the documents within the shift, gives each fiscal document a long and a short fiscal
// id computed from what it was sent, keeps the cash in the drawer and the shift's totals, and rolls back or refunds
// only sales it issued itself, once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public class DalsanorDeviceServer : StandInServer
    {
        private sealed class FiscalDocument
        {
            public int Type;
            public decimal Sum;
            public decimal CashSum;
            public bool Reversed;
        }

        private readonly Dictionary<string, FiscalDocument> documents = new Dictionary<string, FiscalDocument>();
        private int shiftNumber = 1;
        private DateTime shiftOpened = DateTime.Now;
        private bool shiftOpen = true;
        private int documentNumber;
        private decimal cash;
        private decimal salesTotal;
        private decimal returnsTotal;

        public DalsanorDeviceServer() : this(18989) { }

        public DalsanorDeviceServer(int port) : base(port) { }

        protected override void Handle(HttpListenerContext context, string body)
        {
            var request = JObject.Parse(body)["requestData"];
            var data = request?["tokenData"]?["parameters"]?["data"];
            var checkType = (int?)request?["checkData"]?["check_type"];
            JObject answer;
            switch (checkType)
            {
                case 14:
                    answer = ShiftStatus();
                    break;
                case 1:
                case 7:
                case 8:
                    var cashSum = (decimal?)data?["cashSum"] ?? 0;
                    answer = Fiscal(checkType.Value, (decimal?)data?["sum"] ?? cashSum, checkType == 8 ? -cashSum : cashSum, body);
                    break;
                case 100:
                    answer = Reverse(checkType.Value, (string)data?["parentDocument"], (decimal?)data?["sum"], (decimal?)data?["cashSum"], body);
                    break;
                case 10:
                    answer = Reverse(checkType.Value, (string)request["fiscalId"], null, null, body);
                    break;
                case 12:
                    answer = Report($"X report: shift {shiftNumber}");
                    break;
                case 13:
                    answer = Report($"Z report: shift {shiftNumber} closed");
                    shiftOpen = false;
                    break;
                default:
                    answer = Answer(400, $"Unknown check_type {checkType}");
                    break;
            }
            Reply(context, 200, "application/json", answer.ToString(Newtonsoft.Json.Formatting.None));
        }

        private static JObject Answer(int code, string message) => new JObject { ["code"] = code, ["message"] = message };

        private JObject ShiftStatus()
        {
            if (!shiftOpen)
                return new JObject { ["code"] = 0, ["message"] = $"Shift {shiftNumber} is closed", ["shiftStatus"] = false };
            if (DateTime.Now - shiftOpened > TimeSpan.FromHours(24))
                return Answer(504, $"Shift {shiftNumber} open since {shiftOpened:s}");
            var answer = Answer(0, $"Shift {shiftNumber} is open since {shiftOpened:s}");
            answer["shift_document_number"] = shiftNumber;
            answer["shiftStatus"] = true;
            return answer;
        }

        /// <summary>A report (X or Z): numbered within the shift, no fiscal id.</summary>
        private JObject Report(string title)
        {
            OpenShiftIfClosed();
            documentNumber++;
            var answer = Answer(0, $"{title}; documents {documentNumber}, sales {salesTotal}, returns {returnsTotal}, cash {cash}");
            answer["document_number"] = documentNumber;
            answer["shift_document_number"] = shiftNumber;
            return answer;
        }

        /// <summary>A fiscal document: numbered within the shift, with fiscal ids from its shift, number and content.</summary>
        private JObject Fiscal(int type, decimal sum, decimal cashChange, string body)
        {
            OpenShiftIfClosed();
            cash += cashChange;
            if (type == 1)
                salesTotal += sum;
            documentNumber++;
            string longId;
            using (var sha = SHA1.Create())
                longId = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes($"{shiftNumber}/{documentNumber}/{body}")).Select(b => b.ToString("X2")));
            documents[longId] = new FiscalDocument { Type = type, Sum = sum, CashSum = cashChange };
            var answer = Answer(0, $"Document {documentNumber} of shift {shiftNumber}: {sum}");
            answer["document_number"] = documentNumber;
            answer["shift_document_number"] = shiftNumber;
            answer["long_id"] = longId;
            answer["short_id"] = $"{shiftNumber:D4}-{documentNumber:D4}-{longId.Substring(0, 6)}";
            return answer;
        }

        /// <summary>After a Z report the next document opens the next shift.</summary>
        private void OpenShiftIfClosed()
        {
            if (shiftOpen)
                return;
            shiftOpen = true;
            shiftNumber++;
            shiftOpened = DateTime.Now;
            documentNumber = 0;
            salesTotal = 0;
            returnsTotal = 0;
        }

        /// <summary>A rollback (by fiscalId) or a money back (by parentDocument) of a sale this device issued.</summary>
        private JObject Reverse(int type, string parentId, decimal? sum, decimal? cashSum, string body)
        {
            if (parentId == null || !documents.TryGetValue(parentId, out var parent) || parent.Type != 1)
                return Answer(404, $"Sale document '{parentId}' not found");
            if (parent.Reversed)
                return Answer(409, $"Sale document '{parentId}' is already rolled back or refunded");
            parent.Reversed = true;
            var reversedSum = sum ?? parent.Sum;
            returnsTotal += reversedSum;
            return Fiscal(type, reversedSum, -(cashSum ?? parent.CashSum), body);
        }
    }
}
