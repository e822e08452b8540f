/*
 * Converts a tick-detail reply into StickDetail rows in one of two modes: ticks whose time falls
 * within a given range, or the last N ticks of each result. Prices are divided by 10000. Tick
 * times are rebuilt as DateTime values that carry today's date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolviMex
{
    public class StickDetailResult
    {
        public enumMarketType MarketNo;
        public string StockCode;
        public List<StickDetail> StickDetailList;

        public StickDetailResult() { }

        /// <summary>
        /// Stime and Etime must be "HH:mm:ss" even in 最後筆數 mode, because both are parsed before the
        /// mode is checked. An unrecognised mode leaves StickDetailList null.
        /// </summary>
        public StickDetailResult(Nexus.TCBus.TW.StkTickDetailYoRP stkTickDetailRP, enumStkTickSelectType SelectType, string Stime, string Etime, int LastCount)
        {
            // ParseExact with a time-only format fills in the current date, and so does the tick
            // parse below, so the range comparisons are between times on the same day.
            DateTime SDateTime = DateTime.ParseExact(Stime, "HH:mm:ss", CultureInfo.InvariantCulture);
            DateTime EDateTime = DateTime.ParseExact(Etime, "HH:mm:ss", CultureInfo.InvariantCulture);

            switch (SelectType)
            {
                case enumStkTickSelectType.區間查詢:
                    StickDetailList = stkTickDetailRP.Result.SelectMany(s =>
                    {
                        // Only this mode sets MarketNo and StockCode. Each result overwrites them,
                        // so they end with the last result's values.
                        MarketNo = (enumMarketType)s.MarketNo;
                        StockCode = s.StockID;
                        return s.StockTick.Select(ss =>
                        {
                            // TimeSpan's default text matches HH:mm:ss only for spans under one
                            // day with whole seconds. Any other span makes ParseExact throw.
                            DateTime dateTime = DateTime.ParseExact(ss.PolaTime.ToTimeSpan().ToString(), "HH:mm:ss", CultureInfo.InvariantCulture);

                            // Both bounds are inclusive. Ticks outside the range become null and
                            // are dropped after flattening.
                            if (dateTime >= SDateTime && dateTime <= EDateTime)
                            {
                                return new StickDetail()
                                {
                                    DealPrice = ss.DealPrice / 10000d,
                                    DealVol = (int)ss.DealVol,
                                    BuyPrice = ss.BuyPrice / 10000d,
                                    SellPrice = ss.SellPrice / 10000d,
                                    SeqNo = (int)ss.SeqNo,
                                    InOutFlag = ss.InOutFlag,
                                    TimeStamp = dateTime
                                };
                            }
                            else return null;
                        });
                    }).Where(x => x != null).ToList();
                    break;

                case enumStkTickSelectType.最後筆數:
                    StickDetailList = stkTickDetailRP.Result.SelectMany(s =>
                    {
                        // TakeLast applies per result, so two results with LastCount 5 return up
                        // to ten rows. A LastCount of zero or less yields none.
                        return s.StockTick.TakeLast(LastCount).Select(ss => new StickDetail()
                        {
                            DealPrice = ss.DealPrice / 10000d,
                            DealVol = (int)ss.DealVol,
                            BuyPrice = ss.BuyPrice / 10000d,
                            SellPrice = ss.SellPrice / 10000d,
                            SeqNo = (int)ss.SeqNo,
                            InOutFlag = ss.InOutFlag,
                            TimeStamp = DateTime.ParseExact(ss.PolaTime.ToTimeSpan().ToString(), "HH:mm:ss", CultureInfo.InvariantCulture)
                        });
                    }).ToList();
                    break;

                default:
                    break;
            }
        }
    }
}
