/*
 * Wraps the exchange's REST interface in static async methods that place and cancel orders and
 * read orders, positions, candles, order-book depth, margin and a deposit address. Most public
 * methods build a path and sometimes a JSON body, send it through a request helper, record what
 * was sent and received in Error, and return null or an empty string when the reply is short,
 * begins with ERROR or mentions error. Private calls are signed with Secret over a rising nonce
 * from GetNonce. Init must fill LotSize and TickSize before any order is placed, because the order
 * methods index those dictionaries by symbol.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;




namespace StretcherBot
{
    public class BitmexAsync
    {

        /// <summary>
        /// Per-symbol lot and tick sizes, filled by Init from the active instrument list.
        /// SendOrder, SendMktOrder and SendStopOrder read them outside their try blocks, so a
        /// symbol Init has not loaded makes the returned task fault with KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, double> LotSize = new Dictionary<string, double>();
        public static Dictionary<string, double> TickSize = new Dictionary<string, double>();

        /// <summary>
        /// Credentials for the signed helpers: ApiKey travels as the api-key header, while Secret
        /// is only used as the HMAC key and is not sent itself.
        /// </summary>
        public static string ApiKey = "";
        public static string Secret = "";
        /// <summary>
        /// Diagnostics from the latest request, overwritten by every public request method, so it
        /// reflects only the most recent call.
        /// </summary>
        public static string Error = "";
        /// <summary>
        /// Result counts for GetOpenOrders, GetPositions and GetHistoryOrders: -1 once a reply has
        /// arrived and until it parses, 0 for an empty JSON array, otherwise the number of entries
        /// kept. Since an empty array and a failure both return null, these counts are what tells
        /// them apart.
        /// </summary>
        public static double ordCount = 0;
        public static double posCount = 0;
        public static double histCount = 0;
        /// <summary>
        /// Last nonce handed out by GetNonce, kept so the next one can be forced higher.
        /// </summary>
        public static long _nonce = 0;

        /// <summary>
        /// Host only; the paths given to the helpers start with /api/v1, and that same path, query
        /// included, is what the signed helpers put into the signature.
        /// </summary>
        public static string ApiUrl = "https://testnet.bitmex.com";


        /// <summary>
        /// Renders each byte as two lowercase hex digits, so bytes 0x0A and 0xFF give "0aff"; this
        /// is the form the api-signature header carries.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Produces the api-nonce value: time elapsed since the fixed point in yearBegin, in units
        /// of 1000 ticks (100 microseconds), raised when needed so it exceeds the previous value.
        /// </summary>
        private static long GetNonce()
        {
            DateTime yearBegin = new DateTime(1990, 1, 1);
            // Both tick counts are divided before subtracting; one second of elapsed time adds
            // 10000 to the nonce.
            var nonce = DateTime.UtcNow.Ticks / 1000 - yearBegin.Ticks / 1000;
            // Two calls within the same 100 microsecond unit would repeat a value, so a computed
            // 500 after a previous 500 becomes 501, and 501 is stored.
            if (nonce <= _nonce) nonce = _nonce + 1;
            _nonce = nonce;
            return nonce;
        }

        /// <summary>
        /// HMAC-SHA256 of the message keyed by keyByte, returning the 32-byte digest; the hash
        /// object is disposed after the single computation.
        /// </summary>
        private static byte[] hmacsha256(byte[] keyByte, byte[] messageBytes)
        {
            using (var hash = new System.Security.Cryptography.HMACSHA256(keyByte))
            {
                return hash.ComputeHash(messageBytes);
            }
        }


        // ----------------------------------
        /*
         * GENERAL API REQUESTS 
         */
        // ----------------------------------


        private static async Task<string> OpenCodeRequest(string json, string url)
        {
            string returnString = "ERROR: Null";

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            try
            {
                using (HttpClient client = new System.Net.Http.HttpClient())
                {
                    // Unsigned GET of ApiUrl plus the path; the body is returned whatever the
                    // status code, and only transport or URI failures reach the catch.
                    using (HttpResponseMessage response = await client.GetAsync(new System.Uri(ApiUrl + url)))
                    {
                        returnString = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (System.Exception e)
            {
                // Callers detect this branch by the ERROR prefix in the first five characters.
                returnString = "ERROR: " + e.ToString();
            }

            return returnString;
        }

        /// <summary>
        /// Signed POST: the JSON body is sent with api-nonce, api-key and api-signature headers
        /// attached to the content, and the signature covers the verb, path, nonce and body.
        /// </summary>
        private static async Task<string> SecretCodeRequestPOST(string json, string url)
        {
            string returnString = "ERROR: Null";

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            try
            {
                string nonce = GetNonce().ToString();
                // Parts are joined with no separators, so nonce 123 and body {} on /api/v1/order
                // give "POST/api/v1/order123{}"; the signed body and the sent body come from the
                // same json string.
                string message = "POST" + url + nonce + json;
                byte[] signatureBytes = hmacsha256(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(message));
                string signatureString = ByteArrayToString(signatureBytes);

                byte[] buffer = Encoding.UTF8.GetBytes(json);
                ByteArrayContent byteContent = new ByteArrayContent(buffer);
                byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                byteContent.Headers.Add("api-nonce", nonce);
                byteContent.Headers.Add("api-key", ApiKey);
                byteContent.Headers.Add("api-signature", signatureString);

                using (HttpClient client = new System.Net.Http.HttpClient())
                {
                    using (HttpResponseMessage response = await client.PostAsync(new System.Uri(ApiUrl + url), byteContent))
                    {
                        byte[] res = await response.Content.ReadAsByteArrayAsync();
                        // The reply bytes are decoded as ASCII, so any byte above 127 becomes '?'
                        // in the returned text.
                        returnString = Encoding.ASCII.GetString(res, 0, res.Length);
                    }
                }
            }
            catch (System.Exception e)
            {
                returnString = "ERROR: " + e.ToString();
            }

            return returnString;
        }

        /// <summary>
        /// Signed DELETE: the signed message has no body, and the auth headers are also set on the
        /// client's default headers because DeleteAsync sends no content.
        /// </summary>
        private static async Task<string> SecretCodeRequestDELETE(string json, string url)
        {
            string returnString = "ERROR: Null";

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            try
            {
                string nonce = GetNonce().ToString();
                // The query string in url is part of the signed text, so parameters such as
                // orderID or symbol are covered by the signature.
                string message = "DELETE" + url + nonce;
                byte[] signatureBytes = hmacsha256(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(message));
                string signatureString = ByteArrayToString(signatureBytes);

                byte[] buffer = Encoding.UTF8.GetBytes(json);
                ByteArrayContent byteContent = new ByteArrayContent(buffer);
                byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                byteContent.Headers.Add("api-nonce", nonce);
                byteContent.Headers.Add("api-key", ApiKey);
                byteContent.Headers.Add("api-signature", signatureString);

                using (HttpClient client = new System.Net.Http.HttpClient())
                {
                    client.DefaultRequestHeaders.Add("ContentType", "application/json");
                    client.DefaultRequestHeaders.Add("api-nonce", nonce);
                    client.DefaultRequestHeaders.Add("api-key", ApiKey);
                    client.DefaultRequestHeaders.Add("api-signature", signatureString);
                    using (HttpResponseMessage response = await client.DeleteAsync(new System.Uri(ApiUrl + url)))
                    {
                        byte[] res = await response.Content.ReadAsByteArrayAsync();
                        returnString = Encoding.ASCII.GetString(res, 0, res.Length);
                    }
                }
            }
            catch (System.Exception e)
            {
                returnString = "ERROR: " + e.ToString();
            }

            return returnString;
        }

        /// <summary>
        /// Signed GET built like the DELETE helper: the signature covers GET, the path with its
        /// query, and the nonce, but not the json argument.
        /// </summary>
        private static async Task<string> SecretCodeRequestGET(string json, string url)
        {
            string returnString = "ERROR: Null";

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            try
            {
                string nonce = GetNonce().ToString();
                string message = "GET" + url + nonce;
                byte[] signatureBytes = hmacsha256(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(message));
                string signatureString = ByteArrayToString(signatureBytes);

                byte[] buffer = Encoding.UTF8.GetBytes(json);
                ByteArrayContent byteContent = new ByteArrayContent(buffer);
                byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                byteContent.Headers.Add("api-nonce", nonce);
                byteContent.Headers.Add("api-key", ApiKey);
                byteContent.Headers.Add("api-signature", signatureString);

                using (HttpClient client = new System.Net.Http.HttpClient())
                {
                    client.DefaultRequestHeaders.Add("ContentType", "application/json");
                    client.DefaultRequestHeaders.Add("api-nonce", nonce);
                    client.DefaultRequestHeaders.Add("api-key", ApiKey);
                    client.DefaultRequestHeaders.Add("api-signature", signatureString);
                    using (HttpResponseMessage response = await client.GetAsync(new System.Uri(ApiUrl + url)))
                    {
                        byte[] res = await response.Content.ReadAsByteArrayAsync();
                        returnString = Encoding.ASCII.GetString(res, 0, res.Length);
                    }
                }
            }
            catch (System.Exception e)
            {
                returnString = "ERROR: " + e.ToString();
            }

            return returnString;
        }

        /// <summary>
        /// Signs url but requests ApiUrl plus url2, so the signed path and the fetched path can
        /// differ.
        /// </summary>
        private static async Task<string> SecretCodeRequestGET2(string json, string url, string url2)
        {
            string returnString = "ERROR: Null";

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            try
            {
                string nonce = GetNonce().ToString();
                string message = "GET" + url + nonce;
                byte[] signatureBytes = hmacsha256(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(message));
                string signatureString = ByteArrayToString(signatureBytes);

                byte[] buffer = Encoding.UTF8.GetBytes(json);
                ByteArrayContent byteContent = new ByteArrayContent(buffer);
                byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                byteContent.Headers.Add("api-nonce", nonce);
                byteContent.Headers.Add("api-key", ApiKey);
                byteContent.Headers.Add("api-signature", signatureString);

                using (HttpClient client = new System.Net.Http.HttpClient())
                {
                    client.DefaultRequestHeaders.Add("ContentType", "application/json");
                    client.DefaultRequestHeaders.Add("api-nonce", nonce);
                    client.DefaultRequestHeaders.Add("api-key", ApiKey);
                    client.DefaultRequestHeaders.Add("api-signature", signatureString);
                    using (HttpResponseMessage response = await client.GetAsync(new System.Uri(ApiUrl + url2)))
                    {
                        byte[] res = await response.Content.ReadAsByteArrayAsync();
                        returnString = Encoding.ASCII.GetString(res, 0, res.Length);
                    }
                }
            }
            catch (System.Exception e)
            {
                returnString = "ERROR: " + e.ToString();
            }

            return returnString;
        }


        // ----------------------------------
        /*
         * Send Orders
         */
        // ----------------------------------


        public static async Task<Order> SendOrder(
        string symbol,
        string side,
        double quantity,
        double price
        )
        {
            // Trims the quantity down to whole lots: 157 with a lot of 100 gives 157 - 57 = 100,
            // and a quantity below one lot becomes 0.
            double q = quantity - (quantity % LotSize[symbol]);
            // Rounds the price to the nearest tick: 100.37 with tick 0.5 is 200.74 ticks, rounded
            // to 201, giving 100.5; Math.Round sends exact halves to the even neighbour.
            double p = Math.Round(price / TickSize[symbol]) * TickSize[symbol];

            // The JSON is assembled by hand; the comma replacement turns a culture's decimal comma
            // into the dot JSON needs, so 0,5 is sent as 0.5.
            string json = "{\"symbol\":\"" + symbol + "\", \"side\": \"" + side + "\", \"orderQty\": " + q.ToString().Replace(',', '.') + ", \"price\": " + p.ToString().Replace(',', '.') + ", \"ordType\": \"Limit\"}";
            string url = "/api/v1/order";

            string res = await SecretCodeRequestPOST(json, url);
            Error = json + "\n" + res;

            // A reply under five characters would make Substring(0, 5) throw, so it is rejected
            // before the ERROR prefix test.
            if (res.Length < 5) return null;
            if (res.Substring(0, 5) == "ERROR") return null;
            // The word error in any letter case anywhere in the reply counts as failure.
            if (res.ToLower().Contains("error")) return null;

            try
            {
                // The reply is read as one order object; a parse exception returns null.
                Order result = JsonConvert.DeserializeObject<Order>(res);
                return result;
            }
            catch { return null; }

        }



        // ----------------------------------
        /*
         * BitMEX Commands
         */
        // ----------------------------------


        public static async Task<string> CancelOrder(string ID)
        {
            // DELETE /api/v1/order to cancel an order.

            string json = "{\"orderID\":\"" + ID + "\"}";
               // The order ID goes into the query string, so it is part of the signed text.
               string url = "/api/v1/order?orderID=" + ID;

            string res = await SecretCodeRequestDELETE(json, url);
            Error = json + "\n" + res;

            if (res.Length < 5) return "";
            if (res.Substring(0, 5) == "ERROR") return "";
            if (res.ToLower().Contains("error")) return "";

            try
            {
                // The reply is read as a list and the first entry's OrderID is returned; an empty
                // list throws on result[0] and gives "".
                List<Order> result = JsonConvert.DeserializeObject<List<Order>>(res);
                return result[0].OrderID;
            }
            catch { return ""; }

        }

        /// <summary>
        /// Asks for up to 500 orders for symbol with reverse=true and keeps, in reply order, those
        /// still New that have a quantity; ordCount records the outcome.
        /// </summary>
        public static async Task<List<Order>> GetOpenOrders(string symbol)
        {
            string json = "";

            string url = "/api/v1/order?symbol="+ symbol+ "&reverse=true&count=500";

            string res = await SecretCodeRequestGET(json, url);
            Error = json + "\n" + res;

            ordCount = -1;

            // An empty array means no orders: ordCount becomes 0 but the method still returns
            // null, so only ordCount separates it from a failure.
            if (res=="[]")
            {
                ordCount = 0;
                return null;
            }

            if (res.Length < 5) return null;
            if (res.Substring(0, 5) == "ERROR") return null;
            if (res.ToLower().Contains("error")) return null;
            List<Order> result = new List<Order>();

            try
            {
                List<Order> orders = JsonConvert.DeserializeObject<List<Order>>(res);
                if (orders != null && orders.Count > 0)
                {
                    for (int i = 0; i < orders.Count; i++)
                    {
                        // An empty symbol keeps orders of every symbol; otherwise each order's
                        // symbol is checked again here.
                        if (orders[i].OrderStatus== "New" && orders[i].Quantity != null && (symbol == "" || (symbol != "" && orders[i].Symbol == symbol)))
                        {
                            result.Add(orders[i]);
                        }
                    }
                }
                ordCount = result.Count;

                return result;
            }
            catch { return null; }

        }

        /// <summary>
        /// Reads all positions and keeps those with entry price, quantity and unrealised PnL all
        /// present, optionally for one symbol, converted to non-nullable Position records.
        /// </summary>
        public static async Task<List<Position>> GetPositions(string symbol)
        {
            string json = "";
            if (symbol == "") {
                json = "";}
            else
            {
                json = "{\"symbol\":\"" + symbol + "\"}";
            }

            string url = "/api/v1/position";


            string res = await SecretCodeRequestGET(json, url);
            // posCount is reset only after the request returns, so during the await it still holds
            // the previous call's value.
            posCount = -1;
            Error = json + "\n" + res;

            if (res == "[]")
            {
                posCount = 0;
                return null;
            }

            if (res.Length < 5) return null;
            if (res.Substring(0, 5) == "ERROR") return null;
            if (res.ToLower().Contains("error")) return null;
            List<Position> result = new List<Position>();

            try
            {
                // Parsed into Position2, whose nullable fields accept JSON nulls that would make
                // Newtonsoft throw for Position's plain doubles.
                List<Position2> positions = JsonConvert.DeserializeObject<List<Position2>>(res);

                if (positions == null || positions.Count <= 0) return null;

                for (int i = 0; i < positions.Count; i++)
                {
                    // Entries missing any of the three values are skipped, which is why the casts
                    // below never meet a null.
                    if (positions[i].Price != null && positions[i].Quantity != null && positions[i].UnrealPNL != null && (symbol == "" || (symbol != "" && positions[i].Symbol == symbol)))
                    {
                        Position position = new Position();
                        position.Symbol = positions[i].Symbol;
                        position.UnrealPNL = (double)positions[i].UnrealPNL;
                        position.Price = (double)positions[i].Price;
                        position.Quantity = (double)positions[i].Quantity;
                        result.Add(position);
                    }
                }

                // If every entry is filtered out, an empty list comes back with posCount 0, unlike
                // a [] reply, which returns null.
                posCount = result.Count;

                return result;
            }
            catch { return null; }

        }
        /// <summary>
        /// Market order: no price is sent, and only the quantity is trimmed to whole lots as in
        /// SendOrder.
        /// </summary>
        public static async Task<Order> SendMktOrder(string symbol, string side, double quantity)
        {

            double q = quantity - (quantity % LotSize[symbol]);

            string json = "{\"symbol\":\"" + symbol + "\", \"side\": \"" + side + "\", \"orderQty\": " + q.ToString().Replace(',', '.') + ", \"ordType\": \"Market\"}";

            string url = "/api/v1/order";

            string res = await SecretCodeRequestPOST(json, url);
            Error = json + "\n" + res;

            if (res.Length < 5) return null;
            if (res.Substring(0, 5) == "ERROR") return null;
            if (res.ToLower().Contains("error")) return null;
            try
            {
                Order result = JsonConvert.DeserializeObject<Order>(res);
                return result;
            }
            catch { return null; }

        }

        /// <summary>
        /// Loads every active instrument's lot and tick size into the shared dictionaries and
        /// returns true, or false for a failed, short, error-bearing, unparsable or empty reply.
        /// </summary>
        public static async Task<bool> Init()
        {
            string json = "";
            string url = "/api/v1/instrument/active";

            string res = await OpenCodeRequest(json, url);
            Error = json + "\n" + res;

            if (res.Length < 5) return false;
            if (res.Substring(0, 5) == "ERROR") return false;
            if (res.ToLower().Contains("error")) return false;

            List<Instrument> result;
            try
            {
                result = JsonConvert.DeserializeObject<List<Instrument>>(res);
            }
            catch { return false; }

            if (result == null || result.Count <= 0) return false;

            // The dictionaries are emptied only after a usable list arrives, so a failed refresh
            // leaves the previous sizes in place.
            if (LotSize != null) LotSize.Clear();
            if (TickSize != null) TickSize.Clear();

            for (int i = 0; i < result.Count; i++)
            {
                // Dictionary.Add throws on a repeated symbol; this loop is outside the try, so
                // such a reply faults the returned task and leaves the dictionaries partly filled.
                LotSize.Add(result[i].Symbol, result[i].LotSize);
                TickSize.Add(result[i].Symbol, result[i].TickSize);
            }

            return true;
        }

        /// <summary>
        /// Fetches the deposit address for currency and returns it as plain text, or "" on failure.
        /// </summary>
        public static async Task<string> GetWallet(string currency)
        {
            string json = "";
            if (currency == "") { json = ""; }
            else
            {
                json = "{\"currency\":\"" + currency + "\"}";
            }
            // An empty currency leaves the query off the path entirely.
            string url = "/api/v1/user/depositAddress" + (currency == "" ? "" : "?currency=" + currency);

            string res = await SecretCodeRequestGET(json, url);
            Error = json + "\n" + res;

            if (res.Length < 5) return "";
            if (res.Substring(0, 5) == "ERROR") return "";
            if (res.ToLower().Contains("error")) return "";

            // Trims double quotes at both ends, turning a quoted JSON string reply into its bare
            // text.
            return res.Trim('"');
        }

        public static async Task<string> CancelAllOrders(string symbol)
        {
            string json = "{\"symbol\":\"" + symbol + "\"}";
            // The symbol in the query is covered by the signature; an empty symbol sends symbol=
            // with no value.
            string url = "/api/v1/order/all?symbol=" + symbol;

            string res = await SecretCodeRequestDELETE(json, url);
            Error = json + "\n" + res;

            if (res.Length < 5) return "";
            if (res.Substring(0, 5) == "ERROR") return "";
            if (res.ToLower().Contains("error")) return "";
            try
            {
                // The reply is the list of cancelled orders. Returns the ID of the first one; an
                // empty list or a parse failure gives "".
                List<Order> result = JsonConvert.DeserializeObject<List<Order>>(res);
                return result[0].OrderID;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Fetches the unauthenticated API root and returns its timestamp field as text, or "" when
        /// the request fails or the reply does not parse.
        /// </summary>
        public static async Task<string> TestConnection()
        {
            string json = "";
            string url = "/api/v1/";

            string res = await OpenCodeRequest(json, url);
            Error = json + "\n" + res;

            // Only the length and ERROR prefix tests apply here; there is no check for the word
            // error before parsing.
            if (res.Length < 5) { return ""; }
            if (res.Substring(0, 5) == "ERROR") { return ""; }
            try
            {
                Connect result = JsonConvert.DeserializeObject<Connect>(res);
                return result.ServerTime.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Fetches count trade buckets of size tf for symbol with reverse=true, returning null for
        /// a failed or empty reply.
        /// </summary>
        public static async Task<List<Candles>> GetCandles(string symbol, string tf, int count)
        {
            string json = "";
            string url = "/api/v1/trade/bucketed?binSize=" + tf + "&symbol=" + symbol + "&count=" + count + "&reverse=true";

            string res = await OpenCodeRequest(json, url);
            // Here Error holds the full request address rather than the reply, so the request can
            // be repeated by hand.
            Error = ApiUrl + url;

            if (res.Length < 5) return null;
            if (res.Substring(0, 5) == "ERROR") return null;
            if (res.ToLower().Contains("error")) return null;
            try
            {
                List<Candles> result = JsonConvert.DeserializeObject<List<Candles>>(res);
                if (result == null || result.Count <= 0) return null;
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Fetches the level-2 book for symbol with depth=10 and splits the flat list of quotes
        /// into bids and asks.
        /// </summary>
        public static async Task<Depth> GetLevel2Data(string symbol)
        {
            string json = "";
            string url = "/api/v1/orderBook/L2?symbol=" + symbol + "&depth=10";

            string res = await OpenCodeRequest(json, url);
            Error = url + "\n" + res;

            if (res.Length < 5) return null;
            if (res.Substring(0, 5) == "ERROR") return null;
            if (res.ToLower().Contains("error")) return null;
            try
            {
                List<Quotes> result = JsonConvert.DeserializeObject<List<Quotes>>(res);
                if (result == null || result.Count <= 0) return null;

                List<Quote> bids = new List<Quote>();
                // Buy entries become bids in the order they appear in the reply.
                for (int i = 0; i < result.Count; i++)
                    if (result[i].Side.ToLower() == "buy")
                    {
                        Quote quote = new Quote();
                        quote.Quantity = result[i].Quantity;
                        quote.Rate = result[i].Rate;
                        bids.Add(quote);
                    }

                List<Quote> asks = new List<Quote>();
                // Sell entries are walked from the end, so asks come out in the reverse of reply
                // order; a null Side throws in either loop and the catch returns null.
                for (int i = result.Count - 1; i >= 0; i--)
                    if (result[i].Side.ToLower() == "sell")
                    {
                        Quote quote = new Quote();
                        quote.Quantity = result[i].Quantity;
                        quote.Rate = result[i].Rate;
                        asks.Add(quote);
                    }

                Depth depth = new Depth();
                depth.Bids = bids;
                depth.Asks = asks;

                return depth;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the account's Filled orders, optionally for one symbol, with histCount tracking
        /// the outcome as ordCount does for open orders.
        /// </summary>
        public static async Task<List<Order>> GetHistoryOrders(string symbol)
        {

            string json;
            if (symbol == "") { json = ""; }
            else
            {
                json = "{\"symbol\":\"" + symbol + "\"}";
            }
            // The symbol is not in the path; filtering by symbol happens in the loop below.
            string url = "/api/v1/order?reverse=true";

            string res = await SecretCodeRequestGET(json, url);
            Error = json + "\n" + res;

            histCount = -1;

            if (res == "[]")
            {
                histCount = 0;
                return null;
            }

            if (res.Length < 5) return null;
            if (res.Substring(0, 5) == "ERROR") return null;
            if (res.ToLower().Contains("error")) return null;
            List<Order> result = new List<Order>();

            try
            {
                List<Order> orders = JsonConvert.DeserializeObject<List<Order>>(res);
                if (orders != null && orders.Count > 0)
                {
                    // Walks the reply backwards, so the result is in the reverse of the
                    // reverse=true reply order.
                    for (int i = orders.Count - 1; i >= 0; i--)
                    {
                        if (orders[i].OrderStatus == "Filled" && (symbol == "" || ((symbol != "" && orders[i].Symbol == symbol))))
                        {
                            result.Add(orders[i]);
                        }
                    }
                }

                histCount = result.Count;
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Stop order: stopPx is the trigger price, rounded to the tick size like SendOrder's
        /// price, with execInst LastPrice and no limit price.
        /// </summary>
        public static async Task<Order> SendStopOrder(string symbol, string side, double quantity, double price)
        {
            double q = quantity - (quantity % LotSize[symbol]);
            double p = Math.Round(price / TickSize[symbol]) * TickSize[symbol];

            string json = "{\"symbol\":\"" + symbol + "\", \"side\": \"" + side + "\", \"orderQty\": " + q.ToString().Replace(',', '.') + ", \"stopPx\": " + p.ToString().Replace(',', '.') + ", \"ordType\": \"Stop\", \"execInst\": \"LastPrice\"}";
            string url = "/api/v1/order";

            string res = await SecretCodeRequestPOST(json, url);
            Error = json + "\n" + res;

            if (res.Length < 5) return null;
            if (res.Substring(0, 5) == "ERROR") return null;
            if (res.ToLower().Contains("error")) return null;
            try
            {
                Order result = JsonConvert.DeserializeObject<Order>(res);
                return result;
            }
            catch
            { return null; }

        }

        /// <summary>
        /// Reads margin figures for XBt and returns the wallet and margin balance, or null on
        /// failure.
        /// </summary>
        public static async Task<Balance> GetBalance()
        {
            string json = "";
            string url = "/api/v1/user/margin?currency=XBt";

            string res = await SecretCodeRequestGET(json, url);
            Error = json + "\n" + res;

            if (res.Length < 5) return null;
            if (res.Substring(0, 5) == "ERROR") return null;
            if (res.ToLower().Contains("error")) return null;
            try
            {
                Balance result = JsonConvert.DeserializeObject<Balance>(res);
                return result;
            }
            catch { return null; }
        }

        // ----------------------------------
        /*
         * CLASS DEFINITIONS
         */
        // ----------------------------------

        public class Position
        {
            /// <summary>
            /// Built by GetPositions from Position2 once all three numbers are known to be present.
            /// </summary>
            [JsonProperty("symbol")]
            public string Symbol { get; set; }

            [JsonProperty("unrealisedPnl")]
            public double UnrealPNL { get; set; }

            [JsonProperty("avgEntryPrice")]
            public double Price { get; set; }

            [JsonProperty("currentQty")]
            public double Quantity { get; set; }
        }

        /// <summary>
        /// Position reply shape with nullable numbers, so missing values deserialize instead of
        /// throwing.
        /// </summary>
        public class Position2
        {
            [JsonProperty("symbol")]
            public string Symbol { get; set; }

            [JsonProperty("unrealisedPnl")]
            public double? UnrealPNL { get; set; }

            [JsonProperty("avgEntryPrice")]
            public double? Price { get; set; }

            [JsonProperty("currentQty")]
            public double? Quantity { get; set; }
        }

        /// <summary>
        /// One order from a reply; numeric fields are nullable so absent or null values
        /// deserialize, and GetOpenOrders drops entries whose Quantity is null.
        /// </summary>
        public class Order
        {
            [JsonProperty("symbol")]
            public string Symbol { get; set; }

            [JsonProperty("orderID")]
            public string OrderID { get; set; }

            [JsonProperty("side")]
            public string Side { get; set; }

            [JsonProperty("orderQty")]
            public double? Quantity { get; set; }

            [JsonProperty("price")]
            public double? Price { get; set; }

            [JsonProperty("ordType")]
            public string OrderType { get; set; }

            [JsonProperty("ordStatus")]
            public string OrderStatus { get; set; }

            [JsonProperty("stopPx")]
            public double? PriceStop { get; set; }
        }

        public class OrderCancel
        {
            [JsonProperty("symbol")]
            public string Symbol { get; set; }

            [JsonProperty("orderID")]
            public string OrderID { get; set; }

        }

        /// <summary>
        /// Entry of the active instrument list; Init copies LotSize and TickSize into the
        /// dictionaries keyed by Symbol.
        /// </summary>
        public class Instrument
        {
            [JsonProperty("symbol")]
            public string Symbol { get; set; }

            [JsonProperty("lotSize")]
            public double LotSize { get; set; }

            [JsonProperty("tickSize")]
            public double TickSize { get; set; }

        }

        /// <summary>
        /// Maps the timestamp field, unlike the class of the same name in BitMex, which reads
        /// serverTime.
        /// </summary>
        public class Connect
        {
            [JsonProperty("timestamp")]
            public double ServerTime { get; set; }

        }

        /// <summary>
        /// One bucket from GetCandles; Time is parsed from the timestamp field into a DateTime.
        /// </summary>
        public class Candles
        {
            [JsonProperty("timestamp")]
            public DateTime Time { get; set; }

            [JsonProperty("open")]
            public double Open { get; set; }

            [JsonProperty("high")]
            public double High { get; set; }

            [JsonProperty("low")]
            public double Low { get; set; }

            [JsonProperty("close")]
            public double Close { get; set; }

            [JsonProperty("volume")]
            public long Volume { get; set; }
        }

        /// <summary>
        /// One price level in Depth; unlike Quotes it carries no side, since the list it sits in
        /// gives the side.
        /// </summary>
        public class Quote
        {
            [JsonProperty("price")]
            public double Rate { get; set; }

            [JsonProperty("size")]
            public double Quantity { get; set; }
        }

        public class Quotes
        {
            [JsonProperty("side")]
            public string Side { get; set; }

            [JsonProperty("price")]
            public double Rate { get; set; }

            [JsonProperty("size")]
            public double Quantity { get; set; }
        }

        /// <summary>
        /// Result of GetLevel2Data: Bids in reply order and Asks in reversed reply order.
        /// </summary>
        public class Depth
        {
            public List<Quote> Bids { get; set; }
            public List<Quote> Asks { get; set; }
        }

        /// <summary>
        /// Two fields of the margin reply read by GetBalance, in whatever units that reply uses for
        /// XBt.
        /// </summary>
        public class Balance
        {
            [JsonProperty("walletBalance")]
            public double WalletBalance { get; set; }

            [JsonProperty("marginBalance")]
            public double MarginBalance { get; set; }
        }

    }
}
