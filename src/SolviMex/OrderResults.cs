/*
 * Reply lists for stock orders, futures orders, combines and splits. Each turns its bus reply into
 * a flat list of OrderReturn holding number, code and message. The empty constructors leave
 * ResultList null.
 */
using System.Collections.Generic;
using System.Linq;
using Nexus.TCBus.NXTradeTW;

namespace SolviMex
{
    /// <summary>
    /// 委託/組合/拆解送出後，主機對每一筆的回覆
    /// </summary>
    public class OrderReturn
    {
        /// <summary>委託書號 (組合/拆解為序號)</summary>
        public string OrderNo;
        /// <summary>回覆代碼 0000:成功</summary>
        public string RtnCode;
        /// <summary>回覆訊息</summary>
        public string RtnMsg;

        /// <summary>
        /// Produces one entry per reply item, in input order. The text fields are copied without
        /// checking the return code.
        /// </summary>
        internal static List<OrderReturn> ToList(IEnumerable<Nexus.TCBus.OrderResult> list)
            => list.Select(r => new OrderReturn { OrderNo = r.OrderNo, RtnCode = r.RtnCode, RtnMsg = r.RtnMsg }).ToList();
    }

    public class StkOrderResult
    {
        public List<OrderReturn> ResultList;

        public StkOrderResult() { }

        public StkOrderResult(List<Nexus.TCBus.TW_StkOrderYo_RP> rp)
        {
            // Several stock replies are flattened with SelectMany, so two replies of three results
            // each yield six entries.
            this.ResultList = OrderReturn.ToList(rp.SelectMany(r => r.Result));
        }
    }

    public class FutOrderResult
    {
        public List<OrderReturn> ResultList;

        public FutOrderResult() { }

        public FutOrderResult(List<TW_FutureOrderYo_RP> rp)
        {
            // Futures replies carry the number, code and message on each reply itself. One entry
            // is therefore made per reply, not per inner item.
            this.ResultList = rp.Select(r => new OrderReturn { OrderNo = r.OrderNo, RtnCode = r.RtnCode, RtnMsg = r.RtnMsg }).ToList();
        }
    }

    public class FutCombinedResult
    {
        public List<OrderReturn> ResultList;

        public FutCombinedResult() { }

        public FutCombinedResult(SendFutureCombinedYoRP rp)
        {
            this.ResultList = OrderReturn.ToList(rp.Result);
        }
    }

    public class FutureApartResult
    {
        public List<OrderReturn> ResultList;

        public FutureApartResult() { }

        public FutureApartResult(SendFutureSplitYoRP rp)
        {
            this.ResultList = OrderReturn.ToList(rp.Result);
        }
    }
}
