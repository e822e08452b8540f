// Stands in for the gateway's NX_PositionPortfolioSVC: balances, positions, realized and unrealized
// results from the data file; order, trade and real-time reports and settlements from what clients sent.
using Grpc.Core;
using Nexus.TCBus;
using Nexus.TCBus.NXPositionPortfolio;
using static StandIn.Gateway.GatewayState;

namespace StandIn.Gateway;

public sealed class PortfolioService(GatewayState state) : NX_PositionPortfolioSVC.NX_PositionPortfolioSVCBase
{
    /// <summary>"S" + unit(4) + account(7).</summary>
    public static StkAccountV2 StkAccount(string account)
        => new() { Type = account[..1], Unit = account[1..5], Acno = account[5..12], SubAcno = account.Length > 12 ? account[12..] : "" };

    /// <summary>Type(1) + broker(7) + IB code(3) + account(7).</summary>
    public static FutAccountV2 FutAccount(string account)
        => new() { Type = account[..1], Broker = account[1..8], IBCode = account[8..11], Acno = account[11..18] };

    decimal LastPrice(string stockID)
    {
        var stock = state.FindStock(stockID);
        return stock?.Ticks.LastOrDefault()?.Price ?? stock?.RefPrice ?? 0;
    }

    public override Task<ObberaPBMsg> QryPriCustomerBankBalanceYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<AccountRQ>(request, context, (rq, session) =>
        {
            var rp = new PriCustomerBankBalanceYoRP { Decimal = 2 };
            rp.BalanceList.Add(state.Owned(session, rq.Account).Bank.Select(b => new PriCustomerBankBalanceYoRP.Types.Balance
            {
                IsCorrect = true, ResponseTime = Stamp(DateTime.Now), BankAccount = b.BankAccount, AvailableBalance = Scale(b.Balance, 100), Message = "",
            }));
            return rp;
        });

    public override Task<ObberaPBMsg> QryStoUnrealizedGainLossDetailYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<StoUnrealizedGainLossDetailYoRQ>(request, context, (rq, session) =>
        {
            var account = state.Owned(session, rq.Account);
            var rp = new StoUnrealizedGainLossDetailYoRP { Decimal = 4 };
            rp.StoreDetail.Add(account.Positions.Where(p => rq.StkCode == "" || p.StkCode == rq.StkCode).Select(p => new StoUnrealizedGainLossDetailYoRP.Types.StoreDetailItem
            {
                SAccount = StkAccount(account.Account), TradeKind = p.TradeKind, MarketNo = p.MarketNo, StkCode = p.StkCode, StockNos = p.Qty,
                Price = Scale(p.Price), TradeDate = Stamp(p.TradeDate), Cost = Scale(p.Price * p.Qty, 1), Interest = p.Interest,
                ReturnAmt = Scale((LastPrice(p.StkCode) - p.Price) * p.Qty), MarketPrice = Scale(LastPrice(p.StkCode)),
            }));
            return rp;
        });

    /// <summary>Settlements of today's stock deals, due on the second trading day after.</summary>
    public override Task<ObberaPBMsg> QryPriStkTransactionOutlayYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<AccountRQ>(request, context, (rq, session) =>
        {
            var account = state.Owned(session, rq.Account);
            var rp = new PriStkTransactionOutlayYoRP();
            rp.TransactionOutlayList.Add(state.OrdersOf(account.Account).Where(o => o.Market == "S" && o.DealQty > 0)
                .GroupBy(o => o.Time.ToDateTime().ToLocalTime().Date)
                .Select(g => new PriStkTransactionOutlayYoRP.Types.TransactionOutlay
                {
                    SAccount = StkAccount(account.Account),
                    T2Date = Stamp(state.WorkDays(g.Key.AddDays(1), 2)[1]),
                    NetAmt = g.Sum(o => (o.BuySell == "B" ? -1 : 1) * o.DealPrice * o.DealQty / 100),
                }));
            return rp;
        });

