/*
 * Exposes account-scoped trading queries, each offered in three forms. The Async form runs the
 * Sync method on a thread-pool thread. The Sync form returns an OnResponse<T>. The bool form keeps
 * only that response's Success flag. Most Sync methods give CheckWithResponse the account, a
 * service-client name, a numeric code, the language and a delegate; the delegate calls grpcClient
 * with the resolved AcnoDetail and wraps a non-null reply in a result object. GetKLineSync first
 * checks the market and the date range against limits read from the shared Trader's apiInfo, and
 * GetQuoteListSync answers from the account's in-memory subscription table instead of making a
 * remote call.
 */
using System.Globalization;

namespace SolviMex
{
    /// <summary>
    /// 交易
    /// </summary>
    public partial class JalsaZoTrader : BusinessLogicLayer.IModule
    {
        #region K線相關

        /// <summary>
        /// 取得K線，非同步事件
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="kLineType">線別類型</param>
        /// <param name="MarketType">商品交易市場類別(功能限制僅提供台股上市櫃商品，其餘回傳: 500017 錯誤訊息)</param>
        /// <param name="StkCode">商品代碼</param>
        /// <param name="Sdate">時間區間(開始 yyyy/MM/dd)</param>
        /// <param name="Edate">時間區間(結束 yyyy/MM/dd)</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public Task<OnResponse<KLineResult>> GetKLineAsync(string Account, KLineType kLineType, enumMarketType MarketType, string StkCode, string Sdate, string Edate, enumLangType lng = enumLangType.NORMAL)
        {
            // Task.Run moves the blocking query onto a thread-pool thread. The task completes with
            // whatever GetKLineSync returns, including its validation error responses, and any
            // exception the sync call throws is rethrown when the task is awaited.
            return Task.Run(() =>
            {

                return GetKLineSync(Account, kLineType, MarketType, StkCode, Sdate, Edate, lng);
            });
        }

