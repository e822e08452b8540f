/*
 * Tests the content checks of the three strategy kinds. Each case starts from a valid strategy,
 * changes one field and expects either null or one exact message back. The reference prices are
 * 100 for 2330 and 50 for 2317, so every price limit in the cases can be worked out from those two
 * numbers. The start day comes from the registered GrpcClient's work-day list.
 */
using BusinessLogicLayer;

namespace SolviMex.Tests
{
    /// <summary>
    /// 條件單內容檢查的規則 (起迄日範圍、價格對參考價、tick 範圍、時間效期、百分比範圍)，經由策略類別的 CheckStrategyContents
    /// </summary>
    public class StrategyRuleTests
    {
        [Fact]
        public void CheckStrategyContents_AppliesTheContentRules()
        {
            // The start day below is read from this registered instance's WorkDayList.
            ModuleHandle<GrpcClient>.RegisterModule(() => new GrpcClient(), RegisterMode.NullRegister);
            var workDays = ModuleHandle<GrpcClient>.Instance.WorkDayList;
            // With fewer than two work days, the list is replaced by today and tomorrow so that
            // index 1 below always exists.
            if (workDays.Count < 2) { workDays.Clear(); workDays.Add(DateTime.Today); workDays.Add(DateTime.Today.AddDays(1)); }
            // Before 13:30 the first work day is the start, otherwise the next one. At 14:00, for
            // example, start is workDays[1].
            var start = DateTime.Now.TimeOfDay < new TimeSpan(13, 30, 0) ? workDays[0] : workDays[1];
            var refPrices = new Dictionary<string, double> { ["2330"] = 100, ["2317"] = 50 };

            // Builds a fresh strategy that passes every rule against refPrices, then applies one
            // change to it. Because each case gets its own object, one case's change cannot carry
            // into the next.
            STOStrategy Sto(Action<STOStrategy> change)
            {
                var s = new STOStrategy
                {
                    Account = "S1234567890A", EffTime = start, ExpTime = start.AddDays(89), Order = StrategyOrder1.成交就停,
                    StrategySettings = new StrategySettings { MarketType = enumMarketType.TWSE, StkCode = "2330", Condition = StrategyCondition1.成交價, Direction = 1, Value = 110 },
                    OrderSettings = new OrderSettings1<OrderType1, OrderPriceType1> { OrderType = OrderType1.現股賣出, PriceType = OrderPriceType1.限價, OrderValue = 119.99, OrderQty = 1 },
                };
                change(s);
                return s;
            }
            // The valid baseline: expiry is 89 days after start, the condition value 110 lies
            // within 70–170 (0.7 to 1.7 times 100), and the limit price 119.99 also lies inside
            // that range.
            Assert.Null(Sto(s => { }).CheckStrategyContents(refPrices));
            // Moving expiry one day further, to day 90, is refused, so the allowed span ends
            // between 89 and 90 days.
            Assert.Equal("策略終止日超過範圍，請檢查條件參數", Sto(s => s.ExpTime = start.AddDays(90)).CheckStrategyContents(refPrices));
            Assert.Equal("策略起始日超過範圍，請檢查條件參數", Sto(s => s.EffTime = start.AddDays(-1)).CheckStrategyContents(refPrices));
            // 69.9 is below 0.7 × 100 = 70.
            Assert.Equal("成交價超過開盤參考價0.7~1.7倍，請檢查條件參數", Sto(s => s.StrategySettings.Value = 69.9).CheckStrategyContents(refPrices));
            // 170.01 is above 1.7 × 100 = 170.
            Assert.Equal("限價超過開盤參考價0.7~1.7倍，請檢查條件參數", Sto(s => s.OrderSettings.OrderValue = 170.01).CheckStrategyContents(refPrices));
            // When the price type is 成交價, OrderValue is read as a tick offset, and -9 is outside
            // ±8.
            Assert.Equal("成交價+-tick值超出範圍+-8tick，請檢查條件參數", Sto(s => { s.OrderSettings.PriceType = OrderPriceType1.成交價; s.OrderSettings.OrderValue = -9; }).CheckStrategyContents(refPrices));
            Assert.Equal("委託時間效期設定有誤，請檢查條件參數", Sto(s => s.OrderSettings.TimeInforce = 1).CheckStrategyContents(refPrices));
            // A percentage condition accepts 0.01 to 10, so 10.01 is refused.
            Assert.Equal("當日跌幅超過範圍0.01~10%，請檢查條件參數", Sto(s => { s.StrategySettings.Condition = StrategyCondition1.當日跌幅; s.StrategySettings.Direction = 1; s.StrategySettings.Value = 10.01; }).CheckStrategyContents(refPrices));
            // Direction 2 is allowed only with the 成交價 condition, so pairing it with 總量 is
            // refused.
            Assert.Equal("條件方向“小於等於”僅用於條件-成交價，請檢查條件參數", Sto(s => { s.StrategySettings.Condition = StrategyCondition1.總量; s.StrategySettings.Direction = 2; }).CheckStrategyContents(refPrices));

            // This strategy is on 2317, whose reference is 50. Pullback_Uint 1 reads the value as
            // a percentage, so 100.1 is over the 100 limit.
            var mlp = new MLPStrategy
            {
                Account = "S1234567890A", EffTime = start, ExpTime = start, Order = StrategyOrder1.成交就停,
                StrategySettings = new MLPStrategySettings { MarketType = enumMarketType.TWSE, StkCode = "2317", Price = 50, Pullback_Uint = 1, Pullback_Value = 100.1 },
                OrderSettings = new OrderSettings1<OrderType1, OrderPriceType2> { OrderType = OrderType1.現股賣出, PriceType = OrderPriceType2.成交價, OrderValue = 1, OrderQty = 1 },
            };
            Assert.Equal("百分比設定超過範圍0.1~100%，請檢查條件參數", mlp.CheckStrategyContents(refPrices));
            // Unit 2 reads the value in currency, capped at the reference price: 50.01 is over 50.
            mlp.StrategySettings.Pullback_Uint = 2; mlp.StrategySettings.Pullback_Value = 50.01;
            Assert.Equal("元設定超過範圍0.01~開盤參考價，請檢查條件參數", mlp.CheckStrategyContents(refPrices));

            // OCO: 第二筆委託的限價依第二筆委託自己的商品參考價檢查
            var oco = new OCOStrategy
            {
                Account = "S1234567890A", EffTime = start, ExpTime = start, Order = StrategyOrder1.觸發就停,
                StrategySettings1 = new StrategySettings { MarketType = enumMarketType.TWSE, StkCode = "2330", Condition = StrategyCondition1.成交價, Direction = 1, Value = 110 },
                StrategySettings2 = new StrategySettings { MarketType = enumMarketType.TWSE, StkCode = "2330", Condition = StrategyCondition1.成交價, Direction = 2, Value = 90 },
                OrderSettings1 = new OrderSettings2<OrderType2, OrderPriceType1> { MarketType = enumMarketType.TWSE, StkCode = "2330", OrderType = OrderType2.現股賣出, PriceType = OrderPriceType1.限價, OrderValue = 111, OrderQty = 1 },
                OrderSettings2 = new OrderSettings2<OrderType2, OrderPriceType1> { MarketType = enumMarketType.TWSE, StkCode = "2317", OrderType = OrderType2.現股賣出, PriceType = OrderPriceType1.限價, OrderValue = 60, OrderQty = 1 },
            };
            // The second order, on 2317, is at 60, which lies within 35–85 (0.7 to 1.7 times 50).
            Assert.Null(oco.CheckStrategyContents(refPrices));
            // 86 is above 1.7 × 50 = 85 but would pass against 2330's range of 70–170, so the
            // failure below shows which reference was used.
            oco.OrderSettings2.OrderValue = 86;
            Assert.Equal("限價超過開盤參考價0.7~1.7倍，請檢查條件參數", oco.CheckStrategyContents(refPrices));
        }
    }
}
