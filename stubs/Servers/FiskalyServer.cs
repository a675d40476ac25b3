// Stand-in for the cloud TSE signing API v2 (base /api/v2) and the DSFinV-K API v1 (base /api/v1) that part 006+007
// (FiskalyService) talks to. It keeps what it is sent: API tokens (POST auth with key and secret), TSSs (PUT creates one
// with an admin PUK; PATCH moves its state, INITIALIZED only with the admin logged in; PATCH admin sets the PIN from the
// PUK; admin auth/logout), clients (PUT with the admin logged in), transactions with their revisions (tx_revision must
// be the next one: an unknown transaction starts at 1, a gap is 405, an old revision 409, a finished or cancelled one
// 423), TSS exports, DSFinV-K cash registers, cash point closings (PENDING, then WORKING and COMPLETED as they are read;
// ERROR when the amounts do not add up) and exports. It takes transactions only while the TSS is INITIALIZED. Each
// signed revision gets the TSS's next signature counter and an HMAC-SHA256 signature, keyed by the TSS's own secret
// key, over the transaction data; "public_key" is the key's fingerprint. Errors are {status_code, error, message,
// code}. Tests can make it slow (Delay), or stop it and start another on what it kept.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public class FiskalyServer : StandInServer
    {
        private sealed class Tss
        {
            public string Id, State = "CREATED", Description, AdminPuk, AdminPin;
            public bool AdminLoggedIn;
            public byte[] Key;
            public long Created, SignatureCounter, TransactionCounter;
            public readonly Dictionary<string, JObject> Clients = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> Transactions = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> Exports = new Dictionary<string, JObject>();
            public string PublicKey => Convert.ToBase64String(SHA256.Create().ComputeHash(Key));
            public string SerialNumber => Hex(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(PublicKey)));
        }

        private sealed class HttpError : Exception
        {
            public readonly int Status;
            public readonly string Code;
            public HttpError(int status, string code, string message) : base(message) { Status = status; Code = code; }
        }

        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, Tss> tsss = new Dictionary<string, Tss>();
        private readonly Dictionary<string, JObject> cashRegisters = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> closings = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string> closingErrors = new Dictionary<string, string>();
        private readonly Dictionary<string, JObject> closingRequests = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> exports = new Dictionary<string, JObject>();
        private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        public FiskalyServer() : this(18083) { }

        public FiskalyServer(int port) : base(port) { }

        /// <summary>A server that carries on with what another one (stopped: unreachable meanwhile) kept.</summary>
        public FiskalyServer(int port, FiskalyServer before) : base(port)
        {
            (tokens, tsss, cashRegisters, closings, closingErrors, closingRequests, exports) =
                (before.tokens, before.tsss, before.cashRegisters, before.closings, before.closingErrors, before.closingRequests, before.exports);
        }

        /// <summary>How long every request but auth waits before it is answered (a slow network).</summary>
        public TimeSpan Delay { get; set; }

        public string TssState(string tssId) => tsss.TryGetValue(tssId, out var tss) ? tss.State : null;

        /// <summary>A transaction as the server keeps it (its latest revision), or null.</summary>
        public JObject Transaction(string tssId, string txId) =>
            tsss.TryGetValue(tssId, out var tss) && tss.Transactions.TryGetValue(txId, out var tx) ? tx : null;

        public IReadOnlyList<JObject> Transactions(string tssId) =>
            tsss.TryGetValue(tssId, out var tss) ? tss.Transactions.Values.ToList() : new List<JObject>();

        public JObject CashRegister(string clientId) => cashRegisters.TryGetValue(clientId, out var register) ? register : null;

        public IReadOnlyList<JObject> Closings => closings.Values.ToList();

        /// <summary>The cash point closing as it was sent.</summary>
        public JObject ClosingRequest(string closingId) => closingRequests.TryGetValue(closingId, out var request) ? request : null;

        public IReadOnlyList<JObject> DsfinvkExports => exports.Values.ToList();

        public IReadOnlyList<JObject> TssExports(string tssId) =>
            tsss.TryGetValue(tssId, out var tss) ? tss.Exports.Values.ToList() : new List<JObject>();

        protected override void Handle(HttpListenerContext context, string body)
        {
            var path = context.Request.Url.AbsolutePath.Trim('/');
            var method = context.Request.HttpMethod;
            try
            {
                string api;
                if (path.StartsWith("api/v2")) api = "v2";
                else if (path.StartsWith("api/v1")) api = "v1";
                else throw new HttpError(404, "E_NOT_FOUND", $"No route {path}");
                var route = path.Substring(6).Trim('/').Split('/');
                if (route[0] == "" && method == "GET")
                {
                    Answer(context, 200, Health(api));
                    return;
                }
                if (route[0] == "auth" && method == "POST")
                {
                    Answer(context, 200, Auth(Parse(body)));
                    return;
                }
                if (Delay > TimeSpan.Zero)
                    Thread.Sleep(Delay);
                var authorization = context.Request.Headers["Authorization"] ?? "";
                if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization.Substring(7)))
                    throw new HttpError(401, "E_UNAUTHORIZED", "Missing or unknown access token");
                var query = context.Request.QueryString;
                var answer = api == "v2" ? SignApi(method, route, Parse(body), query) : Dsfinvk(method, route, Parse(body));
                Answer(context, 200, answer);
            }
            catch (HttpError e)
            {
                Answer(context, e.Status, new JObject
                {
                    ["status_code"] = e.Status,
                    ["error"] = ((HttpStatusCode)e.Status).ToString(),
                    ["message"] = e.Message,
                    ["code"] = e.Code,
                });
            }
        }

        private static JObject Parse(string body) => string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);

        private static void Answer(HttpListenerContext context, int status, JObject answer) =>
            Reply(context, status, "application/json", answer.ToString(Formatting.None));

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

        private static JObject Health(string api) => new JObject
        {
            ["title"] = api == "v2" ? "TSE signing API (stand-in)" : "DSFinV-K API (stand-in)",
            ["version"] = api == "v2" ? "2.0.0" : "1.0.0",
            ["_links"] = new JArray(new JObject { ["rel"] = "self", ["href"] = "/api/" + api, ["title"] = "API root" }),
        };

        private JObject Auth(JObject request)
        {
            var key = (string)request["api_key"];
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty((string)request["api_secret"]))
                throw new HttpError(401, "E_UNAUTHORIZED", "API key and secret are required");
            var bytes = new byte[24];
            random.GetBytes(bytes);
            var token = Convert.ToBase64String(bytes);
            // The token is kept for good here and its stated expiry is never checked, unlike the
            // real signing API, which stops taking a token once it has expired.
            tokens[token] = key;
            return new JObject { ["access_token"] = token, ["access_token_expires_in"] = 300, ["access_token_expires_at"] = Now + 300 };
        }

        private JObject SignApi(string method, string[] route, JObject request, System.Collections.Specialized.NameValueCollection query)
        {
            if (route[0] != "tss" || route.Length < 2)
                throw new HttpError(404, "E_NOT_FOUND", "No route " + string.Join("/", route));
            var id = route[1];
            if (route.Length == 2 && method == "PUT")
                return CreateTss(id);
            if (!tsss.TryGetValue(id, out var tss))
                throw new HttpError(404, "E_TSS_NOT_FOUND", $"TSS {id} not found");
            var what = route.Length > 2 ? route[2] : "";
            switch (method + " " + what + (route.Length > 3 ? "/" + route[3] : ""))
            {
                case "GET ":
                    return TssAnswer(tss);
                case "PATCH ":
                    return ChangeState(tss, request);
                case "PATCH admin":
                    if ((string)request["admin_puk"] != tss.AdminPuk)
                        throw new HttpError(403, "E_WRONG_PUK", "Wrong admin PUK");
                    tss.AdminPin = (string)request["new_admin_pin"];
                    return TssAnswer(tss);
                case "POST admin/auth":
                    if (tss.AdminPin == null || (string)request["admin_pin"] != tss.AdminPin)
                        throw new HttpError(401, "E_WRONG_PIN", "Wrong admin PIN");
                    tss.AdminLoggedIn = true;
                    return new JObject();
                case "POST admin/logout":
                    tss.AdminLoggedIn = false;
                    return new JObject();
            }
            var itemId = route.Length > 3 ? route[3] : throw new HttpError(404, "E_NOT_FOUND", "No route");
            switch (method + " " + what)
            {
                case "GET client":
                    return tss.Clients.TryGetValue(itemId, out var client) ? client : throw new HttpError(404, "E_CLIENT_NOT_FOUND", $"Client {itemId} not found");
                case "PUT client":
                    if (!tss.AdminLoggedIn)
                        throw new HttpError(401, "E_ADMIN_NOT_AUTHENTICATED", "Admin login required");
                    tss.Clients[itemId] = new JObject
                    {
                        ["serial_number"] = request["serial_number"], ["tss_id"] = tss.Id, ["_id"] = itemId, ["state"] = "REGISTERED",
                        ["_type"] = "CLIENT", ["_env"] = "TEST", ["time_creation"] = Now, ["time_update"] = Now,
                    };
                    return tss.Clients[itemId];
                case "GET tx":
                    return tss.Transactions.TryGetValue(itemId, out var tx) ? tx : throw new HttpError(404, "E_TX_NOT_FOUND", $"Transaction {itemId} not found");
                case "PUT tx":
                    return PutTransaction(tss, itemId, long.TryParse(query["tx_revision"], out var revision) ? revision : 0, request);
                case "PUT export":
                    var clientId = query["client_id"];
                    tss.Exports[itemId] = new JObject
                    {
                        ["_id"] = itemId, ["tss_id"] = tss.Id, ["client_id"] = clientId, ["state"] = "COMPLETED", ["time_request"] = Now,
                        ["transactions"] = tss.Transactions.Values.Count(t => clientId == null || (string)t["client_id"] == clientId),
                        ["_type"] = "EXPORT", ["_env"] = "TEST",
                    };
                    return tss.Exports[itemId];
            }
            throw new HttpError(404, "E_NOT_FOUND", $"No route {method} tss/{id}/{what}");
        }

        private JObject CreateTss(string id)
        {
            if (tsss.ContainsKey(id))
                throw new HttpError(409, "E_TSS_CONFLICT", $"TSS {id} exists");
            var tss = new Tss { Id = id, Key = new byte[32], Created = Now };
            random.GetBytes(tss.Key);
            var puk = new byte[5];
            random.GetBytes(puk);
            tss.AdminPuk = Hex(puk);
            tsss[id] = tss;
            var answer = TssAnswer(tss);
            answer["admin_puk"] = tss.AdminPuk;
            return answer;
        }

        private static JObject TssAnswer(Tss tss) => new JObject
        {
            ["_id"] = tss.Id, ["state"] = tss.State, ["description"] = tss.Description, ["serial_number"] = tss.SerialNumber,
            ["public_key"] = tss.PublicKey, ["signature_counter"] = tss.SignatureCounter, ["transaction_counter"] = tss.TransactionCounter,
            ["time_creation"] = tss.Created, ["_type"] = "TSS", ["_env"] = "TEST",
        };

        private static JObject ChangeState(Tss tss, JObject request)
        {
            var state = (string)request["state"] ?? tss.State;
            var allowed = state == tss.State
                || state == "UNINITIALIZED" && tss.State == "CREATED"
                || state == "INITIALIZED" && tss.State == "UNINITIALIZED" && tss.AdminLoggedIn
                || state == "DISABLED" && tss.AdminLoggedIn && tss.State != "DELETED";
            if (!allowed)
                throw new HttpError(tss.AdminLoggedIn ? 400 : 401, "E_TSS_STATE", $"TSS state {tss.State} cannot become {state}");
            tss.State = state;
            tss.Description = (string)request["description"] ?? tss.Description;
            return TssAnswer(tss);
        }

        /// <summary>A new revision of a transaction: checked, numbered, signed and kept.</summary>
        private JObject PutTransaction(Tss tss, string txId, long revision, JObject request)
        {
            if (tss.State != "INITIALIZED")
                throw new HttpError(400, "E_TSS_STATE", $"TSS {tss.Id} is {tss.State}");
            var clientId = (string)request["client_id"];
            if (clientId == null || !tss.Clients.TryGetValue(clientId, out var client))
                throw new HttpError(400, "E_CLIENT_NOT_FOUND", $"Client {clientId} not found in TSS {tss.Id}");
            tss.Transactions.TryGetValue(txId, out var tx);
            var latest = (long?)tx?["latest_revision"] ?? 0;
            if (tx != null && (string)tx["state"] != "ACTIVE")
                throw new HttpError(423, "E_TX_FINISHED", $"Transaction {txId} is {(string)tx["state"]}");
            if (revision > latest + 1)
                throw new HttpError(405, "E_TX_REVISION_GAP", $"Revision {revision} given, {latest + 1} expected");
            if (revision <= latest)
                throw new HttpError(409, "E_TX_REVISION_CONFLICT", $"Revision {revision} exists");
            var state = (string)request["state"] ?? "ACTIVE";
            var now = Now;
            if (tx == null)
                tx = new JObject { ["_id"] = txId, ["number"] = ++tss.TransactionCounter, ["time_start"] = now, ["tss_id"] = tss.Id, ["_type"] = "TRANSACTION", ["_env"] = "TEST", ["_version"] = "2.0.0" };
            tx["state"] = state;
            tx["client_id"] = clientId;
            tx["client_serial_number"] = client["serial_number"];
            tx["tss_serial_number"] = tss.SerialNumber;
            tx["schema"] = request["schema"] ?? tx["schema"] ?? new JObject();
            tx["revision"] = tx["latest_revision"] = revision;
            tx["time_end"] = state == "ACTIVE" ? 0 : now;
            var operation = revision == 1 ? "StartTransaction" : state == "ACTIVE" ? "UpdateTransaction" : "FinishTransaction";
            tx["log"] = new JObject { ["operation"] = operation, ["timestamp"] = now, ["timestamp_format"] = "unixTime" };
            var processData = ProcessData(tx["schema"]);
            var counter = ++tss.SignatureCounter;
            var signed = string.Join(";", tss.Id, clientId, txId, tx["number"], revision, state, operation, now, processData, counter);
            // A TSE signs with ECDSA under BSI TR-03151, so anyone holding its public key can
            // check a signature; this HMAC can be checked only with the TSS's secret key.
            var signature = Convert.ToBase64String(new HMACSHA256(tss.Key).ComputeHash(Encoding.UTF8.GetBytes(signed)));
            tx["signature"] = new JObject { ["value"] = signature, ["algorithm"] = "hmac-SHA256", ["counter"] = counter, ["public_key"] = tss.PublicKey };
            tx["qr_code_data"] = string.Join(";", "V0", client["serial_number"], "Kassenbeleg-V1", processData, tx["number"], counter,
                (long)tx["time_start"], now, "hmac-SHA256", "unixTime", signature, tss.PublicKey);
            tss.Transactions[txId] = tx;
            return tx;
        }

        /// <summary>The process data of the QR code: Beleg^VAT amounts by rate^payments (a receipt) or Bestellung^lines (an order).</summary>
        private static string ProcessData(JToken schema)
        {
            var receipt = schema["standard_v1"]?["receipt"];
            if (receipt != null)
            {
                var vats = new[] { "NORMAL", "REDUCED_1", "SPECIAL_RATE_1", "SPECIAL_RATE_2", "NULL" }
                    .Select(rate => Sum(receipt["amounts_per_vat_rate"]?.Where(v => (string)v["vat_rate"] == rate), "amount").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                var payments = (receipt["amounts_per_payment_type"] ?? new JArray())
                    .Select(p => (string)p["amount"] + ":" + ((string)p["payment_type"] == "CASH" ? "Bar" : "Unbar"));
                return "Beleg^" + string.Join("_", vats) + "^" + string.Join("_", payments);
            }
            var lines = schema["standard_v1"]?["order"]?["line_items"] ?? new JArray();
            return "Bestellung-V1^" + string.Join("", lines.Select(l => $"{(string)l["quantity"]};\"{(string)l["text"]}\";{(string)l["price_per_unit"]}"));
        }

        private static decimal Sum(IEnumerable<JToken> items, string field) =>
            (items ?? Enumerable.Empty<JToken>()).Sum(i => decimal.Parse((string)i[field], System.Globalization.CultureInfo.InvariantCulture));

        private JObject Dsfinvk(string method, string[] route, JObject request)
        {
            var id = route.Length > 1 ? route[1] : throw new HttpError(404, "E_NOT_FOUND", "No route");
            switch (method + " " + route[0])
            {
                case "GET cash_registers":
                    return CashRegister(id) ?? throw new HttpError(404, "E_CASH_REGISTER_NOT_FOUND", $"Cash register {id} not found");
                case "PUT cash_registers":
                    return PutCashRegister(id, request);
                case "PUT cash_point_closings":
                    return PutClosing(id, request);
                case "GET cash_point_closings":
                    if (!closings.TryGetValue(id, out var closing))
                        throw new HttpError(404, "E_CASH_POINT_CLOSING_NOT_FOUND", $"Cash point closing {id} not found");
                    var state = (string)closing["state"];
                    if (state == "PENDING")
                        closing["state"] = "WORKING";
                    else if (state == "WORKING" && closingErrors.TryGetValue(id, out var error))
                    {
                        closing["state"] = "ERROR";
                        closing["error"] = new JObject { ["code"] = "400", ["message"] = error };
                    }
                    else if (state == "WORKING")
                        closing["state"] = "COMPLETED";
                    closing["time_update"] = Now;
                    return closing;
                case "PUT exports":
                    var clientId = (string)request["client_id"];
                    if (CashRegister(clientId) == null)
                        throw new HttpError(404, "E_CASH_REGISTER_NOT_FOUND", $"Cash register {clientId} not found");
                    exports[id] = new JObject
                    {
                        ["_id"] = id, ["state"] = "PENDING", ["client_id"] = clientId, ["start_date"] = request["start_date"], ["end_date"] = request["end_date"],
                        ["cash_point_closings"] = closings.Values.Count(c => (string)c["client_id"] == clientId && (string)c["state"] == "COMPLETED"),
                        ["time_request"] = Now, ["_type"] = "EXPORT", ["_env"] = "TEST",
                    };
                    return exports[id];
            }
            throw new HttpError(404, "E_NOT_FOUND", $"No route {method} {string.Join("/", route)}");
        }

        private JObject PutCashRegister(string clientId, JObject request)
        {
            var type = request["cash_register_type"];
            var tssId = (string)type?["tss_id"];
            if ((string)type?["type"] == "MASTER" && !(tssId != null && tsss.TryGetValue(tssId, out var tss) && tss.Clients.ContainsKey(clientId)))
                throw new HttpError(400, "E_CLIENT_NOT_FOUND", $"Client {clientId} not found in TSS {tssId}");
            var register = new JObject
            {
                ["client_id"] = clientId, ["cash_register_type"] = type?["type"], ["tss_id"] = tssId, ["master_client_id"] = type?["master_client_id"] ?? Guid.Empty.ToString(),
                ["brand"] = request["brand"], ["model"] = request["model"], ["software"] = request["software"], ["base_currency_code"] = request["base_currency_code"],
                ["sign_api_version"] = request["sign_api_version"], ["revision"] = ((long?)CashRegister(clientId)?["revision"] ?? 0) + 1,
                ["time_creation"] = (long?)CashRegister(clientId)?["time_creation"] ?? Now, ["time_update"] = Now, ["_type"] = "CASH_REGISTER", ["_env"] = "TEST",
            };
            cashRegisters[clientId] = register;
            return register;
        }

        /// <summary>A closing is taken as PENDING; it ends in ERROR (when read) if its payment's full amount is not the sum of its transactions.</summary>
        private JObject PutClosing(string closingId, JObject request)
        {
            var clientId = (string)request["client_id"];
            if (CashRegister(clientId) == null)
                throw new HttpError(404, "E_CASH_REGISTER_NOT_FOUND", $"Cash register {clientId} not found");
            var transactions = (JArray)request["transactions"] ?? new JArray();
            var full = transactions.Sum(t => (decimal?)t["data"]?["full_amount_incl_vat"] ?? 0);
            var payment = request["cash_statement"]?["payment"];
            var stated = (decimal?)payment?["full_amount"] ?? 0;
            closingRequests[closingId] = request;
            closingErrors.Remove(closingId);
            if (!transactions.Any() || Math.Abs(stated - full) > 0.01m)
                closingErrors[closingId] = $"full_amount {stated} is not the sum of the {transactions.Count} transactions ({full})";
            closings[closingId] = new JObject
            {
                ["closing_id"] = closingId, ["cash_point_closing_export_id"] = request["cash_point_closing_export_id"], ["state"] = "PENDING",
                ["client_id"] = clientId, ["first_transaction_export_id"] = request["head"]?["first_transaction_export_id"],
                ["last_transaction_export_id"] = request["head"]?["last_transaction_export_id"], ["export_creation_date"] = request["head"]?["export_creation_date"],
                ["full_amount"] = full, ["cash_amount"] = (decimal?)payment?["cash_amount"] ?? 0, ["transactions"] = transactions.Count,
                ["time_creation"] = Now, ["time_update"] = Now, ["_type"] = "CASH_POINT_CLOSING", ["_env"] = "TEST", ["_version"] = "1.0.0",
            };
            return closings[closingId];
        }
    }
}
