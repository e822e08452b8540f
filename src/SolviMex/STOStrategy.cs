/*
 * Turns one STO strategy into a StrategyRQ, a readable summary, a quote list and a validation
 * message. ToTrigConfig on the trigger settings supplies the trigger price type, quantity type,
 * operator and value. GetPriceConfig on the order settings supplies the price type, price and
 * ticks, and both sets of values fill the LIT block. The order settings hold no stock code, so the
 * trigger's StkCode is the only stock quoted and the one the order is checked against.
 */
using static Nexus.TCBus.StrategyBulkRQ.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    /// <summary>
    /// 停損單
    /// </summary>
    /// <seealso cref="SolviMex.Strategy1&lt;SolviMex.StrategySettings, SolviMex.OrderPriceType1&gt;" />
    /// <seealso cref="SolviMex.IStrategy" />
    public class STOStrategy : Strategy1<StrategySettings, OrderPriceType1>, IStrategy
    {
        /// <summary>
        /// 策略類別(停損單/移動小停利單/OCO單/大小單/MLP單)
        /// </summary>
        /// <value>策略類別(停損單/移動小停利單/OCO單/大小單/MLP單)</value>
        public StrategyType StrategyType => StrategyType.STO;

        /// <summary>
        /// Converts to strategyrq.
        /// </summary>
        /// <param name="sampleRQ">The sample rq.</param>
        /// <returns>Nexus.TCBus.StrategyBulkRQ.Types.StrategyRQ.</returns>
        public StrategyRQ ToStrategyRQ(StrategyRQ sampleRQ)
        {
            // The fifth item of the trigger tuple is not used here.
            var (trigPxType, trigQtyType, trigOp, trigValue, _) = StrategySettings.ToTrigConfig();
            var (orderPriceType, orderValue, pxTicks) = OrderSettings.GetPriceConfig();
            var execInst = Order.ToEwgwExecInst();

            // Fields go onto the clone from sampleRQ.Clone(). FillCommonFields gets the STO code
            // and the fixed "smart-54" tag.
            var setRQ = sampleRQ.Clone();

            // 共用欄位
            setRQ.FillCommonFields(StrategySettings, OrderSettings, EWGW.eStrategy.STO, "smart-54");

            // LITTrigValue rounds with Math.Round's default to-even rule, so 253500.5 gives 253500
            // and 253501.5 gives 253502. Lots become shares at 1000 each.
            setRQ.LIT = new StrategyRQ.Types.Cond_LmtIfTouch()
            {
                EffTime = EffTime.ToString("yyyyMMdd HHmmss"),
                ExpTime = ExpTime.ToString("yyyyMMdd") + " 235959",
                LITTrigPxType = trigPxType,
                LITTrigQtyType = trigQtyType,
                LITTrigOp = trigOp,
                LITTrigValue = (Int64)Math.Round(trigValue),
                LITPxType = orderPriceType,
                LITOrdPx = orderValue,
                LITExecInst = execInst,
                LITOrdQty = OrderSettings.OrderQty * 1000,
                LITPxTicks = pxTicks,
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

            // The date shown is today's from DateTime.Now, and the trigger text comes from
            // FormatConditionText.
            return $"日期:{DateTime.Now.ToString("yyyy/MM/dd")},帳號{Account.AccountText()},商品名稱:{StrategySettings.StkCode},策略種類:{outputStrategyType}," +
                $"起日:{EffTime.ToString("yyyy/MM/dd")},迄日:{ExpTime.ToString("yyyy/MM/dd")},買賣類型:整股,{EnumEx.GetDescriptionName(OrderSettings.OrderType)},下單種類:{OrderSettings.TimeInforce.TimeInforceText()}," +
                $"價格類別:{OrderSettings.PriceType},價格:{OrderSettings.FormatPriceText()},單位:{OrderSettings.OrderQty}({OrderSettings.OrderQty * 1000}股),下單方式:{Order},觸發種類:{StrategySettings.FormatConditionText()}," +
                $"自動拆單:OFF,自動鋪單:OFF,";
        }

        /// <summary>
        /// Gets the settings stock.
        /// </summary>
        /// <returns>System.Collections.Generic.List&lt;Quote&gt;.</returns>
        public List<Quote> GetSettingsStock()
        {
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
            // Returns the first non-blank message, or null when all three checks pass. GetErr is
            // lazy, so checking stops at the first failure.
            return GetErr().FirstOrDefault(x => !x.IsNullOrWhiteSpace());

            IEnumerable<string> GetErr()
            {
                yield return EffTime.CheckDate(ExpTime);
                yield return StrategySettings.CheckStrategySettings(stkDic);
                // The order is validated against the trigger's StkCode because these order
                // settings carry no stock code.
                yield return OrderSettings.CheckOrderSettings(stkDic, StrategySettings.StkCode);
            }
        }
    }
}
