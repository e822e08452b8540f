using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using SolviMex;
using SolviMex.Tests;
using StandIn;

/// <summary>
/// The library blocks pool threads while it waits (synchronous gRPC calls, the subscription queue's wait for the
/// heartbeat answer, the quote side's reconnect delay); with the default minimum of one pool thread per core a
/// 2-core machine then starves the timers and sockets the tests wait on.
/// </summary>
static class PoolThreads
{
    /// <summary>
    /// Runs when the test assembly loads, before any test starts.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Raise()
    {
        ThreadPool.GetMinThreads(out var worker, out var io);
        // Only the worker minimum is raised, to at least 16; the I/O minimum keeps its current
        // value, and a machine already above 16 keeps its own.
        ThreadPool.SetMinThreads(Math.Max(worker, 16), io);
    }
}

/// <summary>
/// One stand-in server and one trader for the process: the library keeps the first trader, GrpcClient and
/// heartbeat handler it registers, so every trader test uses the same one, in one collection.
/// </summary>
static class Stand
{
    /// <summary>
    /// Kept so that tests can write keys into the configuration the host was started with.
    /// </summary>
    public static IConfigurationRoot Settings;
    public static StandInHost Host;
    public static JalsaZoTrader Trader;
    public static string LogFolder;
    /// <summary>
    /// Filled from library threads through OnResponse, hence a concurrent queue. The handle
    /// argument is not stored.
    /// </summary>
    public static readonly ConcurrentQueue<(int Mark, uint Index, string Str, object Value)> Responses = new();
    /// <summary>
    /// Serialises StartAsync so that two tests calling it at once cannot start two hosts.
    /// </summary>
    static readonly SemaphoreSlim gate = new(1, 1);

    public static async Task<JalsaZoTrader> StartAsync()
    {
        await gate.WaitAsync();
        try
        {
            // Second and later calls reuse the trader made by the first.
            if (Trader != null)
                return Trader;
            Settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Server:Host"] = "127.0.0.1", ["Server:GatewayPort"] = "0", ["Server:ApiInfoPort"] = "0", ["Server:QuotePort"] = "0",
                ["Server:QuotePushMilliseconds"] = "200",
            }).Build();
            Host = await StandInHost.StartAsync(Settings);
            // small subscription limits for the stock account, so the limit rules can be reached
            var limits = Host.Gateway.State.Data.Accounts.First(a => a.Account == Stock).Limits;
            limits.QuoteSubCountForOnce = 3;
            limits.QuoteSubMax = 3;
            BusinessLogicLayer.LogicHandle.Instance.Ini(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["SolviMex:APIInfo:UAT"] = $"http://127.0.0.1:{Host.Gateway.ApiInfoPort}/apiinfo/UAT",
            }).Build());
            // A folder unique to this process. The open test writes a file beside it named
            // LogFolder plus ".XChangeLog.json".
            LogFolder = Path.Combine(Path.GetTempPath(), "trader-tests-" + Guid.NewGuid().ToString("N"), "Log");
            Trader = new JalsaZoTrader(LogFolder);
            Trader.OnResponse += (mark, index, str, handle, value) => Responses.Enqueue((mark, index, str, value));
            return Trader;
        }
        finally { gate.Release(); }
    }

    /// <summary>Waits (bounded) for a response whose text or value matches.</summary>
    public static async Task<(int Mark, uint Index, string Str, object Value)> WaitFor(Func<(int Mark, uint Index, string Str, object Value), bool> match, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            // Returns the earliest match still in the queue. This can be an old response if the
            // queue was not cleared first, which is why callers clear it before acting.
            foreach (var hit in Responses.Where(match))
                return hit;
            await Task.Delay(50);
        }
        // The failure text lists what did arrive, leaving out Mark 2 entries whose value is not a
        // string so the message stays short.
        throw new TimeoutException("no such response; got: " + string.Join(" | ", Responses.Where(r => r.Mark != 2 || r.Value is string).Select(r => $"{r.Mark},{r.Index},{r.Value}")));
    }

    /// <summary>
    /// Checks immediately without waiting, looking only at string values.
    /// </summary>
    public static bool Has(string text) => Responses.Any(r => (r.Value as string)?.Contains(text) == true);

    public const string Stock = "S98A01234567", Futures = "FF000001ABC1234567", Pass = "Pass1234";
    /// <summary>
    /// Made once on first login and reused afterwards, including by the log-out test.
    /// </summary>
    public static (string Path, string Password) Pfx;

    /// <summary>Opens UAT and logs both accounts in (with the test certificate) unless already done.</summary>
    public static async Task<JalsaZoTrader> LoginAsync()
    {
        var trader = await OpenAsync();
        if (Pfx.Path == null)
            Pfx = TestCertificate.Create();
        // Only accounts missing from dicAcno are logged in, so repeat calls do nothing. A refused
        // login fails the calling test.
        foreach (var account in new[] { Stock, Futures })
            if (!trader.dicAcno.Execute(x => x.ContainsKey(account)))
                Assert.True(trader.Login(Pfx.Path, Pfx.Password, account, Pass));
        return trader;
    }

    /// <summary>Opens UAT unless already connected, and waits for the quote side too.</summary>
    public static async Task<JalsaZoTrader> OpenAsync()
    {
        var trader = await StartAsync();
        if (trader.IsGsDisconnected)
        {
            // Cleared first so the waits cannot match a connected message left over from an
            // earlier Open.
            Responses.Clear();
            trader.Open(enumEnvironmentMode.UAT);
            await WaitFor(r => (r.Value as string) == "交易主機 Is Connected!!");
            // Close re-arms the quote side only once its connecting is done
            await WaitFor(r => (r.Value as string)?.Contains("台股報價主機Is Connected!!") == true);
        }
        return trader;
    }
}

