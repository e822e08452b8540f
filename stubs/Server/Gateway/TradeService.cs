// Stands in for the gateway's NX_Trade_TW_SVC: stock and futures orders (kept, and a stock order that
// meets the last deal price is filled at it), cancels by order number, futures combinations and
// splits, and bulk strategies. Everything sent shows in the reports of PortfolioService.
using Grpc.Core;
using Nexus.TCBus;
using Nexus.TCBus.NXPositionPortfolio;
using Nexus.TCBus.NXTradeTW;
using static StandIn.Gateway.GatewayState;

namespace StandIn.Gateway;

public sealed class TradeService(GatewayState state) : NX_Trade_TW_SVC.NX_Trade_TW_SVCBase
{
    static OrderResult Reply(string orderNo, string code, string msg) => new() { OrderNo = orderNo, RtnCode = code, RtnMsg = msg };

    /// <summary>The account's function needs a signature and none came with the request.</summary>
    static bool Unsigned(GwAccount account, string function, string signature) => account?.SignFunctions.Contains(function) == true && signature == "";

    OrderReport NewOrder(string account, string market, string code, string side, long price, long qty) => new()
    {
        Account = account, Market = market, OrderNo = state.NextNo("A", 5), StkCode = code, BuySell = side, Price = price, OrderQty = qty,
        Kind = "O", Status = "委託成功", Time = Stamp(DateTime.Now),
    };

    public override Task<ObberaPBMsg> TWStkOrderYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<TW_StkOrderYo_RQ>(request, context, (rq, session) => new TW_StkOrderYo_RP
        {
            Result =
            {
                rq.Result.Select(s =>
                {
                    var account = s.StkAccount.Type + s.StkAccount.Unit + s.StkAccount.Acno + s.StkAccount.SubAcno;
                    if (state.FindAccount(account)?.ID != session.Account.ID)
                        return Reply(s.OrderNo, "4103", "無此帳號權限");
                    if (Unsigned(session.Account, nameof(TWStkOrderYo), rq.Signature))
                        return Reply(s.OrderNo, "4104", "缺少簽章");
                    if (s.OrderNo != "")
                        return state.Cancel(account, s.OrderNo) ? Reply(s.OrderNo, "0000", "刪單成功") : Reply(s.OrderNo, "0002", "查無委託");
                    var order = NewOrder(account, "S", s.StkCode, s.BuySell, s.Price, s.OrderQty);
                    var stock = state.FindStock(s.StkCode);
                    var last = Scale(stock?.Ticks.LastOrDefault()?.Price ?? 0);
                    if (last > 0 && (s.Price == 0 || (s.BuySell == "B" ? s.Price >= last : s.Price <= last)))
                    {
                        order.DealQty = s.OrderQty;
                        order.DealPrice = last;
                        order.Status = "全部成交";
                    }
                    state.Record(order);
                    return Reply(order.OrderNo, "0000", order.Status);
                }),
            },
        });

    /// <summary>Sent without an envelope, so the order's account must be logged in.</summary>
    public override Task<TWFutureOrderYoRP> TWFutureOrderYo(TWFutureOrderYoRQ request, ServerCallContext context)
        => Task.FromResult(new TWFutureOrderYoRP
        {
            Result =
            {
                request.Result.Select(f =>
                {
                    var account = f.FAccount.Type + f.FAccount.Broker + f.FAccount.IBCode + f.FAccount.Acno;
                    var rp = new TW_FutureOrderYo_RP { OrderNo = f.OrderNo, RtnCode = "0000", RtnMsg = "委託成功" };
                    if (!state.IsLoggedIn(account))
                        (rp.RtnCode, rp.RtnMsg) = ("2001", "帳號未登入");
                    else if (Unsigned(state.FindAccount(account), nameof(TWFutureOrderYo), request.Signature))
                        (rp.RtnCode, rp.RtnMsg) = ("4104", "缺少簽章");
                    else if (f.OrderNo != "")
                        (rp.RtnCode, rp.RtnMsg) = state.Cancel(account, f.OrderNo) ? ("0000", "刪單成功") : ("0002", "查無委託");
                    else
                    {
                        var order = NewOrder(account, "F", f.CommodityID1, f.BuySell1, f.OrderPrice1, f.OrderQty1);
                        state.Record(order);
                        rp.OrderNo = order.OrderNo;
                    }
                    return rp;
                }),
            },
        });

