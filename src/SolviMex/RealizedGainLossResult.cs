/*
 * Maps a historical realized gain/loss reply into RealizedGainLoss rows, one per record. Price is
 * divided by 10000, and the trade date goes through ShareFunc.ChangeTaiwanDateTime and is
 * formatted "yyyy/MM/dd". The remaining amounts are copied without scaling.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    /// <summary>
    /// Adds quantity, fees, tax, net amount and split-session fields to GainLossBasic. ProfitLoss,
    /// Charge, Tax and TotalAMT are whole numbers taken as they are.
    /// </summary>
    public class RealizedGainLoss : GainLossBasic
    {
        /// <summary>數量</summary>
        public int Qty;
        /// <summary>損益</summary>
        public int ProfitLoss;
        /// <summary>委託編號</summary>
        public string OrderNo;
        /// <summary>手續費</summary>
        public int Charge;
        /// <summary>稅金</summary>
        public int Tax;
        /// <summary>淨額</summary>
        public int TotalAMT;
        /// <summary>是否為分盤交易</summary>
        public int TermSplit;
        /// <summary>分盤延伸資訊</summary>
        public string TermExt;
    }

    public class RealizedGainLossResult
    {
        public List<RealizedGainLoss> RealizedGainLossList;

        public RealizedGainLossResult() { }

        public RealizedGainLossResult(Nexus.TCBus.NXPositionPortfolio.HisRealizedGainLossYoRP gainLossYoRP)
        {
            // The account joins type, unit and account number, then a space and the sub-account.
            // TrimEnd removes only NUL characters at the very end, so any padding inside earlier
            // parts remains. Cost is filled from RefrenceAsset, and a MatchP of 325000 gives a
            // price of 32.5.
            this.RealizedGainLossList = gainLossYoRP.RealizedGainLossList.Select(r => new RealizedGainLoss
            {
                Account = $"{r.SAccount.Type}{r.SAccount.Unit}{r.SAccount.Acno} {r.SAccount.SubAcno}".TrimEnd('\0'),
                MarketNo = (enumMarketType)r.MarketNo,
                StkCode = r.StkCode,
                TradeDate = new ShareFunc().ChangeTaiwanDateTime(r.TradeDate).ToString("yyyy/MM/dd"),
                TradeKind = r.TradeKindCL,
                Price = r.MatchP / 10000d,
                Qty = r.MatchVol,
                ProfitLoss = r.ProfitLoss,
                OrderNo = r.OrderNo,
                Charge = r.Charge,
                Cost = r.RefrenceAsset,
                Tax = r.Tax,
                TotalAMT = r.TotalAMT,
                TermSplit = r.TermSplit,
                TermExt = r.TermExt
            }).ToList();
        }
    }
}
