/*
 * Builds the historical condition-order list from the same kind of strategy query reply used for
 * current strategies. The resulting HisConditionStrategy rows add termination and cancellation
 * dates. Besides the IsAPIStrategy filter, a master is kept only if its start date is on or after
 * the caller's date. The rest of the field mapping matches the current-strategy conversion,
 * including the 10000 price divisor and the "--" placeholders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolviMex
{
    /// <summary>
    /// Inherits every ConditionStrategy field, including DetailList.
    /// </summary>
    public class HisConditionStrategy : ConditionStrategy
    {
        /// <summary>終止日</summary>
        public string TermiateDate;
        /// <summary>撤單日</summary>
        public string CancelDate;
    }

    public class HisConditionStrategyResult
    {
        /// <summary>歷史條件單狀態</summary>
        public List<HisConditionStrategy> HisConditionStrategyList;

        public HisConditionStrategyResult() { }

        /// <summary>
        /// CancelDate is filled from UpdTime through ConvertDateTimeFormat only when the status is
        /// StrCancel. Every other status gets an empty string, not "--".
        /// </summary>
        public HisConditionStrategyResult(Nexus.TCBus.NXAlgoCO.QryConditionStrategyRP rp,DateTime Sdate)
        {
            SelectConditionStrategyFUNC selectFUNC = new SelectConditionStrategyFUNC();
            // The && short-circuits, so SDate is parsed only for API strategies. SDate must be
            // "yyyy/MM/dd", unlike the compact OrdDate format. Sdate's time of day also counts, so
            // passing midnight includes the whole start day.
            this.HisConditionStrategyList = rp.Master.Where(s => selectFUNC.IsAPIStrategy(s.Strategy) && DateTime.ParseExact(s.SDate, "yyyy/MM/dd", CultureInfo.InvariantCulture) >= Sdate).Select(s => new HisConditionStrategy
            {
                Account = $"S{s.Broker}{s.Account}",
                StrategyType = s.Strategy.ToStrategy(),
                StrategyNo = s.StrategyNo,
                OrdDateTime = DateTime.ParseExact(s.OrdDate + s.OrdTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                StrategyStatus = s.StrategyStatus,
                OrdStatus = s.SubOrdStatus,
                MarketType = EnumEx.GetDescriptionName(s.Market),
                StkCode = s.OrderStkNo,
                Condition = s.Condition,
                OrderKind = selectFUNC.GetOrderKind(s.OrderKind, s.TIF, s.BS),
                Price = selectFUNC.GetPrice(s.OrderFlag, s.OrderPrice, s.PxTicks),
                OrderQty = s.OrderQty,
                DealQty = s.DealQty,
                RestQty = s.RestQty,
                SDate = s.SDate,
                EDate = s.EDate,
                TermiateDate = s.TermiateDate,
                CancelDate = s.StrategyStatus == EWGW.eSStatus.StrCancel ? selectFUNC.ConvertDateTimeFormat(s.UpdTime) : "",
                OrderTypeMsg = s.OrderTypeMsg,
                HighPx = s.HighPx / 10000.0,
                TriggerPx = s.TriggerPx == 0 ? "--" : (s.TriggerPx / 10000.0).ToString(),
                DetailList = s.Detail.Select(d => new ConditionStrategyDetail
                {
                    DealTime = d.TDate,
                    OrderPrice = selectFUNC.GetOrderPrice(d.OrderFlag, d.OrderPrice),
                    AveragePrice = d.AveragePrice / 10000.0,
                    DealQty = d.DealQty,
                    Memo = d.Memo,
                    TrigTime = s.Strategy is EWGW.eStrategy.指伏 or EWGW.eStrategy.指過伏 ? d.TrigTime : "--",
                    TrigCondition = s.Strategy is EWGW.eStrategy.指伏 or EWGW.eStrategy.指過伏 ? d.TrigCondition : "--"
                }).ToList()
            }).ToList();
        }
    }
}
