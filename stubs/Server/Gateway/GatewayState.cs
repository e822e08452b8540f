// Stands in for the gateway's session and order books: logged-in tokens, the subscription counts,
// and what clients sent (orders, futures orders, combinations, strategies).
using System.Collections.Concurrent;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Nexus.TCBus;
using Nexus.TCBus.NXPositionPortfolio;

namespace StandIn.Gateway;

public sealed record Session(GwAccount Account, string Token, DateTime Expires);

/// <summary>A kept strategy: its request, number, times and status.</summary>
public sealed class StrategyRecord
{
    public string Account;
    public StrategyBulkRQ.Types.StrategyRQ Request;
    public string StrategyNo;
    public DateTime OrdTime;
    public DateTime? EndTime;
    public EWGW.eSStatus Status = EWGW.eSStatus.StrWorking;
}

/// <summary>A kept futures combination (from SendFutureCombinedYo), split again by SendFutureSplitYo.</summary>
public sealed class ComboRecord
{
    public string Account;
    public FutStoreSummaryYoRP.Types.Store Leg1, Leg2;
    public string SeqNo, TRID;
    public int Qty;
    public DateTime TradeDate;
}

public sealed class GatewayState(GatewayData data)
{
    public GatewayData Data { get; } = data;
    readonly ConcurrentDictionary<string, Session> sessions = new();
    readonly ConcurrentDictionary<string, int> subscriptions = new();
    public readonly List<OrderReport> Orders = new();
    public readonly List<StrategyRecord> Strategies = new();
    public readonly List<ComboRecord> Combos = new();
    int serial;

    /// <summary>Raised for every order report recorded: the hook for pushing real-time reports to the account's quote connection.</summary>
    public event Action<OrderReport> OnOrderReport;

    public string NextNo(string prefix, int width) => prefix + Interlocked.Increment(ref serial).ToString().PadLeft(width - prefix.Length, '0');

    public GwAccount FindAccount(string account) => Data.Accounts.FirstOrDefault(a => a.Account == account);

    public GwStock FindStock(string stockID) => Data.Stocks.FirstOrDefault(s => s.StockID == stockID);

    public Session Login(GwAccount account)
    {
        var session = new Session(account, Convert.ToHexString(Guid.NewGuid().ToByteArray()), DateTime.Now.AddSeconds(Data.TokenTTL));
        sessions[session.Token] = session;
        return session;
    }

    /// <summary>The account a query names: the session's own, or another of the same owner (ID).</summary>
    public GwAccount Owned(Session session, string account)
    {
        var found = string.IsNullOrEmpty(account) ? session.Account : FindAccount(account);
        if (found == null || found.ID != session.Account.ID)
            throw new GatewayFault("4103", "無此帳號權限");
        return found;
    }

    public bool IsLoggedIn(string account) => sessions.Values.Any(s => s.Account.Account == account && s.Expires > DateTime.Now);

    /// <summary>The session of an envelope's token; "2..." codes make the client log out.</summary>
    public Session Check(ObberaPBMsg rq, string rpc)
    {
        if (!sessions.TryGetValue(rq.Header.Token, out var session) || session.Account.Account != rq.Header.Account)
            throw new GatewayFault("2001", "Token無效");
        if (session.Expires <= DateTime.Now)
            throw new GatewayFault("2002", "Token逾時");
        if (session.Account.DisabledFunctions.Contains(rpc))
            throw new GatewayFault("4103", $"無{rpc}權限");
        return session;
    }

    /// <summary>Answers a unary envelope rpc: opens the request, runs the query and seals the reply or the fault.</summary>
    public Task<ObberaPBMsg> Answer<TRQ>(ObberaPBMsg rq, ServerCallContext context, Func<TRQ, Session, IMessage> query, bool needSession = true)
        where TRQ : IMessage<TRQ>, new()
    {
        KeySet keys = null;
        try
        {
            var body = Envelope.Open<TRQ>(rq, out keys);
            var session = needSession ? Check(rq, context.Method[(context.Method.LastIndexOf('/') + 1)..]) : null;
            return Task.FromResult(Envelope.Seal(rq, query(body, session), keys));
        }
        catch (GatewayFault fault)
        {
            return Task.FromResult(Envelope.Seal(rq, null, keys, fault.SysCode));
        }
        catch (Exception)
        {
            return Task.FromResult(Envelope.Seal(rq, null, keys, "9999"));
        }
    }

    public void Record(OrderReport report)
    {
        lock (Orders)
            Orders.Add(report);
        OnOrderReport?.Invoke(report);
    }

    /// <summary>Cancels the rest of a recorded order; false when the account has no such order.</summary>
    public bool Cancel(string account, string orderNo)
    {
        OrderReport order;
        lock (Orders)
        {
            order = Orders.FirstOrDefault(o => o.Account == account && o.OrderNo == orderNo);
            if (order == null)
                return false;
            order.CancelQty = order.OrderQty - order.DealQty;
            order.Status = "已刪單";
            order.Time = Stamp(DateTime.Now);
            order = order.Clone();
        }
        OnOrderReport?.Invoke(order);
        return true;
    }

    public StrategyRecord Keep(string account, StrategyBulkRQ.Types.StrategyRQ rq)
    {
        var record = new StrategyRecord { Account = account, Request = rq.Clone(), StrategyNo = NextNo("C", 8), OrdTime = DateTime.Now };
        lock (Strategies)
            Strategies.Add(record);
        return record;
    }

    public List<OrderReport> OrdersOf(string account)
    {
        lock (Orders)
            return Orders.Where(o => o.Account == account).Select(o => o.Clone()).ToList();
    }

    /// <summary>Today's and the next trading day: weekdays that are not holidays.</summary>
    public List<DateTime> WorkDays(DateTime from, int count)
    {
        var days = new List<DateTime>();
        for (var d = from.Date; days.Count < count; d = d.AddDays(1))
            if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !Data.Holidays.Contains(d))
                days.Add(d);
        return days;
    }

    /// <summary>Adds a subscription change and returns the account's total.</summary>
    public int Subscribe(string account, int count) => subscriptions.AddOrUpdate(account, Math.Max(count, 0), (_, n) => Math.Max(n + count, 0));

    public static Timestamp Stamp(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime().ToTimestamp();

    public static long Scale(decimal value, int times = 10000) => (long)Math.Round(value * times);
}
