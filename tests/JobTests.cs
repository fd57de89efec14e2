/*
 * Tests each client call against a Server started in this process from testdata.json. xUnit runs
 * StandIn's constructor before every test. It starts a fresh server on a free port, so orders,
 * positions and nonces never carry over between tests. It then points both client classes at that
 * server and runs Init, so the order calls have lot and tick sizes. Parallel runs are turned off
 * because the library's URLs, credentials, counters and Error are static and shared by every test.
 * The expected numbers follow from the test data: XBTUSD lots of 100 and prices in steps of 0.5,
 * best ask 50000.5 and best bid 50000.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using BitmexStub;
using StretcherBot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BitmexClient.Tests
{
    /// <summary>
    /// Each test gets a fresh stand-in in this process, and sets the library up as a caller does.
    /// </summary>
    public class StandIn : IDisposable
    {
        protected Server server;
        protected string url;

        public StandIn()
        {
            server = new Server(Path.Combine(AppContext.BaseDirectory, "testdata.json"));
            // Port 0 lets the server pick a free port, and Start returns the URL actually bound,
            // which is then used for both client classes.
            url = server.Start("http://127.0.0.1:0");
            BitMex.ApiUrl = url + "/api/v1";
            BitmexAsync.ApiUrl = url;
            BitmexAsync.ApiKey = "testKey";
            BitmexAsync.Secret = "testSecret";
            // Init is waited on here because SendOrder and the other order calls look up the
            // LotSize and TickSize it fills.
            BitmexAsync.Init().Wait();
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    public class JobTests : StandIn
    {
        [Fact]
        public async Task ListsActiveInstruments()
        {
            List<BitMex.Symbols> symbols = await BitMex.GetInstuments();
            // The test data holds two active instruments, with XBTUSD first and ETHUSD second.
            Assert.Equal(2, symbols.Count);
            Assert.Equal("XBTUSD", symbols[0].Symbol);
            Assert.Equal(0.05, symbols[1].TickSize);
        }

        [Fact]
        public async Task TestConnectionGivesServerTime()
        {
            string time = await BitmexAsync.TestConnection();
            double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // TestConnection returns the server's timestamp in Unix milliseconds as text, so it
            // must fall within a minute of the local clock.
            Assert.InRange(double.Parse(time), now - 60000, now + 60000);
        }

        [Fact]
        public async Task InitLoadsLotAndTickSizes()
        {
            // The dictionaries are emptied first, so the test passes only if this Init fills them
            // again, not on the constructor's earlier run.
            BitmexAsync.LotSize.Clear();
            BitmexAsync.TickSize.Clear();
            Assert.True(await BitmexAsync.Init());
            Assert.Equal(100, BitmexAsync.LotSize["XBTUSD"]);
            Assert.Equal(0.05, BitmexAsync.TickSize["ETHUSD"]);
        }

        [Fact]
        public async Task GetCandlesGivesAtMostCountNewestFirst()
        {
            List<BitmexAsync.Candles> candles = await BitmexAsync.GetCandles("XBTUSD", "1h", 2);
            Assert.Equal(2, candles.Count);
            Assert.Equal(new DateTime(2026, 12, 13, 12, 0, 0), candles[0].Time.ToUniversalTime());
            Assert.Equal(50000, candles[0].Close);
            // The server sorts candles oldest first and reverses them only when reverse=true, so a
            // newest-first result means the library asks for reversed rows and count caps them at
            // 2.
            Assert.True(candles[0].Time > candles[1].Time);
        }

        [Fact]
        public async Task GetLevel2DataGivesTenBestLevelsEachSide()
        {
            BitmexAsync.Depth depth = await BitmexAsync.GetLevel2Data("XBTUSD");
            // The server sends sell levels from high to low. Asks arriving lowest first and bids
            // highest first means the library puts each side best first. The spread here is one
            // tick, 50000 to 50000.5.
            Assert.Equal(10, depth.Asks.Count);
            Assert.Equal(10, depth.Bids.Count);
            Assert.Equal(50000.5, depth.Asks[0].Rate);
            Assert.Equal(50000, depth.Bids[0].Rate);
            for (int i = 1; i < 10; i++)
            {
                Assert.True(depth.Asks[i].Rate > depth.Asks[i - 1].Rate);
                Assert.True(depth.Bids[i].Rate < depth.Bids[i - 1].Rate);
            }
        }

        [Fact]
        public async Task SendOrderRoundsToLotAndTickAndIsListed()
        {
            BitmexAsync.Order order = await BitmexAsync.SendOrder("XBTUSD", "Buy", 1234, 49000.26);
            // The server refuses a quantity or price off the lot and tick grid, so the library
            // must align them first: 1234 becomes 1200 and 49000.26 becomes 49000.5.
            Assert.Equal(1200, order.Quantity);
            Assert.Equal(49000.5, order.Price);
            Assert.Equal("New", order.OrderStatus);
            List<BitmexAsync.Order> open = await BitmexAsync.GetOpenOrders("XBTUSD");
            Assert.Equal(order.OrderID, open[0].OrderID);
        }

        [Fact]
        public async Task SendStopOrderPlacesAStop()
        {
            BitmexAsync.Order order = await BitmexAsync.SendStopOrder("XBTUSD", "Sell", 100, 49000.3);
            Assert.Equal("Stop", order.OrderType);
            // Stop prices are aligned to the tick as well: 49000.3 becomes 49000.5.
            Assert.Equal(49000.5, order.PriceStop);
            Assert.Equal("New", order.OrderStatus);
        }

        [Fact]
        public async Task SendMktOrderFillsAtBestAskAndMovesPosition()
        {
            BitmexAsync.Order order = await BitmexAsync.SendMktOrder("XBTUSD", "Buy", 250);
            Assert.Equal("Filled", order.OrderStatus);
            // 250 becomes 200 lots of 100. A market buy fills at the lowest Sell level of the
            // book, 50000.5, and the position then holds that quantity at that entry.
            Assert.Equal(200, order.Quantity);
            Assert.Equal(50000.5, order.Price);
            List<BitmexAsync.Position> positions = await BitmexAsync.GetPositions("XBTUSD");
            Assert.Equal(200, positions[0].Quantity);
            Assert.Equal(50000.5, positions[0].Price);
        }

        [Fact]
        public async Task CancelOrderRemovesItFromOpenOrders()
        {
            BitmexAsync.Order order = await BitmexAsync.SendOrder("XBTUSD", "Buy", 100, 49000);
            Assert.Equal(order.OrderID, await BitmexAsync.CancelOrder(order.OrderID));
            // The list is empty, not null. The server still returns the cancelled order and the
            // library drops it. A reply with no rows at all gives null instead (see
            // EmptyRepliesCountZero).
            Assert.Empty(await BitmexAsync.GetOpenOrders("XBTUSD"));
            Assert.Equal(0, BitmexAsync.ordCount);
        }

        [Fact]
        public async Task CancelAllOrdersCancelsThatSymbolOnly()
        {
            BitmexAsync.Order a = await BitmexAsync.SendOrder("XBTUSD", "Buy", 100, 49000);
            BitmexAsync.Order b = await BitmexAsync.SendOrder("XBTUSD", "Sell", 100, 51000);
            BitmexAsync.Order eth = await BitmexAsync.SendOrder("ETHUSD", "Buy", 1, 2400);
            string id = await BitmexAsync.CancelAllOrders("XBTUSD");
            // CancelAllOrders returns one ID, which may be either of the two XBTUSD orders.
            Assert.Contains(id, new[] { a.OrderID, b.OrderID });
            // An empty symbol makes the server list every symbol, so only the ETHUSD order should
            // remain New.
            List<BitmexAsync.Order> open = await BitmexAsync.GetOpenOrders("");
            Assert.Single(open);
            Assert.Equal(eth.OrderID, open[0].OrderID);
        }

        [Fact]
        public async Task GetOpenOrdersKeepsNewOrdersOfTheSymbol()
        {
            BitmexAsync.Order limit = await BitmexAsync.SendOrder("XBTUSD", "Buy", 100, 49000);
            await BitmexAsync.SendOrder("ETHUSD", "Buy", 1, 2400);
            await BitmexAsync.SendMktOrder("XBTUSD", "Buy", 100);
            List<BitmexAsync.Order> open = await BitmexAsync.GetOpenOrders("XBTUSD");
            // The server returns both XBTUSD orders, the New limit and the Filled market order,
            // and the library keeps only the New one.
            Assert.Single(open);
            Assert.Equal(limit.OrderID, open[0].OrderID);
            Assert.Equal(1, BitmexAsync.ordCount);
        }

        [Fact]
        public async Task GetHistoryOrdersKeepsFilledOfTheSymbolOldestFirst()
        {
            BitmexAsync.Order first = await BitmexAsync.SendMktOrder("XBTUSD", "Buy", 100);
            await BitmexAsync.SendMktOrder("ETHUSD", "Buy", 1);
            await BitmexAsync.SendOrder("XBTUSD", "Buy", 100, 49000);
            BitmexAsync.Order second = await BitmexAsync.SendMktOrder("XBTUSD", "Sell", 200);
            List<BitmexAsync.Order> history = await BitmexAsync.GetHistoryOrders("XBTUSD");
            // Only Filled XBTUSD orders count: the New limit and the ETHUSD fill are left out, and
            // the order stays oldest first.
            Assert.Equal(2, history.Count);
            Assert.Equal(first.OrderID, history[0].OrderID);
            Assert.Equal(second.OrderID, history[1].OrderID);
            Assert.Equal(2, BitmexAsync.histCount);
        }

        [Fact]
        public async Task GetPositionsKeepsOpenPositionsOfTheSymbol()
        {
            await BitmexAsync.SendMktOrder("XBTUSD", "Sell", 100);
            await BitmexAsync.SendMktOrder("ETHUSD", "Buy", 3);
            List<BitmexAsync.Position> positions = await BitmexAsync.GetPositions("XBTUSD");
            Assert.Single(positions);
            Assert.Equal(-100, positions[0].Quantity);
            // A market sell fills at the highest Buy level, 50000, giving −100.
            Assert.Equal(50000, positions[0].Price);

            await BitmexAsync.SendMktOrder("ETHUSD", "Sell", 3);
            positions = await BitmexAsync.GetPositions("");
            // The ETHUSD position is now 0. The server still returns its row, so the library must
            // be the one dropping zero positions.
            Assert.Single(positions);
            Assert.Equal("XBTUSD", positions[0].Symbol);
            Assert.Equal(1, BitmexAsync.posCount);
        }

        [Fact]
        public async Task GetBalanceAddsUnrealisedPnl()
        {
            await BitmexAsync.SendMktOrder("XBTUSD", "Buy", 100);
            BitmexAsync.Balance balance = await BitmexAsync.GetBalance();
            Assert.Equal(5000000, balance.WalletBalance);
            // A buy of 100 at 50000.5, with XBTUSD marked at 50000 in the test data, gives a PnL
            // of 100 × −0.5 = −50.
            Assert.Equal(5000000 - 50, balance.MarginBalance);
        }

        [Fact]
        public async Task GetWalletGivesAddressWithoutQuotes()
        {
            // The server replies with the address as a JSON string, quotes included, and GetWallet
            // must strip them.
            Assert.Equal("2NTestDepositAddress", await BitmexAsync.GetWallet("XBt"));
            Assert.Equal("0xTestDepositAddress", await BitmexAsync.GetWallet("USDt"));
        }

        [Fact]
        public void LicenceCheckIsRefused()
        {
            // With the server as the default proxy, the licence request reaches it whatever host
            // it names. The server answers any path ending in /auth.php with 403 and "Licence
            // refused".
            WebRequest.DefaultWebProxy = new WebProxy(url);
            string message;
            Assert.False(Security.isAuthorized("L-1", "bot", "wallet", out message));
            Assert.Contains("403", message);
            Assert.Contains("Licence refused", message);
        }
    }
}
