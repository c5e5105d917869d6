// Stand-in for Binance's USDⓈ-M futures REST API (/fapi/v1/), for runs and tests on this machine.
// Only the endpoints that calbeTia calls. Settings (environment): BINANCE_STUB_PORT, BINANCE_STUB_APIKEY,
// BINANCE_STUB_SECRET, BINANCE_STUB_DUAL (starting position mode, true or false), BINANCE_STUB_PRICES
// (SYMBOL=PRICE,...), BINANCE_STUB_BALANCE (wallet balance, USDT), BINANCE_STUB_CLOCK_OFFSET (ms the exchange's clock
// runs ahead of this machine's).
const http = require( 'http' );
const crypto = require( 'crypto' );

const env = process.env;
const prices = Object.fromEntries( env.BINANCE_STUB_PRICES.split( ',' ).map( p => p.split( '=' ) ).map( ( [ s, p ] ) => [ s, +p ] ) );
const state = { dual: env.BINANCE_STUB_DUAL === 'true', positions: {}, trades: [], nextId: 1 };
const num = x => +x.toFixed( 8 );
const takerFee = 0.0005;
const serverTime = () => Date.now() + ( +env.BINANCE_STUB_CLOCK_OFFSET || 0 );
const recvWindow = 5000;

class ApiError extends Error {
    constructor( code, msg ) {
        super( msg );
        this.code = code;
    }
}
const mandatory = ( q, ...names ) => names.forEach( n => {
    if ( !q[ n ] ) throw new ApiError( -1102, `Mandatory parameter '${ n }' was not sent, was empty/null, or malformed.` );
} );
const symbolOf = q => {
    mandatory( q, 'symbol' );
    if ( !( q.symbol in prices ) ) throw new ApiError( -1121, 'Invalid symbol.' );
    return q.symbol;
};

// 簽名: HMAC-SHA256( signature 之前的 query, secret )
function checkSigned( req, raw ) {
    if ( req.headers[ 'x-mbx-apikey' ] !== env.BINANCE_STUB_APIKEY )
        throw new ApiError( -2015, 'Invalid API-key, IP, or permissions for action.' );
    const at = raw.lastIndexOf( '&signature=' );
    const expected = crypto.createHmac( 'sha256', env.BINANCE_STUB_SECRET ).update( at < 0 ? raw : raw.slice( 0, at ) ).digest( 'hex' );
    if ( at < 0 || raw.slice( at + 11 ) !== expected )
        throw new ApiError( -1022, 'Signature for this request is not valid.' );
    // 時間戳須在伺服器時間前 1000 ms 與後 recvWindow 之間
    const timestamp = +new URLSearchParams( raw ).get( 'timestamp' ), now = serverTime();
    if ( !( timestamp < now + 1000 && now - timestamp <= recvWindow ) )
        throw new ApiError( -1021, 'Timestamp for this request is outside of the recvWindow.' );
}

function position( symbol ) {
    return state.positions[ symbol ] || ( state.positions[ symbol ] = { amt: 0, entry: 0 } );
}

