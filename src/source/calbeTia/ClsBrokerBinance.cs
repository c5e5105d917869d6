/*
 * JSON shapes for futures REST replies, and the broker that sends signed requests. Each private
 * call builds a query from a timestamp taken from the exchange's own clock and signs it with
 * HashSignature. It then appends the signature, adds the API key header and deserializes the reply
 * with Newtonsoft. DoLogin switches the account to one-way position mode, which matches the
 * positionSide "BOTH" used by the market orders.
 */
using Google.Cloud.PubSub.V1;
using Grpc.Core;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System;
using System.Net.Http;
using System.Linq;

namespace calbeTia {
    //-----------------------------------------------------------------
    // 輸出服務器時間
    //-----------------------------------------------------------------
    public class JServerInfo {
        /// <summary>
        /// Milliseconds since the Unix epoch; apiServerTime converts it with
        /// FromUnixTimeMilliseconds.
        /// </summary>
        [JsonProperty( "serverTime" )]
        public long ServerTime {
            get;
            set;
        }
    }
    public class JAccountInfo {
        public bool dualSide = false;
        [JsonProperty( "totalWalletBalance" )]
        public decimal totalWalletBalance {
            get;
            set;
        }
        [JsonProperty( "totalUnrealizedProfit" )]
        public decimal totalUnrealizedProfit {
            get;
            set;
        }
        [JsonProperty( "availableBalance" )]
        public decimal availableBalance {
            get;
            set;
        }
        [JsonProperty( "canTrade" )]
        public bool canTrade {
            get;
            set;
        }
        [JsonProperty( "canWithdraw" )]
        public bool canWithdraw {
            get;
            set;
        }
        [JsonProperty( "canDeposit" )]
        public bool canDeposit {
            get;
            set;
        }
        [JsonProperty( "assets" )]
        public IEnumerable<JAsset> assets {
            get;
            set;
        }
        [JsonProperty( "positions" )]
        public IEnumerable<JPosition> positions {
            get;
            set;
        }
    }
    public class JAsset {
        [JsonProperty( "asset" )]
        public string asset {
            get;
            set;
        }
        [JsonProperty( "walletBalance" )]
        public decimal walletBalance {
            get;
            set;
        }
        [JsonProperty( "unrealizedProfit" )]
        public decimal unrealizedProfit {
            get;
            set;
        }
        [JsonProperty( "availableBalance" )]
        public decimal availableBalance {
            get;
            set;
        }
    }
    public class JPosition {
        [JsonProperty( "symbol" )]
        public string symbol {
            get;
            set;
        }
        //--------------
        [JsonProperty( "isolated" )]
        public bool isolated {
            get;
            set;
        }
        //--------------
        [JsonProperty( "leverage" )]
        public int leverage {
            get;
            set;
        }
        [JsonProperty( "positionSide" )]
        public string positionSide {
            get;
            set;
        }

        [JsonProperty( "positionAmt" )]
        public decimal positionAmt {
            get;
            set;
        }
        [JsonProperty( "entryPrice" )]
        public decimal entryPrice {
            get;
            set;
        }
        [JsonProperty( "unrealizedProfit" )]
        public decimal unrealizedProfit {
            get;
            set;
        }
        [JsonProperty( "maintMargin" )]
        public decimal maintMargin {
            get;
            set;
        }
        [JsonProperty( "isolatedWallet" )]
        public decimal isolatedWallet {
            get;
            set;
        }

        /// <summary>
        /// Builds "maint/wallet=ratio" with four decimals. For example, maintMargin 1.5 and
        /// isolatedWallet 30 give "1.5000/30.0000=0.0500". A zero wallet returns "0" instead of
        /// dividing, since decimal division by zero throws.
        /// </summary>
        public string CalcMarginRatio() {
            if ( isolatedWallet != 0 )
                return maintMargin.ToString( "0.0000" ) + "/" + isolatedWallet.ToString( "0.0000" ) + "=" + ( maintMargin / isolatedWallet ).ToString( "0.0000" );
            else
                return "0";
        }
    }
    public class JOrder {
        [JsonProperty( "orderId" )]
        public long orderId {
            get;
            set;
        }
        [JsonProperty( "status" )]
        public string status {
            get;
            set;
        }
        [JsonProperty( "positionSide" )]
        public string positionSide {
            get;
            set;
        }
    }
    public class JLeverage {
        [JsonProperty( "symbol" )]
        public string symbol {
            get;
            set;
        }
        [JsonProperty( "leverage" )]
        public int leverage {
            get;
            set;
        }
    }
    public class JMarginTypeResult {
        [JsonProperty( "code" )]
        public int code {
            get;
            set;
        }
        [JsonProperty( "msg" )]
        public string msg {
            get;
            set;
        }
    }
    public class JPositionMode {
        [JsonProperty( "dualSidePosition" )]
        public bool dualSidePosition {
            get;
            set;
        }
    }
    //-----------------------------------------------------------------
    public class JTradeRecord {
        /// <summary>
        /// Converts the millisecond timestamp to a fixed UTC+8 offset; a timeStamp of 0 gives
        /// "1970-01-01 08:00:00". Every side value produces the same format.
        /// </summary>
        public string datetime {
            get {
                DateTimeOffset dt = DateTimeOffset.FromUnixTimeMilliseconds( timeStamp );
                var tdt = dt.ToOffset( new TimeSpan( 8, 0, 0 ) ); // 換成 台灣 時間
                switch ( side ) {
                    case "SELL":
                        return tdt.ToString( "yyyy-MM-dd HH:mm:ss" );
                    default:
                        return tdt.ToString( "yyyy-MM-dd HH:mm:ss" );
                }
            }
        }
        /// <summary>
        /// Browsable(false) hides the raw ids and timestamp from grids and property views that
        /// honor BrowsableAttribute, while JSON still fills them.
        /// </summary>
        [JsonProperty( "time" )]
        [Browsable( false )]
        public long timeStamp {
            get; set;
        }
        [JsonProperty( "id" )]
        [Browsable( false )]
        public long id {
            get;
            set;
        }
        [JsonProperty( "orderId" )]
        [Browsable( false )]
        public long orderId {
            get;
            set;
        }
        //------------
        [JsonProperty( "symbol" )]
        public string symbol {
            get;
            set;
        }