/// <summary>Run apart from the other tests: the trader's background work would upset their timing.</summary>
[CollectionDefinition("trader", DisableParallelization = true)]
public class TraderCollection { }

[Collection("trader")]
public class TraderTests
{
    [Fact]
    public async Task Open_logs_connects_gateway_and_quote_servers_and_posts_the_announcement()
    {
        var trader = await Stand.StartAsync();
        trader.SetLogType(enumLogType.System);
        // Closing first makes Open start from a disconnected trader.
        if (!trader.IsGsDisconnected)
            trader.Close();
        // a gateway host other than the one saved beside the log folder is pointed out once
        File.WriteAllText(Stand.LogFolder + ".XChangeLog.json", "{\"XChangeLog\":{\"NX_LoginSVCClient\":\"10.0.0.1:443\"}}");
        Stand.Responses.Clear();

        trader.Open(enumEnvironmentMode.UAT);

        await Stand.WaitFor(r => (r.Value as string) == "交易主機 Is Connected!!");
        await Stand.WaitFor(r => (r.Value as string)?.StartsWith("提醒！需連線主機127.0.0.1已有異動") == true);
        await Stand.WaitFor(r => (r.Value as string)?.StartsWith("[API公告通知] 歡迎使用測試環境") == true);
        await Stand.WaitFor(r => (r.Value as string)?.Contains("台股報價主機Is Connected!!") == true);
        // The log file is recognised by its JalsaZo name prefix.
        Assert.Contains(Directory.GetFiles(Stand.LogFolder), f => Path.GetFileName(f).StartsWith("JalsaZo"));
    }

    [Fact]
    public async Task An_expired_version_is_refused_and_told_so()
    {
        var trader = await Stand.OpenAsync();
        trader.Close();
        // The expiry date is today and the reminder date ten days back. The finally block sets
        // both to null so that later Opens are not refused.
        Stand.Settings["Server:ApiInfo:EXpireRemindDate"] = DateTime.Today.AddDays(-10).ToString("yyyyMMdd");
        Stand.Settings["Server:ApiInfo:ExpireDate"] = DateTime.Today.ToString("yyyyMMdd");
        try
        {
            Stand.Responses.Clear();
            trader.Open(enumEnvironmentMode.UAT);
            await Stand.WaitFor(r => (r.Value as string)?.Contains("此版本己終止服務!!") == true);
            // A short pause gives any connected message that would follow the refusal time to
            // arrive before its absence is asserted.
            await Task.Delay(300);
            Assert.False(Stand.Has("交易主機 Is Connected!!"));
            Assert.True(trader.IsGsDisconnected);
        }
        finally
        {
            Stand.Settings["Server:ApiInfo:EXpireRemindDate"] = null;
            Stand.Settings["Server:ApiInfo:ExpireDate"] = null;
        }
    }