// 市價成交: 加減倉, 反手時以成交價為新開倉價
function fill( q ) {
    const symbol = symbolOf( q );
    mandatory( q, 'side', 'type', 'quantity' );
    if ( q.type !== 'MARKET' ) throw new ApiError( -1116, 'Invalid orderType.' );
    if ( q.side !== 'BUY' && q.side !== 'SELL' ) throw new ApiError( -1117, 'Invalid side.' );
    // 單向持倉只收 BOTH (或不送), 雙向持倉須送 LONG 或 SHORT
    if ( state.dual ? ![ 'LONG', 'SHORT' ].includes( q.positionSide ) : ( q.positionSide || 'BOTH' ) !== 'BOTH' )
        throw new ApiError( -4061, "Order's position side does not match user's setting." );
    const qty = +q.quantity;
    if ( !( qty > 0 ) ) throw new ApiError( -4003, 'Quantity less than or equal to zero.' );
    const price = prices[ symbol ], signed = q.side === 'BUY' ? qty : -qty;
    const p = position( symbol ), amt = num( p.amt + signed );
    let realizedPnl = 0;
    if ( p.amt * signed >= 0 ) {
        p.entry = num( ( Math.abs( p.amt ) * p.entry + qty * price ) / Math.abs( amt ) );
    } else {
        realizedPnl = num( Math.min( qty, Math.abs( p.amt ) ) * ( price - p.entry ) * Math.sign( p.amt ) );
        p.entry = amt === 0 ? 0 : amt * p.amt < 0 ? price : p.entry;
    }
    p.amt = amt;
    const quoteQty = num( qty * price ), time = serverTime(), orderId = state.nextId++;
    const trade = { id: orderId, orderId, symbol, side: q.side, positionSide: q.positionSide || 'BOTH', price: String( price ), qty: String( qty ),
        quoteQty: String( quoteQty ), commission: String( num( quoteQty * takerFee ) ), commissionAsset: 'USDT', realizedPnl: String( realizedPnl ),
        buyer: q.side === 'BUY', maker: false, time };
    state.trades.push( trade );
    return { orderId, symbol, status: 'FILLED', type: 'MARKET', side: q.side, positionSide: trade.positionSide,
        origQty: String( qty ), executedQty: String( qty ), avgPrice: String( price ), cumQuote: String( quoteQty ), updateTime: time };
}

function account() {
    const wallet = num( state.trades.reduce( ( w, t ) => w + +t.realizedPnl - +t.commission, +env.BINANCE_STUB_BALANCE ) );
    const positions = Object.keys( prices ).map( symbol => {
        const p = position( symbol );
        return { symbol, positionSide: 'BOTH', positionAmt: String( p.amt ), entryPrice: String( p.entry ),
            unrealizedProfit: String( num( ( prices[ symbol ] - p.entry ) * p.amt ) ), isolated: false, isolatedWallet: '0' };
    } );
    const unrealized = num( positions.reduce( ( u, p ) => u + +p.unrealizedProfit, 0 ) );
    return { totalWalletBalance: String( wallet ), totalUnrealizedProfit: String( unrealized ), availableBalance: String( num( wallet + unrealized ) ),
        canTrade: true, canDeposit: true, canWithdraw: true,
        assets: [ { asset: 'USDT', walletBalance: String( wallet ), unrealizedProfit: String( unrealized ), availableBalance: String( num( wallet + unrealized ) ) } ],
        positions };
}

function changeMode( q ) {
    mandatory( q, 'dualSidePosition' );
    const dual = q.dualSidePosition === 'true';
    if ( dual === state.dual ) throw new ApiError( -4059, 'No need to change position side.' );
    state.dual = dual;
    return { code: 200, msg: 'success' };
}

const routes = {
    'GET time': () => ( { serverTime: serverTime() } ),
    'GET positionSide/dual': () => ( { dualSidePosition: state.dual } ),
    'POST positionSide/dual': changeMode,
    'GET account': account,
    'POST order': fill,
    'GET userTrades': q => {
        const symbol = symbolOf( q );
        return state.trades.filter( t => t.symbol === symbol ).slice( -( +q.limit || 500 ) );
    },
};

http.createServer( ( req, res ) => {
    const url = new URL( req.url, 'http://localhost' );
    const path = url.pathname.replace( /^\/fapi\/v1\//, '' );
    const route = routes[ `${ req.method } ${ path }` ];
    let status = 200, body;
    try {
        if ( !route ) {
            status = 404;
            body = { code: -1, msg: `No endpoint ${ req.method } ${ url.pathname }` };
        } else {
            if ( path !== 'time' ) checkSigned( req, url.search.slice( 1 ) );
            body = route( Object.fromEntries( url.searchParams ) );
        }
    } catch ( e ) {
        if ( !( e instanceof ApiError ) ) throw e;
        status = 400;
        body = { code: e.code, msg: e.message };
    }
    res.writeHead( status, { 'Content-Type': 'application/json' } );
    res.end( JSON.stringify( body ) );
} ).listen( +env.BINANCE_STUB_PORT, '127.0.0.1' );
