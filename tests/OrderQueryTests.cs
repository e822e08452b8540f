/*
 * Runs the trader, logged in through Stand.LoginAsync, through stock and futures queries, order
 * placement and cancellation, futures combination and split, and conditional-order strategies,
 * checking each answer against fixed expected values. Every successful call goes through Ok, which
 * fails the test with the response's ErrorMessage unless Success is true and otherwise unwraps
 * objValue. Several steps depend on earlier ones in the same method: placed orders are looked up
 * by OrderNo in the reports, a combination's OrderNo finds the spread row that is then split, and
 * added strategies are deleted and then sought in the history. One test changes the shared
 * account's strategy permissions and puts them back in a finally block.
 */
using BusinessLogicLayer;
using SolviMex;

/// <summary>
/// The remaining queries, orders (stock, futures, combination and split) and conditional-order strategies,
/// run through the trader against the stand-in gateway, with the refusals they rest on.
/// </summary>
[Collection("trader")]
public class OrderQueryTests
{
    /// <summary>
    /// Formatted as yyyy/MM/dd because the trader's date parameters and TradeDate fields are
    /// compared and parsed in that form (see the ParseExact of spr.TradeDate below).
    /// </summary>
    static readonly string Today = DateTime.Today.ToString("yyyy/MM/dd");

    /// <summary>
    /// The null-conditional checks make a null response fail the assertion instead of throwing
    /// NullReferenceException; objValue is read only after Success was confirmed.
    /// </summary>
    static T Ok<T>(OnResponse<T> r)
    {
        Assert.True(r?.Success == true, r?.ErrorMessage);
        return r.objValue;
    }

    /// <summary>
    /// Builds a one-lot order. The default basket "B1" is letters and digits, which passes the
    /// basket check tested further down; passing an existing orderNo with kind 4 turns the order
    /// into a cancel, as the cancel step below shows.
    /// </summary>
    static StockOrder Stk(string code, string side, double price, string basket = "B1", string orderNo = "", short kind = 0) => new()
    {
        Identify = 1, Account = Stand.Stock, APCode = 0, TradeKind = kind, OrderType = "0", StkCode = code, PriceFlag = "", Price = price, OrderQty = 1,
        BuySell = side, OrderNo = orderNo, TradeDate = Today, BasketNo = basket, Time_in_force = "0",
    };

