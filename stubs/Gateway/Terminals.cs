// Stand-in for the payment gateway and its card terminals, not the real service. It checks each
// request's signature, keeps terminals and payment requests in memory, and plays the terminals:
// each pairs by itself 2 seconds after its pairing code is issued, and takes a card by itself,
// one step a second.
namespace Gateway
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Web;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class Terminals
    {
        private const string Prefix = "/api/v2/mellelia/";
        private readonly string apiKey;
        private readonly string pin;
        private readonly List<Terminal> devices = new List<Terminal>();
        private readonly Dictionary<string, Payment> payments = new Dictionary<string, Payment>();
        private int refnum = 3100000;
        private int serial;

        public Terminals(string apiKey, string pin)
        {
            this.apiKey = apiKey;
            this.pin = pin;
        }

        /// <summary>
        /// Answers one request: the HTTP status and the JSON body.
        /// </summary>
        public (int, string) Handle(string method, string target, string authorization, string body)
        {
            if (!Authorized(authorization))
                return (401, "{\"error\":\"Unauthorized\"}");
            string path = target.Split('?')[0];
            if (!path.StartsWith(Prefix))
                return Error(404, "Unknown endpoint", "40400");
            string[] segments = path.Substring(Prefix.Length).Split('/');
            string key = segments.Length > 1 ? Uri.UnescapeDataString(segments[1]) : null;
            string route = method + " " + segments[0] + (key != null ? "/{key}" : "") + string.Concat(segments.Skip(2).Select(s => "/" + s));
            lock (devices)
            {
                Terminal device = devices.Find(d => d.Key == key);
                payments.TryGetValue(key ?? "", out Payment payment);
                switch (route)
                {
                    case "POST devices":
                        var registration = JObject.Parse(body);
                        string type = (string)registration["registration_type"];
                        device = new Terminal
                        {
                            Key = "sa_" + Guid.NewGuid().ToString("N"),
                            Name = (string)registration["device_name"],
                            TerminalType = type,
                            Settings = new JObject { ["timeout"] = 298, ["enable_standalone"] = type == "standalone", ["share_device"] = false },
                            Details = new JObject { ["make"] = "Stand-in", ["model"] = type, ["revision"] = "1", ["serial"] = (++serial).ToString("D8") },
                            Config = new JObject { ["enable_emv"] = true, ["enable_debit_msr"] = true, ["tip_adjust"] = false, ["enable_contactless"] = true },
                        };
                        device.IssuePairingCode();
                        devices.Add(device);
                        return Ok(device);
                    case "GET devices":
                        int offset = int.Parse(HttpUtility.ParseQueryString(target.Substring(path.Length))["offset"] ?? "0");
                        return Ok(new JObject
                        {
                            ["type"] = "list",
                            ["limit"] = 10,
                            ["offset"] = offset,
                            ["total"] = devices.Count,
                            ["data"] = JArray.FromObject(devices.Skip(offset).Take(10)),
                        });
                    case "POST payrequests":
                        var request = JObject.Parse(body);
                        device = devices.Find(d => d.Key == (string)request["devicekey"]);
                        if (device == null || device.Status != "connected")
                            return Error(400, "Device not found or not paired", "40001");
                        bool signature = (bool?)request["prompt_signature"] == true;
                        var card = new JObject
                        {
                            ["type"] = "Visa",
                            ["number"] = "XXXXXXXXXXXX" + RandomNumberGenerator.GetInt32(10000).ToString("D4"),
                            ["entrymode"] = (bool?)request["manual_key"] == true ? "Keyed" : "Swiped",
                        };
                        if (signature)
                            card["signature"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                        payment = new Payment
                        {
                            Key = "pr_" + Guid.NewGuid().ToString("N"),
                            Started = DateTime.UtcNow,
                            PromptSignature = signature,
                            Transaction = new JObject
                            {
                                ["key"] = "tr_" + Guid.NewGuid().ToString("N"),
                                ["refnum"] = (++refnum).ToString(),
                                ["result"] = "Approved",
                                ["result_code"] = "A",
                                ["auth_amount"] = request["amount"],
                                ["authcode"] = RandomNumberGenerator.GetInt32(1000000).ToString("D6"),
                                ["creditcard"] = card,
                            },
                        };
                        payments.Add(payment.Key, payment);
                        return Ok(payment.ToJson());
                }
                if (route.StartsWith(method + " devices/") && device == null)
                    return Error(404, "Device not found", "40401");
                if (route.StartsWith(method + " payrequests/") && payment == null)
                    return Error(404, "Payment request not found", "40402");
                switch (route)
                {
                    case "GET devices/{key}":
                        return Ok(device);
                    case "PUT devices/{key}":
                        var changes = JObject.Parse(body);
                        device.Name = (string)changes["name"] ?? device.Name;
                        if (changes["settings"] is JObject settings)
                            device.Settings.Merge(settings);
                        return Ok(device);
                    case "DELETE devices/{key}":
                        devices.Remove(device);
                        return Ok(new JObject { ["key"] = key, ["status"] = "deleted" });
                    case "POST devices/{key}/reset_pairing":
                        device.IssuePairingCode();
                        return Ok(device);
                    case "GET payrequests/{key}":
                        return Ok(payment.ToJson());
                    case "DELETE payrequests/{key}":
                        payment.Cancelled = payment.Cancelled ?? DateTime.UtcNow;
                        return Ok(payment.ToJson());
                }
                return Error(404, "Unknown endpoint", "40400");
            }
        }

        /// <summary>
        /// The header must be "Basic " + base64("KEY:s2/NONCE/HASH"), HASH being the lowercase hex
        /// SHA-256 of KEY + NONCE + PIN.
        /// </summary>
        private bool Authorized(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic "))
                return false;
            string[] credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', '/');
            }
            catch (FormatException)
            {
                return false;
            }
            return credentials.Length == 4 && credentials[0] == apiKey && credentials[1] == "s2"
                && credentials[3] == Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey + credentials[2] + pin)));
        }

        private static (int, string) Ok(object body)
        {
            return (200, JsonConvert.SerializeObject(body));
        }

        private static (int, string) Error(int status, string error, string code)
        {
            return (status, JsonConvert.SerializeObject(new { error, errorcode = code }));
        }

        private class Terminal
        {
            [JsonProperty("key")] public string Key;
            [JsonProperty("name")] public string Name;
            [JsonProperty("terminal_type")] public string TerminalType;
            [JsonProperty("pairing_code")] public string PairingCode;
            [JsonProperty("expiration")] public DateTime Expiration;
            [JsonProperty("settings")] public JObject Settings;
            [JsonProperty("terminal_info")] public JObject Details;
            [JsonProperty("terminal_config")] public JObject Config;
            [JsonIgnore] public DateTime PairsAt;

            [JsonProperty("status")]
            public string Status => DateTime.UtcNow < PairsAt ? "waiting for device pairing" : "connected";

            /// <summary>
            /// A fresh code, valid for ten minutes; the terminal pairs with it 2 seconds from now.
            /// </summary>
            public void IssuePairingCode()
            {
                string old = PairingCode;
                do
                {
                    PairingCode = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
                } while (PairingCode == old);
                PairsAt = DateTime.UtcNow.AddSeconds(2);
                Expiration = DateTime.UtcNow.AddMinutes(10);
            }
        }

        private class Payment
        {
            public string Key;
            public DateTime Started;
            public DateTime? Cancelled;
            public bool PromptSignature;
            public JObject Transaction;

            /// <summary>
            /// The terminal's step follows from the seconds since it was sent, until it is cancelled;
            /// the transaction is there from the step after "waiting for card".
            /// </summary>
            public JObject ToJson()
            {
                string[] steps = PromptSignature
                    ? new[] { "sending to device", "waiting for card", "capturing signature", "transaction complete" }
                    : new[] { "sending to device", "waiting for card", "transaction complete" };
                int step = Math.Min((int)((Cancelled ?? DateTime.UtcNow) - Started).TotalSeconds, steps.Length - 1);
                var json = new JObject { ["key"] = Key, ["status"] = Cancelled == null ? steps[step] : "cancelled" };
                if (step >= 2)
                    json["transaction"] = Transaction;
                return json;
            }
        }
    }
}