        [JsonProperty( "price" )]
        public decimal price {
            get;
            set;
        }
        [JsonProperty( "qty" )]
        public decimal qty {
            get;
            set;
        }
        [JsonProperty( "quoteQty" )]
        public decimal quoteQty {
            get;
            set;
        }
        [JsonProperty( "side" )]
        public string side {
            get;
            set;
        }
        [JsonProperty( "positionSide" )]
        public string positionSide {
            get;
            set;
        }
        [JsonProperty( "commission" )]
        public decimal commission {
            get;
            set;
        }
        [JsonProperty( "commissionAsset" )]
        public string commissionAsset {
            get;
            set;
        }
        [JsonProperty( "buyer" )]
        public bool buyer {
            get;
            set;
        }
        [JsonProperty( "maker" )]
        public bool maker {
            get;
            set;
        }
        [JsonProperty( "realizedPnl" )]
        public decimal realizedPnl {
            get;
            set;
        }
    }
    //-----------------------------------------------------------------
    public partial class ClsBrokerBinance : ClsBroker {
        //-----------------------------------------------------------------
        public string urlApi {
            get {
                return Environment.GetEnvironmentVariable( "BINANCE_URL_API" ) ?? "https://fapi.binance.com/fapi/v1/";
            }
        }
        public string urlStream {
            get {
                return "wss://fstream.binance.com/stream?streams=";
            }
        }
        //-----------------------------------------------------------------
        public void AddServerInfo(string msg) {
            var t = Task.Run( async () => {
                try {
                    if ( _account != null ) { // 代理商帳號空白
                        var wTxt = new ClsAws3_Text( $"{_account.會員}/info/doLogin" );
                        await wTxt.WriteWithTimeStamp( msg );
                    }
                }
                catch ( Exception ex ) {
                }
            });
            t.Wait();
        }
        //-----------------------------------------------------------------
        public override async Task<bool> DoLogin() {
            try{
                // 更改持倉方式 isDuelSidePosition
                var currentModel = await apiPositionMode();
                var dualSidePosition = currentModel.dualSidePosition;
                if ( dualSidePosition ) {
                    int code = await apiChangePositionModel( false );
                    if ( code != 0 ) {
                        return false;
                    }
                }
            } catch ( Exception ex ) {
                return false;
            }

            return true;
        }
        //-----------------------------------------------------------------
        public override void DoLogout() {
            base.DoLogout();
        }

        public override void DoKeepAlive() {
        }
        // 對應 https://binance-docs.github.io/apidocs/futures/en/#time
        public async Task<DateTime> apiServerTime() {
            var url = $"{urlApi}time?";
            var client = new HttpClient();
            var response = await client.GetAsync( url );

            var ret = JsonConvert.DeserializeObject<JServerInfo>( response.Content.ReadAsStringAsync().Result );
            return DateTimeOffset.FromUnixTimeMilliseconds( ret.ServerTime ).LocalDateTime;
        }

