/*
 * Covers the second group of GrpcClient wrappers: market data (K-line, ticks, classified prices,
 * watch list), order and position reports, stock info, and the send paths for condition
 * strategies, futures splits and stock or futures orders. Two helpers turn "yyyy/MM/dd" strings
 * into protobuf timestamps and quote lists into StkKey lists. Most methods go through CallAPI with
 * the caller's account and token and AES-GCM. The two order senders instead build a request model
 * flagged PlainModeType.Yes and delegate to TWFutureOrderYo or TW_StkOrderYo.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Nexus.TCBus;
using Nexus.TCBus.ServiceHelper.Encypt;
using System.Globalization;
using NXPositionPortfolio = Nexus.TCBus.NXPositionPortfolio;
using NXAlgoCO = Nexus.TCBus.NXAlgoCO;
using NXTradeTW = Nexus.TCBus.NXTradeTW;
using TW = Nexus.TCBus.TW;

namespace SolviMex
{
    /// <summary>
    /// GrpcClient 的行情、帳務查詢，以及委託、組合/拆解與條件單
    /// </summary>
    internal partial class GrpcClient
    {
        /// <summary>
        /// ParseExact accepts only "yyyy/MM/dd" and throws FormatException otherwise. No caller in
        /// this file catches it, so bad input throws out of GetKLine and
        /// GetStkHistoryReportReversal. The parsed value is read as local midnight before the UTC
        /// conversion.
        /// </summary>
        private static Timestamp ToTimestamp(string date)
            => DateTime.ParseExact(date, "yyyy/MM/dd", CultureInfo.InvariantCulture).ToUniversalTime().ToTimestamp();

        /// <summary>
        /// The enum is cast to int for MarketNo. The projection is lazy, so it runs when the
        /// repeated Stocks field is filled.
        /// </summary>
        private static IEnumerable<StkKey> ToStkKeys(IEnumerable<QuoteBasic> list)
            => list.Select(q => new StkKey { MarketNo = (int)q.MarketType, StockID = q.StockCode });

        /// <summary>
        /// Only the first four switch arms are named, so every other KLineType value, including 月線,
        /// is sent as 4.
        /// </summary>
        public TW.KLineYoRP GetKLine(AcnoDetail detail, KLineType kLineType, enumMarketType MarketType, string StkCode, string Sdate, string Edate)
        {
            // 主機線別：0 一分線、1 五分線、2 日線、3 周線、4 月線
            var rq = new TW.KLineYoRQ
            {
                KLineType = kLineType switch { KLineType.一分線 => 0, KLineType.五分線 => 1, KLineType.日線 => 2, KLineType.周線 => 3, _ => 4 },
                MarketNo = (int)MarketType, StockID = StkCode, SDate = ToTimestamp(Sdate), EDate = ToTimestamp(Edate),
            };
            return CallAPI<TW.KLineYoRP>(rq, detail.Account, detail.Token, StockInfoSVCClient.QryKLineYo, EncryptType.AesGcm);
        }

        /// <summary>
        /// NotshowCancel is passed through unchanged, so the server decides whether cancelled
        /// orders appear in the grouped report.
        /// </summary>
        public NXPositionPortfolio.OrderReportYoRP GetOrderTradeReport(AcnoDetail detail, bool NotshowCancel)
            => CallAPI<NXPositionPortfolio.OrderReportYoRP>(new NXPositionPortfolio.OrderTradeReportYoRQ { Account = detail.Account, NotshowCancel = NotshowCancel }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryRptOrderTradeReportGroupYo, EncryptType.AesGcm);

        /// <summary>
        /// The reply type is the same as GetFutStoreSummary's, but the call goes to the OV service
        /// method, so callers can parse both with the same code.
        /// </summary>
        public NXPositionPortfolio.FutStoreSummaryYoRP GetOVFutStoreSummary(AcnoDetail detail)
            => CallAPI<NXPositionPortfolio.FutStoreSummaryYoRP>(new AccountRQ { Account = detail.Account }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryOVFutStoreSummaryYo, EncryptType.AesGcm);

        public NXPositionPortfolio.OrderReportYoRP GetRealReport(AcnoDetail detail)
            => CallAPI<NXPositionPortfolio.OrderReportYoRP>(new AccountRQ { Account = detail.Account }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryRRRealReportYo, EncryptType.AesGcm);

        /// <summary>
        /// GetRealReport and GetRealReportMerge take the same request and reply types and differ
        /// only in the service method.
        /// </summary>
        public NXPositionPortfolio.OrderReportYoRP GetRealReportMerge(AcnoDetail detail)
            => CallAPI<NXPositionPortfolio.OrderReportYoRP>(new AccountRQ { Account = detail.Account }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryRRRealReportMergeYo, EncryptType.AesGcm);

        public TW.ClassifyPriceListYoRP GetStkClassifyPrice(AcnoDetail detail, enumMarketType MarketType, string StkCode)
            => CallAPI<TW.ClassifyPriceListYoRP>(new TW.ClassifyPriceListYoRQ { MarketNo = (int)MarketType, StockID = StkCode }, detail.Account, detail.Token, StockInfoSVCClient.QryClassifyPriceListYo, EncryptType.AesGcm);

        public NXPositionPortfolio.HisStkHistoryReportReversalYoRP GetStkHistoryReportReversal(AcnoDetail detail, RealizedGainLoss ReGainLoss)
        {
            // The realized record's TradeDate string must be in "yyyy/MM/dd" form, because
            // ToTimestamp throws on anything else. OrderNo identifies the trade within that day.
            var rq = new NXPositionPortfolio.HisStkHistoryReportReversalYoRQ { Account = detail.Account, StkCode = ReGainLoss.StkCode, TradeDate = ToTimestamp(ReGainLoss.TradeDate), OrderNo = ReGainLoss.OrderNo };
            return CallAPI<NXPositionPortfolio.HisStkHistoryReportReversalYoRP>(rq, detail.Account, detail.Token, PositionPortfolioSVCClient.QryHisStkHistoryReportReversalYo, EncryptType.AesGcm);
        }

        /// <summary>
        /// LastCount is passed through as the number of latest ticks to request.
        /// </summary>
        public TW.StkTickDetailYoRP GetStkTickDetail(AcnoDetail detail, enumMarketType MarketType, string StkCode, int LastCount)
            => CallAPI<TW.StkTickDetailYoRP>(new TW.StkTickDetailYoRQ { MarketNo = (int)MarketType, StockID = StkCode, LastCount = LastCount }, detail.Account, detail.Token, StockInfoSVCClient.QryStkTickDetailYo, EncryptType.AesGcm);

        public NXPositionPortfolio.PriStkTransactionOutlayYoRP GetStkTransactionOutlay(AcnoDetail detail)
            => CallAPI<NXPositionPortfolio.PriStkTransactionOutlayYoRP>(new AccountRQ { Account = detail.Account }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryPriStkTransactionOutlayYo, EncryptType.AesGcm);

        /// <summary>
        /// StkInfo items go through ToStkKeys, so each one contributes only its market and code.
        /// The collection initializer adds the whole sequence to the repeated field.
        /// </summary>
        public NXPositionPortfolio.StockInfoYoRP GetStockInfo(AcnoDetail detail, List<StkInfo> StkList)
            => CallAPI<NXPositionPortfolio.StockInfoYoRP>(new NXPositionPortfolio.StockInfoYoRQ { Account = detail.Account, Stocks = { ToStkKeys(StkList) } }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryStockInfoYo, EncryptType.AesGcm);

        public NXPositionPortfolio.StoStoreSummaryGroupYoRP GetStoreSummary(AcnoDetail detail)
            => CallAPI<NXPositionPortfolio.StoStoreSummaryGroupYoRP>(new AccountRQ { Account = detail.Account }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryStoStoreSummaryGroupYo, EncryptType.AesGcm);

        public NXPositionPortfolio.StoUnrealizedGainLossDetailYoRP GetUnrealizedGainLossDetail(AcnoDetail detail, string StkCode)
            => CallAPI<NXPositionPortfolio.StoUnrealizedGainLossDetailYoRP>(new NXPositionPortfolio.StoUnrealizedGainLossDetailYoRQ { Account = detail.Account, StkCode = StkCode ?? "" }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryStoUnrealizedGainLossDetailYo, EncryptType.AesGcm);

        /// <summary>
        /// The request body carries no account. The account and token reach the server only through
        /// CallAPI's own arguments.
        /// </summary>
        public TW.WatchListAllYoRP GetWatchListAll(AcnoDetail detail, List<Quote> QuoteList)
            => CallAPI<TW.WatchListAllYoRP>(new TW.WatchListAllYoRQ { Stocks = { ToStkKeys(QuoteList) } }, detail.Account, detail.Token, StockInfoSVCClient.QryWatchListAllYo, EncryptType.AesGcm);

        /// <summary>
        /// 新增或刪除條件單：策略以 GetStrategyInfo 展開，刪除送 DeleteAlgoCOOdrStrategy
        /// </summary>
        public NXAlgoCO.AlgoCOOdrStrategyMultiRP SendAlgoCOOdrStrategy(AcnoDetail detail, PlainModeType modeType, IEnumerable<IStrategy> lstStrategy, string strPlainText, string signature)
        {
            // A null plain text or signature is sent as an empty string, because protobuf string
            // fields reject null.
            var rq = new NXAlgoCO.AlgoCOOdrStrategyMultiRQ { PlainText = strPlainText ?? "", Signature = signature ?? "" };
            // All strategies in lstStrategy go through GetStrategyInfo together with the mode, and
            // its result is added to Strategies.
            rq.Strategies.Add(GetStrategyInfo(detail, modeType, lstStrategy));
            // Only PlainModeType.Delete selects the delete RPC; every other mode sends. The
            // delegate type matches the RPC parameter of CallAPI, so either method group fits.
            Func<ObberaPBMsg, Metadata, DateTime?, CancellationToken, ObberaPBMsg> rpc = modeType == PlainModeType.Delete ? AlgoCOSVCClient.DeleteAlgoCOOdrStrategy : AlgoCOSVCClient.SendAlgoCOOdrStrategy;
            return CallAPI<NXAlgoCO.AlgoCOOdrStrategyMultiRP>(rq, detail.Account, detail.Token, rpc, EncryptType.AesGcm);
        }

        public NXTradeTW.SendFutureSplitYoRP SendFutureApart(AcnoDetail detail, List<FutSprStore> lstFutSprStore, string signature)
        {
            var rq = new NXTradeTW.SendFutureSplitYoRQ { Signature = signature ?? "" };
            // DistinctBy keeps the first entry per SeqNo in list order. For example, entries with
            // SeqNo "A", "A", "B" become two results: the first "A" and the "B".
            rq.Result.Add(lstFutSprStore.DistinctBy(f => f.SeqNo).Select(ToFutureSplitResult));
            return CallAPI<NXTradeTW.SendFutureSplitYoRP>(rq, detail.Account, detail.Token, Trade_TW_SVCClient.SendFutureSplitYo, EncryptType.AesGcm);
        }

        /// <summary>
        /// The mode is fixed to PlainModeType.Yes, and each FutureOrder is cast to IOrder so that
        /// the shared request model can hold it.
        /// </summary>
        public List<NXTradeTW.TW_FutureOrderYo_RP> SendFutureOrder(AcnoDetail detail, List<FutureOrder> lstFutureOrder, string strPlainText, string signature)
            => TWFutureOrderYo(new FutureOrderRequestModel { Detail = detail, PlainMode = PlainModeType.Yes, PlainText = strPlainText, Signature = signature, FFutureOrder = lstFutureOrder.Cast<IOrder>().ToList() });

        public List<TW_StkOrderYo_RP> SendStockOrder(AcnoDetail detail, List<StockOrder> lstStockOrder, string strPlainText, string signature)
            => TW_StkOrderYo(new StockOrderRequestModel { Detail = detail, PlainMode = PlainModeType.Yes, PlainText = strPlainText, Signature = signature, FStockOrder = lstStockOrder.Cast<IOrder>().ToList() });
    }
}