    [Fact]
    public async Task Stock_account_queries_answer_from_the_stand_in_data()
    {
        var trader = await Stand.LoginAsync();
        const string A = Stand.Stock;

        // A one-minute bar request for today only; the first of the three bars is checked field by
        // field.
        var kline = Ok(trader.GetKLineSync(A, KLineType.一分線, enumMarketType.TWSE, "2330", Today, Today)).KLineList;
        Assert.Equal(3, kline.Count);
        Assert.Equal((1455d, 1455d, 1450d, 1450d, 1500), (kline[0].OpenPrice, kline[0].HighPrice, kline[0].LowPrice, kline[0].ClosePrice, kline[0].DealVol));
        // The same request for the TWOTC market type is refused with a message instead of
        // returning bars.
        Assert.Contains("僅提供台股上市櫃商品", trader.GetKLineSync(A, KLineType.日線, enumMarketType.TWOTC, "2330", Today, Today).ErrorMessage);

        var classes = Ok(trader.GetStkClassifyPriceSync(A, enumMarketType.TWSE, "2330")).ClassifyPriceList;
        // The price classes come back in ascending order in steps of 5, from 1450 to 1465.
        Assert.Equal(new[] { 1450d, 1455, 1460, 1465 }, classes.Select(c => c.Price));
        Assert.Equal((300, 0, 1200), (classes[0].InDealVol, classes[0].OutDealVol, classes[1].OutDealVol));

        var sale = new RealizedGainLoss { StkCode = "2317", OrderNo = "B0012", TradeDate = "2026/12/01" };
        // The sale is identified by stock code, order number and trade date; exactly one reversal
        // row must match it.
        var reversal = Ok(trader.GetStkHistoryReportReversalSync(A, sale)).ReversalReportList.Single();
        Assert.Equal((98d, 1000L, 12000d), (reversal.ReversalPrice, reversal.ReversalQty, reversal.GlAmt));

        // A range query from 09:00:00 to 09:05:00 returns three ticks, while the last-count query
        // returns only as many as LastCount asks for.
        var range = Ok(trader.GetStkTickDetailSync(A, enumMarketType.TWSE, "2330", enumStkTickSelectType.區間查詢, "09:00:00", "09:05:00")).StickDetailList;
        Assert.Equal(3, range.Count);
        var last = Ok(trader.GetStkTickDetailSync(A, enumMarketType.TWSE, "2330", enumStkTickSelectType.最後筆數, LastCount: 2)).StickDetailList;
        Assert.Equal(2, last.Count);

        var info = Ok(trader.GetStockInformationSync(A, [new StkInfo { MarketType = enumMarketType.TWSE, StockCode = "2330" }])).StkInformationList.Single();
        Assert.Equal(("台積電", 1450d, 1595d, 1305d, 1465d), (info.StkName, info.RefPrice, info.UpPrice, info.DownPrice, info.DealPrice));

        var store = Ok(trader.GetStoreSummarySync(A)).StoreSummaryList.Single(s => s.StkCode == "2330");
        // ProfitLoss is (market price - average price) * quantity: (1465 - 580) * 2000 = 885 *
        // 2000 = 1,770,000.
        Assert.Equal((2000L, 580d, 1465d, (1465L - 580) * 2000), (store.Qty, store.AvgPrice, store.MarketPrice, store.ProfitLoss));

        var detail = Ok(trader.GetUnrealizedGainLossDetailSync(A, enumMarketType.TWSE, "2317")).UnGainLossDetailList.Single();
        Assert.Equal(("2317", 1000L), (detail.StkCode, detail.StockQty));

        Assert.True(trader.GetUserPermission(A));

        // the snapshot the strategy check asks for (Ignore) posts no OnResponse; the user's does
        Stand.Responses.Clear();
        // The Ignore call must still succeed; what is checked is that it posts nothing to
        // Stand.Responses, which was just cleared.
        Ok(trader.GetWatchListAllSync(A, [new Quote { MarketType = enumMarketType.TWSE, StockCode = "2330" }], Ignore: true));
        var watch = Ok(trader.GetWatchListAllSync(A, [new Quote { MarketType = enumMarketType.TWSE, StockCode = "2330" }, new Quote { MarketType = enumMarketType.TWSE, StockCode = "2317" }]));
        Assert.Equal((1450d, 1465d, 2800L), (watch.QueryWatchList[0].OpenRefPrice, watch.QueryWatchList[0].DealPrice, watch.QueryWatchList[0].TotalVol));
        Assert.Equal(228d, watch.QueryWatchList[1].OpenRefPrice);
        // After waiting for the posted response, exactly one QueryWatchListResult must be in
        // Stand.Responses, which only holds if the Ignore call posted none.
        await Stand.WaitFor(r => r.Value is QueryWatchListResult);
        Assert.Single(Stand.Responses, r => r.Value is QueryWatchListResult);

        // the list of my subscriptions (asked again until the quote server, reconnecting after other tests, takes it)
        var acno = trader.dicAcno.Execute(x => x[A]);
        var tick = new List<StockTick> { new() { MarketType = enumMarketType.TWSE, StockCode = "2317" } };
        // Polls up to 400 times at 50 ms (about 20 s) until the table's being non-empty equals
        // subscribed, resending the request on every tenth pass (every 0.5 s). It does not fail on
        // timeout; the assertions after each call catch that.
        async Task Until(Action ask, bool subscribed)
        {
            for (var i = 0; i < 400 && (acno.報價訂閱商品表.Execute(x => x.Count) > 0) != subscribed; i++)
            {
                if (i % 10 == 0)
                    ask();
                await Task.Delay(50);
            }
        }
        // Once subscribed, the quote list must hold exactly the one subscribed stock; after
        // unsubscribing it must be empty.
        await Until(() => trader.SubscribeStockTick(A, tick), true);
        Assert.Equal("2317", Ok(trader.GetQuoteListSync(A)).QuoteList.Single().StockCode);
        await Until(() => trader.UnSubscribeStockTick(A, tick), false);
        Assert.Empty(Ok(trader.GetQuoteListSync(A)).QuoteList);
    }

