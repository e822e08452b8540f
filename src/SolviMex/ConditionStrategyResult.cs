/*
 * Builds the list of current condition-order strategies from a strategy query reply. Only masters
 * accepted by SelectConditionStrategyFUNC.IsAPIStrategy are kept, and each becomes a
 * ConditionStrategy with its reports nested as ConditionStrategyDetail rows. One helper instance
 * supplies the filter, the order-kind text and both price texts for the whole conversion. Prices
 * are fixed-point integers divided by 10000. A date that does not match its exact format throws,
 * which aborts the whole list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolviMex
{
    /// <summary>
    /// Adds order, quantity and trigger data to ConditionStrategyBasic. DetailList starts empty
    /// rather than null, so it can be enumerated even on objects built without the converting
    /// constructor.
    /// </summary>
    public class ConditionStrategy : ConditionStrategyBasic
    {
        /// <summary>下單日期時間</summary>
        public DateTime OrdDateTime;
        /// <summary>策略狀態</summary>
        public SStatus StrategyStatus;
        /// <summary>策略子狀態</summary>
        public string OrdStatus;
        /// <summary>商品市場別</summary>
        public string MarketType;
        /// <summary>股票代號</summary>
        public string StkCode;
        /// <summary>委託條件</summary>
        public string Condition;
        /// <summary>委託類別</summary>
        public string OrderKind;
        /// <summary>委託價</summary>
        public string Price;
        /// <summary>委託量</summary>
        public long OrderQty;
        /// <summary>成交量</summary>
        public long DealQty;
        /// <summary>剩餘量</summary>
        public long RestQty;
        /// <summary>策略起始日</summary>
        public string SDate;
        /// <summary>策略結束日</summary>
        public string EDate;
        /// <summary>條件單訊息</summary>
        public string OrderTypeMsg;
        /// <summary>最高價</summary>
        public double HighPx;
        /// <summary>觸價價</summary>
        public string TriggerPx;
        /// <summary>回報明細</summary>
        public List<ConditionStrategyDetail> DetailList = new List<ConditionStrategyDetail>();
    }

    /// <summary>
    /// One report row under a strategy. TrigTime and TrigCondition hold "--" unless the owning
    /// strategy is 指伏 or 指過伏.
    /// </summary>
    public class ConditionStrategyDetail
    {
        /// <summary>回報時間</summary>
        public string DealTime;
        /// <summary>委託價</summary>
        public string OrderPrice;
        /// <summary>成交均價</summary>
        public double AveragePrice;
        /// <summary>成交量</summary>
        public long DealQty;
        /// <summary>回報訊息</summary>
        public string Memo;
        /// <summary>策略觸發時間</summary>
        public string TrigTime;
        /// <summary>策略觸發條件</summary>
        public string TrigCondition;
    }

    /// <summary>
    /// The parameterless constructor leaves ConditionStrategyList null.
    /// </summary>
    public class ConditionStrategyResult
    {
        /// <summary>條件單狀態</summary>
        public List<ConditionStrategy> ConditionStrategyList;

        public ConditionStrategyResult() { }

        public ConditionStrategyResult(Nexus.TCBus.NXAlgoCO.QryConditionStrategyRP rp)
        {
            SelectConditionStrategyFUNC selectFUNC = new SelectConditionStrategyFUNC();
            // Account is "S" followed by broker and account. OrdDate and OrdTime are concatenated
            // and must form exactly yyyyMMddHHmmss, so an OrdTime of 093015 gives 09:30:15. A
            // TriggerPx of zero is shown as "--"; otherwise a value such as 1005000 becomes
            // "100.5". That text uses the current culture, because ToString is given no culture.
            // HighPx is scaled the same way but kept numeric.
            this.ConditionStrategyList = rp.Master.Where(s => selectFUNC.IsAPIStrategy(s.Strategy)).Select(s => new ConditionStrategy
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
                OrderTypeMsg = s.OrderTypeMsg,
                HighPx = s.HighPx / 10000.0,
                TriggerPx = s.TriggerPx == 0 ? "--" : (s.TriggerPx / 10000.0).ToString(),
                DetailList = s.Detail.Select(d => new ConditionStrategyDetail
                {
                    DealTime = d.TDate,
                    OrderPrice = selectFUNC.GetOrderPrice(d.OrderFlag,d.OrderPrice),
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
