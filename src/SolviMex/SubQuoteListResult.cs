/*
 * Plain data pairing an account with the quote products it has subscribed to; it has no logic.
 */
using System.Collections.Generic;

namespace SolviMex
{
    /// <summary>
    /// 帳號已訂閱的報價商品
    /// </summary>
    public class SubQuoteListResult
    {
        /// <summary>帳號</summary>
        public string Account;

        public List<Quote> QuoteList;
    }
}
