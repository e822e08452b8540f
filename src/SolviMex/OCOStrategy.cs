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
            var orderSettings1 = OrderSettings1;
            var settings1 = StrategySettings1;
            var orderSettings2 = OrderSettings2;
            var settings2 = StrategySettings2;

            var (_, txnType1) = orderSettings1.OrderType.ToEwgwType();
            var (side2, txnType2) = orderSettings2.OrderType.ToEwgwType();

            var eti1 = orderSettings1.TimeInforce.ToEwgwTif();
            var eti2 = orderSettings2.TimeInforce.ToEwgwTif();

            var execInst = Order.ToEwgwExecInst();

            var (_, _, _,
                 _, _) = settings1.ToTrigConfig();
            var (_, _, _,
                 _, _) = settings2.ToTrigConfig();

            var (orderPriceType1, orderValue1, pxTicks1) = orderSettings1.GetPriceConfig();
            var (orderPriceType2, orderValue2, pxTicks2) = orderSettings2.GetPriceConfig();

            var setRQ = sampleRQ.Clone();

            // 共用欄位
            setRQ.FillCommonFields(settings1, orderSettings1, EWGW.eStrategy.OCO, "smart-56");

            setRQ.OCO = new StrategyRQ.Types.Cond_OCO()
            {
                EffTime = EffTime.ToString("yyyyMMdd HHmmss"),
                ExpTime = ExpTime.ToString("yyyyMMdd") + " 235959",
                ExecInst = execInst,

                SGOrdStkNo = orderSettings1.StkCode,
                SGOrdQty = orderSettings1.OrderQty * 1000,
                SGOrdPxType = orderPriceType1,
                SGOrdPx = orderValue1,
                SGOrdPxTicks = pxTicks1,
                SGOrdTxnType = txnType1,

                SLBS = side2,
                SLOrdStkNo = orderSettings2.StkCode,
                SLOrdQty = orderSettings2.OrderQty * 1000,
                SLOrdPxType = orderPriceType2,
                SLOrdPx = orderValue2,
                SLOrdPxTicks = pxTicks2,
                SLOrdTxnType = txnType2,
                SLTIF = eti2
            };

            setRQ.OCO.SGOCOSetPrice = null;
            setRQ.OCO.SGOCOSetQty = null;

            setRQ.OCO.ApplyCondition(settings1, isSGO: true);
            setRQ.OCO.ApplyCondition(settings2, isSGO: false);

            return setRQ;
        }

        /// <summary>
        /// Ins the plain text.
        /// </summary>
        /// <returns>System.String.</returns>
        public string ToPlainText()
        {
            var settings1 = StrategySettings1;
            var settings2 = StrategySettings2;
            var account = Account;
            var strategyType = StrategyType;
            var effTime = EffTime;
            var expTime = ExpTime;
            var order = Order;
            var orderSettings = OrderSettings1;
            var orderSettings2 = OrderSettings2;
            var outputStrategyType = EnumEx.GetDescriptionName(strategyType);

            return $"日期:{DateTime.Now.ToString("yyyy/MM/dd")},帳號{account.AccountText()},策略種類:{outputStrategyType},起日:{effTime.ToString("yyyy/MM/dd")}," +
                $"迄日:{expTime.ToString("yyyy/MM/dd")},下單方式:{order},條件:一,觸發商品:{settings1.StkCode},條件種類:{settings1.FormatConditionText()},下單商品:{orderSettings.StkCode},買賣種類:{EnumEx.GetDescriptionName(orderSettings.OrderType)}," +
                $"下單種類:{orderSettings.TimeInforce.TimeInforceText()},價格類別:{orderSettings.PriceType},價格:{orderSettings.FormatPriceText()},單位:{orderSettings.OrderQty}({orderSettings.OrderQty * 1000}股)," +
                $"條件:二,觸發商品:{settings2.StkCode},條件種類:{settings2.FormatConditionText()},下單商品:{orderSettings2.StkCode},買賣種類:{EnumEx.GetDescriptionName(orderSettings2.OrderType)},下單種類:{orderSettings2.TimeInforce.TimeInforceText()}," +
                $"價格類別:{orderSettings2.PriceType},價格:{orderSettings2.FormatPriceText()},單位:{orderSettings2.OrderQty}({orderSettings2.OrderQty * 1000}股)";
        }

        /// <summary>
        /// Gets the settings stock.
        /// </summary>
        /// <returns>System.Collections.Generic.List&lt;Quote&gt;.</returns>
        public List<Quote> GetSettingsStock()
        {
            var allStkCode = new[]
            {
                new
                {
                    M = StrategySettings1.MarketType,
                    C = StrategySettings1.StkCode
                },
                new
                {
                    M = StrategySettings2.MarketType,
                    C = StrategySettings2.StkCode
                },
                new
                {
                    M = OrderSettings1.MarketType,
                    C = OrderSettings1.StkCode
                },
                new
                {
                    M = OrderSettings2.MarketType,
                    C = OrderSettings2.StkCode
                },
            }
            .Distinct()
            .Select(x => new Quote
            {
                MarketType = x.M,
                StockCode = x.C
            })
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
            var SS1 = s.StrategySettings1;
            var OS1 = s.OrderSettings1;

            var SS2 = s.StrategySettings2;
            var OS2 = s.OrderSettings2;

            return GetErr().FirstOrDefault(x => !x.IsNullOrWhiteSpace());

            IEnumerable<string> GetErr()
            {
                yield return s.EffTime.CheckDate(s.ExpTime);
                yield return s.Order is StrategyOrder1.等待成交就停 or StrategyOrder1.等待成交停損
                    ? "此單別下單方式僅可使用成交就停、觸發就停，請檢查條件參數"
                    : string.Empty;

                yield return SS1.CheckStrategySettings(stkDic);
                yield return SS2.CheckStrategySettings(stkDic);
                yield return SS1.StkCode != SS2.StkCode ? "條件2商品須與條件1一致，請檢查條件參數" : string.Empty;

                yield return OS1.CheckOrderSettings(stkDic, OS1.StkCode);
                yield return OS2.CheckOrderSettings(stkDic, OS2.StkCode);
            }
        }
    }
}
