/*
 * Converts a K-line reply into candles for the first result only, dropping candles before a given
 * start date. Prices are divided by 10 raised to that result's Decimal, and candle times pass
 * through ShareFunc.ChangeTaiwanDateTime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolviMex
{
    public class KLine
    {
        /// <summary>時間撮記</summary>
        public DateTime TimeStamp;
        /// <summary>開盤價</summary>
        public double OpenPrice;
        /// <summary>最高價</summary>
        public double HighPrice;
        /// <summary>最低價</summary>
        public double LowPrice;
        /// <summary>收盤價</summary>
        public double ClosePrice;
        /// <summary>成交量</summary>
        public int DealVol;
    }

    public class KLineResult
    {
        /// <summary>商品市場別</summary>
        public enumMarketType MarketNo;
        /// <summary>商品代號</summary>
        public string StockCode;

        public List<KLine> KLineList;

        public KLineResult() { }

        public KLineResult(Nexus.TCBus.TW.KLineYoRP rp, string sDate)
        {
            DateTime sDateTime = DateTime.ParseExact(sDate, "yyyy/MM/dd", CultureInfo.InvariantCulture);
            // Timestamp.FromDateTime accepts only UTC values. The parsed date has unspecified
            // kind, which ToUniversalTime treats as local, so the cutoff is local midnight of
            // sDate expressed in UTC.
            Google.Protobuf.WellKnownTypes.Timestamp date = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(sDateTime.ToUniversalTime());

            // Results after the first are ignored. With no result at all, MarketNo and StockCode
            // keep their defaults and KLineList stays null.
            Nexus.TCBus.TW.KLineYoRP.Types.Result result = rp.Result.FirstOrDefault();
            if (result != null)
            {
                this.MarketNo = (enumMarketType)result.MarketNo;
                this.StockCode = result.StockID;
                double multiple = Math.Pow(10, result.Decimal);

                this.KLineList = result.StockTick.Select(s =>
                {
                    // Candles earlier than the cutoff map to null and are removed by the Where
                    // that follows. With Decimal 2, a raw open of 5230 becomes 52.3.
                    if (s.Datetime >= date)
                        return new KLine()
                        {
                            TimeStamp = new ShareFunc().ChangeTaiwanDateTime(s.Datetime),
                            OpenPrice = s.OpenPrice / multiple,
                            HighPrice = s.HighPrice / multiple,
                            LowPrice = s.LowPrice / multiple,
                            ClosePrice = s.ClosePrice / multiple,
                            DealVol = (int)s.DealVol
                        };
                    else return null;
                }).Where(x => x != null).ToList();
            }
        }
    }
}
