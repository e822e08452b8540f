/*
 * Converts an unrealized gain/loss detail reply into UnGainLossDetail rows. Price, return amount
 * and market value are divided by 10 raised to the reply's Decimal. Cost and interest are copied
 * without scaling.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    public class UnGainLossDetail : GainLossBasic
    {
        /// <summary>股數</summary>
        public long StockQty;
        /// <summary>成本</summary>
        public long Cost;
        /// <summary>利息</summary>
        public long Interest;
        /// <summary>屬未實現損益</summary>
        public double ReturnAmt;
        /// <summary>現值</summary>
        public double MarketAmt;
    }

    public class UnGainLossDetailResult
    {
        public List<UnGainLossDetail> UnGainLossDetailList;

        public UnGainLossDetailResult() { }

        public UnGainLossDetailResult(Nexus.TCBus.NXPositionPortfolio.StoUnrealizedGainLossDetailYoRP gainLossDetailYoRP)
        {
            // With Decimal 2 the divisor is 100.
            double multiple = Math.Pow(10, gainLossDetailYoRP.Decimal);

            // MarketAmt is the scaled unit price times the share count, rounded half away from
            // zero to a whole number. For example, a MarketPrice of 5025 with 1000 shares gives
            // 50.25 × 1000 = 50250. ReturnAmt is scaled and rounded the same way.
            this.UnGainLossDetailList = gainLossDetailYoRP.StoreDetail.Select(s => new UnGainLossDetail
            {
                Account = $"{s.SAccount.Type}{s.SAccount.Unit}{s.SAccount.Acno} {s.SAccount.SubAcno}".TrimEnd('\0'),
                TradeKind = s.TradeKind,
                MarketNo = (enumMarketType)s.MarketNo,
                StkCode = s.StkCode,
                StockQty = s.StockNos,
                Price = s.Price / multiple,
                TradeDate = new ShareFunc().ChangeTaiwanDateTime(s.TradeDate).ToString("yyyy/MM/dd"),
                Cost = s.Cost,
                Interest = s.Interest,
                ReturnAmt = Math.Round(s.ReturnAmt / multiple, 0, MidpointRounding.AwayFromZero),
                MarketAmt = Math.Round(s.MarketPrice / multiple * s.StockNos, 0, MidpointRounding.AwayFromZero)
            }).ToList();
        }
    }
}
