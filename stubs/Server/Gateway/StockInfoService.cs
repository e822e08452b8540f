// Stands in for the gateway's NX_StockInfoSVC and NX_UserProfileSVC: K-lines, price classes, ticks and
// watch-list quotes computed from the data file's ticks and day bars; the account's role.
using Grpc.Core;
using Nexus.TCBus;
using Nexus.TCBus.TW;
using static StandIn.Gateway.GatewayState;

namespace StandIn.Gateway;

public sealed class StockInfoService(GatewayState state) : NX_StockInfoSVC.NX_StockInfoSVCBase
{
    /// <summary>Day bars for day, week and month lines; today's ticks gathered into one- or five-minute bars.</summary>
    public override Task<ObberaPBMsg> QryKLineYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<KLineYoRQ>(request, context, (rq, _) =>
        {
            var rp = new KLineYoRP();
            var stock = state.FindStock(rq.StockID);
            if (stock == null)
                return rp;
            DateTime from = rq.SDate.ToDateTime().ToLocalTime(), to = rq.EDate.ToDateTime().ToLocalTime().Date.AddDays(1);
            var bars = rq.KLineType <= 1
                ? stock.Ticks.Select(t => new GwBar { Date = DateTime.Today + TimeSpan.Parse(t.Time), Open = t.Price, High = t.Price, Low = t.Price, Close = t.Price, Vol = t.Vol })
                : stock.Days;
            Func<DateTime, DateTime> period = rq.KLineType switch
            {
                0 => d => d.AddSeconds(-d.Second),
                1 => d => d.Date.AddMinutes(Math.Floor(d.TimeOfDay.TotalMinutes / 5) * 5),
                3 => d => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7)),
                4 => d => new DateTime(d.Year, d.Month, 1),
                _ => d => d.Date,
            };
            var result = new KLineYoRP.Types.Result { MarketNo = stock.MarketNo, StockID = stock.StockID, Decimal = 4 };
            result.StockTick.Add(bars.Where(b => b.Date >= from && b.Date < to).OrderBy(b => b.Date).GroupBy(b => period(b.Date)).Select(g => new KLineYoRP.Types.Result.Types.Tick
            {
                Datetime = Stamp(g.Key), OpenPrice = Scale(g.First().Open), HighPrice = Scale(g.Max(b => b.High)), LowPrice = Scale(g.Min(b => b.Low)),
                ClosePrice = Scale(g.Last().Close), DealVol = g.Sum(b => b.Vol),
            }));
            rp.Result.Add(result);
            return rp;
        });

    /// <summary>Volume per deal price: at the bid (inner) and at the ask (outer).</summary>
    public override Task<ObberaPBMsg> QryClassifyPriceListYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<ClassifyPriceListYoRQ>(request, context, (rq, _) =>
        {
            var rp = new ClassifyPriceListYoRP();
            var stock = state.FindStock(rq.StockID);
            if (stock != null)
                rp.Result.Add(stock.Ticks.GroupBy(t => t.Price).OrderBy(g => g.Key).Select(g => new ClassifyPriceListYoRP.Types.Result
                {
                    MarketNo = stock.MarketNo, StockID = stock.StockID, Price = Scale(g.Key),
                    InDealVol = g.Where(t => t.Price <= t.Bid).Sum(t => t.Vol), OutDealVol = g.Where(t => t.Price >= t.Ask).Sum(t => t.Vol),
                }));
            return rp;
        });

    public override Task<ObberaPBMsg> QryStkTickDetailYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<StkTickDetailYoRQ>(request, context, (rq, _) =>
        {
            var rp = new StkTickDetailYoRP();
            var stock = state.FindStock(rq.StockID);
            if (stock == null)
                return rp;
            var result = new StkTickDetailYoRP.Types.Result { MarketNo = stock.MarketNo, StockID = stock.StockID };
            result.StockTick.Add(stock.Ticks.Select((t, i) => new StkTickDetailYoRP.Types.Result.Types.Tick
            {
                PolaTime = Google.Protobuf.WellKnownTypes.Duration.FromTimeSpan(TimeSpan.Parse(t.Time)), DealPrice = Scale(t.Price), DealVol = t.Vol,
                BuyPrice = Scale(t.Bid), SellPrice = Scale(t.Ask), SeqNo = i + 1, InOutFlag = t.Price >= t.Ask ? "O" : t.Price <= t.Bid ? "I" : "",
            }).TakeLast(rq.LastCount > 0 ? rq.LastCount : int.MaxValue));
            rp.Result.Add(result);
            return rp;
        });

    public override Task<ObberaPBMsg> QryWatchListAllYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<WatchListAllYoRQ>(request, context, (rq, _) =>
        {
            var rp = new WatchListAllYoRP();
            rp.Result.Add(rq.Stocks.Select(k => state.FindStock(k.StockID)).Where(s => s != null).Select(s => new WatchListAllYoRP.Types.Quote
            {
                MarketNo = s.MarketNo, StockID = s.StockID, OpenRefPrice = Scale(s.RefPrice), DealPrice = Scale(s.Ticks.LastOrDefault()?.Price ?? 0),
                HighPrice = Scale(s.Ticks.Select(t => t.Price).DefaultIfEmpty().Max()), LowPrice = Scale(s.Ticks.Select(t => t.Price).DefaultIfEmpty().Min()),
                TotalVol = s.Ticks.Sum(t => t.Vol),
            }));
            return rp;
        });
}

public sealed class UserProfileService(GatewayState state) : NX_UserProfileSVC.NX_UserProfileSVCBase
{
    public override Task<ObberaPBMsg> GetUserPermission(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<GetUserPermissionRQ>(request, context, (rq, session) => new GetUserPermissionRP
        {
            Result = { new GetUserPermissionRP.Types.Item { RoleID = state.Owned(session, rq.Account).Role } },
        });
}
