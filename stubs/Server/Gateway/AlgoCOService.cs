// Stands in for the gateway's NX_AlgoCOSVC: strategies sent with MsgType Send are kept and listed until
// deleted, then listed in the history; MsgType Test only checks them.
using Grpc.Core;
using Nexus.TCBus;
using Nexus.TCBus.NXAlgoCO;
using Nexus.TCBus.NXAlgoCOV2;
using EWGW;

namespace StandIn.Gateway;

public sealed class AlgoCOService(GatewayState state) : NX_AlgoCOSVC.NX_AlgoCOSVCBase
{
    static AlgoCOOdrStrategyMultiRP.Types.StrategyInfoItem Info(eSStatus status, string no, string eff, string exp, string msg)
        => new() { OrdStatus = status, StrOrderNo = no, StrEffTime = eff, StrExpTime = exp, StrMsg = msg };

    /// <summary>The order a strategy places: (effective, expiry, price type, price, ticks, quantity, condition).</summary>
    static (string, string, eExecPxType, ulong, int, long, string) Order(StrategyBulkRQ.Types.StrategyRQ r) => r switch
    {
        { LIT: { } c } => (c.EffTime, c.ExpTime, c.LITPxType, c.LITOrdPx, c.LITPxTicks, c.LITOrdQty, c.ToString()),
        { MTL: { } c } => (c.EffTime, c.ExpTime, c.MTLPxType, c.MTLStartPX, c.MTLPxTicks, c.MTLOrdQty, c.ToString()),
        { OCO: { } c } => (c.EffTime, c.ExpTime, c.SGOrdPxType, c.SGOrdPx, c.SGOrdPxTicks, c.SGOrdQty, c.ToString()),
        { Spider: { } c } => (c.EffTime, c.ExpTime, c.TrigOrders.FirstOrDefault()?.OrdPxType ?? 0, c.TrigOrders.FirstOrDefault()?.OrdPx ?? 0,
                              c.TrigOrders.FirstOrDefault()?.OrdPxTicks ?? 0, c.TrigOrders.FirstOrDefault()?.OrdQty ?? 0, c.ToString()),
        _ => ("", "", eExecPxType.Unspecified, 0, 0, 0, ""),
    };

    /// <summary>"yyyyMMdd..." as "yyyy/MM/dd".</summary>
    static string Day(string time) => time.Length >= 8 ? $"{time[..4]}/{time[4..6]}/{time[6..8]}" : "";

    public override Task<ObberaPBMsg> SendAlgoCOOdrStrategy(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<AlgoCOOdrStrategyMultiRQ>(request, context, (rq, session) =>
        {
            if (session.Account.SignFunctions.Contains(nameof(SendAlgoCOOdrStrategy)) && rq.Signature == "")
                return new AlgoCOOdrStrategyMultiRP { ReturnCode = "4104", ReturnMessage = "缺少簽章" };
            var rp = new AlgoCOOdrStrategyMultiRP();
            foreach (var s in rq.Strategies)
            {
                var (eff, exp, _, _, _, _, _) = Order(s);
                if (state.FindAccount("S" + s.StruStkAccount)?.ID != session.Account.ID)
                    rp.StrategyInfo.Add(Info(eSStatus.SstError, "", eff, exp, "無此帳號權限"));
                else if (s.MsgType == eMsgType.Send)
                    rp.StrategyInfo.Add(Info(eSStatus.StrWorking, state.Keep("S" + s.StruStkAccount, s).StrategyNo, eff, exp, "新增成功"));
                else
                    rp.StrategyInfo.Add(Info(eSStatus.Unspecified, "", eff, exp, "檢核成功"));
            }
            return rp;
        });

    /// <summary>Deletes the working strategies named by StrATSSEQ; a number that is not working refuses the request.</summary>
    public override Task<ObberaPBMsg> DeleteAlgoCOOdrStrategy(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<AlgoCOOdrStrategyMultiRQ>(request, context, (rq, session) =>
        {
            var rp = new AlgoCOOdrStrategyMultiRP();
            lock (state.Strategies)
            {
                var found = rq.Strategies.Select(s => state.Strategies.FirstOrDefault(k => k.StrategyNo == s.StrATSSEQ && k.Status == eSStatus.StrWorking
                                                                 && state.FindAccount(k.Account)?.ID == session.Account.ID)).ToList();
                if (found.Contains(null))
                    return new AlgoCOOdrStrategyMultiRP { ReturnCode = "4105", ReturnMessage = "查無策略" };
                foreach (var kept in found)
                {
                    kept.Status = eSStatus.StrCancel;
                    kept.EndTime = DateTime.Now;
                    var (eff, exp, _, _, _, _, _) = Order(kept.Request);
                    rp.StrategyInfo.Add(Info(eSStatus.StrCancel, kept.StrategyNo, eff, exp, "刪除成功"));
                }
            }
            return rp;
        });

    QryConditionStrategyRP Query(QryConditionStrategyRQ rq, Session session, bool history)
    {
        var account = state.Owned(session, rq.Account).Account;
        var rp = new QryConditionStrategyRP();
        lock (state.Strategies)
            foreach (var s in state.Strategies.Where(s => s.Account == account && (s.Status == eSStatus.StrCancel) == history
                         && (rq.StrategyType == 6 || (int)s.Request.Strategy == rq.StrategyType) && (rq.StkCode == "" || s.Request.StrStkNo == rq.StkCode)))
            {
                var r = s.Request;
                var (eff, exp, flag, price, ticks, qty, condition) = Order(r);
                var master = new QryConditionStrategyRP.Types.Master
                {
                    Broker = account[1..5], Account = account[5..12], Strategy = r.Strategy, StrategyNo = s.StrategyNo,
                    OrdDate = s.OrdTime.ToString("yyyyMMdd"), OrdTime = s.OrdTime.ToString("HHmmss"), StrategyStatus = s.Status, SubOrdStatus = "",
                    Market = r.Market, OrderStkNo = r.StrStkNo, Condition = condition, OrderKind = r.TxnType, TIF = r.TIF, BS = r.BS,
                    OrderFlag = flag, OrderPrice = price, PxTicks = ticks, OrderQty = qty, RestQty = history ? 0 : qty,
                    SDate = Day(eff) is { Length: > 0 } d ? d : s.OrdTime.ToString("yyyy/MM/dd"), EDate = Day(exp),
                    TermiateDate = s.EndTime?.ToString("yyyy/MM/dd") ?? "", UpdTime = (s.EndTime ?? s.OrdTime).ToString("yyyyMMdd HH:mm:ss.ffffff"), OrderTypeMsg = "",
                };
                if (!history || (string.Compare(master.SDate, rq.SDate) >= 0 && (rq.EDate == "" || string.Compare(master.SDate, rq.EDate) <= 0)))
                    rp.Master.Add(master);
            }
        return rp;
    }

    public override Task<ObberaPBMsg> GetConditionStrategy(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<QryConditionStrategyRQ>(request, context, (rq, session) => Query(rq, session, false));

    public override Task<ObberaPBMsg> GetHisConditionStrategy(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<QryConditionStrategyRQ>(request, context, (rq, session) => Query(rq, session, true));
}