    public override Task<ObberaPBMsg> QryHisRealizedGainLossYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<HisRealizedGainLossYoRQ>(request, context, (rq, session) =>
        {
            var account = state.Owned(session, rq.Account);
            DateTime from = rq.SDate.ToDateTime().ToLocalTime().Date, to = rq.EDate.ToDateTime().ToLocalTime().Date;
            var rp = new HisRealizedGainLossYoRP();
            rp.RealizedGainLossList.Add(account.Realized.Where(r => r.TradeDate.Date >= from && r.TradeDate.Date <= to).Select(r =>
            {
                var cost = r.Reversals.Sum(v => v.BuyPrice * v.Qty);
                var amount = r.Price * r.Qty - r.Charge - r.Tax;
                return new HisRealizedGainLossYoRP.Types.RealizedGainLoss
                {
                    SAccount = StkAccount(account.Account), MarketNo = r.MarketNo, StkCode = r.StkCode, TradeDate = Stamp(r.TradeDate), TradeKindCL = r.TradeKind,
                    MatchP = Scale(r.Price), MatchVol = r.Qty, ProfitLoss = (int)(amount - cost), OrderNo = r.OrderNo, Charge = r.Charge,
                    RefrenceAsset = Scale(cost, 1), Tax = r.Tax, TotalAMT = (int)amount, TermExt = "",
                };
            }));
            return rp;
        });

    public override Task<ObberaPBMsg> QryHisStkHistoryReportReversalYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<HisStkHistoryReportReversalYoRQ>(request, context, (rq, session) =>
        {
            var sale = state.Owned(session, rq.Account).Realized.FirstOrDefault(r => r.StkCode == rq.StkCode && r.OrderNo == rq.OrderNo);
            var rp = new HisStkHistoryReportReversalYoRP();
            if (sale != null)
                rp.StkHistoryReport.Add(sale.Reversals.Select(v => new HisStkHistoryReportReversalYoRP.Types.StkHistoryReportItem
                {
                    OpenDate = Stamp(v.OpenDate), BuyTradePrice = Scale(v.BuyPrice, 100000000), ReTradeQty = v.Qty * 100, GlAmt = Scale((sale.Price - v.BuyPrice) * v.Qty, 100),
                }));
            return rp;
        });

    /// <summary>Real-time report: each order, and each order's deal as a line of its own.</summary>
    public override Task<ObberaPBMsg> QryRRRealReportYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<AccountRQ>(request, context, (rq, session) =>
        {
            var rp = new OrderReportYoRP();
            foreach (var order in state.OrdersOf(state.Owned(session, rq.Account).Account))
            {
                rp.Result.Add(order);
                if (order.DealQty > 0)
                {
                    var deal = order.Clone();
                    deal.Kind = "D";
                    rp.Result.Add(deal);
                }
            }
            return rp;
        });

    public override Task<ObberaPBMsg> QryRRRealReportMergeYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<AccountRQ>(request, context, (rq, session) => new OrderReportYoRP { Result = { state.OrdersOf(state.Owned(session, rq.Account).Account) } });

    public override Task<ObberaPBMsg> QryRptOrderTradeReportGroupYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<OrderTradeReportYoRQ>(request, context, (rq, session) => new OrderReportYoRP
        {
            Result = { state.OrdersOf(state.Owned(session, rq.Account).Account).Where(o => !rq.NotshowCancel || o.CancelQty == 0) },
        });

    public override Task<ObberaPBMsg> QryStoStoreSummaryGroupYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<AccountRQ>(request, context, (rq, session) =>
        {
            var account = state.Owned(session, rq.Account);
            var rp = new StoStoreSummaryGroupYoRP();
            rp.Result.Add(account.Positions.GroupBy(p => (p.MarketNo, p.StkCode, p.TradeKind)).Select(g =>
            {
                long qty = g.Sum(p => p.Qty);
                decimal cost = g.Sum(p => p.Price * p.Qty), last = LastPrice(g.Key.StkCode);
                return new StoStoreSummaryGroupYoRP.Types.Store
                {
                    SAccount = StkAccount(account.Account), MarketNo = g.Key.MarketNo, StkCode = g.Key.StkCode, TradeKind = g.Key.TradeKind, Qty = qty,
                    AvgPrice = qty == 0 ? 0 : Scale(cost / qty), Cost = Scale(cost, 1), MarketPrice = Scale(last), ProfitLoss = Scale(last * qty - cost, 1),
                };
            }));
            return rp;
        });

    static FutStoreSummaryYoRP.Types.Store Store(GwAccount account, GwFutPosition p) => new()
    {
        FAccount = FutAccount(account.Account), CommodityID = p.CommodityID, CallPut = p.CallPut, SettlementMonth = p.SettlementMonth,
        StrikePrice = (int)Scale(p.StrikePrice, 1000), BuySell = p.BuySell, Qty = p.Qty, AvgPrice = Scale(p.AvgPrice), MarketPrice = Scale(p.MarketPrice),
        ProfitLoss = Scale((p.MarketPrice - p.AvgPrice) * p.Qty * p.Multiplier * (p.BuySell == "B" ? 1 : -1), 1), Currency = p.Currency,
    };

