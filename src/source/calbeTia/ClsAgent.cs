/*
 * Links one account to an exchange broker object held in _broker. DoLogin creates that broker from
 * the account's Broker value, and the logout, keep-alive and order methods pass through to it only
 * while it exists. StartTimer runs a background thread that calls DoKeepAlive every five seconds
 * until StopTimer interrupts it. The order methods reset the broker's timeoutCount, which
 * IncTimeout advances. tradeCoins, a comma-separated list, decides which coins and symbols count
 * as traded.
 */
using System.Threading.Tasks;
using System.Threading;
using Google.Cloud.PubSub.V1;
using System;
using System.Linq;

namespace calbeTia {
    //-----------------------------------------------------------------
    public class ClsAgent {
        //-----------------------------------------------------------------
        protected ClsBroker     _broker;
        //-----------------------------------------------------------------
        public string tradeCoins {
            get; set;
        }
        //-----------------------------------------------------------------
        public bool IsLogin {
            // Login state is just whether a broker object exists; DoLogin sets it back to null
            // when the exchange login fails.
            get {
                if ( _broker == null )
                    return false;

                return true;
            }
        }
        //-----------------------------------------------------------------
        public async Task DoLogin(ClsAccount account) {
            // Only "Binance" creates a broker. Any other value leaves _broker as it was, so an
            // earlier broker, if there is one, stays in place.
            switch ( account.Broker ) {
                case "Binance":
                    _broker = new ClsBrokerBinance( this, account );
                    if ( !await _broker.DoLogin() )
                        _broker = null;
                    break;
            }
        }
        //-----------------------------------------------------------------
        public void DoLogout() {
            if ( _broker != null )
                _broker.DoLogout();
        }
        //-----------------------------------------------------------------
        public void DoKeepAlive() {
            if ( _broker != null )
                _broker.DoKeepAlive();
        }
        //-----------------------------------------------------------------
        Thread gTimer;
        //-----------------------------------------------------------------
        public async Task StartTimer() { // 啟動 timer v.02
            // The background thread is replaced rather than stacked: any running timer is stopped
            // before the new one starts. The returned task completes once the thread has started,
            // not when it ends.
            await Task.Run( () => {         //// 啟動一個線程執行
                if ( gTimer != null )       //// timer 已存在
                    StopTimer();            //// 則先停止
                gTimer = new Thread( () => { 
                    try {
                        // The loop has no exit condition; it ends only when Interrupt from
                        // StopTimer raises ThreadInterruptedException, usually while the thread is
                        // in Sleep.
                        while ( true ) {        //// 永無止境
                            DoKeepAlive();      //// 執行 吩咐的工作

                            Thread.Sleep( 5000 );//// 等待 n 秒
                        }
                    }
                    catch ( ThreadInterruptedException ) {
                    }
                } );
                gTimer.Start();             //// 啟動線程
            } );
        }
        //-----------------------------------------------------------------
        public void StopTimer() { // 停止 timer
            // Safe to call repeatedly: a null field returns at once, and a thread that has already
            // ended is not interrupted.
            if ( gTimer == null )           //// thread不存在
                return;                     //// 則跳出
            if(gTimer.IsAlive)
                gTimer.Interrupt();         //// 否則, 中斷thread
            gTimer = null;                  //// 然後, 設定null
        }
        //-----------------------------------------------------------------
        public async Task IncTimeout() {
            // The counter only moves once something has made it nonzero: 1 becomes 2, then 2
            // becomes 3, which resets it to 0. A counter at 0 stays at 0.
            await Task.Run( () => {
                // 超時計數不等於 0 時，表示曾經超時
                if ( _broker.timeoutCount != 0 ) {
                    // +1
                    _broker.timeoutCount++;
                    // 超時計數達 3 次，則歸零
                    if ( _broker.timeoutCount >= 3 ) {
                        _broker.timeoutCount = 0;
                    }
                }
            } );
        }
        //-----------------------------------------------------------------
        public async Task DoMarketOrder(ClsOrder order) {
            await Task.Run( () => {
                if ( _broker != null ) {
                    // Every new order starts with the timeout counter cleared.
                    _broker.timeoutCount = 0;

                    // The inner task is waited on synchronously, so the outer task completes only
                    // after the broker's order call has finished.
                    var t = Task.Run( async () => {
                        await _broker.DoMarketOrder( order );
                    } );
                    t.Wait();
                }
            } );
        }
        //-----------------------------------------------------------------
        public async Task DoRawMarketOrder(string symbol, decimal size) {
            await Task.Run( async () => {
                if ( _broker != null ) {
                    _broker.timeoutCount = 0;
                    // Same flow as DoMarketOrder, but with a symbol and signed size instead of an
                    // order object; nothing happens when there is no broker.
                    await _broker.DoRawMarketOrder( symbol, size );
                }
            } );
        }
        //-----------------------------------------------------------------
        public async Task DoSaveTradeRecord(string fileName) {
            // Without a broker this returns a completed task and writes nothing.
            if ( _broker != null )
                await _broker.DoSaveTradeRecord( fileName );
        }
        //-----------------------------------------------------------------
        public bool IsTradeCoin(string coin) {
            // Matching is exact and case-sensitive against the comma-split list, with no trimming.
            // For example, "BTC, ETH" yields " ETH", so "ETH" would not match. A null or empty
            // list gives false.
            var parts = !tradeCoins.IsNullOrEmpty() ? tradeCoins.Split( "," ) : null; 
            return !parts.IsNullOrEmpty() ? parts.Contains( coin ) : false;
        }
        //-----------------------------------------------------------------
        public bool IsWorkSymbol(string symbol) {
            // Uses the same list and rule as IsTradeCoin, so a symbol matches only if it appears
            // as a whole entry in tradeCoins.
            var parts = !tradeCoins.IsNullOrEmpty() ? tradeCoins.Split( "," ) : null;
            return !parts.IsNullOrEmpty() ? parts.Contains( symbol ) : false;
        }
    }
}