    [Fact]
    public async Task Stock_orders_are_signed_recorded_and_shown_in_the_reports_and_settlements()
    {
        var trader = await Stand.LoginAsync();
        const string A = Stand.Stock;

        // a buy at or above the last deal is filled at it; a sell above it waits
        var sent = Ok(trader.SendStockOrderSync(A, [Stk("2330", "B", 1470), Stk("2317", "S", 240)])).ResultList;
        // Both orders are accepted; their RtnMsg then tells the filled order from the waiting one,
        // in the order they were sent.
        Assert.All(sent, r => Assert.Equal("0000", r.RtnCode));
        Assert.Equal(new[] { "全部成交", "委託成功" }, sent.Select(r => r.RtnMsg));
        string filled = sent[0].OrderNo, waiting = sent[1].OrderNo;

        var report = Ok(trader.GetOrderTradeReportSync(false, A)).OrderTradeReportList;
        var buy = report.Single(r => r.OrderNo == filled);
        // The limit was 1470 but the deal is at 1465, the last deal price seen in the queries
        // test.
        Assert.Equal(("2330", "B", 1470d, 1L, 1465d), (buy.StkCode, buy.BuySell, buy.Price, buy.DealQty, buy.DealPrice));
        Assert.Contains(report, r => r.OrderNo == waiting);
        // The filled order shows two real-report rows, kind O and then kind D, in that order.
        Assert.Equal(new[] { "O", "D" }, Ok(trader.GetRealReportSync(A)).RealReportList.Where(r => r.OrderNo == filled).Select(r => r.Kind));
        Assert.Single(Ok(trader.GetRealReportMergeSync(A)).RealReportMergeList, r => r.OrderNo == filled);

        // cancel the waiting one: gone from the report that leaves out cancels
        Assert.Equal("刪單成功", Ok(trader.SendStockOrderSync(A, [Stk("2317", "S", 240, orderNo: waiting, kind: 4)])).ResultList.Single().RtnMsg);
        // Passing true to GetOrderTradeReportSync gives the report that leaves out cancels, so the
        // cancelled order must be absent.
        Assert.DoesNotContain(Ok(trader.GetOrderTradeReportSync(true, A)).OrderTradeReportList, r => r.OrderNo == waiting);

        // today's deals are settled on the second work day
        var merged = Ok(trader.GetRealReportMergeSync(A)).RealReportMergeList.Where(r => r.Market == "S" && r.DealQty > 0);
        var outlay = Ok(trader.GetStkTransactionOutlaySync(A)).TransactionOutlayList.Single();
        // Buys count negative and sells positive, each as DealPrice * DealQty; one bought lot at
        // 1465 adds -1465. The comparison allows a difference at 2 decimal places.
        Assert.Equal(merged.Sum(r => (r.BuySell == "B" ? -1 : 1) * r.DealPrice * r.DealQty), outlay.SettlementAmt, 2);
    }