        /// <summary>
        /// 取得K線，同步事件
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="MarketType">商品交易市場類別(功能限制僅提供台股上市櫃商品，其餘回傳: 500017 錯誤訊息)</param>
        /// <param name="kLineType">線別類型</param>
        /// <param name="Sdate">時間區間(開始 yyyy/MM/dd)</param>
        /// <param name="Edate">時間區間(結束 yyyy/MM/dd)</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public OnResponse<KLineResult> GetKLineSync(string Account, KLineType kLineType, enumMarketType MarketType, string StkCode, string Sdate, string Edate, enumLangType lng = enumLangType.NORMAL)
        {
            // The market check runs before anything else. Any MarketType other than TWSE returns
            // error 500017 at once, so no limits are read and no remote call is made.
            if (MarketType != enumMarketType.TWSE)//功能限制，只提供台股上市櫃商品
                return CallErrorOnResponse(1, 500017, "", 0, $"GetKLine 執行異常， 僅提供台股上市櫃商品查詢").As<KLineResult>();


            // These are assigned inside the try below. 可查天數 and 可查年數 come from index 0 and index 1
            // of the configured limit pair for the requested line type, and isKlineForDay decides
            // which of the two governs the window.
            int 可查天數;
            int 可查年數;
            bool isKlineForDay;
            try
            {
                // Trader is resolved through the static module handle. If it or its apiInfo is
                // null, config is null and the first member access in the switch throws a
                // NullReferenceException. A limit array with fewer than two entries throws an
                // index exception instead. Both end in the catch below. In the switch, 五分線 and any
                // unlisted KLineType use FiveMKLine.
                var config = JalsaZoTrader.Trader?.apiInfo; // 先取得 apiInfo  引用，避免重複多層存取

                (可查天數, 可查年數) = kLineType switch
                {
                    KLineType.一分線 => (config.OneMKLine[0], config.OneMKLine[1]),
                    KLineType.日線 => (config.DayKLine[0], config.DayKLine[1]),
                    KLineType.周線 => (config.WeekKLine[0], config.WeekKLine[1]),
                    KLineType.月線 => (config.MonthKLine[0], config.MonthKLine[1]),
                    _=> (config.FiveMKLine[0], config.FiveMKLine[1]),
                };
                // Intraday and daily lines measure the allowed window in days. Weekly, monthly and
                // any unlisted type measure it in years, so the same two checks below use
                // different units depending on this flag.
                var 查詢單位 = kLineType;
                isKlineForDay = 查詢單位 switch
                {
                    KLineType.一分線 or KLineType.五分線 or KLineType.日線 => true,
                    KLineType.周線 or KLineType.月線 => false,
                    _ => false
                };

                // Both strings must match yyyy/MM/dd exactly under the invariant culture.
                // DateTimeStyles.None allows no surrounding spaces. If either date fails to parse,
                // the else branch returns the format error. Parsed values carry a midnight time.
                if (DateTime.TryParseExact(Sdate, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime startDate) &&
                    DateTime.TryParseExact(Edate, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime endDate))
                {
                    // This is the earliest allowed start, counted back from the current local
                    // time. DateTime.Now keeps its time of day while startDate sits at midnight.
                    // So with 可查天數 = 30, a start exactly 30 calendar days back falls before this
                    // bound and is rejected, while a start 29 days back passes.
                    var 當日查詢日期區間_起始 = !isKlineForDay ? DateTime.Now.AddYears(-可查年數) : DateTime.Now.AddDays(-可查天數); //五分線/日線

                    // The template takes the K-line type's enum name and a reason. With a day
                    // limit of 30 the reason reads 僅提供近30天查詢; for weekly lines with a two-year
                    // limit it reads 僅提供近2年查詢.
                    const string 回覆訊息最終格式 = "GetKLine {0} 執行異常，{1}";
                    var 回覆訊息= $"僅提供近{(isKlineForDay ? 可查天數 : 可查年數)}{( isKlineForDay ? "天" : "年")}查詢";

                    // First rule: the start may not be older than the lookback window ending now.
                    if (startDate < 當日查詢日期區間_起始)
                        return (CallErrorOnResponse(1, 500017, "", 0, string.Format(回覆訊息最終格式, 查詢單位, 回覆訊息)).As<KLineResult>());


                    // Second rule: the span is measured from the start, not from today. With 可查天數
                    // = 30 and a start on day D, the bound is D+30. An end of D+29 passes, but
                    // D+30 or later is rejected because the test is >=, so one query covers at
                    // most 30 calendar days counting both ends.
                    var 搜尋日期區間 = isKlineForDay ? startDate.AddDays(可查天數) : startDate.AddYears(可查年數);
                    // The same reason variable is reassigned so that the rejection below reports
                    // the span limit rather than the lookback limit.
                    回覆訊息 = $"單次查詢最多{(isKlineForDay ? 可查天數 : 可查年數)}{( isKlineForDay ? "天" : "年")}";
                    
                    if (endDate >= 搜尋日期區間)
                        return (CallErrorOnResponse(1, 500017, "", 0, string.Format(回覆訊息最終格式, 查詢單位, 回覆訊息)).As<KLineResult>());


                }
                else//回傳：日期輸入格式有誤，請檢查條件參數
                    return (CallErrorOnResponse(1, 500017, "", 0, $"GetKLine 執行異常，日期輸入格式有誤，請檢查條件參數").As<KLineResult>());


            }
            catch (Exception ex)
            {
                // Any exception thrown during the limit lookup or date validation ends here. It is
                // logged with the K線設定未正確載入 note and does not propagate to the caller.
                LogEx.LogException(ex, "K線設定未正確載入", nameof(GetKLineSync));
                // The returned message says the limit values could not be obtained, whichever step
                // actually threw, and it always uses code 500017.
                return (CallErrorOnResponse(1, 500017, "", 0, $"GetKLine 執行異常，條件限制值取得失敗").As<KLineResult>());
            }




            // This is reached only when every check above passed. The remote call sits outside
            // that try, so an exception from it never becomes the 條件限制值取得失敗 response. How a thrown
            // exception or a null delegate result is reported is left to CheckWithResponse.
            return CheckWithResponse<KLineResult>(Account, "NX_StockInfoSVCClient", 500017, lng, (AcnoDetail detail) =>
            {
                // The caller's original Sdate and Edate strings, not the parsed dates, go to the
                // client, and Sdate is also passed to the KLineResult constructor.
                var rp = grpcClient.GetKLine(detail, kLineType, MarketType, StkCode, Sdate, Edate);

                if (rp != null)
                    return new KLineResult(rp, Sdate);
                else
                    return null;
            }, "GetKLine");
        }

