/*
 * Base broker that ClsAgent talks to. Every operation defaults to doing nothing, and DoLogin
 * defaults to success, so subclasses override only what their exchange supports. timeoutCount is a
 * public field that ClsAgent resets before orders and advances in IncTimeout.
 */
using System.Threading.Tasks;
using System;

namespace calbeTia {
    public class ClsBroker {
        //-----------------------------------------------------------------
        protected ClsAgent      _agent;
        protected ClsAccount    _account;
        //-----------------------------------------------------------------
        public int timeoutCount = 0;

        //-----------------------------------------------------------------
        public virtual async Task<bool> DoLogin() {
            return await Task.Run( () => {
                return true;
            });
        }
        public virtual void DoLogout() {
        }

        public virtual void DoKeepAlive() {
        }

        /// <summary>
        /// The quote handler does nothing by default; only subclasses that override it react to a
        /// QuoteEntry.
        /// </summary>
        public virtual void 執行報價(QuoteEntry qe) {
        }
        //-----------------------------------------------------------------
        public virtual async Task DoMarketOrder(ClsOrder order) {
            await Task.Run( () => {

            } );
        }
        //-----------------------------------------------------------------
        public virtual async Task DoRawMarketOrder(string symbol,decimal size) {
            await Task.Run( () => {

            } );
        }
        //-----------------------------------------------------------------
        public virtual async Task DoSaveTradeRecord(string fileName) {
            await Task.Run( () => {

            } );
        }
    }
}