    [Fact]
    public async Task Futures_orders_combination_split_and_overseas_summary()
    {
        var trader = await Stand.LoginAsync();
        const string F = Stand.Futures;

        var ov = Ok(trader.GetOVFutStoreSummarySync(F)).FutStoreSummaryList.Single();
        // The overseas summary for the futures account holds a single row, checked for commodity,
        // quantity, market price and currency.
        Assert.Equal(("ES", 1, 6062.25, "USD"), (ov.CommodityID, ov.Qty, ov.MarketPrice, ov.Currency));

        var order = new FutureOrder
        {
            Identify = 1, Account = F, FunctionCode = 0, CommodityID1 = "TXF", CallPut1 = "", SettlementMonth1 = 202701, Price = 23100, OrderQty1 = 1, BuySell1 = "B",
            CommodityID2 = "", CallPut2 = "", BuySell2 = "", OpenOffsetKind = "0", DayTradeID = "", OrderType = "L", OrderCond = "R", OrderNo = "", TradeDate = Today,
            BasketNo = "F1", Session = "0",
        };
        // The order is checked only for RtnCode "0000", then found in the order/trade report by
        // the OrderNo it was given.
        var placed = Ok(trader.SendFutureOrderSync(F, [order])).ResultList.Single();
        Assert.Equal("0000", placed.RtnCode);
        var shown = Ok(trader.GetOrderTradeReportSync(false, F)).OrderTradeReportList.Single(r => r.OrderNo == placed.OrderNo);
        Assert.Equal(("F", "TXF", 23100d), (shown.Market, shown.StkCode, shown.Price));

        // Two legs of the same commodity in different settlement months, one bought and one sold,
        // one lot each.
        var pair = new DepositOptimum
        {
            FutAccountInfo = F, CommodityID1 = "TXF", CallPut1 = "", SettlementMonth1 = 202701, BuySell1 = "B",
            CommodityID2 = "TXF", CallPut2 = "", SettlementMonth2 = 202702, BuySell2 = "S", Qty = 1,
        };
        var combined = Ok(trader.SendFutureCombinedSync(F, [pair])).ResultList.Single();
        Assert.Equal("組合成功", combined.RtnMsg);
        // The combination's OrderNo is the SeqNo of the spread row it created.
        var spr = Ok(trader.GetFutSprStoreSync(F)).FutSprStoreList.Single(s => s.SeqNo == combined.OrderNo);
        Assert.Equal(("TXF", "S", (short)1), (spr.CommodityID1, spr.BuySell2, spr.Qty));

        // The spread row's TradeDate is a yyyy/MM/dd string, while the split request takes the
        // date as separate year, month and day fields of TObberaDate.
        var date = DateTime.ParseExact(spr.TradeDate, "yyyy/MM/dd", null);
        var apart = new FutSprStore { FutAccount = F, SeqNo = spr.SeqNo, Trid = spr.Trid, Qty = 1, TradeDate = new TObberaDate { ushtYear = (ushort)date.Year, bytMon = (byte)date.Month, bytDay = (byte)date.Day } };
        Assert.Equal("拆解成功", Ok(trader.SendFutureApartSync(F, [apart])).ResultList.Single().RtnMsg);
        // After the split the spread row is gone from the store, and the merged report carries a
        // row with the split status.
        Assert.DoesNotContain(Ok(trader.GetFutSprStoreSync(F)).FutSprStoreList, s => s.SeqNo == spr.SeqNo);
        Assert.Contains(Ok(trader.GetRealReportMergeSync(F)).RealReportMergeList, r => r.Status == "拆解成功");
    }

    [Fact]
    public async Task Order_refusals_batch_limit_basket_number_and_account_kind()
    {
        var trader = await Stand.LoginAsync();
        // Eleven orders, one more than the ten allowed in one call, must be refused as a batch.
        var eleven = Enumerable.Range(0, 11).Select(_ => Stk("2317", "S", 240)).ToList();
        Assert.Contains("超過單次下單上限10筆", trader.SendStockOrderSync(Stand.Stock, eleven).ErrorMessage);
        // A hyphen in BasketNo is refused; only letters and digits pass.
        Assert.Contains("BasketNo僅能輸入英數字", trader.SendStockOrderSync(Stand.Stock, [Stk("2317", "S", 240, basket: "B-1")]).ErrorMessage);
        // The overseas futures summary refuses a stock account.
        Assert.Contains("請使用期貨帳號執行", trader.GetOVFutStoreSummarySync(Stand.Stock).ErrorMessage);
        // An empty futures order list makes SendFutureOrder return false.
        Assert.False(trader.SendFutureOrder(Stand.Futures, []));
    }