        /// <summary>
        /// 取得K線，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="MarketType">商品交易市場類別(功能限制僅提供台股上市櫃商品，其餘回傳: 500017 錯誤訊息)</param>
        /// <param name="KLineType">K線類型</param>
        /// <param name="Sdate">時間區間(開始 yyyy/MM/dd)</param>
        /// <param name="Edate">時間區間(結束 yyyy/MM/dd)</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public bool GetKLine(string Account, KLineType KLineType, enumMarketType MarketType, string StkCode, string Sdate, string Edate, enumLangType lng = enumLangType.NORMAL)
        {
            // A null response and a failed one both become false, so this form cannot tell a
            // validation rejection apart from a remote failure.
            return GetKLineSync(Account, KLineType, MarketType, StkCode, Sdate, Edate, lng)?.Success ?? false;
        }
        #endregion

        #region 委託回報相關
        /// <summary>
        /// 取得委託回報，非同步事件
        /// </summary>
        /// <param name="NotshowCancel">不顯示刪單</param>
        /// <param name="Account">帳號</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public Task<OnResponse<OrderTradeReportResult>> GetOrderTradeReportAsync(bool NotshowCancel, string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // Same thread-pool wrapper as GetKLineAsync; the task's result is the sync method's
            // response, null included.
            return Task.Run(() =>
            {

                return GetOrderTradeReportSync(NotshowCancel, Account, lng);
            });
        }

