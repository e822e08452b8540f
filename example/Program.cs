// Runs against the stand-in server started with fixed ports (see README):
//   dotnet run --project stubs/Server -- --Server:GatewayPort=7443 --Server:ApiInfoPort=7080 --Server:QuotePort=7447
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using SolviMex;

// Later sources override earlier ones, so a command-line argument such as --Example:Account=x
// replaces the value from appsettings.json next to the executable.
var settings = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .AddCommandLine(args)
    .Build();
// GetAPIInfoForJson reads the SolviMex:APIInfo:{mode} address from
// LogicHandle.Instance.Configuration, so the settings are handed over before the trader is opened.
BusinessLogicLayer.LogicHandle.Instance.Ini(settings);
// A key missing from both the JSON file and the arguments gives null.
string account = settings["Example:Account"], password = settings["Example:Password"], code = settings["Example:StockCode"];

// Signing needs a PKCS#12 certificate file; the stand-in takes any, so a throwaway one is made here.
using var key = RSA.Create(2048);
// The validity window runs from one day before now to one day after, so the certificate is within
// its validity while this run uses it.
using var certificate = new CertificateRequest("CN=Example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
var pfx = Path.Combine(Path.GetTempPath(), "example.pfx");
// The export password must match the one passed to Login together with this file.
File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "example"));

var trader = new JalsaZoTrader(Path.Combine(AppContext.BaseDirectory, "Log"));
// Continuations run apart from the OnResponse handler, so later events are not held back.
var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
var quoteConnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
trader.OnResponse += (mark, index, text, handle, value) =>
{
    if (value is StockTickResult tick)
        Console.WriteLine($"tick {tick.StkCode} {tick.TradeTime.bytHour:00}:{tick.TradeTime.bytMin:00}:{tick.TradeTime.bytSec:00} price {tick.DealPrice} volume {tick.DealVol}");
    else
        Console.WriteLine($"OnResponse {mark} {index} {text}: {value}");
    // The trade host is matched by exact equality and the quote host by Contains; TrySetResult
    // lets the same message arrive again without throwing.
    if (value as string == "交易主機 Is Connected!!")
        connected.TrySetResult();
    if ((value as string)?.Contains("台股報價主機Is Connected!!") == true)
        quoteConnected.TrySetResult();
};

trader.Open(enumEnvironmentMode.UAT);
// WaitAsync throws TimeoutException if either message has not arrived after 60 seconds, and the
// program then ends before Login.
await Task.WhenAll(connected.Task, quoteConnected.Task).WaitAsync(TimeSpan.FromSeconds(60));
Console.WriteLine($"Login: {trader.Login(pfx, "example", account, password)}");

var balance = trader.GetBankBalanceSync(account);
// A null result, a null objValue or a null list all fall back to an empty collection, so nothing
// is printed.
foreach (var b in balance?.objValue?.BankBalanceList ?? [])
    Console.WriteLine($"bank {b.BankAccount}: {b.AvailableBalance}");

var ticks = new List<StockTick> { new StockTick { MarketType = enumMarketType.TWSE, StockCode = code } };
trader.SubscribeStockTick(account, ticks);
await Task.Delay(TimeSpan.FromSeconds(5));
trader.UnSubscribeStockTick(account, ticks);
await Task.Delay(TimeSpan.FromSeconds(1));

trader.LogOut();
trader.Dispose();
