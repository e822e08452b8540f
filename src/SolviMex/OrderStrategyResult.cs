/*
 * Turns a multi-strategy order reply into status rows. A non-empty ReturnCode yields a single
 * error row that carries only the reply message. Otherwise there is one row per StrategyInfo
 * entry, with its order number, effective and expiry times, and message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolviMex
{
    public class OrderStrategyStatus
    {
        /// <summary>
        /// 策略/委託單 狀態
        /// </summary>
        public SStatus OrdStatus;
        /// <summary>
        /// 策略/委託單 單號
        /// </summary>
        public string OrderNo;
        /// <summary>
        /// 策略開始時間
        /// </summary>
        public DateTime EffTime;
        /// <summary>
        /// 策略終止時間
        /// </summary>
        public DateTime ExpTime;
        /// <summary>
        /// 訊息
        /// </summary>
        public string Msg;
    }

    public class OrderStrategyResult
    {
        public List<OrderStrategyStatus> ResultList;

        public OrderStrategyResult() { }

        public OrderStrategyResult(Nexus.TCBus.NXAlgoCO.AlgoCOOdrStrategyMultiRP rp)
        {
            // The list is created before branching, so it is never null after this constructor,
            // even when StrategyInfo is empty.
            ResultList = new List<OrderStrategyStatus>();
            if (!string.IsNullOrEmpty(rp.ReturnCode))
            {
                // In this error row OrderNo stays null and both times stay DateTime.MinValue.
                this.ResultList.Add(new OrderStrategyStatus
                {
                    OrdStatus = SStatus.SstError,
                    Msg = rp.ReturnMessage
                });
            }
            else
            {
                // Both times must match "yyyyMMdd HHmmss" with a single space, where the time part
                // is six digits such as 143000. Any mismatch throws FormatException and no rows
                // are returned.
                this.ResultList.AddRange(rp.StrategyInfo.Select(r => new OrderStrategyStatus
                {
                    OrdStatus = r.OrdStatus,
                    OrderNo = r.StrOrderNo,
                    EffTime = DateTime.ParseExact(r.StrEffTime, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture),
                    ExpTime = DateTime.ParseExact(r.StrExpTime, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture),
                    Msg = r.StrMsg
                }));
            }
        }
    }
}
