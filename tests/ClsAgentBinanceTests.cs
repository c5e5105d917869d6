/*
 * Integration tests that drive ClsAgent and ClsBrokerBinance against the Binance endpoint and the
 * S3 bucket named in the environment, using BINANCE_STUB_APIKEY and BINANCE_STUB_SECRET. They
 * check that login switches the position mode to one-way, that market orders move positions by
 * their signed size, and that saved trades cover only tradeCoins. They also check the timeout
 * counter, the S3 server info, and a login refused for a wrong secret. The tests share remote
 * account state, so they read positions before acting and compare against those values instead of
 * fixed ones.
 */
using Amazon.S3;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace calbeTia.Tests {
    // 對 stubs/run 起的 Binance 與 S3 替身; 同一個類別內依序執行
    public class ClsAgentBinanceTests {
        //-----------------------------------------------------------------
        class Agent : ClsAgent {
            /// <summary>
            /// Exposes the agent's _broker so a test can read and set timeoutCount.
            /// </summary>
            public ClsBroker broker => _broker;
        }
        //-----------------------------------------------------------------
        static ClsAccount Account(string secret = null) {
            // A non-null secret replaces the configured one, which is how a signature failure is
            // forced.
            return new ClsAccount {
                會員 = "member01", Broker = "Binance",
                APIKey = Environment.GetEnvironmentVariable( "BINANCE_STUB_APIKEY" ),
                Secret = secret ?? Environment.GetEnvironmentVariable( "BINANCE_STUB_SECRET" )
            };
        }
        //-----------------------------------------------------------------
        static async Task<decimal> Position(string symbol) {
            // Reads positions through a fresh broker with no agent, so it works even when the
            // agent under test failed to log in. Single throws if the symbol is absent or appears
            // twice.
            var info = await new ClsBrokerBinance( null, Account() ).apiAccount();
            return info.positions.Single( p => p.symbol == symbol ).positionAmt;
        }
        //-----------------------------------------------------------------
        static async Task<Agent> LoggedIn(string tradeCoins = null, string secret = null) {
            var agent = new Agent { tradeCoins = tradeCoins };
            await agent.DoLogin( Account( secret ) );
            return agent;
        }
        //-----------------------------------------------------------------
        [Fact]
        public async Task DoLogin_FromHedgeModeEndsOneWay() {
            var broker = new ClsBrokerBinance( null, Account() );
            // Switches the account to hedge mode first, so the login must actually switch it back.
            await broker.apiChangePositionModel( true );
            Assert.True( ( await broker.apiPositionMode() ).dualSidePosition );

            var agent = await LoggedIn();

            Assert.True( agent.IsLogin );
            Assert.False( ( await broker.apiPositionMode() ).dualSidePosition );
            Assert.Equal( -4059, await broker.apiChangePositionModel( false ) ); // 已是單向持倉
        }
        //-----------------------------------------------------------------
        [Fact]
        public async Task MarketOrders_MovePositionBySignedSize() {
            var agent = await LoggedIn();
            var before = await Position( "BTCUSDT" );

            // Traced: +0.5 followed by -1.25 leaves the position at before - 0.75. DoMarketOrder
            // and DoRawMarketOrder follow the same signed-size rule.
            await agent.DoMarketOrder( new ClsOrder { symbol = "BTCUSDT", size = 0.5m } );
            Assert.Equal( before + 0.5m, await Position( "BTCUSDT" ) );
            await agent.DoRawMarketOrder( "BTCUSDT", -1.25m );
            Assert.Equal( before - 0.75m, await Position( "BTCUSDT" ) );
        }
        //-----------------------------------------------------------------
        [Fact]
        public async Task DoSaveTradeRecord_WritesTradesOfTradeCoins() {
            var agent = await LoggedIn( "BTCUSDT,ETHUSDT" );
            await agent.DoRawMarketOrder( "BTCUSDT", 0.1m );
            await agent.DoRawMarketOrder( "ETHUSDT", -2m );
            // XRPUSDT is traded but is not in tradeCoins, so its trades must not appear in the
            // file.
            await agent.DoRawMarketOrder( "XRPUSDT", 10m );
            var fileName = Path.GetTempFileName();

            await agent.DoSaveTradeRecord( fileName );

            var records = JsonConvert.DeserializeObject<JTradeRecord[]>( File.ReadAllText( fileName ) );
            Assert.Equal( new[] { "BTCUSDT", "ETHUSDT" }, records.Select( r => r.symbol ).Distinct() );
            // The sell of -2 shows up as side SELL with a positive qty of 2, at price 3000.
            var eth = records.Last( r => r.symbol == "ETHUSDT" );
            Assert.Equal( ( "SELL", 2m, 3000m ), ( eth.side, eth.qty, eth.price ) );
        }
        //-----------------------------------------------------------------
        [Fact]
        public async Task IncTimeout_CountsOnlyOnceTimedOutAndResetsAtThree() {
            var agent = await LoggedIn();

            // Traced: a count of 0 stays 0. Set to 1, it goes to 2. The next call reaches three
            // and resets the count to 0.
            await agent.IncTimeout();
            Assert.Equal( 0, agent.broker.timeoutCount );
            agent.broker.timeoutCount = 1;
            await agent.IncTimeout();
            Assert.Equal( 2, agent.broker.timeoutCount );
            await agent.IncTimeout();
            Assert.Equal( 0, agent.broker.timeoutCount );
        }
        //-----------------------------------------------------------------
        [Fact]
        public async Task AddServerInfo_WritesMessageAfterTime() {
            // The broker gets a bare ClsAgent. The text is read back from member01/info/doLogin in
            // the same bucket.
            new ClsBrokerBinance( new ClsAgent(), Account() ).AddServerInfo( "login ok" );

            using var s3 = new AmazonS3Client();
            using var obj = await s3.GetObjectAsync( Environment.GetEnvironmentVariable( "AWS3_BUCKET" ), "member01/info/doLogin" );
            var text = new StreamReader( obj.ResponseStream ).ReadToEnd();
            // The body is the local time as yyyy-MM-dd HH:mm:ss, a space, then the message, with
            // nothing after it.
            Assert.Matches( @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d login ok$", text );
        }
        //-----------------------------------------------------------------
        [Fact]
        public async Task WrongSecret_LoginRefusedPositionStays() {
            // With a wrong secret the signatures fail, so login is refused, and the order sent
            // afterwards must leave the position unchanged.
            var agent = await LoggedIn( secret: "wrong-secret" );
            var before = await Position( "BTCUSDT" );

            await agent.DoRawMarketOrder( "BTCUSDT", 1m );

            Assert.False( agent.IsLogin );
            Assert.Equal( before, await Position( "BTCUSDT" ) );
        }
    }
}
