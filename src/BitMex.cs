/*
 * Fetches the exchange's active instruments over an unauthenticated GET and turns the JSON reply
 * into Symbols records, each holding a symbol and its tick size. GetInstuments builds the address
 * from ApiUrl, passes it to OpenCodeRequest, stores the raw reply in Error, and returns null for a
 * reply that is short, failed, mentions error or parses to an empty list.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;


namespace StretcherBot
{
    public class BitMex
    {
        public static string ApiUrl = "https://testnet.bitmex.com/api/v1";
        public static string Error = "";


        /// <summary>
        /// Returns the response body as text even for an error status, since GetAsync does not
        /// throw on those; only a thrown exception yields "ERROR: " plus the exception text.
        /// </summary>
        private static async Task<string> OpenCodeRequest(string json, string url)
        {
            string returnString = "ERROR: Null";

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            try
            {
                using (HttpClient client = new System.Net.Http.HttpClient())
                {

                    using (HttpResponseMessage response = await client.GetAsync(new System.Uri(url)))
                    {
                        returnString = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (System.Exception e)
            {
                returnString = "ERROR: " + e.ToString();
            }

            return returnString;
        }


        public class Symbols
        {
            [JsonProperty("symbol")]
            public string Symbol { get; set; }

            [JsonProperty("tickSize")]
            public double TickSize { get; set; }
        }


        public static async Task<List<Symbols>> GetInstuments()
        {
            string json = "";
            string url = ApiUrl + "/instrument/active";

            string res = await OpenCodeRequest(json, url);
            // Error keeps the raw reply of the latest call, success or not, so a caller can see
            // why null came back.
            Error = res;
            // A reply under five characters would make Substring(0, 5) throw, so it is rejected
            // before the ERROR prefix test.
            if (res.Length < 5) return null;
            if (res.Substring(0, 5) == "ERROR") return null;

            try
            {
                // The word error in any letter case anywhere in the reply counts as failure, even
                // inside otherwise parsable JSON.
                if (res.ToLower().Contains("error")) return null;
                List<Symbols> symbols = JsonConvert.DeserializeObject<List<Symbols>>(res);
                if (symbols.Count > 0) return symbols;
                else return null;
            }
            catch { return null; }

        }

        public class Connect
        {
            [JsonProperty("serverTime")]
            public double ServerTime { get; set; }

        }



    }
}
