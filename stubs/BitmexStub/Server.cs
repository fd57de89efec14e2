// Stand-in for the exchange's REST API (only the paths that src/ calls) and for the licence server,
// which always refuses. Its state lives in memory, loaded at start from a data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BitmexStub
{
    public class Server
    {
        private WebApplication app;
        private JObject data;
        // Per api key: the last nonce taken, the orders (oldest first) and the positions by symbol.
        private Dictionary<string, long> nonces = new Dictionary<string, long>();
        private Dictionary<string, List<JObject>> orders = new Dictionary<string, List<JObject>>();
        private Dictionary<string, Dictionary<string, JObject>> positions = new Dictionary<string, Dictionary<string, JObject>>();

        public Server(string dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
        }

        /// <summary>
        /// Starts listening on url (port 0 takes a free port) and gives back the URL bound.
        /// </summary>
        public string Start(string url)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            app = builder.Build();
            app.Run(Handle);
            app.StartAsync().Wait();
            return app.Urls.First();
        }

        public void Stop()
        {
            app.StopAsync().Wait();
        }

        public void WaitForShutdown()
        {
            app.WaitForShutdown();
        }

        private class Failure : Exception
        {
            public int Status;
            public Failure(int status, string message) : base(message) { Status = status; }
        }

        private async Task Handle(HttpContext ctx)
        {
            string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            int status = 200;
            string reply;
            if (ctx.Request.Path.Value.EndsWith("/auth.php"))
            {
                status = 403;
                reply = "Licence refused";
            }
            else
                try
                {
                    lock (this) { reply = Answer(ctx, body).ToString(Formatting.None); }
                }
                catch (Exception e)
                {
                    status = e is Failure ? ((Failure)e).Status : 400;
                    reply = new JObject(new JProperty("error", new JObject(new JProperty("message", e.Message), new JProperty("name", "HTTPError")))).ToString(Formatting.None);
                }
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = status == 403 ? "text/plain" : "application/json";
            await ctx.Response.WriteAsync(reply);
        }

        private JToken Answer(HttpContext ctx, string body)
        {
            HttpRequest req = ctx.Request;
            string route = req.Method + " " + req.Path.Value;

            if (route == "GET /api/v1/" || route == "GET /api/v1")
                return new JObject(new JProperty("name", "Exchange stand-in"), new JProperty("timestamp", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            if (route == "GET /api/v1/instrument/active")
                return data["instruments"];
            if (route == "GET /api/v1/trade/bucketed")
                return Page(Candles(req.Query["symbol"], req.Query["binSize"]), req.Query);
            // Depth is parsed as sent, so a missing depth answers 400 and a depth of 0 gives no
            // levels. The real BitMEX API defaults depth to 25 and takes 0 as the whole book.
            if (route == "GET /api/v1/orderBook/L2")
                return Book(req.Query["symbol"], int.Parse(req.Query["depth"]));

            string[] signed = { "POST /api/v1/order", "DELETE /api/v1/order", "DELETE /api/v1/order/all", "GET /api/v1/order",
                "GET /api/v1/position", "GET /api/v1/user/margin", "GET /api/v1/user/depositAddress" };
            if (Array.IndexOf(signed, route) < 0)
                throw new Failure(404, "Not Found");

            // A request sent through a proxy setting names the whole URL; what is signed is its path.
            string target = ctx.Features.Get<IHttpRequestFeature>().RawTarget;
            if (!target.StartsWith("/")) target = target.Substring(target.IndexOf('/', target.IndexOf("//") + 2));
            JObject account = Authenticate(req, target, body);
            string key = (string)account["apiKey"];
            if (!orders.ContainsKey(key))
            {
                orders[key] = new List<JObject>();
                positions[key] = new Dictionary<string, JObject>();
            }

            if (route == "POST /api/v1/order")
                return PlaceOrder(key, JObject.Parse(body));
            if (route == "DELETE /api/v1/order")
            {
                foreach (JObject o in orders[key])
                    if ((string)o["orderID"] == req.Query["orderID"] && (string)o["ordStatus"] == "New")
                    {
                        o["ordStatus"] = "Canceled";
                        return new JArray(o);
                    }
                throw new Failure(400, "Unable to cancel order: not found or not open");
            }
            if (route == "DELETE /api/v1/order/all")
            {
                string symbol = req.Query["symbol"];
                JArray canceled = new JArray();
                foreach (JObject o in orders[key])
                    if ((string)o["ordStatus"] == "New" && (string.IsNullOrEmpty(symbol) || (string)o["symbol"] == symbol))
                    {
                        o["ordStatus"] = "Canceled";
                        canceled.Add(o);
                    }
                return canceled;
            }
            if (route == "GET /api/v1/order")
            {
                string symbol = req.Query["symbol"];
                List<JObject> list = new List<JObject>();
                foreach (JObject o in orders[key])
                    if (string.IsNullOrEmpty(symbol) || (string)o["symbol"] == symbol)
                        list.Add(o);
                return Page(list, req.Query);
            }
            if (route == "GET /api/v1/position")
                return new JArray(positions[key].Values);
            if (route == "GET /api/v1/user/margin")
            {
                double wallet = (double)account["walletBalance"];
                double margin = wallet;
                foreach (JObject p in positions[key].Values)
                    margin += (double)p["unrealisedPnl"];
                return new JObject(new JProperty("currency", (string)req.Query["currency"]),
                    new JProperty("walletBalance", wallet), new JProperty("marginBalance", margin));
            }
            string currency = req.Query["currency"];
            JToken address = account["depositAddress"][currency == null ? "XBt" : currency];
            if (address == null)
                throw new Failure(400, "Unknown currency");
            return address;
        }

        /// <summary>
        /// A known key, a nonce above the last one taken for it, and the hex HMAC-SHA256 under its
        /// secret of verb + path and query as sent + nonce + body.
        /// </summary>
        private JObject Authenticate(HttpRequest req, string target, string body)
        {
            string key = req.Headers["api-key"];
            string nonce = req.Headers["api-nonce"];
            JObject account = Find("accounts", "apiKey", key);
            if (account == null)
                throw new Failure(401, "Invalid API Key.");
            long n;
            if (!long.TryParse(nonce, out n) || (nonces.ContainsKey(key) && n <= nonces[key]))
                throw new Failure(401, "Nonce is not increasing.");

            byte[] hash;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes((string)account["secret"])))
                hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(req.Method + target + nonce + body));
            if (Convert.ToHexString(hash).ToLowerInvariant() != (string)req.Headers["api-signature"])
                throw new Failure(401, "Signature not valid.");

            nonces[key] = n;
            return account;
        }

        private JObject Find(string table, string field, string value)
        {
            foreach (JObject row in data[table])
                if ((string)row[field] == value)
                    return row;
            return null;
        }

        private static bool WholeSteps(JToken value, double step)
        {
            if (value == null || value.Type == JTokenType.Null) return false;
            double steps = (double)value / step;
            return Math.Abs(steps - Math.Round(steps)) < 1e-6;
        }

        private JObject PlaceOrder(string key, JObject order)
        {
            JObject instrument = Find("instruments", "symbol", (string)order["symbol"]);
            if (instrument == null)
                throw new Failure(400, "Invalid symbol");
            string side = (string)order["side"];
            if (side != "Buy" && side != "Sell")
                throw new Failure(400, "Invalid side");
            if (order["orderQty"] == null || (double)order["orderQty"] <= 0 || !WholeSteps(order["orderQty"], (double)instrument["lotSize"]))
                throw new Failure(400, "Invalid orderQty: must be a positive multiple of lotSize");

            string type = (string)order["ordType"];
            double tick = (double)instrument["tickSize"];
            if (type == "Limit" && !WholeSteps(order["price"], tick))
                throw new Failure(400, "Invalid price tickSize");
            if (type == "Stop" && !WholeSteps(order["stopPx"], tick))
                throw new Failure(400, "Invalid stopPx tickSize");
            if (type != "Limit" && type != "Stop" && type != "Market")
                throw new Failure(400, "Invalid ordType");

            order["orderID"] = Guid.NewGuid().ToString();
            order["ordStatus"] = "New";
            // A market order fills its whole quantity at the single best level of the book from
            // the data file, and that book never changes. The real BitMEX API matches a market
            // order level after level as depth allows, and its book moves.
            if (type == "Market")
            {
                double fill = BestPrice((string)order["symbol"], side == "Buy" ? "Sell" : "Buy");
                order["price"] = fill;
                order["ordStatus"] = "Filled";
                Move(key, instrument, side == "Buy" ? (double)order["orderQty"] : -(double)order["orderQty"], fill);
            }
            // Limit and Stop orders stay New here for good, even a limit that crosses the book,
            // which the real BitMEX API would fill at once.
            orders[key].Add(order);
            return order;
        }

        /// <summary>
        /// The lowest Sell level or the highest Buy level of the book.
        /// </summary>
        private double BestPrice(string symbol, string side)
        {
            double? best = null;
            foreach (JObject level in data["orderBook"])
                if ((string)level["symbol"] == symbol && (string)level["side"] == side)
                {
                    double price = (double)level["price"];
                    if (best == null || (side == "Sell" ? price < best : price > best)) best = price;
                }
            if (best == null)
                throw new Failure(400, "No liquidity in the book");
            return (double)best;
        }

        private void Move(string key, JObject instrument, double qty, double fill)
        {
            string symbol = (string)instrument["symbol"];
            if (!positions[key].ContainsKey(symbol))
                positions[key][symbol] = new JObject(new JProperty("symbol", symbol), new JProperty("currentQty", 0.0),
                    new JProperty("avgEntryPrice", JValue.CreateNull()), new JProperty("unrealisedPnl", 0.0));
            JObject pos = positions[key][symbol];

            double current = (double)pos["currentQty"];
            double? avg = (double?)pos["avgEntryPrice"];
            double now = current + qty;
            if (now == 0) avg = null;
            else if (current == 0 || Math.Sign(now) != Math.Sign(current)) avg = fill;
            else if (Math.Abs(now) > Math.Abs(current)) avg = (current * avg + qty * fill) / now;

            pos["currentQty"] = now;
            pos["avgEntryPrice"] = avg;
            // PnL here is linear: quantity times mark minus entry. A buy of 100 at 50000.5 with a
            // mark of 50000 gives −50. The real BitMEX API gives XBTUSD PnL in XBt from the
            // reciprocals of the prices, because that contract is inverse.
            pos["unrealisedPnl"] = avg == null ? 0 : now * ((double)instrument["markPrice"] - (double)avg);
        }

        /// <summary>
        /// The rows oldest first, or newest first when reverse=true; at most count (100 when absent).
        /// </summary>
        private static JArray Page(List<JObject> list, IQueryCollection query)
        {
            // Only reverse and count are read here (and symbol by the callers). The real BitMEX
            // API also honours query parameters such as filter, columns, start and startTime,
            // which this stub ignores.
            if (query["reverse"] == "true") list.Reverse();
            return new JArray(list.Take(string.IsNullOrEmpty(query["count"]) ? 100 : int.Parse(query["count"])));
        }

        private List<JObject> Candles(string symbol, string binSize)
        {
            string[] sizes = { "1m", "5m", "1h", "1d" };
            if (Array.IndexOf(sizes, binSize) < 0)
                throw new Failure(400, "Invalid binSize");
            List<JObject> list = new List<JObject>();
            foreach (JObject c in data["candles"])
                if ((string)c["symbol"] == symbol && (string)c["binSize"] == binSize)
                    list.Add(c);
            list.Sort((a, b) => ((DateTime)a["timestamp"]).CompareTo((DateTime)b["timestamp"]));
            return list;
        }

        /// <summary>
        /// Up to depth Sell levels, then up to depth Buy levels, each by price from high to low:
        /// the levels nearest the spread.
        /// </summary>
        private JArray Book(string symbol, int depth)
        {
            List<JObject> sells = new List<JObject>();
            List<JObject> buys = new List<JObject>();
            foreach (JObject level in data["orderBook"])
                if ((string)level["symbol"] == symbol)
                    ((string)level["side"] == "Sell" ? sells : buys).Add(level);
            sells.Sort((a, b) => ((double)b["price"]).CompareTo((double)a["price"]));
            buys.Sort((a, b) => ((double)b["price"]).CompareTo((double)a["price"]));
            return new JArray(sells.Skip(Math.Max(0, sells.Count - depth)).Concat(buys.Take(depth)));
        }
    }
}
