/*
 * Turns one MLP strategy into a StrategyRQ, a readable summary, a quote list and a validation
 * message. The strategy is a whole-lot order that arms once the traded price is at or above the
 * base Price, then is set off by a pullback from the range high, measured in percent or in price
 * units. ToStrategyRQ scales prices and the pullback by 10000 and lots by 1000 before it fills the
 * MTL block. The order settings carry no stock code, so StrategySettings.StkCode is the only
 * product quoted, checked and ordered.
 */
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
            (var orderPriceType, var pxTicks) = OrderSettings.PriceType switch
            {
                OrderPriceType2.成交價 => (EWGW.eExecPxType.TradePxTicks, (int)OrderSettings.OrderValue),
                OrderPriceType2.漲停 => (EWGW.eExecPxType.MarketLimitUp, 0),
                OrderPriceType2.平盤 => (EWGW.eExecPxType.MarketRef, 0),
                OrderPriceType2.跌停 => (EWGW.eExecPxType.MarketLimitDown, 0),
                _ => (EWGW.eExecPxType.Market, 0)
            };

            var execInst = Order.ToEwgwExecInst();

            // Fields are set on the clone returned by sampleRQ.Clone(), not on sampleRQ itself.
            // FillCommonFields gets the MLP strategy code and the fixed "smart-55" tag.
            var setRQ = sampleRQ.Clone();

            // 共用欄位
            setRQ.FillCommonFields(StrategySettings, OrderSettings, EWGW.eStrategy.MLP, "smart-55");

            // MTLPxType and MTLPxTicks come from the switch above. 成交價 sends OrderValue cast to
            // int as the tick offset, other listed types send 0 ticks, and unlisted ones fall back
            // to Market. Price 25.35 gives MTLStartPX 253500, a pullback of 1.5 gives MTLLower
            // -15000, and OrderQty 2 orders 2000 shares. Pullback_Uint 1 selects Percent, and any
            // other value selects Price. ExpTime keeps only its date and is set to 235959.
            setRQ.MTL = new StrategyRQ.Types.Cond_MoveTrailLmt()
            { 
                EffTime = EffTime.ToString("yyyyMMdd HHmmss"),
                ExpTime = ExpTime.ToString("yyyyMMdd") + " 235959",
                MTLTrigPxType = EWGW.eExecPxType.TradePxTicks,
                MTLLower = (int)Math.Round(StrategySettings.Pullback_Value * -10000),
                MTLPxType = orderPriceType,
                MTLPxTicks = pxTicks,
                MTLExecInst = execInst,
                MTLOrdQty = OrderSettings.OrderQty * 1000,
                MTLExecPxChgUnit = StrategySettings.Pullback_Uint == 1 ? EWGW.eSChangeUnit.Percent : EWGW.eSChangeUnit.Price,
                MTLStartPxROP = EWGW.eOperator.EqualOrGreater,
                MTLStartPX = (ulong)Math.Round(StrategySettings.Price * 10000D)
            };

            return setRQ;
        }

        /// <summary>
        /// Ins the plain text.
        /// </summary>
        /// <returns>System.String.</returns>
        public string ToPlainText()
        {
            var outputStrategyType = EnumEx.GetDescriptionName(StrategyType);
            // Any unit other than 1 prints as 元, the same split ToStrategyRQ uses.
            var pullbackUnit = StrategySettings.Pullback_Uint == 1 ? "%" : "元";
            var orderInForce = OrderSettings.TimeInforce.TimeInforceText();

            // The leading date is today's from DateTime.Now, not EffTime.
            return $"日期:{DateTime.Now.ToString("yyyy/MM/dd")},帳號{Account.AccountText()},商品名稱:{StrategySettings.StkCode},策略種類:{outputStrategyType}," +
                $"起日:{EffTime.ToString("yyyy/MM/dd")},迄日:{ExpTime.ToString("yyyy/MM/dd")},買賣類型:整股,{EnumEx.GetDescriptionName(OrderSettings.OrderType)},下單種類:{orderInForce}," +
                $"價格類別:{OrderSettings.PriceType},價格:{OrderSettings.FormatPriceText()},單位:{OrderSettings.OrderQty}({OrderSettings.OrderQty * 1000}股),下單方式:{Order},觸發:基準價{StrategySettings.Price}元後," +
                $"從區間高點回檔{StrategySettings.Pullback_Value}{pullbackUnit},自動拆單:OFF,自動鋪單:OFF,";
        }

        /// <summary>
        /// Gets the settings stock.
        /// </summary>
        /// <returns>System.Collections.Generic.List&lt;Quote&gt;.</returns>
        public List<Quote> GetSettingsStock()
        {
            // Only the MLP stock is quoted, because the order settings name no stock.
            return new List<Quote>
            {
                new Quote
                {
                    MarketType = StrategySettings.MarketType,
                    StockCode = StrategySettings.StkCode
                }
            };
        }

        /// <summary>
        /// Checks the strategy contents.
        /// </summary>
        /// <param name="stkDic">The STK dic.</param>
        /// <returns>System.String.</returns>
        public string CheckStrategyContents(Dictionary<string, double> stkDic)
        {
            // Returns the first non-blank message, or null when every check passes. GetErr is
            // lazy, so checks after the first failure never run, and the dictionary lookup below
            // relies on that.
            return GetErr().FirstOrDefault(x => !x.IsNullOrWhiteSpace());

            IEnumerable<string> GetErr()
            {
                yield return EffTime.CheckDate(ExpTime);

                var isValidTif = OrderSettings.TimeInforce is (int)EWGW.eTIF.ROD or (int)EWGW.eTIF.IOC or (int)EWGW.eTIF.FOK;
                yield return !isValidTif ? "委託時間效期設定有誤，請檢查條件參數" : string.Empty;

                // A null dictionary or a missing StkCode is reported here, which stops enumeration
                // before stkDic is indexed on the next line.
                yield return stkDic == null || !stkDic.ContainsKey(StrategySettings.StkCode)
                    ? "市場別或股票代號輸入有誤，無法取得設定之股票" + StrategySettings.StkCode + "開盤參考價，請檢查條件參數"
                    : string.Empty;
                var price = stkDic[StrategySettings.StkCode];

                // The base price must lie within 0.7 to 1.7 times the opening reference price; for
                // a reference of 100, 70 through 170 pass.
                if (StrategySettings.Price < price * 0.7 || StrategySettings.Price > price * 1.7)
                    yield return "基準價超過開盤參考價0.7~1.7倍，請檢查條件參數";

                // Unit 1 (percent) allows 0.1 to 100. Unit 2 (price) allows 0.01 up to the
                // reference price. Any other unit is rejected.
                yield return StrategySettings.Pullback_Uint switch
                {
                    1 when StrategySettings.Pullback_Value is < 0.1 or > 100 => "百分比設定超過範圍0.1~100%，請檢查條件參數",
                    2 when StrategySettings.Pullback_Value < 0.01 || StrategySettings.Pullback_Value > price => "元設定超過範圍0.01~開盤參考價，請檢查條件參數",
                    1 or 2 => string.Empty,
                    _ => "區間高點回檔單位設定有誤，請檢查條件參數"
                };

                // For 成交價 the offset must be a whole tick count from -8 to 8. An offset of 2.5
                // fails because 2.5 % 1 is 0.5, and -9 fails the range.
                if (OrderSettings.PriceType == OrderPriceType2.成交價)
                    yield return Math.Abs(OrderSettings.OrderValue) > 8 || OrderSettings.OrderValue % 1 != 0
                        ? "成交價+-tick值超出範圍+-8tick，請檢查條件參數"
                        : string.Empty;
            }
        }
    }
}