        /// <summary>
        /// 取得委託回報，同步事件
        /// </summary>
        /// <param name="NotshowCancel">不顯示刪單</param>
        /// <param name="Account">帳號</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public OnResponse<OrderTradeReportResult> GetOrderTradeReportSync(bool NotshowCancel, string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // This query uses NX_PositionPortfolioSVCClient with code 20101018, and NotshowCancel
            // is forwarded to the client unchanged.
            return CheckWithResponse<OrderTradeReportResult>(Account, "NX_PositionPortfolioSVCClient", 20101018, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetOrderTradeReport(detail, NotshowCancel);

                // A null reply from the client becomes a null delegate result rather than an empty
                // OrderTradeReportResult.
                if (rp != null)
                    return new OrderTradeReportResult(rp);
                else
                    return null;
            }, "GetOrderTradeReport");
        }

        /// <summary>
        /// 取得委託回報，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="NotshowCancel">不顯示刪單</param>
        /// <param name="Account">帳號</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public bool GetOrderTradeReport(bool NotshowCancel, string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // Only Success survives here; the report data in the response is discarded.
            return GetOrderTradeReportSync(NotshowCancel, Account, lng)?.Success ?? false;
        }

        /// <summary>
        /// 海外期貨委託回報
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public Task<OnResponse<OVFutStoreSummaryResult>> GetOVFutStoreSummaryAsync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {

                return GetOVFutStoreSummarySync(Account, lng);
            });
        }

        /// <summary>
        /// 海外期貨委託回報
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public OnResponse<OVFutStoreSummaryResult> GetOVFutStoreSummarySync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // The overseas-futures request takes no filter beyond the AcnoDetail resolved from the
            // account, and it runs under code 201034018.
            return CheckWithResponse<OVFutStoreSummaryResult>(Account, "NX_PositionPortfolioSVCClient", 201034018, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetOVFutStoreSummary(detail);

                if (rp != null)
                    return new OVFutStoreSummaryResult(rp);
                else
                    return null;
            }, "GetOVFutStoreSummary");
        }

        /// <summary>
        /// 海外期貨委託回報
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public bool GetOVFutStoreSummary(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // Returns false when the response is null or unsuccessful.
            return GetOVFutStoreSummarySync(Account, lng)?.Success ?? false;
        }
        #endregion

        #region 商品訂閱
        /// <summary>
        /// 取得訂閱報價清單，同步事件
        /// </summary>
        public OnResponse<SubQuoteListResult> GetQuoteListSync(string Account)
        {
            // Every path except the disconnected early return assigns this once, and the single
            // return at the end hands back whichever branch ran.
            OnResponse<SubQuoteListResult> onResponse = null;
            try
            {
                // While disconnected, the method returns null instead of an error response.
                // GetQuoteList then reports false and GetQuoteListAsync completes with null, so
                // direct callers must check for null.
                if (IsGsDisconnected)
                    return null;

                // The lookup runs inside dicAcno.Execute, which hands the dictionary to the
                // lambda. TryGetValue yields null for an unknown account, and that leads to the
                // error branch with code 12.
                Acno acno = dicAcno.Execute(x => x.TryGetValue(Account, out var a) ? a : null);

                if (acno != null)
                {
                    List<Quote> lstQuote = new List<Quote>();
                    // Only the keys are copied into a list, taken inside Execute, and the loop
                    // below works on that copy. The values in 報價訂閱商品表 are not read.
                    var keys = acno.報價訂閱商品表.Execute(x => x.Keys.ToList());
                    foreach (var item in keys)
                    {
                        // Each key is expected in the form MarketTypeName|StockCode; for example,
                        // "TWSE|2330" yields MarketType TWSE and StockCode "2330".
                        var split = item.Split('|');

                        // Keys that do not split into exactly two parts, such as "TWSE" or
                        // "TWSE|2330|X", are skipped without any log entry.
                        if (split.Length == 2)
                        {
                            // Enum.Parse is case-sensitive and throws on a name that is not in
                            // enumMarketType. A single such key aborts the whole list and ends in
                            // the catch with code 12, rather than being skipped.
                            lstQuote.Add(new Quote
                            {
                                MarketType = (enumMarketType)Enum.Parse(typeof(enumMarketType), split[0]),
                                StockCode = split[1]
                            });
                        }
                    }

                    SubQuoteListResult subQuoteListResult = new SubQuoteListResult() { Account = Account, QuoteList = lstQuote };
                    // The logged count is keys.Count, which includes any skipped keys, so it can
                    // be larger than QuoteList.Count.
                    LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Count:{1}", "GetQuoteList", keys.Count), "", nameof(GetQuoteListSync));
                    // The success path reports code 100001 with a handle of 0.
                    onResponse = CallOnResponseWithResponse<SubQuoteListResult>(1, 100001, "GetQuoteList", 0, subQuoteListResult);
                }
                else
                {
                    string sError = "GetQuoteList執行異常，未取得" + Account + "帳號的商品訂閱總表";
                    LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Error:{1}", "GetQuoteList", sError), "", nameof(GetQuoteListSync));
                    // The unknown-account error passes intHandle as its handle, whereas the
                    // exception path below passes 0.
                    onResponse = CallErrorOnResponse(1, 12, "", intHandle, sError).As<SubQuoteListResult>();
                }
            }
            catch (Exception ex)
            {
                LogEx.LogException(ex, "", nameof(GetQuoteListSync));
                // Any exception, including a bad market name in a key, gives this generic error
                // with code 12; the details go only to the exception log.
                onResponse = CallErrorOnResponse(1, 12, "",0, string.Format("{0} 取得己訂閱商品清單異常", "GetQuoteList")).As<SubQuoteListResult>();
            }

            return onResponse;
        }

        /// <summary>
        /// 取得訂閱报价清单，非同步事件
        /// </summary>
        public Task<OnResponse<SubQuoteListResult>> GetQuoteListAsync(string Account)
        {
            return Task.Run(() =>
            {
                return GetQuoteListSync(Account);
            });
        }

        /// <summary>
        /// 取得訂閱報價清單，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        public bool GetQuoteList(string Account)
        {
            // Also returns false when the sync method returned null because of a disconnection.
            return GetQuoteListSync(Account)?.Success ?? false;
        }
        #endregion

        #region 已實現定單查詢
        /// <summary>
        /// 取得已實現定單，非同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public Task<OnResponse<RealReportResult>> GetRealReportAsync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {
                return GetRealReportSync(Account, lng);
            });
        }

        /// <summary>
        /// 取得已實現定單，同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public OnResponse<RealReportResult> GetRealReportSync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // The realized-order query sends only the AcnoDetail under code 100020.
            return CheckWithResponse<RealReportResult>(Account, "NX_PositionPortfolioSVCClient", 100020, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetRealReport(detail);

                // A null reply becomes a null delegate result, the same as in the other queries.
                if (rp != null)
                    return new RealReportResult(rp);
                else
                    return null;
            }, "GetRealReport");
        }

        /// <summary>
        /// 取得已實現定單，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public bool GetRealReport(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // Returns false when the response is null or unsuccessful.
            return GetRealReportSync(Account, lng)?.Success ?? false;
        }
        #endregion

        #region 查詢即時損益
        /// <summary>
        /// 查詢即時損益，非同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public Task<OnResponse<RealReportMergeResult>> GetRealReportMergeAsync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {
                return GetRealReportMergeSync(Account, lng);

            });
        }

        /// <summary>
        /// 查詢即時損益，同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public OnResponse<RealReportMergeResult> GetRealReportMergeSync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // Same delegate shape as GetRealReportSync, but with code 100016 and the merged
            // real-time profit-and-loss call.
            return CheckWithResponse<RealReportMergeResult>(Account, "NX_PositionPortfolioSVCClient", 100016, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetRealReportMerge(detail);

                if (rp != null)
                    return new RealReportMergeResult(rp);
                else
                    return null;
            }, "GetRealReportMerge");
        }

        /// <summary>
        /// 查詢即時損益，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public bool GetRealReportMerge(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return GetRealReportMergeSync(Account, lng)?.Success ?? false;
        }
        #endregion

        #region 可增購/買回/現賣商品查詢
        /// <summary>
        /// 依商品代碼取得該商品可增購/贖回/現賣之限制，非同步事件
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="MarketType">商品交易市場類別</param>
        /// <param name="StkCode">商品代碼</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public Task<OnResponse<StkClassifyPriceResult>> GetStkClassifyPriceAsync(string Account, enumMarketType MarketType, string StkCode, enumLangType lng = enumLangType.NORMAL)
        {
            // Moves the product-limit query onto a thread-pool thread and returns its response
            // unchanged.
            return Task.Run(() =>
            {

                return GetStkClassifyPriceSync(Account, MarketType, StkCode, lng);
            });
        }

        /// <summary>
        /// 依商品代碼取得該商品可增購/贖回/現賣之限制，同步事件
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="MarketType">商品交易市場類別</param>
        /// <param name="StkCode">商品代碼</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public OnResponse<StkClassifyPriceResult> GetStkClassifyPriceSync(string Account, enumMarketType MarketType, string StkCode, enumLangType lng = enumLangType.NORMAL)
        {
            // Runs on NX_StockInfoSVCClient with code 500041, like the K-line and tick-detail
            // queries.
            return CheckWithResponse<StkClassifyPriceResult>(Account, "NX_StockInfoSVCClient", 500041, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetStkClassifyPrice(detail, MarketType, StkCode);

                // The object initializer runs after the constructor, so the result holds the
                // caller's MarketType and StkCode in MarketNo and StockCode, whatever the
                // constructor set there from rp.
                if (rp != null)
                    return new StkClassifyPriceResult(rp)
                    {
                        MarketNo = MarketType,
                        StockCode = StkCode
                    };
                else
                    return null;
            }, "GetStkClassifyPrice");
        }

        /// <summary>
        /// 依商品代碼取得該商品可增購/贖回/現賣之限制，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="MarketType">商品交易市場類別</param>
        /// <param name="StkCode">商品代碼</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public bool GetStkClassifyPrice(string Account, enumMarketType MarketType, string StkCode, enumLangType lng = enumLangType.NORMAL)
        {
            return GetStkClassifyPriceSync(Account, MarketType, StkCode, lng)?.Success ?? false;
        }
        #endregion

        #region 現/資沖已實現顯示
        /// <summary>
        /// 現沖/資沖已實現顯示，非同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="ReGainLoss"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public Task<OnResponse<ReversalReportResult>> GetStkHistoryReportReversalAsync(string Account, RealizedGainLoss ReGainLoss, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {
                return GetStkHistoryReportReversalSync(Account, ReGainLoss, lng);

            });
        }

        /// <summary>
        /// 現沖/資沖已實現顯示，同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="ReGainLoss"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public OnResponse<ReversalReportResult> GetStkHistoryReportReversalSync(string Account, RealizedGainLoss ReGainLoss, enumLangType lng = enumLangType.NORMAL)
        {
            // Runs under code 201021025 and forwards the RealizedGainLoss selector to the client
            // unchanged.
            return CheckWithResponse<ReversalReportResult>(Account, "NX_PositionPortfolioSVCClient", 201021025, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetStkHistoryReportReversal(detail, ReGainLoss);

                // The result receives the first 12 characters of Account. Substring throws
                // ArgumentOutOfRangeException inside the delegate for an account shorter than 12
                // characters, so this query needs at least 12.
                if (rp != null)
                    return new ReversalReportResult(rp, Account.Substring(0, 12));
                else
                    return null;
            }, "GetStkHistoryReportReversal");
        }

        /// <summary>
        /// 現沖/資沖已實現顯示，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="ReGainLoss"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public bool GetStkHistoryReportReversal(string Account, RealizedGainLoss ReGainLoss, enumLangType lng = enumLangType.NORMAL)
        {
            return GetStkHistoryReportReversalSync(Account, ReGainLoss, lng)?.Success ?? false;
        }
        #endregion

        #region 取得商品明細
        /// <summary>
        /// 取得商品明細，非同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="MarketType"></param>
        /// <param name="StkCode"></param>
        /// <param name="SelectType"></param>
        /// <param name="Stime"></param>
        /// <param name="Etime"></param>
        /// <param name="LastCount"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public Task<OnResponse<StickDetailResult>> GetStkTickDetailAsync(string Account, enumMarketType MarketType, string StkCode, enumStkTickSelectType SelectType, string Stime = "00:00:00", string Etime = "23:59:59", int LastCount = 20, enumLangType lng = enumLangType.NORMAL)
        {
            // The defaults match the sync form, so omitted arguments give the 00:00:00 to 23:59:59
            // window and a LastCount of 20.
            return Task.Run(() =>
            {

                return GetStkTickDetailSync(Account, MarketType, StkCode, SelectType, Stime, Etime, LastCount, lng);
            });
        }

        /// <summary>
        /// 取得商品明細，同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="MarketType"></param>
        /// <param name="StkCode"></param>
        /// <param name="SelectType"></param>
        /// <param name="Stime"></param>
        /// <param name="Etime"></param>
        /// <param name="LastCount"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public OnResponse<StickDetailResult> GetStkTickDetailSync(string Account, enumMarketType MarketType, string StkCode, enumStkTickSelectType SelectType, string Stime = "00:00:00", string Etime = "23:59:59", int LastCount = 20, enumLangType lng = enumLangType.NORMAL)
        {
            return CheckWithResponse<StickDetailResult>(Account, "NX_StockInfoSVCClient", 500012, lng, (AcnoDetail detail) =>
            {
                // Only MarketType, StkCode and LastCount reach the client. SelectType, Stime and
                // Etime are passed only to the StickDetailResult constructor, so the time window
                // does not narrow the remote request.
                var rp = grpcClient.GetStkTickDetail(detail, MarketType, StkCode, LastCount);

                // The initializer overrides MarketNo and StockCode with the caller's values after
                // the constructor has run.
                if (rp != null)
                    return new StickDetailResult(rp, SelectType, Stime, Etime, LastCount)
                    {
                        MarketNo = MarketType,
                        StockCode = StkCode
                    };
                else
                    return null;
            }, "GetStkTickDetail");
        }

        /// <summary>
        /// 取得商品明細，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="MarketType"></param>
        /// <param name="StkCode"></param>
        /// <param name="SelectType"></param>
        /// <param name="Stime"></param>
        /// <param name="Etime"></param>
        /// <param name="LastCount"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public bool GetStkTickDetail(string Account, enumMarketType MarketType, string StkCode, enumStkTickSelectType SelectType, string Stime = "00:00:00", string Etime = "23:59:59", int LastCount = 20, enumLangType lng = enumLangType.NORMAL)
        {
            // The caller's arguments are forwarded in order; with the defaults, this is a
            // whole-day request with a LastCount of 20.
            return GetStkTickDetailSync(Account, MarketType, StkCode, SelectType, Stime, Etime, LastCount, lng)?.Success ?? false;
        }
        #endregion

        #region 交割檔/鉅額檔金額明細
        /// <summary>
        /// 查詢交割檔/鉅額檔金額明細，非同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public Task<OnResponse<TransactionOutlaytResult>> GetStkTransactionOutlayAsync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {

                return GetStkTransactionOutlaySync(Account, lng);
            });
        }

        /// <summary>
        /// 查詢交割檔/鉅額檔金額明細，同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public OnResponse<TransactionOutlaytResult> GetStkTransactionOutlaySync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // The settlement and block-trade amount query sends only the AcnoDetail, under code
            // 201041010.
            return CheckWithResponse<TransactionOutlaytResult>(Account, "NX_PositionPortfolioSVCClient", 201041010, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetStkTransactionOutlay(detail);

                if (rp != null)
                    return new TransactionOutlaytResult(rp);
                else
                    return null;
            }, "GetStkTransactionOutlay");
        }

        /// <summary>
        /// 查詢交割檔/鉅額檔金額明細，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public bool GetStkTransactionOutlay(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return GetStkTransactionOutlaySync(Account, lng)?.Success ?? false;
        }
        #endregion

        #region 個股資訊查詢

        /// <summary>
        /// 查詢個股資訊，非同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="StkList"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public Task<OnResponse<StkInformationResult>> GetStockInformationAsync(string Account, List<StkInfo> StkList, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {

                return GetStockInformationSync(Account, StkList, lng);
            });
        }

        /// <summary>
        /// 查詢個股資訊，同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="StkList"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public OnResponse<StkInformationResult> GetStockInformationSync(string Account, List<StkInfo> StkList, enumLangType lng = enumLangType.NORMAL)
        {
            // StkList is passed to grpcClient.GetStockInfo as given, without inspection here,
            // under code 20100027.
            return CheckWithResponse<StkInformationResult>(Account, "NX_PositionPortfolioSVCClient", 20100027, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetStockInfo(detail, StkList);

                if (rp != null)
                    return new StkInformationResult(rp);
                else
                    return null;
            }, "GetStockInformation");
        }

        /// <summary>
        /// 查詢個股資訊，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="StkList"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public bool GetStockInformation(string Account, List<StkInfo> StkList, enumLangType lng = enumLangType.NORMAL)
        {
            // Returns false when the response is null or unsuccessful; the stock data is
            // discarded.
            return GetStockInformationSync(Account, StkList, lng)?.Success ?? false;
        }
        #endregion

        #region 查詢庫存報表
        /// <summary>
        /// 查詢庫存報表，非同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public Task<OnResponse<StoreSummaryResult>> GetStoreSummaryAsync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {

                return GetStoreSummarySync(Account, lng);
            });
        }

        /// <summary>
        /// 查詢庫存報表，同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public OnResponse<StoreSummaryResult> GetStoreSummarySync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // The inventory summary query sends only the AcnoDetail, under code 20103022.
            return CheckWithResponse<StoreSummaryResult>(Account, "NX_PositionPortfolioSVCClient", 20103022, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetStoreSummary(detail);

                if (rp != null)
                    return new StoreSummaryResult(rp);
                else
                    return null;
            }, "GetStoreSummary");
        }

        /// <summary>
        /// 查詢庫存報表，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public bool GetStoreSummary(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return GetStoreSummarySync(Account, lng)?.Success ?? false;
        }
        #endregion

        #region 查詢個股未實現損益明細
        /// <summary>
        /// 查詢個股未實現損益，非同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="MarketType"></param>
        /// <param name="StkCode"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public Task<OnResponse<UnGainLossDetailResult>> GetUnrealizedGainLossDetailAsync(string Account, enumMarketType MarketType, string StkCode, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {

                return GetUnrealizedGainLossDetailSync(Account, MarketType, StkCode, lng);
            });
        }

        /// <summary>
        /// 查詢個股未實現損益，同步事件
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="MarketType"></param>
        /// <param name="StkCode"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public OnResponse<UnGainLossDetailResult> GetUnrealizedGainLossDetailSync(string Account, enumMarketType MarketType, string StkCode, enumLangType lng = enumLangType.NORMAL)
        {
            // The request carries the AcnoDetail and StkCode under code 201031018.
            return CheckWithResponse<UnGainLossDetailResult>(Account, "NX_PositionPortfolioSVCClient", 201031018, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetUnrealizedGainLossDetail(detail, StkCode);

                if (rp != null)
                    return new UnGainLossDetailResult(rp);
                else
                    return null;
            }, "GetUnrealizedGainLossDetail");
        }

        /// <summary>
        /// 查詢個股未實現損益，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="MarketType"></param>
        /// <param name="StkCode"></param>
        /// <param name="lng"></param>
        /// <returns></returns>
        public bool GetUnrealizedGainLossDetail(string Account, enumMarketType MarketType, string StkCode, enumLangType lng = enumLangType.NORMAL)
        {
            // Returns false when the response is null or unsuccessful.
            return GetUnrealizedGainLossDetailSync(Account, MarketType, StkCode, lng)?.Success ?? false;
        }
        #endregion

        #region 帳戶餘額
        /// <summary>
        /// 取得帳戶餘額，非同步事件
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public Task<OnResponse<BankBalanceResult>> GetUserPermissionAsync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {

                return GetUserPermissionSync(Account, lng);
            });
        }

        /// <summary>
        /// 取得帳戶餘額，同步事件
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public OnResponse<BankBalanceResult> GetUserPermissionSync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // This is the only query here on NX_UserProfileSVCClient; it uses code 123.
            return CheckWithResponse<BankBalanceResult>(Account, "NX_UserProfileSVCClient", 123, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetUserPermission(detail);

                if (rp != null)
                    return new BankBalanceResult();
                else
                    return null;
            }, "GetUserPermission");
        }

        /// <summary>
        /// 取得帳戶餘額，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public bool GetUserPermission(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return GetUserPermissionSync(Account, lng)?.Success ?? false;
        }
        #endregion

        #region 自選股報價清單全部
        /// <summary>
        /// 取得自選股清單，非同步事件
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="QuoteList">自選商品</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public Task<OnResponse<QueryWatchListResult>> GetWatchListAllAsync(string Account, List<Quote> QuoteList, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {
                // This path calls the sync form without Ignore, so the result is built with its
                // default of false.
                return GetWatchListAllSync(Account, QuoteList, lng);

            });
        }

        /// <summary>
        /// 取得自選股清單，同步事件(QuoteList內上限為50檔)
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="QuoteList">自選商品</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <param name="Ignore">註冊模式為WatchList時強制讀取商品聽報價Server</param>
        /// <returns></returns>
        public OnResponse<QueryWatchListResult> GetWatchListAllSync(string Account, List<Quote> QuoteList, enumLangType lng = enumLangType.NORMAL, bool Ignore = false)
        {
            // Ignore reaches only the QueryWatchListResult constructor, never the remote call, and
            // QuoteList goes to the client as given.
            return CheckWithResponse<QueryWatchListResult>(Account, "NX_StockInfoSVCClient", 500016, lng, (AcnoDetail detail) =>
            {
                var rp = grpcClient.GetWatchListAll(detail, QuoteList);

                if (rp != null)
                    return new QueryWatchListResult(rp, Ignore);
                else
                    return null;
            }, "GetWatchListAll");
        }

        /// <summary>
        /// 取得自選股清單，同步事件 (新版API)(回傳不接結果)
        /// </summary>
        /// <param name="Account">帳號</param>
        /// <param name="QuoteList">自選商品</param>
        /// <param name="lng">語系(選填|內定繁體)</param>
        /// <returns></returns>
        public bool GetWatchListAll(string Account, List<Quote> QuoteList, enumLangType lng = enumLangType.NORMAL)
        {
            // Like the async form, this form does not expose Ignore, so the result it checks is
            // built with Ignore = false.
            return GetWatchListAllSync(Account, QuoteList, lng)?.Success ?? false;
        }
        #endregion

        /// <summary>
        /// The instance is read from ModuleHandle&lt;JalsaZoTrader&gt;.Instance on every access
        /// rather than stored. GetKLineSync reads it once into a local to reach apiInfo.
        /// </summary>
        private static JalsaZoTrader Trader => BusinessLogicLayer.ModuleHandle<JalsaZoTrader>.Instance;

        /// <summary>
        /// Generic async form for strategy lists whose element type implements IStrategy. It only
        /// moves AddDelAlgoCOOdrStrategySync onto a thread-pool thread, passing the account,
        /// modeType, the list and the language unchanged.
        /// </summary>
        public Task<OnResponse<OrderStrategyResult>> AddDelAlgoCOOdrStrategyAsync<T>(string Account, PlainModeType modeType, List<T> lstStrategy, enumLangType lng = enumLangType.NORMAL) where T : IStrategy
        {
            return Task.Run(() => {
                return AddDelAlgoCOOdrStrategySync(Account, modeType, lstStrategy, lng);
            });
        }
    }
}
