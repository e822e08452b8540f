/*
 * Maps a position-portfolio order report reply into OrderTradeReport rows, one per result item in
 * order, and wraps them in OrderTradeReportResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    public class OrderTradeReport
    {
        /// <summary>帳號</summary>
        public string Account;
        /// <summary>市場別 S:證券 F:期權</summary>
        public string Market;
        /// <summary>委託書號</summary>
        public string OrderNo;
        /// <summary>商品代號</summary>
        public string StkCode;
        /// <summary>買賣別</summary>
        public string BuySell;
        /// <summary>委託價</summary>
        public double Price;
        /// <summary>委託數量</summary>
        public long OrderQty;
        /// <summary>成交數量</summary>
        public long DealQty;
        /// <summary>成交價</summary>
        public double DealPrice;
        /// <summary>刪單數量</summary>
        public long CancelQty;
        /// <summary>O:委託 D:成交</summary>
        public string Kind;
        /// <summary>狀態</summary>
        public string Status;
        /// <summary>委託時間</summary>
        public DateTime OrderTime;

        /// <summary>
        /// Prices arrive as integers scaled by 10000 and are divided back, so 1234500 becomes
        /// 123.45. The UTC timestamp is moved to Taiwan time through
        /// ShareFunc.ChangeTaiwanDateTime, which adds eight hours. Quantities and text fields are
        /// copied unchanged.
        /// </summary>
        internal static List<OrderTradeReport> ToList(Nexus.TCBus.NXPositionPortfolio.OrderReportYoRP rp) => rp.Result.Select(r => new OrderTradeReport
        {
            Account = r.Account,
            Market = r.Market,
            OrderNo = r.OrderNo,
            StkCode = r.StkCode,
            BuySell = r.BuySell,
            Price = r.Price / 10000d,
            OrderQty = r.OrderQty,
            DealQty = r.DealQty,
            DealPrice = r.DealPrice / 10000d,
            CancelQty = r.CancelQty,
            Kind = r.Kind,
            Status = r.Status,
            OrderTime = new ShareFunc().ChangeTaiwanDateTime(r.Time)
        }).ToList();
    }

    public class OrderTradeReportResult
    {
        public List<OrderTradeReport> OrderTradeReportList;

        public OrderTradeReportResult() { }

        public OrderTradeReportResult(Nexus.TCBus.NXPositionPortfolio.OrderReportYoRP rp)
        {
            // RealReportResult and RealReportMergeResult use this same converter, so any change to
            // it alters all three result types.
            this.OrderTradeReportList = OrderTradeReport.ToList(rp);
        }
    }
}
