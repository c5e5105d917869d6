// 範例: stubs/run dotnet run --project example -- ACCOUNT.json TRADECOINS SYMBOL:SIZE...
using calbeTia;
using Google.Cloud.Firestore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// 帳號的 Firestore 文件: { "id": ..., "fields": { "email", "APIKey", "Secret", "Broker" } }
var doc = JObject.Parse( File.ReadAllText( args[ 0 ] ) );
// The JSON mirrors a Firestore document: its id becomes the account's 會員, and its fields supply
// email, APIKey, Secret and Broker.
var account = new ClsAccount();
account.LoadDocument( new DocumentSnapshot( (string) doc[ "id" ], doc[ "fields" ].ToObject<Dictionary<string, object>>() ) );
Console.WriteLine( $"account: {account.會員} {account.email} {account.Broker}" );

var auth = new ClsAuth();
// GoogleCredential sets GOOGLE_APPLICATION_CREDENTIALS to config/d0x-Key.json under the current
// directory.
auth.GoogleCredential();
auth.SetIds( "worker1", Environment.MachineName );
Console.WriteLine( $"ids: worker {auth.workerId}, server {auth.serverId}, UUID {auth.UUID}, process {auth.processId}" );

// tradeCoins is a comma-separated symbol list. It decides which orders below are sent and which
// symbols DoSaveTradeRecord fetches.
var agent = new ClsAgent { tradeCoins = args[ 1 ] };
await agent.DoLogin( account );
Console.WriteLine( $"login: {agent.IsLogin}" );
if ( !agent.IsLogin )
    return;
await agent.StartTimer();

// Each remaining argument is SYMBOL:SIZE, where a positive size buys and a negative size sells. An
// argument without a colon throws when parts[1] is read.
foreach ( var arg in args.Skip( 2 ) ) {
    var parts = arg.Split( ":" );
    if ( agent.IsWorkSymbol( parts[ 0 ] ) ) {
        await agent.DoMarketOrder( new ClsOrder { symbol = parts[ 0 ], size = decimal.Parse( parts[ 1 ] ) } );
        Console.WriteLine( $"order: {arg}" );
    }
    else
        Console.WriteLine( $"skipped: {arg}, {parts[ 0 ]} is not in {agent.tradeCoins}" );
}

await agent.DoSaveTradeRecord( "trades.json" );
Console.WriteLine( "trades.json:" );
Console.WriteLine( File.ReadAllText( "trades.json" ) );

var broker = new ClsBrokerBinance( agent, account );
// The message is written to S3 after a local timestamp.
broker.AddServerInfo( $"login {auth.workerId} {auth.UUID}" );
foreach ( var p in ( await broker.apiAccount() ).positions )
    Console.WriteLine( $"position: {p.symbol} {p.positionAmt} @ {p.entryPrice}, margin ratio {p.CalcMarginRatio()}" );

// The timer is stopped before logout.
agent.StopTimer();
agent.DoLogout();
