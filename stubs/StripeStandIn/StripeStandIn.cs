// STAND-IN, not Stripe: a billing stand-in of the two Stripe API calls StripeReg makes
// (POST /v1/tokens, POST /v1/charges), served on 127.0.0.1 for runs and tests on this machine.
// It moves no money. Every charge answers unpaid; only a test that hosts it in its own process
// may set Paid. Start: dotnet run --project stubs/StripeStandIn -- PORT
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace StripeStandIn
{
    public class StandInCharge
    {
        public string Id;
        public long Amount;
        public string Currency;
        public string Description;
        public string Source;
        public bool Paid;
    }

    public class StripeStandIn : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Dictionary<string, string>> tokens = new Dictionary<string, Dictionary<string, string>>();
        readonly List<StandInCharge> charges = new List<StandInCharge>();

        /// <summary>Whether charges answer paid. False unless a test hosting the stand-in sets it.</summary>
        public bool Paid { get; set; }

        public string BaseAddress { get; }

        public IReadOnlyList<StandInCharge> Charges { get { lock (charges) return charges.ToList(); } }

        public StripeStandIn(int port)
        {
            BaseAddress = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseAddress + "/");
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception e) { Reply(context.Response, 500, Error("api_error", null, e.Message)); }
            }
        }

        /// <summary>
        /// No Authorization header or API key is checked, where Stripe answers 401 to a request
        /// without a valid key, and the body is read as form data whatever its Content-Type.
        /// </summary>
        void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            Dictionary<string, string> form;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                form = ParseForm(reader.ReadToEnd());
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "POST" && path == "/v1/tokens")
                CreateToken(context.Response, form);
            else if (request.HttpMethod == "POST" && path == "/v1/charges")
                CreateCharge(context.Response, form);
            else
                Reply(context.Response, 404, Error("invalid_request_error", null, "Unrecognized request URL (" + request.HttpMethod + ": " + path + ")."));
        }

        void CreateToken(HttpListenerResponse response, Dictionary<string, string> form)
        {
            string number = Field(form, "card[number]").Replace(" ", "");
            string cvc = Field(form, "card[cvc]");
            int.TryParse(Field(form, "card[exp_month]"), out int month);
            int.TryParse(Field(form, "card[exp_year]"), out int year);
            if (year < 100) year += 2000;
            var now = DateTime.UtcNow;

            if (!PassesLuhn(number))
                Reply(response, 402, Error("card_error", "incorrect_number", "Your card number is incorrect."));
            else if (month < 1 || month > 12)
                Reply(response, 402, Error("card_error", "invalid_expiry_month", "Your card's expiration month is invalid."));
            else if (year < now.Year || (year == now.Year && month < now.Month))
                Reply(response, 402, Error("card_error", "invalid_expiry_year", "Your card's expiration year is invalid."));
            else if (!(cvc.Length == 3 || cvc.Length == 4) || !cvc.All(char.IsDigit))
                Reply(response, 402, Error("card_error", "invalid_cvc", "Your card's security code is invalid."));
            else
            {
                string id = "tok_" + Guid.NewGuid().ToString("N").Substring(0, 24);
                lock (charges) tokens[id] = form;
                Reply(response, 200, new Dictionary<string, object>
                {
                    ["id"] = id, ["object"] = "token", ["type"] = "card", ["used"] = false, ["livemode"] = false,
                    ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["card"] = new Dictionary<string, object>
                    {
                        ["object"] = "card", ["last4"] = number.Substring(number.Length - 4), ["exp_month"] = month, ["exp_year"] = year
                    }
                });
            }
        }

        /// <summary>
        /// Only the amount and an unused token from CreateToken are checked; Stripe also requires
        /// currency and rejects amounts below its per-currency minimum, which are accepted here. No
        /// Idempotency-Key header is honoured, so a retried request makes a second charge.
        /// </summary>
        void CreateCharge(HttpListenerResponse response, Dictionary<string, string> form)
        {
            string source = Field(form, "source");
            bool known;
            lock (charges) known = tokens.ContainsKey(source);
            if (!long.TryParse(Field(form, "amount"), out long amount) || amount < 1)
            {
                Reply(response, 400, Error("invalid_request_error", "parameter_missing", "Missing required param: amount."));
                return;
            }
            if (!known)
            {
                Reply(response, 400, Error("invalid_request_error", "resource_missing", "No such token: '" + source + "'"));
                return;
            }
            // Unlike Stripe, which answers a successful card charge with paid true and status
            // succeeded, a charge here takes paid from the Paid property and so answers pending
            // unless the host set it.
            var charge = new StandInCharge
            {
                Id = "ch_" + Guid.NewGuid().ToString("N").Substring(0, 24), Amount = amount,
                Currency = Field(form, "currency"), Description = Field(form, "description"), Source = source, Paid = Paid
            };
            lock (charges) { charges.Add(charge); tokens.Remove(source); }
            // The charge object carries only these fields, while a Stripe charge also holds the
            // card source, outcome, refunds and more.
            Reply(response, 200, new Dictionary<string, object>
            {
                ["id"] = charge.Id, ["object"] = "charge", ["amount"] = charge.Amount, ["currency"] = charge.Currency,
                ["description"] = charge.Description, ["paid"] = charge.Paid, ["status"] = charge.Paid ? "succeeded" : "pending",
                ["livemode"] = false, ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }

        static bool PassesLuhn(string number)
        {
            if (number.Length < 12 || !number.All(char.IsDigit)) return false;
            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int digit = number[number.Length - 1 - i] - '0';
                if (i % 2 == 1) { digit *= 2; if (digit > 9) digit -= 9; }
                sum += digit;
            }
            return sum % 10 == 0;
        }

        static string Field(Dictionary<string, string> form, string name)
        {
            return form.TryGetValue(name, out string value) ? value : "";
        }

        static Dictionary<string, string> ParseForm(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                form[name] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return form;
        }

        static object Error(string type, string code, string message)
        {
            return new Dictionary<string, object> { ["error"] = new Dictionary<string, object> { ["type"] = type, ["code"] = code, ["message"] = message } };
        }

        static void Reply(HttpListenerResponse response, int status, object body)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 12111;
            using (var standIn = new StripeStandIn(port))
            {
                Console.WriteLine("Stripe stand-in (charges answer unpaid) on " + standIn.BaseAddress);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