    Task<ObberaPBMsg> FutStores(ObberaPBMsg request, ServerCallContext context, bool overseas)
        => state.Answer<AccountRQ>(request, context, (rq, session) =>
        {
            var account = state.Owned(session, rq.Account);
            return new FutStoreSummaryYoRP { Result = { account.FutPositions.Where(p => p.Overseas == overseas).Select(p => Store(account, p)) } };
        });

    public override Task<ObberaPBMsg> QryFutStoreSummaryYo(ObberaPBMsg request, ServerCallContext context) => FutStores(request, context, false);

    public override Task<ObberaPBMsg> QryOVFutStoreSummaryYo(ObberaPBMsg request, ServerCallContext context) => FutStores(request, context, true);

    public override Task<ObberaPBMsg> QryFutInterestYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<FutInterestYoRQ>(request, context, (rq, session) =>
        {
            var account = state.Owned(session, rq.Account);
            var rp = new FutInterestYoRP();
            rp.Result.Add(account.FutEquity.Where(e => rq.Currency == "" || e.Currency == rq.Currency).Select(e =>
            {
                long balance = Scale(e.Balance, 1), margin = Scale(e.Margin, 1);
                long profit = account.FutPositions.Where(p => p.Currency == e.Currency).Sum(p => Store(account, p).ProfitLoss);
                return new FutInterestYoRP.Types.Interest
                {
                    Currency = e.Currency, Balance = balance, ProfitLoss = profit, Equity = balance + profit, Margin = margin, Available = balance + profit - margin,
                };
            }));
            return rp;
        });

    /// <summary>Each pair of opposite domestic positions in one commodity, for the quantity both hold.</summary>
    public override Task<ObberaPBMsg> QryFutDepositOptimumYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<AccountRQ>(request, context, (rq, session) =>
        {
            var account = state.Owned(session, rq.Account);
            var domestic = account.FutPositions.Where(p => !p.Overseas).ToList();
            var rp = new FutDepositOptimumYoRP();
            rp.Result.Add(from buy in domestic where buy.BuySell == "B"
                          from sell in domestic where sell.BuySell == "S" && sell.CommodityID == buy.CommodityID
                          select new FutDepositOptimumYoRP.Types.DepositOptimum
                          {
                              FAccount = FutAccount(account.Account),
                              CommodityID1 = buy.CommodityID, CallPut1 = buy.CallPut, SettlementMonth1 = buy.SettlementMonth, StrikePrice1 = (int)Scale(buy.StrikePrice, 1000), BuySell1 = "B",
                              CommodityID2 = sell.CommodityID, CallPut2 = sell.CallPut, SettlementMonth2 = sell.SettlementMonth, StrikePrice2 = (int)Scale(sell.StrikePrice, 1000), BuySell2 = "S",
                              Qty = Math.Min(buy.Qty, sell.Qty),
                          });
            return rp;
        });

    public override Task<ObberaPBMsg> QryFutSprStoreYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<AccountRQ>(request, context, (rq, session) =>
        {
            var account = state.Owned(session, rq.Account).Account;
            lock (state.Combos)
                return new FutSprStoreYoRP
                {
                    Result =
                    {
                        state.Combos.Where(c => c.Account == account).Select(c => new FutSprStoreYoRP.Types.SprStore
                        {
                            FAccount = FutAccount(account), TradeDate = Stamp(c.TradeDate), SeqNo = c.SeqNo, TRID = c.TRID, Qty = c.Qty,
                            CommodityID1 = c.Leg1.CommodityID, BuySell1 = c.Leg1.BuySell, CommodityID2 = c.Leg2.CommodityID, BuySell2 = c.Leg2.BuySell,
                        }),
                    },
                };
        });

    public override Task<ObberaPBMsg> QryStockInfoYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<StockInfoYoRQ>(request, context, (rq, _) =>
        {
            var rp = new StockInfoYoRP();
            rp.Result.Add(rq.Stocks.Select(k => state.FindStock(k.StockID)).Where(s => s != null).Select(s => new StockInfoYoRP.Types.Info
            {
                MarketNo = s.MarketNo, StockID = s.StockID, StkName = s.Name, RefPrice = Scale(s.RefPrice),
                UpPrice = Scale(s.RefPrice * 1.1m), DownPrice = Scale(s.RefPrice * 0.9m), DealPrice = Scale(LastPrice(s.StockID)),
            }));
            return rp;
        });
}
