/*
 * xUnit tests of setup steps that need no network. They cover loading an account from a Firestore
 * document, setting the Google credential path and the process ids, and matching symbols against
 * the comma-separated tradeCoins list.
 */
using Google.Cloud.Firestore;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace calbeTia.Tests {
    public class ClsAccountAuthTests {
        //-----------------------------------------------------------------
        [Fact]
        public void LoadDocument_ReadsIdAndFields() {
            // The document id maps to 會員, and each named field maps to the property with the same
            // name.
            var doc = new DocumentSnapshot( "member01", new Dictionary<string, object> {
                { "email", "m@example.com" }, { "APIKey", "key" }, { "Secret", "secret" }, { "Broker", "Binance" }
            } );
            var account = new ClsAccount();
            account.LoadDocument( doc );

            Assert.Equal( "member01", account.會員 );
            Assert.Equal( "m@example.com", account.email );
            Assert.Equal( "key", account.APIKey );
            Assert.Equal( "secret", account.Secret );
            Assert.Equal( "Binance", account.Broker );
        }
        //-----------------------------------------------------------------
        [Fact]
        public void Auth_SetsCredentialPathAndIds() {
            var auth = new ClsAuth();
            // This changes the process-wide GOOGLE_APPLICATION_CREDENTIALS variable, which any
            // other test in the same process sees.
            auth.GoogleCredential();
            auth.SetIds( "worker1", "server1" );

            Assert.Equal( Path.Combine( Environment.CurrentDirectory, "config", "d0x-Key.json" ), Environment.GetEnvironmentVariable( "GOOGLE_APPLICATION_CREDENTIALS" ) );
            Assert.Equal( "worker1", auth.workerId );
            Assert.Equal( "server1", auth.serverId );
            // UUID is only checked to parse as a Guid, because its value differs on every run.
            // processId must equal the current process id.
            Assert.True( Guid.TryParse( auth.UUID, out _ ) );
            Assert.Equal( Environment.ProcessId, auth.processId );
        }
        //-----------------------------------------------------------------
        [Fact]
        public void TradeCoins_ListedUnlistedEmptyUnset() {
            var agent = new ClsAgent { tradeCoins = "BTCUSDT,ETHUSDT" };
            // Listed symbols pass both IsTradeCoin and IsWorkSymbol, and an unlisted symbol fails
            // both.
            Assert.True( agent.IsTradeCoin( "ETHUSDT" ) && agent.IsWorkSymbol( "BTCUSDT" ) );
            Assert.False( agent.IsTradeCoin( "XRPUSDT" ) || agent.IsWorkSymbol( "XRPUSDT" ) );

            // An empty list and a null list both accept nothing, so neither check may throw on
            // null.
            agent.tradeCoins = "";
            Assert.False( agent.IsTradeCoin( "BTCUSDT" ) || agent.IsWorkSymbol( "BTCUSDT" ) );
            agent.tradeCoins = null;
            Assert.False( agent.IsTradeCoin( "BTCUSDT" ) || agent.IsWorkSymbol( "BTCUSDT" ) );
        }
    }
}