    [Fact]
    public async Task Login_of_stock_and_futures_accounts_with_the_rules_it_rests_on()
    {
        var trader = await Stand.OpenAsync();
        // Accounts left logged in by earlier tests are logged out, so the login cases start with
        // none.
        if (trader.dicAcno.Execute(x => x.Count) > 0)
        {
            trader.LogOut();
            trader = await Stand.OpenAsync();
        }
        // A certificate of its own, separate from Stand.Pfx.
        var pfx = TestCertificate.Create();
        trader.SetLogType(enumLogType.ALL);
        Stand.Responses.Clear();

        // no certificate: off Windows the code cannot sign, says so and refuses
        Assert.False(trader.Login(Stand.Stock, Stand.Pass));
        await Stand.WaitFor(r => (r.Value as string)?.Contains("輸入的憑證資訊異常") == true);
        await Stand.WaitFor(r => (r.Value as string)?.Contains("憑證檢核失敗") == true);
        // a refused login keeps the session, also when it is the first and no work-day list is held yet
        BusinessLogicLayer.ModuleHandle<GrpcClient>.Instance.WorkDayList.Clear();
        Assert.False(trader.Login(pfx.Path, pfx.Password, Stand.Futures, "wrong"));

        Assert.True(trader.Login(pfx.Path, pfx.Password, Stand.Stock, Stand.Pass));
        Assert.True(trader.Login(pfx.Path, pfx.Password, Stand.Futures, Stand.Pass));
        Assert.True(trader.GetBankBalanceSync(Stand.Stock).Success);
        // A second login of an account that is already logged in is refused.
        Assert.False(trader.Login(pfx.Path, pfx.Password, Stand.Stock, Stand.Pass));
        await Stand.WaitFor(r => (r.Value as string)?.Contains("此帳號己登入過") == true);
        Assert.Equal(3, Stand.Responses.Count(r => r.Index == 100000 && r.Value is LoginResult));

        // the heartbeat stream answers the login heartbeats (logged at level ALL)
        var log = Directory.GetFiles(Stand.LogFolder).Single(f => Path.GetFileName(f).StartsWith("JalsaZo"));
        var until = DateTime.UtcNow.AddSeconds(10);
        string text;
        do
        {
            await Task.Delay(100);
            // Opened with ReadWrite sharing because the logger may still hold the file open. The
            // loop polls every 100 ms for up to 10 seconds.
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            text = reader.ReadToEnd();
        } while (!text.Contains("Get HeartBeat Msg") && DateTime.UtcNow < until);
        // The level is reset before the assertion so that a failure does not leave ALL logging on
        // for later tests.
        trader.SetLogType(enumLogType.COMMON);
        Assert.Contains("Get HeartBeat Msg", text);
    }