    /// <summary>
    /// Picks when strategies start: before 13:30 the first work day of the client's list, otherwise
    /// the second; at 14:00 this returns WorkDayList[1].
    /// </summary>
    static DateTime Start()
    {
        var workDays = ModuleHandle<GrpcClient>.Instance.WorkDayList;
        return DateTime.Now.TimeOfDay < new TimeSpan(13, 30, 0) ? workDays[0] : workDays[1];
    }

    /// <summary>
    /// A strategy that becomes effective at start and expires 10 days later; when the deal price of
    /// 2330 meets 1500 in direction 1, it sells one lot at a limit of 1500.
    /// </summary>
    static STOStrategy Sto(DateTime start) => new()
    {
        Account = Stand.Stock, EffTime = start, ExpTime = start.AddDays(10), Order = StrategyOrder1.成交就停,
        StrategySettings = new StrategySettings { MarketType = enumMarketType.TWSE, StkCode = "2330", Condition = StrategyCondition1.成交價, Direction = 1, Value = 1500 },
        OrderSettings = new OrderSettings1<OrderType1, OrderPriceType1> { OrderType = OrderType1.現股賣出, PriceType = OrderPriceType1.限價, OrderValue = 1500, OrderQty = 1 },
    };

    /// <summary>
    /// Expires on the day it starts; it sells one lot of 2317 with price type 成交價.
    /// </summary>
    static MLPStrategy Mlp(DateTime start) => new()
    {
        Account = Stand.Stock, EffTime = start, ExpTime = start, Order = StrategyOrder1.成交就停,
        StrategySettings = new MLPStrategySettings { MarketType = enumMarketType.TWSE, StkCode = "2317", Price = 240, Pullback_Uint = 1, Pullback_Value = 5 },
        OrderSettings = new OrderSettings1<OrderType1, OrderPriceType2> { OrderType = OrderType1.現股賣出, PriceType = OrderPriceType2.成交價, OrderValue = 1, OrderQty = 1 },
    };

