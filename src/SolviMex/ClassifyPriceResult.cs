/*
 * Converts a price-classification reply into one ClassifyPrice row per price level. Each price is
 * divided by 10000, and each level's volume is split into inside and outside fills whose sum is
 * TotalDealVol.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    public class ClassifyPrice
    {
        /// <summary>委託價</summary>
        public double Price;
        /// <summary>委內成交量</summary>
        public int InDealVol;
        /// <summary>委外成交量</summary>
        public int OutDealVol;
        /// <summary>成交量</summary>
        public int TotalDealVol { get { return InDealVol + OutDealVol; } }
    }

    /// <summary>
    /// Holds one stock's classified price levels. Date does not come from the reply: every read
    /// returns the machine's current local date.
    /// </summary>
    public class StkClassifyPriceResult
    {
        /// <summary>商品市場別</summary>
        public enumMarketType MarketNo;
        /// <summary>商品代號</summary>
        public string StockCode;
        /// <summary>日期</summary>
        public string Date { get { return DateTime.Now.ToString("yyyy/MM/dd"); } }

        public List<ClassifyPrice> ClassifyPriceList;

        public StkClassifyPriceResult() { }

        public StkClassifyPriceResult(Nexus.TCBus.TW.ClassifyPriceListYoRP classifyPriceRP)
        {
            ClassifyPriceList = classifyPriceRP.Result.Select(c =>
            {
                // MarketNo and StockCode are overwritten for each row, so after ToList they hold
                // the last row's values. With an empty result they keep their defaults.
                MarketNo = (enumMarketType)c.MarketNo;
                StockCode = c.StockID;

                // For example, a raw price of 1255000 divided by 10000 becomes 125.5.
                return new ClassifyPrice
                {
                    Price = c.Price / 10000d,
                    InDealVol = (int)c.InDealVol,
                    OutDealVol = (int)c.OutDealVol
                };
            }).ToList();
        }
    }
}