    [Fact]
    public async Task The_six_subscriptions_push_and_stop_within_the_limits_and_order_reports_arrive()
    {
        var trader = await Stand.LoginAsync();
        var acno = trader.dicAcno.Execute(x => x[Stand.Stock]);
        // Builds a TWSE request of any quote type for a code, 2330 by default.
        T Q<T>(string code = "2330") where T : QuoteBasic, new() => new T { MarketType = enumMarketType.TWSE, StockCode = code };
        var watch = new List<Watchlist> { new Watchlist { MarketType = enumMarketType.TWSE, StockCode = "2330", IndexFlag = enumQuoteIndexType.成交價 } };
        Stand.Responses.Clear();

        trader.SubscribeWatchlist(Stand.Stock, watch);
        trader.SubscribeWatchlistAll(Stand.Stock, [Q<WatchlistAll>()]);
        trader.SubscribeStockTick(Stand.Stock, [Q<StockTick>()]);
        trader.SubscribeFiveTickA(Stand.Stock, [Q<FiveTickA>()]);
        trader.SubscribeMarketInformation(Stand.Stock, [Q<MarketInformation>()]);
        trader.SubscribeStockInformation(Stand.Stock, [Q<StockOtherInformation>()]);
        // Each of the six result types must arrive as a Mark 2 push.
        foreach (var type in new[] { typeof(WatchListResult), typeof(WatchListAllResult), typeof(StockTickResult), typeof(FiveTickAResult), typeof(MarketInfoResult), typeof(StockOtherInfoResult) })
            await Stand.WaitFor(r => r.Mark == 2 && r.Value?.GetType() == type);

        // more than QuoteSubCountForOnce at once, then past QuoteSubMax in total
        trader.SubscribeStockTick(Stand.Stock, [Q<StockTick>("2317"), Q<StockTick>("1101"), Q<StockTick>("2603"), Q<StockTick>("2882")]);
        await Stand.WaitFor(r => (r.Value as string)?.Contains("超過單次訂閱上限3個商品") == true);
        trader.SubscribeStockTick(Stand.Stock, [Q<StockTick>("2317"), Q<StockTick>("1101"), Q<StockTick>("2603")]);
        await Stand.WaitFor(r => (r.Value as string)?.Contains("超過訂閱總數上限3個商品") == true);

        trader.UnSubscribeWatchlist(Stand.Stock, watch);
        trader.UnSubscribeWatchlistAll(Stand.Stock, [Q<WatchlistAll>()]);
        trader.UnSubscribeStockTick(Stand.Stock, [Q<StockTick>()]);
        trader.UnSubscribeFiveTickA(Stand.Stock, [Q<FiveTickA>()]);
        trader.UnSubscribeMarketInformation(Stand.Stock, [Q<MarketInformation>()]);
        trader.UnSubscribeStockInformation(Stand.Stock, [Q<StockOtherInformation>()]);
        // Unsubscribing empties the account's table in the background, so this polls for up to 100
        // × 50 ms = 5 seconds.
        for (var i = 0; i < 100 && acno.報價訂閱商品表.Execute(x => x.Count) > 0; i++)
            await Task.Delay(50);
        Assert.Equal(0, acno.報價訂閱商品表.Execute(x => x.Count));
        // Pushes already in flight are given 400 ms to land; the queue is then cleared and watched
        // for 800 ms with no push expected.
        await Task.Delay(400);
        Stand.Responses.Clear();
        await Task.Delay(800);
        Assert.DoesNotContain(Stand.Responses, r => r.Mark == 2);

        // an order the back end records reaches the logged-in account as real-time reports
        Stand.Host.Gateway.State.Record(new Nexus.TCBus.NXPositionPortfolio.OrderReport
        {
            Account = Stand.Stock, Market = "S", OrderNo = "T0001", StkCode = "2330", BuySell = "B", Price = 14500000, OrderQty = 1000,
            Kind = "O", Status = "委託成功", Time = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(DateTime.UtcNow),
        });
        var report = (RealReport)(await Stand.WaitFor(r => r.Value is RealReport)).Value;
        // The side field is compared with NUL characters trimmed off.
        Assert.Equal(("T0001", "B"), (report.委託單號, report.ORDSIDE.Trim('\0')));
        await Stand.WaitFor(r => r.Value is RealReportMerge m && m.UserID.StartsWith(Stand.Stock));

        // an unsubscribe sends only what the account subscribed: another account's subscription keeps pushing
        bool Tick(object value, string code) => value is StockTickResult t && t.StkCode.StartsWith(code);
        // The stock account's unsubscribe also names 2317, which only the futures account
        // subscribed to, so 2317 pushes must continue afterwards.
        trader.SubscribeStockTick(Stand.Futures, [Q<StockTick>("2317")]);
        trader.SubscribeStockTick(Stand.Stock, [Q<StockTick>()]);
        await Stand.WaitFor(r => Tick(r.Value, "2317"));
        await Stand.WaitFor(r => Tick(r.Value, "2330"));
        trader.UnSubscribeStockTick(Stand.Stock, [Q<StockTick>(), Q<StockTick>("2317")]);
        for (var i = 0; i < 100 && acno.報價訂閱商品表.Execute(x => x.Count) > 0; i++)
            await Task.Delay(50);
        await Task.Delay(400);
        Stand.Responses.Clear();
        await Stand.WaitFor(r => Tick(r.Value, "2317"));
        // Leaves no subscription behind for later tests.
        trader.UnSubscribeStockTick(Stand.Futures, [Q<StockTick>("2317")]);
    }

