/*
 * Builds a one-cancels-other strategy from two legs, each with its own trigger settings and its
 * own order settings, and the order settings name their own stock. ToStrategyRQ fills one OCO
 * block with leg 1 in the SG fields and leg 2 in the SL fields, then applies each leg's trigger
 * conditions. GetSettingsStock lists the distinct market and stock pairs across all four settings.
 * CheckStrategyContents returns the first failing check, taken in a fixed order.
 */
using static Nexus.TCBus.StrategyBulkRQ.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    /// <summary>
    /// OCO單
    /// </summary>
    /// <seealso cref="SolviMex.StrategyBasic&lt;SolviMex.StrategyOrder1&gt;" />
    /// <seealso cref="SolviMex.IStrategy" />
    public class OCOStrategy : StrategyBasic<StrategyOrder1>, IStrategy
    {
        /// <summary>
        /// 策略設定1
        /// </summary>
        public StrategySettings StrategySettings1;
        /// <summary>
        /// 策略設定2
        /// </summary>
        public StrategySettings StrategySettings2;
        /// <summary>
        /// 委託設定1
        /// </summary>
        public OrderSettings2<OrderType2, OrderPriceType1> OrderSettings1;
        /// <summary>
        /// 委託設定2
        /// </summary>
        public OrderSettings2<OrderType2, OrderPriceType1> OrderSettings2;

        /// <summary>
        /// 策略類別(停損單/移動小停利單/OCO單/大小單/MLP單)
        /// </summary>
        /// <value>策略類別(停損單/移動小停利單/OCO單/大小單/MLP單)</value>
        public StrategyType StrategyType => StrategyType.OCO;

        /// <summary>
        /// Converts to strategyrq.
        /// </summary>
        /// <param name="sampleRQ">The sample rq.</param>
        /// <returns>Nexus.TCBus.StrategyBulkRQ.Types.StrategyRQ.</returns>
        public StrategyRQ ToStrategyRQ(StrategyRQ sampleRQ)
        {
            // Only leg 2's side is written, as SLBS; leg 1 contributes just its transaction type.
            var (_, txnType1) = OrderSettings1.OrderType.ToEwgwType();
            var (side2, txnType2) = OrderSettings2.OrderType.ToEwgwType();

            // Only leg 2 gets a time in force in the OCO block, as SLTIF.
            var eti2 = OrderSettings2.TimeInforce.ToEwgwTif();

            var execInst = Order.ToEwgwExecInst();

            // Each tuple holds the price type, order price and tick offset for its leg.
            var (orderPriceType1, orderValue1, pxTicks1) = OrderSettings1.GetPriceConfig();
            var (orderPriceType2, orderValue2, pxTicks2) = OrderSettings2.GetPriceConfig();

            // Fields go onto the clone from sampleRQ.Clone(). The common fields below come from
            // leg 1's settings alone, with the OCO code and the fixed "smart-56" tag.
            var setRQ = sampleRQ.Clone();

            // 共用欄位
            setRQ.FillCommonFields(StrategySettings1, OrderSettings1, EWGW.eStrategy.OCO, "smart-56");

            // Quantities are lots times 1000, so OrderQty 3 sends 3000 shares. EffTime keeps its
            // time of day, while ExpTime is cut to its date and set to 235959.
            setRQ.OCO = new StrategyRQ.Types.Cond_OCO()
            {
                EffTime = EffTime.ToString("yyyyMMdd HHmmss"),
                ExpTime = ExpTime.ToString("yyyyMMdd") + " 235959",
                ExecInst = execInst,

                SGOrdStkNo = OrderSettings1.StkCode,
                SGOrdQty = OrderSettings1.OrderQty * 1000,
                SGOrdPxType = orderPriceType1,
                SGOrdPx = orderValue1,
                SGOrdPxTicks = pxTicks1,
                SGOrdTxnType = txnType1,

                SLBS = side2,
                SLOrdStkNo = OrderSettings2.StkCode,
                SLOrdQty = OrderSettings2.OrderQty * 1000,
                SLOrdPxType = orderPriceType2,
                SLOrdPx = orderValue2,
                SLOrdPxTicks = pxTicks2,
                SLOrdTxnType = txnType2,
                SLTIF = eti2
            };

            // Both SG OCO set fields are cleared before ApplyCondition runs. Leg 1 is applied with
            // isSGO true and leg 2 with isSGO false, matching the SG and SL halves filled above.
            setRQ.OCO.SGOCOSetPrice = null;
            setRQ.OCO.SGOCOSetQty = null;

            setRQ.OCO.ApplyCondition(StrategySettings1, isSGO: true);
            setRQ.OCO.ApplyCondition(StrategySettings2, isSGO: false);

            return setRQ;
        }

        /// <summary>
        /// Ins the plain text.
        /// </summary>
        /// <returns>System.String.</returns>
        public string ToPlainText()
        {
            var outputStrategyType = EnumEx.GetDescriptionName(StrategyType);

            // Describes leg 1 and then leg 2: trigger stock, condition, order stock, side, time in
            // force, price and quantity. The date shown is today's, not EffTime.
            return $"日期:{DateTime.Now.ToString("yyyy/MM/dd")},帳號{Account.AccountText()},策略種類:{outputStrategyType},起日:{EffTime.ToString("yyyy/MM/dd")}," +
                $"迄日:{ExpTime.ToString("yyyy/MM/dd")},下單方式:{Order},條件:一,觸發商品:{StrategySettings1.StkCode},條件種類:{StrategySettings1.FormatConditionText()},下單商品:{OrderSettings1.StkCode},買賣種類:{EnumEx.GetDescriptionName(OrderSettings1.OrderType)}," +
                $"下單種類:{OrderSettings1.TimeInforce.TimeInforceText()},價格類別:{OrderSettings1.PriceType},價格:{OrderSettings1.FormatPriceText()},單位:{OrderSettings1.OrderQty}({OrderSettings1.OrderQty * 1000}股)," +
                $"條件:二,觸發商品:{StrategySettings2.StkCode},條件種類:{StrategySettings2.FormatConditionText()},下單商品:{OrderSettings2.StkCode},買賣種類:{EnumEx.GetDescriptionName(OrderSettings2.OrderType)},下單種類:{OrderSettings2.TimeInforce.TimeInforceText()}," +
                $"價格類別:{OrderSettings2.PriceType},價格:{OrderSettings2.FormatPriceText()},單位:{OrderSettings2.OrderQty}({OrderSettings2.OrderQty * 1000}股)";
        }

        /// <summary>
        /// Gets the settings stock.
        /// </summary>
        /// <returns>System.Collections.Generic.List&lt;Quote&gt;.</returns>
        public List<Quote> GetSettingsStock()
        {
            // Anonymous objects compare by property values, so Distinct drops repeated market and
            // stock pairs before the Quote objects are built. Suppose both triggers and one order
            // are on stock A, the other order is on stock B, and all are in one market. The list
            // then holds two quotes.
            return new[]
            {
                new
                {
                    MarketType = StrategySettings1.MarketType,
                    StockCode = StrategySettings1.StkCode
                },
                new
                {
                    MarketType = StrategySettings2.MarketType,
                    StockCode = StrategySettings2.StkCode
                },
                new
                {
                    MarketType = OrderSettings1.MarketType,
                    StockCode = OrderSettings1.StkCode
                },
                new
                {
                    MarketType = OrderSettings2.MarketType,
                    StockCode = OrderSettings2.StkCode
                },
            }
            .Distinct()
            .Select(x => new Quote
            {
                MarketType = x.MarketType,
                StockCode = x.StockCode
            })
            .ToList();
        }

        /// <summary>
        /// Checks the strategy contents.
        /// </summary>
        /// <param name="stkDic">The STK dic.</param>
        /// <returns>System.String.</returns>
        public string CheckStrategyContents(Dictionary<string, double> stkDic)
        {
            // Returns the first non-blank message, or null. GetErr is lazy, so later checks run
            // only while earlier ones return blank.
            return GetErr().FirstOrDefault(x => !x.IsNullOrWhiteSpace());

            IEnumerable<string> GetErr()
            {
                yield return EffTime.CheckDate(ExpTime);
                // Two StrategyOrder1 modes are refused for OCO; every other mode passes this
                // check.
                yield return Order is StrategyOrder1.等待成交就停 or StrategyOrder1.等待成交停損
                    ? "此單別下單方式僅可使用成交就停、觸發就停，請檢查條件參數"
                    : string.Empty;

                yield return StrategySettings1.CheckStrategySettings(stkDic);
                yield return StrategySettings2.CheckStrategySettings(stkDic);
                // Both triggers must name the same stock. This runs after each trigger's own
                // settings check.
                yield return StrategySettings1.StkCode != StrategySettings2.StkCode ? "條件2商品須與條件1一致，請檢查條件參數" : string.Empty;

                // Each order is checked against its own StkCode. STOStrategy differs: its order is
                // checked against the trigger stock.
                yield return OrderSettings1.CheckOrderSettings(stkDic, OrderSettings1.StkCode);
                yield return OrderSettings2.CheckOrderSettings(stkDic, OrderSettings2.StkCode);
            }
        }
    }
}
