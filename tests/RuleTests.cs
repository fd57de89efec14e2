/*
 * Tests refusals and failures: the server rejects a request, replies with no rows, or cannot be
 * reached. Each test uses the same fresh StandIn setup as JobTests.
 */
using System.Threading.Tasks;
using StretcherBot;
using Xunit;

namespace BitmexClient.Tests
{
    public class RuleTests : StandIn
    {
        [Fact]
        public async Task QuantityBelowOneLotIsRefused()
        {
            Assert.Null(await BitmexAsync.SendOrder("XBTUSD", "Buy", 99, 49000));
            // 99 is below one lot of 100, so the library sends 0, and the server refuses any
            // quantity not above zero. Error carries both the body sent and the server's message.
            Assert.Contains("\"orderQty\": 0", BitmexAsync.Error);
            Assert.Contains("Invalid orderQty", BitmexAsync.Error);
        }

        [Fact]
        public async Task EmptyRepliesCountZero()
        {
            // A successful reply with no rows gives null with a count of 0, while a failed call
            // gives null with −1, so only the count tells the two apart.
            Assert.Null(await BitmexAsync.GetOpenOrders("XBTUSD"));
            Assert.Equal(0, BitmexAsync.ordCount);
            Assert.Null(await BitmexAsync.GetHistoryOrders("XBTUSD"));
            Assert.Equal(0, BitmexAsync.histCount);
            Assert.Null(await BitmexAsync.GetPositions("XBTUSD"));
            Assert.Equal(0, BitmexAsync.posCount);
        }

        [Fact]
        public async Task WrongSecretIsRefusedOnEverySignedCall()
        {
            // With the wrong secret, every signed call gets a 401. Calls returning an object give
            // null, string calls give "", and the counts are −1.
            BitmexAsync.Secret = "wrong";
            Assert.Null(await BitmexAsync.SendOrder("XBTUSD", "Buy", 100, 49000));
            Assert.Contains("Signature not valid", BitmexAsync.Error);
            Assert.Null(await BitmexAsync.SendStopOrder("XBTUSD", "Sell", 100, 49000));
            Assert.Null(await BitmexAsync.SendMktOrder("XBTUSD", "Buy", 100));
            Assert.Equal("", await BitmexAsync.CancelOrder("x"));
            Assert.Equal("", await BitmexAsync.CancelAllOrders("XBTUSD"));
            Assert.Null(await BitmexAsync.GetOpenOrders("XBTUSD"));
            Assert.Equal(-1, BitmexAsync.ordCount);
            Assert.Null(await BitmexAsync.GetHistoryOrders("XBTUSD"));
            Assert.Equal(-1, BitmexAsync.histCount);
            Assert.Null(await BitmexAsync.GetPositions("XBTUSD"));
            Assert.Equal(-1, BitmexAsync.posCount);
            Assert.Null(await BitmexAsync.GetBalance());
            Assert.Equal("", await BitmexAsync.GetWallet("XBt"));
            Assert.Contains("Signature not valid", BitmexAsync.Error);

            BitmexAsync.Secret = "testSecret";
            // The good secret works again at once, because the server records a nonce only after
            // its signature has passed.
            Assert.Null(await BitmexAsync.GetOpenOrders(""));
            Assert.Equal(0, BitmexAsync.ordCount);
        }

        [Fact]
        public async Task NoServerGivesNothingAndTheError()
        {
            // With the server stopped, every call fails at connection. BitMex.Error starts with
            // "ERROR: ", while BitmexAsync.Error is only checked to contain it.
            server.Stop();
            Assert.Null(await BitMex.GetInstuments());
            Assert.StartsWith("ERROR: ", BitMex.Error);
            Assert.Equal("", await BitmexAsync.TestConnection());
            Assert.False(await BitmexAsync.Init());
            Assert.Null(await BitmexAsync.GetCandles("XBTUSD", "1h", 2));
            Assert.Null(await BitmexAsync.GetLevel2Data("XBTUSD"));
            Assert.Contains("ERROR: ", BitmexAsync.Error);
            Assert.Null(await BitmexAsync.GetBalance());
            Assert.Contains("ERROR: ", BitmexAsync.Error);
            Assert.Null(await BitmexAsync.GetOpenOrders("XBTUSD"));
            Assert.Equal(-1, BitmexAsync.ordCount);
        }
    }
}
