// Stand-in for the loyalty points SOAP service (contract urn:cftlpc_points, SOAP 1.1 RPC/literal) that part 004
// (MidaLin) calls, written for this project. It keeps card balances and transactions from what it is sent:
// authPoints earns points for a purchase (1 point per whole unit) or spends them (redemption, refused with 51 above
// the balance), batchLoad books a list of such transactions, refund takes back the points of an earlier transaction,
// reverse undoes a transaction, echo answers its text. A transaction id seen before is answered with 996; an unknown
// one with 25. Answers mirror the form WCF clients send: <opResponse xmlns="urn:cftlpc_points"><part> with
// unqualified children.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml.Linq;

namespace StandInServers
{
    public class LoyaltyPointsServer : StandInServer
    {
        private sealed class Transaction
        {
            public string Card;
            public decimal Points;
            public bool Undone;
        }

        private readonly Dictionary<string, decimal> balances = new Dictionary<string, decimal>();
        private readonly Dictionary<string, Transaction> transactions = new Dictionary<string, Transaction>();

        public LoyaltyPointsServer() : base(18082) { }

        public decimal Balance(string card) => balances.TryGetValue(card, out var balance) ? balance : 0m;

        protected override void Handle(HttpListenerContext context, string body)
        {
            var operation = XDocument.Parse(body).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
            var part = operation.Elements().First();
            string answer;
            switch (operation.Name.LocalName)
            {
                case "authPoints":
                    answer = Response(Authorize(part, out var message), message);
                    break;
                case "batchLoad":
                    answer = Status(BatchLoad(part));
                    break;
                case "refund":
                    answer = Response(Refund(part, out message), message);
                    break;
                case "reverse":
                    answer = Status(Reverse(Value(part, "transactionId")));
                    break;
                case "echo":
                    answer = $"<response>{SecurityElement.Escape(part.Value)}</response>";
                    break;
                default:
                    Reply(context, 500, "text/xml", Fault("Client", "Unknown operation " + operation.Name.LocalName));
                    return;
            }
            Reply(context, 200, "text/xml",
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                $"<{operation.Name.LocalName}Response xmlns=\"urn:cftlpc_points\">{answer}</{operation.Name.LocalName}Response>" +
                "</s:Body></s:Envelope>");
        }

        private (int, string) Authorize(XElement request, out string message)
        {
            message = "";
            var id = Value(request, "transactionId");
            var card = Value(request, "pan");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(card))
                return (12, "Transaction id and card are required");
            if (transactions.ContainsKey(id))
                return (996, "Transaction already processed");
            var redemption = Number(request, "redemption");
            var balance = Balance(card);
            if (redemption > balance)
                return (51, $"Not enough points: balance {balance:0.##}, asked {redemption:0.##}");
            var points = redemption > 0 ? -redemption : Math.Floor(Number(request, "amount"));
            transactions[id] = new Transaction { Card = card, Points = points };
            balances[card] = balance + points;
            message = $"{Value(request, "surname")} {Value(request, "name")}".Trim() + $" card {Mask(card)}\n" +
                      (points < 0 ? $"Paid with points: {-points:0.##}" : $"Points earned: {points:0.##}") + $"\nBalance: {balances[card]:0.##}";
            return (0, "Approved");
        }

        private (int, string) BatchLoad(XElement request)
        {
            var refused = request.Elements().Where(e => e.Name.LocalName == "transaction")
                .Select(t => (transactionId: Value(t, "transactionId"), status: Authorize(t, out _)))
                .Where(r => r.status.Item1 != 0 && r.status.Item1 != 996).ToList();
            return refused.Count == 0
                ? (0, "Batch accepted")
                : (refused[0].status.Item1, string.Join("; ", refused.Select(r => $"{r.transactionId}: {r.status.Item2}")));
        }

        private (int, string) Refund(XElement request, out string message)
        {
            message = "";
            if (!transactions.TryGetValue(Value(request, "origTransactionId"), out var original))
                return (25, "Original transaction not found");
            if (original.Undone)
                return (996, "Transaction already refunded");
            Undo(original);
            message = $"Card {Mask(original.Card)}\nPoints {(original.Points > 0 ? "taken back" : "returned")}: {Math.Abs(original.Points):0.##}\nBalance: {balances[original.Card]:0.##}";
            return (0, "Refunded");
        }

        private (int, string) Reverse(string transactionId)
        {
            if (transactionId == null || !transactions.TryGetValue(transactionId, out var transaction))
                return (25, "Transaction not found");
            if (transaction.Undone)
                return (996, "Transaction already reversed");
            Undo(transaction);
            return (0, "Reversed");
        }

        private void Undo(Transaction transaction)
        {
            balances[transaction.Card] = Balance(transaction.Card) - transaction.Points;
            transaction.Undone = true;
        }

        private static string Value(XElement parent, string name) => parent.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;

        private static decimal Number(XElement parent, string name) =>
            decimal.TryParse(Value(parent, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? number : 0m;

        private static string Mask(string card) => card.Length <= 4 ? card : new string('*', card.Length - 4) + card.Substring(card.Length - 4);

        private static string StatusXml((int code, string description) status) =>
            $"<code xmlns=\"\">{status.code}</code><description xmlns=\"\">{SecurityElement.Escape(status.description)}</description>";

        private static string Status((int, string) status) => $"<status>{StatusXml(status)}</status>";

        private static string Response((int, string) status, string message) =>
            $"<response><status xmlns=\"\">{StatusXml(status)}</status><chequeMessage xmlns=\"\">{SecurityElement.Escape(message)}</chequeMessage></response>";

        private static string Fault(string code, string text) =>
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>" +
            $"<faultcode>s:{code}</faultcode><faultstring>{SecurityElement.Escape(text)}</faultstring></s:Fault></s:Body></s:Envelope>";
    }
}