    [Fact]
    public async Task Strategies_are_added_listed_deleted_and_kept_in_the_history()
    {
        var trader = await Stand.LoginAsync();
        const string A = Stand.Stock;
        var start = Start();
        var mlp = Mlp(start);
        // Two legs on the same stock, direction 1 at 1500 and direction 2 at 1400, each selling
        // one lot at its own limit.
        var oco = new OCOStrategy
        {
            Account = A, EffTime = start, ExpTime = start, Order = StrategyOrder1.觸發就停,
            StrategySettings1 = new StrategySettings { MarketType = enumMarketType.TWSE, StkCode = "2330", Condition = StrategyCondition1.成交價, Direction = 1, Value = 1500 },
            StrategySettings2 = new StrategySettings { MarketType = enumMarketType.TWSE, StkCode = "2330", Condition = StrategyCondition1.成交價, Direction = 2, Value = 1400 },
            OrderSettings1 = new OrderSettings2<OrderType2, OrderPriceType1> { MarketType = enumMarketType.TWSE, StkCode = "2330", OrderType = OrderType2.現股賣出, PriceType = OrderPriceType1.限價, OrderValue = 1500, OrderQty = 1 },
            OrderSettings2 = new OrderSettings2<OrderType2, OrderPriceType1> { MarketType = enumMarketType.TWSE, StkCode = "2330", OrderType = OrderType2.現股賣出, PriceType = OrderPriceType1.限價, OrderValue = 1400, OrderQty = 1 },
        };

        // SendAlgoCOOdrStrategy returns only a bool, so the STO strategy's number is looked up
        // afterwards in the working list.
        Assert.True(trader.SendAlgoCOOdrStrategy(A, [Sto(start)]));
        var mlpNo = Ok(await trader.AddDelAlgoCOOdrStrategyAsync(A, PlainModeType.Add, [mlp])).ResultList.Single();
        var ocoNo = Ok(trader.AddDelAlgoCOOdrStrategySync(A, PlainModeType.Add, [oco])).ResultList.Single();
        // The OCO addition must come back working and with its added message.
        Assert.Equal((EWGW.eSStatus.StrWorking, "新增成功"), (ocoNo.OrdStatus, ocoNo.Msg));

        var working = Ok(trader.GetConditionStrategySync(A, 6, "")).ConditionStrategyList;
        var mine = working.Where(s => s.StrategyNo == mlpNo.OrderNo || s.StrategyNo == ocoNo.OrderNo).ToList();
        // Order() sorts by the enum values, so the comparison does not depend on the order the
        // working list returns them in.
        Assert.Equal(new[] { StrategyType.MLP, StrategyType.OCO }, mine.Select(s => s.StrategyType).Order());
        // The STO strategy is taken as the last STO in the working list.
        var sto = working.Last(s => s.StrategyType == StrategyType.STO);

        // All three strategies are deleted in one call, each by type and number.
        var delete = new[] { sto, mine[0], mine[1] }.Select(s => new DeleteStrategy { Account = A, StrategyType = s.StrategyType, StrategyNo = s.StrategyNo }).ToList();
        Assert.True(trader.DeleteAlgoCOOdrStrategy(A, delete));
        var numbers = delete.Select(d => d.StrategyNo).ToList();
        Assert.DoesNotContain(Ok(trader.GetConditionStrategySync(A, 6, "")).ConditionStrategyList, s => numbers.Contains(s.StrategyNo));
        // The history is queried from Today to the start date, which may be the next work day, so
        // the just-cancelled strategies fall inside it.
        var history = Ok(trader.GetHisConditionStrategySync(A, 6, "", Today, start.ToString("yyyy/MM/dd"))).HisConditionStrategyList;
        // Each of the three deleted numbers must appear in the history with the cancel status.
        Assert.Equal(3, history.Count(s => numbers.Contains(s.StrategyNo) && s.StrategyStatus == EWGW.eSStatus.StrCancel));
        // Deleting an unknown number does not fail the call; the refusal is carried in the result
        // row's Msg.
        var unknown = trader.AddDelAlgoCOOdrStrategySync(A, PlainModeType.Delete, [new DeleteStrategy { Account = A, StrategyType = StrategyType.STO, StrategyNo = "99999999" }]);
        Assert.Equal("查無策略", Ok(unknown).ResultList.Single().Msg);
    }

    [Fact]
    public async Task A_strategy_without_permission_or_with_a_broken_rule_is_refused_with_its_message()
    {
        var trader = await Stand.LoginAsync();
        var sto = Sto(Start());
        // An expiry 90 days after the start is refused with the range message, checked word for
        // word.
        sto.ExpTime = sto.EffTime.AddDays(90);
        Assert.Equal("SendAlgoCOOdrStrategy 執行異常，策略終止日超過範圍，請檢查條件參數", trader.AddDelAlgoCOOdrStrategySync(Stand.Stock, PlainModeType.Add, [sto]).ErrorMessage);

        // The permission set is changed in place on the shared login's account detail, so the
        // finally block must add STO back for the other tests in the trader collection.
        var permissions = trader.dicAcno.Execute(x => x[Stand.Stock]).AcnoDetail.StrategyPermissions;
        permissions.Remove(StrategyType.STO);
        try
        {
            // Without the STO permission, adding a single STO strategy is refused with the
            // permission message.
            Assert.Equal("SendAlgoCOOdrStrategy 執行異常，無停損單權限", trader.AddDelAlgoCOOdrStrategySync(Stand.Stock, PlainModeType.Add, [Sto(Start())]).ErrorMessage);
            // a batch is refused when any of its strategies lacks the permission, not only the first
            List<IStrategy> mixed = [Mlp(Start()), Sto(Start())];
            // The MLP strategy comes first and is allowed; the refusal must still come from the
            // STO strategy after it.
            Assert.Equal("SendAlgoCOOdrStrategy 執行異常，無停損單權限", trader.AddDelAlgoCOOdrStrategySync(Stand.Stock, PlainModeType.Add, mixed).ErrorMessage);
        }
        finally { permissions.Add(StrategyType.STO); }
    }
}
