using static Nexus.TCBus.StrategyBulkRQ.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    /// <summary>
    /// MLP區間高點單
    /// </summary>
    /// <seealso cref="SolviMex.Strategy1&lt;SolviMex.MLPStrategySettings, SolviMex.OrderPriceType2&gt;" />
    /// <seealso cref="SolviMex.IStrategy" />
    public class MLPStrategy : Strategy1<MLPStrategySettings, OrderPriceType2>, IStrategy
    {
        /// <summary>
        /// 策略類別(停損單/移動小停利單/OCO單/大小單/MLP單)
        /// </summary>
        /// <value>策略類別(停損單/移動小停利單/OCO單/大小單/MLP單)</value>
        public StrategyType StrategyType => StrategyType.MLP;

        /// <summary>
        /// Converts to strategyrq.
        /// </summary>
        /// <param name="sampleRQ">The sample rq.</param>
        /// <returns>Nexus.TCBus.StrategyBulkRQ.Types.StrategyRQ.</returns>
        public StrategyRQ ToStrategyRQ(StrategyRQ sampleRQ)
        {
            var orderSettings = OrderSettings;
            var settings = StrategySettings;

            (var orderPriceType, var pxTicks) = orderSettings.PriceType switch
            {
                OrderPriceType2.成交價 => (EWGW.eExecPxType.TradePxTicks, (int)orderSettings.OrderValue),
                OrderPriceType2.漲停 => (EWGW.eExecPxType.MarketLimitUp, 0),
                OrderPriceType2.平盤 => (EWGW.eExecPxType.MarketRef, 0),
                OrderPriceType2.跌停 => (EWGW.eExecPxType.MarketLimitDown, 0),
                _ => (EWGW.eExecPxType.Market, 0)
            };

            var execInst = Order.ToEwgwExecInst();

            var setRQ = sampleRQ.Clone();

            // 共用欄位
            setRQ.FillCommonFields(settings, orderSettings, EWGW.eStrategy.MLP, "smart-55");

            setRQ.MTL = new StrategyRQ.Types.Cond_MoveTrailLmt()
            { 
                EffTime = EffTime.ToString("yyyyMMdd HHmmss"),
                ExpTime = ExpTime.ToString("yyyyMMdd") + " 235959",
                MTLTrigPxType = EWGW.eExecPxType.TradePxTicks,
                MTLLower = (int)Math.Round(settings.Pullback_Value * -10000),
                MTLPxType = orderPriceType,
                MTLPxTicks = pxTicks,
                MTLExecInst = execInst,
                MTLOrdQty = (Int64)(orderSettings.OrderQty * 1000),
                MTLExecPxChgUnit = settings.Pullback_Uint == 1 ? EWGW.eSChangeUnit.Percent : EWGW.eSChangeUnit.Price,
                MTLStartPxROP = EWGW.eOperator.EqualOrGreater,
                MTLStartPX = (ulong)Math.Round(settings.Price * 10000D)
            };

            return setRQ;
        }

        /// <summary>
        /// Ins the plain text.
        /// </summary>
        /// <returns>System.String.</returns>
        public string ToPlainText()
        {
            var settings = StrategySettings;
            var account = Account;
            var stkCode = settings.StkCode;
            var strategyType = StrategyType;
            var effTime = EffTime;
            var expTime = ExpTime;
            var order = Order;
            var outputStrategyType = EnumEx.GetDescriptionName(strategyType);
            var orderSettings = OrderSettings;
            var pullbackUnit = settings.Pullback_Uint == 1 ? "%" : "元";
            var orderInForce = orderSettings.TimeInforce.TimeInforceText();

            return $"日期:{DateTime.Now.ToString("yyyy/MM/dd")},帳號{account.AccountText()},商品名稱:{stkCode},策略種類:{outputStrategyType}," +
                $"起日:{effTime.ToString("yyyy/MM/dd")},迄日:{expTime.ToString("yyyy/MM/dd")},買賣類型:整股,{EnumEx.GetDescriptionName(OrderSettings.OrderType)},下單種類:{orderInForce}," +
                $"價格類別:{OrderSettings.PriceType},價格:{orderSettings.FormatPriceText()},單位:{orderSettings.OrderQty}({orderSettings.OrderQty * 1000}股),下單方式:{order},觸發:基準價{settings.Price}元後," +
                $"從區間高點回檔{settings.Pullback_Value}{pullbackUnit},自動拆單:OFF,自動鋪單:OFF,";
        }

        /// <summary>
        /// Gets the settings stock.
        /// </summary>
        /// <returns>System.Collections.Generic.List&lt;Quote&gt;.</returns>
        public List<Quote> GetSettingsStock()
        {
            var allStkCode = new List<Quote>
            {
                new Quote
                {
                    MarketType = StrategySettings.MarketType,
                    StockCode = StrategySettings.StkCode
                }
            }
            .ToList();
            return allStkCode;
        }

        /// <summary>
        /// Checks the strategy contents.
        /// </summary>
        /// <param name="stkDic">The STK dic.</param>
        /// <returns>System.String.</returns>
        public string CheckStrategyContents(Dictionary<string, double> stkDic)
        {
            var s = this;
            var OS = s.OrderSettings;
            var SS = s.StrategySettings;

            return GetErr().FirstOrDefault(x => !x.IsNullOrWhiteSpace());

            IEnumerable<string> GetErr()
            {
                yield return s.EffTime.CheckDate(s.ExpTime);

                var y = OS.TimeInforce is (int)EWGW.eTIF.ROD or (int)EWGW.eTIF.IOC or (int)EWGW.eTIF.FOK;
                yield return !y ? "委託時間效期設定有誤，請檢查條件參數" : string.Empty;

                yield return stkDic == null || !stkDic.ContainsKey(s.StrategySettings.StkCode)
                    ? "市場別或股票代號輸入有誤，無法取得設定之股票" + s.StrategySettings.StkCode + "開盤參考價，請檢查條件參數"
                    : string.Empty;
                var price = stkDic[s.StrategySettings.StkCode];

                if (SS.Price < price * 0.7 || SS.Price > price * 1.7)
                    yield return "基準價超過開盤參考價0.7~1.7倍，請檢查條件參數";

                yield return SS.Pullback_Uint switch
                {
                    1 when SS.Pullback_Value is < 0.1 or > 100 => "百分比設定超過範圍0.1~100%，請檢查條件參數",
                    2 when SS.Pullback_Value < 0.01 || SS.Pullback_Value > price => "元設定超過範圍0.01~開盤參考價，請檢查條件參數",
                    1 or 2 => string.Empty,
                    _ => "區間高點回檔單位設定有誤，請檢查條件參數"
                };

                if (OS.PriceType == OrderPriceType2.成交價)
                    yield return Math.Abs(OS.OrderValue) > 8 || OS.OrderValue % 1 != 0
                        ? "成交價+-tick值超出範圍+-8tick，請檢查條件參數"
                        : string.Empty;
            }
        }
    }
}