    [Fact]
    public async Task The_account_queries_answer_from_the_stand_in_data_and_check_their_arguments()
    {
        var t = await Stand.LoginAsync();
        string today = DateTime.Today.ToString("yyyy/MM/dd"), monthAgo = DateTime.Today.AddMonths(-1).ToString("yyyy/MM/dd");

        Assert.Equal(1250000.5, t.GetBankBalanceSync(Stand.Stock).objValue.BankBalanceList.Single().AvailableBalance);
        // Strategy type 6 is accepted; type 7 is refused further down.
        Assert.True(t.GetConditionStrategySync(Stand.Stock, 6, "").Success);
        Assert.True(t.GetHisConditionStrategySync(Stand.Stock, 6, "", monthAgo, today).Success);
        var combo = t.GetFutDepositOptimumSync(Stand.Futures).objValue.DepositOptimumList.Single();
        Assert.Equal((202701, "B", 202702, "S", (short)1), (combo.SettlementMonth1, combo.BuySell1, combo.SettlementMonth2, combo.BuySell2, combo.Qty));
        Assert.Equal(1524000, t.GetFutInterestStoreSync(Stand.Futures, "1", "").objValue.FutInterestStoreList.Single(x => x.Currency == "TWD").Equity);
        Assert.Empty(t.GetFutSprStoreSync(Stand.Futures).objValue.FutSprStoreList);
        Assert.Equal([38000, -14000], t.GetFutStoreSummarySync(Stand.Futures).objValue.FutStoreSummaryList.Select(x => (int)x.ProfitLoss));
        var realized = t.GetHisRealizedGainLossSync(Stand.Stock, monthAgo, today).objValue.RealizedGainLossList.Single();
        Assert.Equal(("2317", 11514), (realized.StkCode, (int)realized.ProfitLoss));

        // argument and account rules answer with their messages
        Assert.Equal("GetBankBalance 執行異常，請使用證券帳號執行", t.GetBankBalanceSync(Stand.Futures).ErrorMessage);
        Assert.Contains("尚未登入", t.GetFutStoreSummarySync("FF000009ABC7654321").ErrorMessage);
        Assert.Contains("策略類型設定有誤", t.GetConditionStrategySync(Stand.Stock, 7, "").ErrorMessage);
        // A dash-separated date is refused; the other calls use the yyyy/MM/dd form.
        Assert.Contains("日期輸入格式有誤", t.GetHisConditionStrategySync(Stand.Stock, 6, "", "2026-12-01", today).ErrorMessage);
        Assert.Contains("僅提供近兩年", t.GetHisConditionStrategySync(Stand.Stock, 6, "", DateTime.Today.AddYears(-3).ToString("yyyy/MM/dd"), today).ErrorMessage);
        // Exactly one year back already fails the condition-history span, whereas the
        // realized-gain query below needs one year plus a day to fail.
        Assert.Contains("區間僅限一年", t.GetHisConditionStrategySync(Stand.Stock, 6, "", DateTime.Today.AddYears(-1).ToString("yyyy/MM/dd"), today).ErrorMessage);
        Assert.Contains("僅提供近2年內資料", t.GetHisRealizedGainLossSync(Stand.Stock, DateTime.Today.AddYears(-3).ToString("yyyy/MM/dd"), today).ErrorMessage);
        Assert.Contains("單次查詢區間不得超過1年", t.GetHisRealizedGainLossSync(Stand.Stock, DateTime.Today.AddYears(-1).AddDays(-1).ToString("yyyy/MM/dd"), today).ErrorMessage);
    }

    [Fact]
    public async Task LogOut_Close_and_Dispose_end_the_session_and_Open_works_again()
    {
        var t = await Stand.LoginAsync();
        Stand.Responses.Clear();
        t.SetLogType(enumLogType.COMMON);
        var log = Directory.GetFiles(Stand.LogFolder).Single(f => Path.GetFileName(f).StartsWith("JalsaZo"));
        await Task.Delay(500);
        // Later checks read only text logged after this length.
        var logged = LocalLogTests.ReadShared(log).Length;

        Assert.True(t.LogOut());
        await Stand.WaitFor(r => r.Index == 100006 && (r.Value as string) == "LogOut!!");
        // both accounts' real-time reports are cancelled in one summary of each kind
        await Wait.Until(() => LocalLogTests.ReadShared(log)[logged..].Contains("SUBSCRIBE_REMOVE:C80A0A1B;46"));
        var text = LocalLogTests.ReadShared(log)[logged..];
        Assert.Equal((1, 1), (text.Split("即時訂閱_C80A0A1A").Length - 1, text.Split("即時訂閱_C80A0A1B").Length - 1));
        await Stand.WaitFor(r => (r.Value as string) == "交易主機 Is Disconnected");
        // After logging out, no account is held, login is refused and queries return null.
        Assert.Equal(0, t.dicAcno.Execute(x => x.Count));
        Assert.False(t.Login(Stand.Pfx.Path, Stand.Pfx.Password, Stand.Stock, Stand.Pass));
        Assert.Null(t.GetBankBalanceSync(Stand.Stock));

        t = await Stand.LoginAsync();
        Assert.True(t.GetBankBalanceSync(Stand.Stock).Success);

        Stand.Responses.Clear();
        // The same trader is reused after Dispose, because LoginAsync returns Stand.Trader, so the
        // lines below show that Open works after Dispose.
        t.Close();
        t.Dispose();
        await Stand.WaitFor(r => (r.Value as string) == "交易主機 Is Disconnected");
        Assert.Null(t.GetBankBalanceSync(Stand.Stock));

        t = await Stand.LoginAsync();
        Assert.True(t.GetBankBalanceSync(Stand.Stock).Success);
        var tick = new List<StockTick> { new StockTick { MarketType = enumMarketType.TWSE, StockCode = "2317" } };
        t.SubscribeStockTick(Stand.Stock, tick);
        await Stand.WaitFor(r => r.Value is StockTickResult);
        // Leaves no subscription behind.
        t.UnSubscribeStockTick(Stand.Stock, tick);
    }
}
