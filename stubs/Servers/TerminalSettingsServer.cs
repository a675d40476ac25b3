// Stand-in for the terminal settings cloud that part 005 (Configurator) asks for the plug-ins' settings of a terminal.
// POST /api/front/terminal_settings {"Fingerprints", "TerminalId"} answers the settings held for that fingerprint and
// terminal (a JSON object: plug-in name -> {setting: value}), or 204 when it holds none; PUT with the same fields and
// "Settings" stores them.
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public sealed class TerminalSettingsServer : StandInServer
    {
        private readonly Dictionary<string, JObject> settings = new Dictionary<string, JObject>();

        public TerminalSettingsServer() : base(18084) { }

        protected override void Handle(HttpListenerContext context, string body)
        {
            if (context.Request.Url.AbsolutePath != "/api/front/terminal_settings")
            {
                Reply(context, 404, "text/plain", "Not found");
                return;
            }

            var request = JObject.Parse(body);
            var key = $"{request["Fingerprints"]}|{request["TerminalId"]}";
            switch (context.Request.HttpMethod)
            {
                case "POST":
                    if (settings.TryGetValue(key, out var found))
                        Reply(context, 200, "application/json", found.ToString());
                    else
                        Reply(context, 204, "application/json", "");
                    break;
                case "PUT":
                    settings[key] = (JObject)request["Settings"];
                    Reply(context, 204, "application/json", "");
                    break;
                default:
                    Reply(context, 405, "text/plain", "Method not allowed");
                    break;
            }
        }
    }
}
