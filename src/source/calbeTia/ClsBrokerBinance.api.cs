/*
 * Sends signed Binance REST calls for one account. apiSigned adds the server time and an
 * HMAC-SHA256 signature of the query made with the account's Secret. It sends APIKey in the
 * X-MBX-APIKEY header and returns the raw response body. DoSaveTradeRecord and the position-mode
 * getter and setter each build a fresh parameter dictionary, call apiSigned and parse the JSON it
 * returns.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System;
using System.Net.Http;
using System.Linq;

namespace calbeTia {
    //-----------------------------------------------------------------
    public partial class ClsBrokerBinance : ClsBroker {
        //-----------------------------------------------------------------
        public ClsBrokerBinance(ClsAgent agent, ClsAccount account) {
            // The agent supplies tradeCoins and the account supplies the keys. The tests pass a
            // null agent for calls that do not read it.
            _agent = agent;
            _account = account;
        }
        //-----------------------------------------------------------------
        public override async Task DoSaveTradeRecord(string fileName) {
            // Gathers the trades of every symbol in tradeCoins into one list and overwrites
            // fileName with it as an indented JSON array. For example, "BTCUSDT,ETHUSDT" makes two
            // requests.
            var records = new List<JTradeRecord>();
            foreach ( var symbol in _agent.tradeCoins.Split( "," ) ) {
                var parameters = new Dictionary<String, String>();
                parameters.Add( "symbol", symbol );
                // 對應 /v1/userTrades
                records.AddRange( JsonConvert.DeserializeObject<JTradeRecord[]>( await apiSigned( HttpMethod.Get, "userTrades", parameters ) ) );
            }
            File.WriteAllText( fileName, JsonConvert.SerializeObject( records, Formatting.Indented ) );
        }
        //-----------------------------------------------------------------
        // HMAC-SHA256( query, Secret ), 小寫 hex
        private string HashSignature(string query) {
            var hash = HMACSHA256.HashData( Encoding.UTF8.GetBytes( _account.Secret ), Encoding.UTF8.GetBytes( query ) );
            return Convert.ToHexStringLower( hash );
        }
        //-----------------------------------------------------------------
        // 加上 timestamp 與 signature 後送出, 回傳 json
        private async Task<string> apiSigned(HttpMethod method, string path, Dictionary<String, String> parameters) {
            // The timestamp, in milliseconds from the server clock, must be added before the query
            // is built, because the signature covers it. .Result blocks until the time request
            // returns.
            parameters.Add( "timestamp", new DateTimeOffset( apiServerTime().Result ).ToUnixTimeMilliseconds().ToString() );
            var query = String.Join( "&", parameters.Select( x=>x.Key + "=" + x.Value ) );

            // The signature covers the query without itself and is appended last. parameters is
            // changed in place, so each call needs a new dictionary: Add throws on a dictionary
            // that already holds timestamp.
            var signature = HashSignature( query );
            parameters.Add( "signature", signature );
            query = String.Join( "&", parameters.Select( x=>x.Key + "=" + x.Value ) );

            var client = new HttpClient();
            client.DefaultRequestHeaders.Add( "X-MBX-APIKEY", _account.APIKey );
            var response = await client.SendAsync( new HttpRequestMessage( method, $"{urlApi}{path}?{query}" ) );

            // The body is returned whatever the HTTP status, so error JSON reaches the callers,
            // which check its code.
            return response.Content.ReadAsStringAsync().Result;
        }
        //-----------------------------------------------------------------
        // 對應 /v1/positionSide/dual (GET)
        public async Task<JPositionMode> apiPositionMode() {
            var parameters = new Dictionary<String, String>();
            var json = await apiSigned( HttpMethod.Get, "positionSide/dual", parameters );
            // An error body fills code and msg. A success body has no code, which leaves it at its
            // default of 0, so only a nonzero code counts as failure.
            var error = JsonConvert.DeserializeObject<JMarginTypeResult>( json );
            if ( error.code != 0 ) // 錯誤回應, 如 -2015, -1022
                throw new HttpRequestException( error.msg );
            return JsonConvert.DeserializeObject<JPositionMode>( json );
        }
        //-----------------------------------------------------------------
        // 對應 /v1/positionSide/dual (POST): 成功回傳 0, 否則回傳錯誤碼
        public async Task<int> apiChangePositionModel(bool dualSidePosition) {
            var parameters = new Dictionary<String, String>();
            parameters.Add( "dualSidePosition", dualSidePosition ? "true" : "false" );
            var ret = JsonConvert.DeserializeObject<JMarginTypeResult>( await apiSigned( HttpMethod.Post, "positionSide/dual", parameters ) );
            // Success arrives as code 200 and maps to 0. Any other code is returned unchanged, for
            // example -4059 when the mode already matches, as the tests expect.
            return ret.code == 200 ? 0 : ret.code;
        }
    }
}
