/*
 * Checks a licence by sending the licence number, bot name and wallet as query parameters to a
 * fixed licensing URL. The check passes only when the server's reply text equals the wallet string
 * exactly. isAuthorized builds the URL and calls OpenCodeRequest, which posts an empty JSON body
 * and returns the response body, or a string starting with "ERROR:" when the request fails.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace StretcherBot
{
    public class Security
    {
        private static string url = "http://licensing.vendor.example/auth.php";
        /// <summary>
        /// Returns true only on an exact, case-sensitive match between the reply and wallet. Any
        /// other reply, including error text, is handed back through message.
        /// </summary>
        public static bool isAuthorized(string licence_number, string botname, string wallet, out string message)
        {
            message = "Start error";
            string code_wallet = wallet;
            string code_read_wallet = OpenCodeRequest("", url + "?login=" + licence_number + "&pass=" + botname + "&code=" + code_wallet);
            if (code_wallet == code_read_wallet)
            {
                return true;
            }
            message = code_read_wallet;
            return false;
        }

        /// <summary>
        /// Returns the 16-byte digest as 32 uppercase hex characters. BitConverter yields pairs
        /// like "0A-1B", and the dashes are removed.
        /// </summary>
        private static string MD5Hash(string input)
        {
            MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider();
            byte[] inputBytes = Encoding.Default.GetBytes(input);
            byte[] output = MD5.ComputeHash(inputBytes);
            return BitConverter.ToString(output).Replace("-", "");
        }

        private static string OpenCodeRequest(string json, string url)
        {
            string answerFromServer = "ERROR: null string";
            Byte[] postBytes = Encoding.ASCII.GetBytes(json);
            HttpWebRequest postRequest = (HttpWebRequest)WebRequest.Create(url);

            postRequest.Method = "POST";
            postRequest.ContentType = "application/json";

            // ContentLength must be set before GetRequestStream is called. With the empty body
            // from isAuthorized it is 0.
            postRequest.ContentLength = postBytes.Length;
            try
            {
                using (Stream requestStream = postRequest.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                    requestStream.Close();
                }
                using (HttpWebResponse response = (HttpWebResponse)postRequest.GetResponse())
                {
                    StreamReader sr = new StreamReader(response.GetResponseStream());
                    StringBuilder sb = new StringBuilder();
                    sb.Append(sr.ReadToEnd());
                    answerFromServer = sb.ToString();
                    response.Close();
                }
            }
            catch (WebException exc)
            {
                WebExceptionStatus code = exc.Status;
                // Only a protocol error, where the server answered with a failing status, has a
                // response body to read. Other failures fall through and return the initial
                // "ERROR: null string".
                if (code == WebExceptionStatus.ProtocolError)
                {
                    StreamReader sr = new StreamReader(exc.Response.GetResponseStream());
                    StringBuilder sb = new StringBuilder();
                    sb.Append(sr.ReadToEnd());
                    answerFromServer = sb.ToString();
                    HttpWebResponse r = (HttpWebResponse)exc.Response;
                    // A 404, for example, yields the prefix followed by "404 - NotFound - " and
                    // the server's body.
                    return "ERROR: Статусный код ошибки: " + (int)r.StatusCode + " - " + r.StatusCode.ToString() + " - " + answerFromServer.ToString();
                }

            }

            return answerFromServer;
        }

    }
}