        // 對應 https://binance-docs.github.io/apidocs/futures/cn/#trade-3
        public async Task<JAccountInfo> apiAccount() {
            var parameters = new Dictionary<String, String>();
            // Blocks on the server-time call, then converts the local DateTime back to Unix
            // milliseconds through the local offset.
            parameters.Add( "timestamp", new DateTimeOffset( apiServerTime().Result ).ToUnixTimeMilliseconds().ToString() );
            var query = String.Join( "&", parameters.Select( x => x.Key + "=" + x.Value ) );

            // The signature must cover exactly the string that is sent. It is computed over the
            // query without itself, then added last and the query rebuilt. For example,
            // "timestamp=123" becomes "timestamp=123&signature=…".
            var signature = HashSignature( query );
            parameters.Add( "signature", signature );
            query = String.Join( "&", parameters.Select( x => x.Key + "=" + x.Value ) );

            var url = $"{urlApi}account?{query}";
            var client = new HttpClient();
            // The key goes in the X-MBX-APIKEY header; the secret is never sent.
            client.DefaultRequestHeaders.Add( "X-MBX-APIKEY", _account.APIKey );

            var response = await client.GetAsync( url );

            var ret = JsonConvert.DeserializeObject<JAccountInfo>( response.Content.ReadAsStringAsync().Result );
            return ret;
        }

        /// <summary>
        /// Reads the account first, then places a market order with the order's own symbol and size
        /// passed through unchanged.
        /// </summary>
        public override async Task DoMarketOrder(ClsOrder order) {
            await Task.Run( async () => {
                var accountInfo = await apiAccount();
                // 下單量 = 跟單主帳戶倉位
                // 野蠻市價單
                await DoRawMarketOrder( order.symbol, order.size );
            } );
        }

        public override async Task DoRawMarketOrder(string symbol, decimal size) {
            await Task.Run( async () => {
                var parameters = new Dictionary<String, String>();
                parameters.Add( "symbol", symbol );
                // The sign of size picks the side, and its absolute value is the quantity: +0.5
                // gives BUY 0.5, and -0.5 gives SELL 0.5. A size of 0 falls to SELL with quantity
                // 0.
                parameters.Add( "side", size > 0 ? "BUY" : "SELL" );
                parameters.Add( "type", "MARKET" );
                parameters.Add( "quantity", Math.Abs( size ).ToString() );

                // "BOTH" is the position side for one-way mode, which DoLogin sets up before any
                // order.
                parameters.Add( "positionSide", "BOTH" ); // 單向持倉

                // Same server-time timestamp and sign-then-append sequence as apiAccount, applied
                // to all the order parameters.
                parameters.Add( "timestamp", new DateTimeOffset( apiServerTime().Result ).ToUnixTimeMilliseconds().ToString() ); // 伺服器時間
                var query = string.Join( "&", parameters.Select( x=>x.Key + "=" + x.Value ) );

                var signature = HashSignature( query );
                parameters.Add( "signature", signature );
                query = string.Join( "&", parameters.Select( x=>x.Key + "=" + x.Value ) );

                var url = $"{urlApi}order?{query}";
                var client = new HttpClient();
                client.DefaultRequestHeaders.Add( "X-MBX-APIKEY", _account.APIKey );
                // The POST is waited on synchronously inside the task. The reply is then parsed
                // into JOrder, which keeps only orderId, status and positionSide.
                var response = client.PostAsync( url, null ).Result;

                var ret = JsonConvert.DeserializeObject<JOrder>( response.Content.ReadAsStringAsync().Result );

            } );
        }

        /// <summary>
        /// Sets the leverage for one symbol with a signed POST to "leverage", using the same
        /// timestamp and signature sequence as the other calls.
        /// </summary>
        private async Task apiLeverage(string symbol, int leverage) {
            var parameters = new Dictionary<String, String>();
            parameters.Add( "symbol", symbol );
            parameters.Add( "leverage", leverage.ToString() );
            parameters.Add( "timestamp", new DateTimeOffset( apiServerTime().Result ).ToUnixTimeMilliseconds().ToString() );
            var query = String.Join( "&", parameters.Select( x=>x.Key + "=" + x.Value ) );

            var signature = HashSignature( query );
            parameters.Add( "signature", signature );
            query = String.Join( "&", parameters.Select( x=>x.Key + "=" + x.Value ) );

            var url = $"{urlApi}leverage?{query}";
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add( "X-MBX-APIKEY", _account.APIKey );
            var response = await client.PostAsync( url, null );

            var ret = JsonConvert.DeserializeObject<JLeverage>( response.Content.ReadAsStringAsync().Result );
        }

        // 對應 /v1/positionRisk
        private async Task apiPositionInformation(string symbol) {
            var parameters = new Dictionary<String, String>();
            parameters.Add( "symbol", symbol );
            parameters.Add( "timestamp", new DateTimeOffset( apiServerTime().Result ).ToUnixTimeMilliseconds().ToString() );
            var query = String.Join( "&", parameters.Select( x=>x.Key + "=" + x.Value ) );

            var signature = HashSignature( query );
            parameters.Add( "signature", signature );
            query = String.Join( "&", parameters.Select( x=>x.Key + "=" + x.Value ) );

            var url = $"{urlApi}positionRisk?{query}";
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add( "X-MBX-APIKEY", _account.APIKey );
            var response = await client.GetAsync( url );

            var ret = JsonConvert.DeserializeObject<JPosition[]>( response.Content.ReadAsStringAsync().Result );
        }
    }
}
