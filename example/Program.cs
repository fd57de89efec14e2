/*
 * Walks the client library through each of its calls against the server at the URL given, using
 * the key and secret given, and prints one line per call. The public calls run first, then the
 * balance and wallet calls. The order calls follow only once Init has loaded lot and tick sizes,
 * and they chain: the limit buy placed below the best bid is listed, then cancelled by its ID, and
 * after that a market buy is sent and positions and filled history are read. Where a call gives
 * nothing, its line shows the library's error text instead.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using StretcherBot;

namespace Example
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // Three arguments are needed: base URL, key and secret. With fewer, the program prints
            // the usage line and exits.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: dotnet run --project example -- http://127.0.0.1:5050 <apiKey> <secret>");
                return;
            }
            // BitMex gets the base with /api/v1 appended, while BitmexAsync gets the bare base, so
            // the two classes expect different forms of the same URL.
            BitMex.ApiUrl = args[0] + "/api/v1";
            BitmexAsync.ApiUrl = args[0];
            BitmexAsync.ApiKey = args[1];
            BitmexAsync.Secret = args[2];

            string time = await BitmexAsync.TestConnection();
            // An empty time is passed on as "" so that Print shows the error text.
            Print("TestConnection", time == "" ? "" : "server time " + time);

            List<BitMex.Symbols> symbols = await BitMex.GetInstuments();
            string line = "";
            if (symbols != null)
                for (int i = 0; i < symbols.Count; i++)
                    line += symbols[i].Symbol + " tick " + symbols[i].TickSize + "; ";
            // GetInstuments reports its failures in BitMex.Error, not BitmexAsync.Error, so this
            // line is printed here rather than through Print.
            Console.WriteLine("GetInstuments: " + (line == "" ? BitMex.Error.Replace("\n", " ") : line));

            bool ready = await BitmexAsync.Init();
            Print("Init", ready ? "XBTUSD lot " + BitmexAsync.LotSize["XBTUSD"] + ", tick " + BitmexAsync.TickSize["XBTUSD"] : "");

            List<BitmexAsync.Candles> candles = await BitmexAsync.GetCandles("XBTUSD", "1h", 3);
            line = "";
            if (candles != null)
                for (int i = 0; i < candles.Count; i++)
                    line += candles[i].Time.ToString("u") + " close " + candles[i].Close + "; ";
            Print("GetCandles", line);

            BitmexAsync.Depth depth = await BitmexAsync.GetLevel2Data("XBTUSD");
            Print("GetLevel2Data", depth == null ? "" : "best bid " + depth.Bids[0].Rate + ", best ask " + depth.Asks[0].Rate);

            Print("GetWallet", await BitmexAsync.GetWallet("XBt"));

            BitmexAsync.Balance balance = await BitmexAsync.GetBalance();
            Print("GetBalance", balance == null ? "" : "wallet " + balance.WalletBalance + ", margin " + balance.MarginBalance);

            // The order calls look up Init's lot and tick sizes, so they need Init to have succeeded.
            if (!ready) return;
            // Pricing 500 below the best bid keeps the limit buy from crossing the book, so it
            // should still be open when it is listed and cancelled next.
            double below = depth == null ? 0 : depth.Bids[0].Rate - 500;
            BitmexAsync.Order order = await BitmexAsync.SendOrder("XBTUSD", "Buy", 100, below);
            Print("SendOrder", order == null ? "" : order.OrderID + " " + order.Side + " " + order.Quantity + " at " + order.Price);

            List<BitmexAsync.Order> open = await BitmexAsync.GetOpenOrders("XBTUSD");
            // ordCount is set by the GetOpenOrders call just made.
            Print("GetOpenOrders", open == null ? "" : BitmexAsync.ordCount + " open");

            Print("CancelOrder", await BitmexAsync.CancelOrder(order == null ? "" : order.OrderID));

            BitmexAsync.Order market = await BitmexAsync.SendMktOrder("XBTUSD", "Buy", 100);
            Print("SendMktOrder", market == null ? "" : market.OrderID + " " + market.OrderStatus + " at " + market.Price);

            List<BitmexAsync.Position> positions = await BitmexAsync.GetPositions("XBTUSD");
            Print("GetPositions", positions == null ? "" : positions[0].Symbol + " " + positions[0].Quantity + " at " + positions[0].Price + ", pnl " + positions[0].UnrealPNL);

            List<BitmexAsync.Order> history = await BitmexAsync.GetHistoryOrders("XBTUSD");
            Print("GetHistoryOrders", history == null ? "" : BitmexAsync.histCount + " filled");
        }

        /// <summary>
        /// One line per call: its result, or BitmexAsync.Error where the call gave nothing.
        /// </summary>
        static void Print(string call, string result)
        {
            Console.WriteLine(call + ": " + (result == "" ? BitmexAsync.Error.Replace("\n", " ") : result));
        }
    }
}