    public override Task<ObberaPBMsg> SendFutureCombinedYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<SendFutureCombinedYoRQ>(request, context, (rq, session) => new SendFutureCombinedYoRP
        {
            Result =
            {
                rq.Result.Select(r =>
                {
                    var account = r.FAccount.Type + r.FAccount.Broker + r.FAccount.IBCode + r.FAccount.Acno;
                    if (state.FindAccount(account)?.ID != session.Account.ID)
                        return Reply("", "4103", "無此帳號權限");
                    if (Unsigned(session.Account, nameof(SendFutureCombinedYo), rq.Signature))
                        return Reply("", "4104", "缺少簽章");
                    var combo = new ComboRecord
                    {
                        Account = account, SeqNo = state.NextNo("", 6), Qty = r.Qty1, TradeDate = DateTime.Today,
                        TRID = $"{r.CommodityID1}{r.SettlementMonth1}{r.CallPut1}/{r.CommodityID2}{r.SettlementMonth2}{r.CallPut2}",
                        Leg1 = new() { CommodityID = r.CommodityID1, CallPut = r.CallPut1, SettlementMonth = r.SettlementMonth1, StrikePrice = r.StrikePrice1, BuySell = r.BuySell1, Qty = r.Qty1 },
                        Leg2 = new() { CommodityID = r.CommodityID2, CallPut = r.CallPut2, SettlementMonth = r.SettlementMonth2, StrikePrice = r.StrikePrice2, BuySell = r.BuySell2, Qty = r.Qty2 },
                    };
                    lock (state.Combos)
                        state.Combos.Add(combo);
                    var order = NewOrder(account, "F", combo.TRID, "", 0, combo.Qty);
                    order.Status = "組合成功";
                    state.Record(order);
                    return Reply(combo.SeqNo, "0000", order.Status);
                }),
            },
        });

    public override Task<ObberaPBMsg> SendFutureSplitYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<SendFutureSplitYoRQ>(request, context, (rq, session) => new SendFutureSplitYoRP
        {
            Result =
            {
                rq.Result.Select(r =>
                {
                    var account = r.FAccount.Type + r.FAccount.Broker + r.FAccount.IBCode + r.FAccount.Acno;
                    if (Unsigned(session.Account, nameof(SendFutureSplitYo), rq.Signature))
                        return Reply(r.SeqNo, "4104", "缺少簽章");
                    lock (state.Combos)
                    {
                        var combo = state.Combos.FirstOrDefault(c => c.Account == account && c.SeqNo == r.SeqNo && state.FindAccount(account)?.ID == session.Account.ID);
                        if (combo == null)
                            return Reply(r.SeqNo, "0002", "查無組合部位");
                        if (r.Qty > combo.Qty)
                            return Reply(r.SeqNo, "0003", "拆解數量超過組合數量");
                        if ((combo.Qty -= r.Qty) == 0)
                            state.Combos.Remove(combo);
                    }
                    var order = NewOrder(account, "F", r.TRID, "", 0, r.Qty);
                    order.Status = "拆解成功";
                    state.Record(order);
                    return Reply(r.SeqNo, "0000", order.Status);
                }),
            },
        });

    /// <summary>Sent without an envelope: strategies of logged-in accounts are kept like SendAlgoCOOdrStrategy's.</summary>
    public override Task<StrategyBulkRP> StrategyBulk(StrategyBulkRQ request, ServerCallContext context)
    {
        if (request.Orders.Any(o => !state.IsLoggedIn("S" + o.StruStkAccount)))
            return Task.FromResult(new StrategyBulkRP { ReturnCode = "2001", ReturnMessage = "帳號未登入" });
        foreach (var o in request.Orders.Where(o => o.MsgType == EWGW.eMsgType.Send))
            state.Keep("S" + o.StruStkAccount, o);
        return Task.FromResult(new StrategyBulkRP { ReturnCode = "0000", ReturnMessage = "" });
    }
}
