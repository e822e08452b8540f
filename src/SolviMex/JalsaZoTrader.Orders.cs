/*
 * Validates and submits batches of orders for an account: algorithmic strategy orders (add or
 * delete), futures split orders, futures combination orders, futures single orders and stock
 * orders. Each family has a Sync method that does the real work. It first calls
 * CheckOverRQRPOrderLimit with the batch size and returns that response if the limit check trips.
 * Otherwise it hands CheckWithResponse a service name, a function code, a sender delegate that
 * calls grpcClient, and a packer delegate that builds the byte payload and optional plain text.
 * Async variants run the Sync method via Task.Run, and bool variants reduce the response to
 * Success, with null read as false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Security;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BusinessLogicLayer;
using Nexus.TCBus.NXAlgoCO;
using Nexus.TCBus.NXTradeTW;

namespace SolviMex
{
    /// <summary>
    /// StockHok 下單API 非同步
    /// </summary>
    public partial class JalsaZoTrader : IModule
    {
        #region 策略單

        /// <summary>
        /// 送出策略單(大單拆小單)
        /// </summary>
        /// <param name="Account">證券帳號</param>
        /// <param name="lstStrategy">策略單集合</param>
        /// <param name="lng">行情顯示語系</param>
        /// <returns>回傳策略下單結果</returns>


        public OnResponse<OrderStrategyResult> AddDelAlgoCOOdrStrategySync<TStrategy>(string Account, PlainModeType modeType, IEnumerable<TStrategy> lstStrategy, enumLangType lng = enumLangType.NORMAL) where TStrategy : IStrategy
        {
            // Any mode other than Add is treated as delete. Both the function name and the
            // function code (100002 versus 100005) follow that choice.
            string funcName = modeType == PlainModeType.Add ? "SendAlgoCOOdrStrategy" : "DeleteAlgoCOOdrStrategy";
            uint funcCode = (modeType == PlainModeType.Add ? (uint)100002 : (uint)100005);
            try
            {
                // The limit check counts strategies by enumerating lstStrategy. The same sequence
                // is enumerated again by the packer and the pre-check, so a lazily built sequence
                // is re-run each time.
                if (this.CheckOverRQRPOrderLimit(Account, funcCode, funcName, lstStrategy.Count(), out var ret))
                {
                    // A tripped limit check produces a ready-made response, which is retyped to
                    // this result type and returned without contacting the service.
                    return ret.As<OrderStrategyResult>();

                }
                // Arguments, in order: account, service name, function code, language, sender,
                // packer, function name, and an account pre-check. The pre-check yields null when
                // none of its checks fail and an error response otherwise.
                return this.CheckWithResponse<OrderStrategyResult>(Account, "NX_AlgoCOSVCClient", funcCode, lng, new Func<AcnoDetail, string, string, OrderStrategyResult>((detail, signatureResult, strPlainText) =>
                {
                    // Unlike the futures split and combination senders, this sender passes
                    // strPlainText to the service as well as signatureResult.
                    var retObj = grpcClient.SendAlgoCOOdrStrategy(detail, modeType, (IEnumerable<IStrategy>)lstStrategy, strPlainText, signatureResult);
                    // A null service reply becomes a null result rather than an empty
                    // OrderStrategyResult.
                    if (retObj is not null)
                    {
                        return new OrderStrategyResult(retObj);
                    }
                    return null;
                }), new Func<(byte[], string)>(() =>
                {
                    byte[] bytPack = null;
                    StringBuilder sbCombinedStrategyStr = new StringBuilder();

                    // Each strategy renders its own plain text. These are joined with
                    // Environment.NewLine, so strategies "A" and "B" give "A", a newline, then
                    // "B", with no trailing newline.
                    IEnumerable<string> strategyPlainTexts = lstStrategy.Select(s => s.ToPlainText());

                    sbCombinedStrategyStr.AppendJoin(Environment.NewLine, strategyPlainTexts);
                    Encoding big5Encoding = Encoding.GetEncoding("BIG5");
                    bytPack = big5Encoding.GetBytes(sbCombinedStrategyStr.ToString());
                    // The plain text returned is the BIG5 decoding of the packed bytes rather than
                    // the original string. The two therefore match byte for byte, and any
                    // character BIG5 cannot hold appears in its substituted form.
                    return (bytPack, big5Encoding.GetString(bytPack));
                }), funcName, new Func<Acno, OnResponse<OrderStrategyResult>>(acno =>
                {
                    // With a null account object every permission and content check is skipped and
                    // the pre-check returns null.
                    if (acno is not null)
                    {
                        // Picks the first strategy type the account lacks permission for. If every
                        // type is permitted, the fallback is the first strategy's type, which then
                        // passes the test below. For types [A, B] and permissions {A}, B is chosen
                        // and rejected; with {A, B}, A is chosen and passes. The fallback argument
                        // is evaluated eagerly, so an empty sequence throws in First.
                        var permissionType = lstStrategy.Select(s => s.StrategyType).FirstOrDefault(t => !acno.AcnoDetail.StrategyPermissions.Contains(t), lstStrategy.First().StrategyType);


                        if (acno.AcnoDetail.StrategyPermissions.Contains(permissionType) == false)
                        {
                            // The log entry and the error response both name the missing
                            // permission through its enum description.
                            LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg:{1} ", funcName ?? "", $"無{EnumEx.GetDescriptionName(permissionType)}權限"), string.Empty, nameof(AddDelAlgoCOOdrStrategySync));
                            return CallErrorOnResponse(1, funcCode, "", 0, $"{funcName} 執行異常，無{EnumEx.GetDescriptionName(permissionType)}權限").As<OrderStrategyResult>();
                        }
                        //風控檢查(權限、範圍)，通過後才發送策略委託。
                        if (modeType == PlainModeType.Add)
                        {
                            //集合競價股票檢查
                            var quotes = lstStrategy.SelectMany(s => s.GetSettingsStock()).DistinctBy(s => (s.StockCode, s.MarketType)).ToList();
                            // Quotes are gathered from every strategy's settings stocks and
                            // deduplicated on the (StockCode, MarketType) pair, so one stock is
                            // requested once per market.
                            var ret = Trader.GetWatchListAllSync(Account, quotes, enumLangType.NORMAL, true);
                            // Maps stock code to opening reference price. The map is null if the
                            // reply, its value or its watch list is null. ToDictionary throws if
                            // the returned list repeats a StkCode.
                            var result = ret?.objValue?.QueryWatchList?.ToDictionary(q => q.StkCode, q => q.OpenRefPrice);

                            //組報價檢查字串
                            foreach (TStrategy strategy in lstStrategy)
                            {
                                // Each strategy validates itself against the price map, which may
                                // be null. The first non-empty message ends the loop, so
                                // strategies after the failing one are not examined.
                                string errorMsg = strategy.CheckStrategyContents(result);

                                if (!string.IsNullOrEmpty(errorMsg))
                                {
                                    LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg:{1} ", funcName ?? "", errorMsg), string.Empty, nameof(AddDelAlgoCOOdrStrategySync));
                                    return CallErrorOnResponse(1, funcCode, "", 0, $"{funcName} 執行異常，{errorMsg}").As<OrderStrategyResult>();
                                }

                            }
                        }

                    }
                    // Reached when the account is null or every check passed.
                    return null;
                }));
            }
            catch (Exception ex)
            {
                // Exceptions thrown on this path are logged under this method's name and returned
                // as an error response with code 1 and the function code chosen above.
                ex.LogException(functionName: nameof(AddDelAlgoCOOdrStrategySync));
                return CallErrorOnResponse(1, funcCode, "", 0, $"{funcName} 執行異常").As<OrderStrategyResult>();
            }
        }
        /// <summary>
        /// 送出策略單(大單拆小單)
        /// </summary>
        /// <param name="Account">證券帳號</param>
        /// <param name="lstStrategy">策略單集合</param>
        /// <param name="lng">行情顯示語系</param>
        /// <returns>true:成功,false:失敗</returns>
        public bool SendAlgoCOOdrStrategy<T>(string Account, List<T> lstStrategy, enumLangType lng = enumLangType.NORMAL) where T : IStrategy
        {
            // Returns false both when the response reports failure and when no response comes
            // back.
            return AddDelAlgoCOOdrStrategySync(Account, PlainModeType.Add, lstStrategy, lng)?.Success ?? false;
        }
        /// <summary>
        /// 刪除策略單
        /// </summary>
        /// <param name="Account">證券帳號</param>
        /// <param name="lstStrategy">要刪除的策略單集合</param>
        /// <param name="lng">行情顯示語系</param>
        public bool DeleteAlgoCOOdrStrategy(string Account, List<DeleteStrategy> lstStrategy, enumLangType lng = enumLangType.NORMAL)
        {
            // DeleteStrategy items go through the same path in Delete mode. Its pre-check runs the
            // permission check but not the content check.
            return AddDelAlgoCOOdrStrategySync(Account, PlainModeType.Delete, lstStrategy, lng)?.Success ?? false;
        }
        #endregion
        #region 期貨組合式委託類

        /// <summary>
        /// 期貨組合式委託(分帳功能)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstFutSprStore">期貨組合式委託集合</param>
        public Task<OnResponse<FutureApartResult>> SendFutureApartAsync(string LoginAcno, List<FutSprStore> lstFutSprStore, enumLangType lng = enumLangType.NORMAL)
        {
            // Runs the synchronous call on the thread pool. No cancellation token is taken, so the
            // call runs to completion once started.
            return Task.Run(() =>
            {
                return SendFutureApartSync(LoginAcno, lstFutSprStore, lng);
            });

        }
        /// <summary>
        /// 期貨組合式委託(分帳功能)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstFutSprStore">期貨組合式委託集合</param>
        public OnResponse<FutureApartResult> SendFutureApartSync(string LoginAcno, List<FutSprStore> lstFutSprStore, enumLangType lng = enumLangType.NORMAL)
        {
            try
            {
                // Function code 301002013 is used for the limit check, the service call and the
                // error response alike. The batch size counted here includes entries the packer
                // later skips as repeated SeqNos.
                if (this.CheckOverRQRPOrderLimit(LoginAcno, 301002013, nameof(SendFutureApart), lstFutSprStore.Count, out var ret))
                {
                    return ret.As<FutureApartResult>();
                }
                return this.CheckWithResponse<FutureApartResult>(LoginAcno, "NX_Trade_TW_SVCClient", 301002013, lng, new Func<AcnoDetail, string, string, FutureApartResult>((detail, signatureResult, strPlainText) =>
                 {
                     // The sender passes the original list and signatureResult to the service.
                     // strPlainText is not forwarded.
                     var retObj = grpcClient.SendFutureApart(detail, lstFutSprStore, signatureResult);
                     if (retObj is not null)
                     {
                         return new FutureApartResult(retObj);
                     }
                     return null;
                 }), new Func<(byte[], string)>(() =>
                 {
                     // The using declaration disposes the helper when the packer returns, after
                     // GetInputData has produced the bytes.
                     using var dataSource = new ObberaDataHelper(enumLangType.NORMAL);
                     // This struct instance is only used to size fixed-width fields with
                     // Marshal.SizeOf.
                     var ms = new OdrFutCombined.ChildStruct_In();
                     var FutSeqNos = new List<string>() { };
                     for (int i = 0; i < lstFutSprStore.Count; i++)
                     {
                         var sprStore = lstFutSprStore[i];
                         // Only the first entry for each SeqNo is packed. SeqNos "001", "002",
                         // "001" yield two records, and the third entry is dropped silently. The
                         // Contains check is linear, so the dedup cost grows quadratically with
                         // batch size.
                         if (!FutSeqNos.Contains(sprStore.SeqNo))
                         {
                             // Record layout, in order: a constant int 1, account at the struct's
                             // account-field width, trade date, SeqNo in 6 bytes, Trid in 21
                             // bytes, and quantity as a short.
                             dataSource.SetInt(1);
                             dataSource.SetTByte(sprStore.FutAccount, Marshal.SizeOf(ms.struStkAccountInfo));
                             dataSource.SetTObberaDate(sprStore.TradeDate.ushtYear, sprStore.TradeDate.bytMon, sprStore.TradeDate.bytDay);
                             dataSource.SetTByte(sprStore.SeqNo, 6);
                             dataSource.SetTByte(sprStore.Trid, 21);
                             dataSource.SetShort(sprStore.Qty);
                             FutSeqNos.Add(sprStore.SeqNo);
                         }
                     }
                     // No plain text is produced for this payload; the tuple carries null.
                     return (dataSource.GetInputData(), null);
                 }), nameof(SendFutureApart));
            }
            catch (Exception ex)
            {
                ex.LogException(functionName: nameof(SendFutureApartSync));
                return CallErrorOnResponse(1, 301002013, "", 0, "SendFutureApart 執行異常").As<FutureApartResult>();
            }
        }
        /// <summary>
        /// 期貨組合式委託(分帳功能)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstFutSprStore">期貨組合式委託集合</param>
        public bool SendFutureApart(string LoginAcno, List<FutSprStore> lstFutSprStore, enumLangType lng = enumLangType.NORMAL)
        {
            return SendFutureApartSync(LoginAcno, lstFutSprStore, lng)?.Success ?? false;
        }
        /// <summary>
        /// 期貨組合式單式委託最佳五檔(依資料佇列寫入方式)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstDepositOptimum">價折組合集合</param>
        /// <param name="lng">顯示語系</param>
        public Task<OnResponse<FutCombinedResult>> SendFutureCombinedAsync(string LoginAcno, List<DepositOptimum> lstDepositOptimum, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {
                return SendFutureCombinedSync(LoginAcno, lstDepositOptimum, lng);
            });
        }
        /// <summary>
        /// 期貨組合式單式委託最佳五檔(依資料佇列寫入方式)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstDepositOptimum">價折組合集合</param>
        /// <param name="lng">顯示語系</param>
        public OnResponse<FutCombinedResult> SendFutureCombinedSync(string LoginAcno, List<DepositOptimum> lstDepositOptimum, enumLangType lng = enumLangType.NORMAL)
        {
            try
            {
                // Function code 201041014 ties together the limit check, service call and error
                // response for combination orders.
                if (this.CheckOverRQRPOrderLimit(LoginAcno, 201041014, nameof(SendFutureCombined), lstDepositOptimum.Count, out var ret))
                {
                    return ret.As<FutCombinedResult>();
                }
                return this.CheckWithResponse<FutCombinedResult>(LoginAcno, "NX_Trade_TW_SVCClient", 201041014, lng, new Func<AcnoDetail, string, string, FutCombinedResult>((detail, signatureResult, strPlainText) =>
                {
                    // The service receives the order list itself plus signatureResult, not the
                    // packed bytes.
                    var retObj = grpcClient.SendFutureCombined(detail, lstDepositOptimum, signatureResult);
                    if (retObj is not null)
                    {
                        return new FutCombinedResult(retObj);
                    }
                    return null;
                }), new Func<(byte[], string)>(() =>
                {
                    using var dataSource = new ObberaDataHelper(enumLangType.NORMAL);
                    var ms = new OdrFutCombined.ChildStruct_In();
                    // Each DepositOptimum becomes one fixed record with six leg slots. Legs 1 and
                    // 2 come from the object, and legs 3 to 6 are padded with blanks and zeros.
                    for (int i = 0; i < lstDepositOptimum.Count; i++)
                    {
                        var depo = lstDepositOptimum[i];
                        // Like the split-order record, each record starts with a constant int 1
                        // followed by the account at the struct's field width.
                        dataSource.SetInt(1);
                        dataSource.SetTByte(depo.FutAccountInfo, Marshal.SizeOf(ms.struStkAccountInfo));
                        dataSource.SetTByte(depo.CommodityID1, Marshal.SizeOf(ms.abyCommodityID1));
                        dataSource.SetTByte(depo.CallPut1, Marshal.SizeOf(ms.abyCallPut1));
                        dataSource.SetInt(depo.SettlementMonth1);
                        // Strike is scaled by 1000 into an int. Convert.ToInt32 rounds to nearest
                        // with ties to even, so 17500.5 becomes 17500500. A scaled value beyond
                        // the int range throws OverflowException.
                        dataSource.SetInt(Convert.ToInt32(depo.StrikePrice1 * 1000));
                        dataSource.SetTByte(depo.BuySell1, Marshal.SizeOf(ms.abyBuySell1));
                        // Both legs carry the same Qty; the type has no separate per-leg quantity.
                        dataSource.SetShort(depo.Qty);

                        dataSource.SetTByte(depo.CommodityID2, Marshal.SizeOf(ms.abyCommodityID2));
                        dataSource.SetTByte(depo.CallPut2, Marshal.SizeOf(ms.abyCallPut2));
                        dataSource.SetInt(depo.SettlementMonth2);
                        dataSource.SetInt(Convert.ToInt32(depo.StrikePrice2 * 1000));
                        dataSource.SetTByte(depo.BuySell2, Marshal.SizeOf(ms.abyBuySell2));
                        dataSource.SetShort(depo.Qty);

                        // Unused legs keep the full byte layout. Each gets blank fixed-width text
                        // fields, two zero ints (month and strike) and a zero quantity, so every
                        // record has the same length.
                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyCommodityID3));
                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyCallPut3));
                        dataSource.SetInt(0);
                        dataSource.SetInt(0);
                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyBuySell3));
                        dataSource.SetShort(0);

                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyCommodityID4));
                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyCallPut4));
                        dataSource.SetInt(0);
                        dataSource.SetInt(0);
                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyBuySell4));
                        dataSource.SetShort(0);

                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyCommodityID5));
                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyCallPut5));
                        dataSource.SetInt(0);
                        dataSource.SetInt(0);
                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyBuySell5));
                        dataSource.SetShort(0);

                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyCommodityID6));
                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyCallPut6));
                        dataSource.SetInt(0);
                        dataSource.SetInt(0);
                        dataSource.SetTByte(string.Empty, Marshal.SizeOf(ms.abyBuySell6));
                        dataSource.SetShort(0);
                    }
                    // As with split orders, the payload has no plain-text counterpart.
                    return (dataSource.GetInputData(), null);
                }), nameof(SendFutureCombined));
            }
            catch (Exception ex)
            {
                ex.LogException(functionName: nameof(SendFutureCombinedSync));
                return CallErrorOnResponse(1, 201041014, "", 0, "SendFutureCombined 執行異常").As<FutCombinedResult>();
            }
        }
        /// <summary>
        /// 期貨組合式單式委託最佳五檔(依資料佇列寫入方式)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstDepositOptimum">價折組合集合</param>
        /// <param name="lng">顯示語系</param>
        public bool SendFutureCombined(string LoginAcno, List<DepositOptimum> lstDepositOptimum, enumLangType lng = enumLangType.NORMAL)
        {
            return SendFutureCombinedSync(LoginAcno, lstDepositOptimum, lng)?.Success ?? false;
        }
        #endregion
        #region 期貨單式

        /// <summary>
        /// 期貨多筆下單免簽章(依資料佇列寫入方式)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstFutureOrder">期貨下單物件集合</param>
        public Task<OnResponse<FutOrderResult>> SendFutureOrderAsync(string LoginAcno, List<FutureOrder> lstFutureOrder, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {
                return SendFutureOrderSync(LoginAcno, lstFutureOrder, lng);
            });
        }
        /// <summary>
        /// 期貨多筆下單免簽章(依資料佇列寫入方式)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstFutureOrder">期貨下單物件集合</param>
        public OnResponse<FutOrderResult> SendFutureOrderSync(string LoginAcno, List<FutureOrder> lstFutureOrder, enumLangType lng = enumLangType.NORMAL)
        {
            try
            {
                if (this.CheckOverRQRPOrderLimit(LoginAcno, 301002024, nameof(SendFutureOrder), lstFutureOrder.Count, out var ret))
                {
                    return ret.As<FutOrderResult>();
                }
                // Rejects any BasketNo containing a character outside ASCII letters and digits. An
                // empty BasketNo passes. A null one makes IsMatch throw, which the outer catch
                // turns into the generic error.
                Regex rgx = new Regex("[^a-zA-Z0-9]");
                for (int i = 0; i < lstFutureOrder.Count; i++)
                {
                    var item = lstFutureOrder[i];
                    if (rgx.IsMatch(item.BasketNo))
                    {

                        // The first offending order stops the whole batch before any packing or
                        // service call takes place.
                        LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg:{1} ", "SendFutureOrder", "BasketNo Error"), string.Empty, nameof(SendFutureOrderSync));
                        return CallErrorOnResponse(1, 301002024, "", 0, "SendFutureOrder 執行異常，BasketNo僅能輸入英數字請確認").As<FutOrderResult>();
                    }
                }
                return this.CheckWithResponse<FutOrderResult>(LoginAcno, "NX_Trade_TW_SVCClient", 301002024, lng, new Func<AcnoDetail, string, string, FutOrderResult>((detail, signatureResult, strPlainText) =>
                {
                    // This sender forwards strPlainText, the BIG5 text decoded from the packed
                    // bytes below.
                    var retObj = grpcClient.SendFutureOrder(detail, lstFutureOrder, strPlainText, signatureResult);
                    if (retObj is not null)
                    {
                        return new FutOrderResult(retObj);
                    }
                    return null;
                }), new Func<(byte[], string)>(() =>
                {
                    using var dataSource = new ObberaDataHelper(enumLangType.NORMAL);
                    var ms = new OdrFutOrder.ChildStruct_In();
                    for (int i = 0; i < lstFutureOrder.Count; i++)
                    {
                        var prod = lstFutureOrder[i];
                        // Field order here defines the byte layout, read against the struct's
                        // field widths. Reordering or skipping a call shifts every later field.
                        dataSource.SetInt(prod.Identify);
                        dataSource.SetTByte(prod.Account, Marshal.SizeOf(ms.struFutAccountInfo));
                        dataSource.SetShort(prod.FunctionCode);
                        dataSource.SetTByte(prod.CommodityID1, Marshal.SizeOf(ms.abyCommodityID1));
                        dataSource.SetTByte(prod.CallPut1, Marshal.SizeOf(ms.abyCallPut1));
                        dataSource.SetInt(prod.SettlementMonth1);
                        // Strike is scaled by 1000 and price by 10000, both into int. A price of
                        // 105.5 becomes 1055000, and a scaled price above the int range throws
                        // OverflowException.
                        dataSource.SetInt(Convert.ToInt32(prod.StrikePrice1 * 1000));
                        dataSource.SetInt(Convert.ToInt32(prod.Price * 10000));
                        dataSource.SetShort(prod.OrderQty1);
                        dataSource.SetTByte(prod.BuySell1, Marshal.SizeOf(ms.abyBuySell1));
                        dataSource.SetTByte(prod.CommodityID2, Marshal.SizeOf(ms.abyCommodityID2));
                        dataSource.SetTByte(prod.CallPut2, Marshal.SizeOf(ms.abyCallPut2));
                        dataSource.SetInt(prod.SettlementMonth2);
                        dataSource.SetInt(Convert.ToInt32(prod.StrikePrice2 * 1000));
                        dataSource.SetShort(prod.OrderQty2);
                        dataSource.SetTByte(prod.BuySell2, Marshal.SizeOf(ms.abyBuySell2));
                        dataSource.SetTByte(prod.OpenOffsetKind, Marshal.SizeOf(ms.abyOpenOffsetKind));
                        dataSource.SetTByte(prod.DayTradeID, Marshal.SizeOf(ms.abyDayTradeID));
                        dataSource.SetTByte(prod.OrderType, Marshal.SizeOf(ms.abyOrderType));
                        dataSource.SetTByte(prod.OrderCond, Marshal.SizeOf(ms.abyOrderCond));
                        // A zero short is written between the order condition and the order
                        // number.
                        dataSource.SetShort(0);
                        dataSource.SetTByte(prod.OrderNo, Marshal.SizeOf(ms.abyOrderNo));
                        // TradeDate is split on '/' into year (UInt16), month (byte) and day
                        // (byte). Fewer than three parts throws IndexOutOfRangeException, and a
                        // non-numeric part throws FormatException.
                        dataSource.SetTObberaDate(Convert.ToUInt16(prod.TradeDate.Split('/')[0]), Convert.ToByte(prod.TradeDate.Split('/')[1]), Convert.ToByte(prod.TradeDate.Split('/')[2]));
                        dataSource.SetTByte(prod.BasketNo, Marshal.SizeOf(ms.abyBasketNo));
                        // Every record carries the same API channel constant rather than a
                        // per-order value.
                        dataSource.SetTByte(ObberaConst.API_CHANNEL, Marshal.SizeOf(ms.abyChannel));
                        dataSource.SetTByte(prod.Session, Marshal.SizeOf(ms.abySession));
                    }
                    byte[] bytPack = dataSource.GetInputData();

                    // The plain text is a BIG5 decoding of the binary record bytes themselves, not
                    // a readable summary.
                    return (bytPack, Encoding.GetEncoding("BIG5").GetString(bytPack));
                }), nameof(SendFutureOrder));
            }
            catch (Exception ex)
            {
                ex.LogException(functionName: nameof(SendFutureOrderSync));
                return CallErrorOnResponse(1, 301002024, "", 0, "SendFutureOrder 執行異常").As<FutOrderResult>();
            }
        }
        /// <summary>
        /// 期貨多筆下單免簽章(依資料佇列寫入方式)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstFutureOrder">期貨下單物件集合</param>
        public bool SendFutureOrder(string LoginAcno, List<FutureOrder> lstFutureOrder, enumLangType lng = enumLangType.NORMAL)
        {
            return SendFutureOrderSync(LoginAcno, lstFutureOrder, lng)?.Success ?? false;
        }
        #endregion
        #region 證券單式委託類

        /// <summary>
        /// 證券多筆下單免簽章(依資料佇列寫入方式)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstStockOrder">股票下單物件集合</param>
        public Task<OnResponse<StkOrderResult>> SendStockOrderAsync(string LoginAcno, List<StockOrder> lstStockOrder, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() =>
            {
                return SendStockOrderSync(LoginAcno, lstStockOrder, lng);
            });
        }
        /// <summary>
        /// 證券多筆下單免簽章(依資料佇列寫入方式)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstStockOrder">股票下單物件集合</param>
        public OnResponse<StkOrderResult> SendStockOrderSync(string LoginAcno, List<StockOrder> lstStockOrder, enumLangType lng = enumLangType.NORMAL)
        {
            try
            {
                if (this.CheckOverRQRPOrderLimit(LoginAcno, 301001031, nameof(SendStockOrder), lstStockOrder.Count, out var ret))
                {
                    return ret.As<StkOrderResult>();
                }
                // Same basket-number rule as futures orders: letters and digits only, checked
                // across the whole batch before anything is packed.
                Regex rgx = new Regex("[^a-zA-Z0-9]");
                for (int i = 0; i < lstStockOrder.Count; i++)
                {
                    var item = lstStockOrder[i];
                    if (rgx.IsMatch(item.BasketNo))
                    {
                        LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg:{1} ", "SendStockOrder", "BasketNo Error"), string.Empty, nameof(SendStockOrderSync));
                        return CallErrorOnResponse(1, 301001031, "", 0, "SendStockOrder 執行異常，BasketNo僅能輸入英數字請確認").As<StkOrderResult>();
                    }
                }
                return this.CheckWithResponse<StkOrderResult>(LoginAcno, "NX_Trade_TW_SVCClient", 301001031, lng, new Func<AcnoDetail, string, string, StkOrderResult>((detail, signatureResult, strPlainText) =>
                {
                    var retObj = grpcClient.SendStockOrder(detail, lstStockOrder, strPlainText, signatureResult);
                    if (retObj is not null)
                    {
                        return new StkOrderResult(retObj);
                    }
                    return null;
                }), new Func<(byte[], string)>(() =>
                {
                    byte[] bytPack = null;
                    // Only strTime_in_force is initialised here. Every switch branch below assigns
                    // the other labels before they are used in the summary line.
                    string strAPCode, strTradeKind, strOrderType, strPriceFlag, strBuySell, strTime_in_force = string.Empty;
                    // Created without using and disposed in the finally block, so the helper is
                    // released even when packing throws.
                    ObberaDataHelper dataSource = new ObberaDataHelper(enumLangType.NORMAL);
                    try
                    {
                        var ms = new OdrStkSOrder.ChildStruct_In();
                        StringBuilder msg = new StringBuilder();
                        // The readable summary starts with the local submission time to the
                        // millisecond, followed by one line per order.
                        msg.AppendLine($"委託時間:{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff}");
                        for (int i = 0; i < lstStockOrder.Count; i++)
                        {
                            var prod = lstStockOrder[i];
                            // Binary record per order, following the widths of
                            // OdrStkSOrder.ChildStruct_In.
                            dataSource.SetInt(prod.Identify);
                            dataSource.SetTByte(prod.Account, Marshal.SizeOf(ms.struStkAccountInfo));
                            dataSource.SetShort(prod.APCode);
                            dataSource.SetShort(prod.TradeKind);
                            dataSource.SetTByte(prod.OrderType, Marshal.SizeOf(ms.abyOrderType));
                            dataSource.SetTByte(prod.StkCode, Marshal.SizeOf(ms.abyStkCode));
                            dataSource.SetTByte(prod.PriceFlag, Marshal.SizeOf(ms.abyPriceFlag));
                            // Price is scaled by 10000 into a long, so 23.45 becomes 234500 with
                            // nearest rounding. Quantity is written as a long unscaled.
                            dataSource.SetLong(Convert.ToInt64(prod.Price * 10000));
                            dataSource.SetLong(prod.OrderQty);
                            dataSource.SetTByte(prod.BuySell, Marshal.SizeOf(ms.abyBuySell));
                            dataSource.SetShort(0);
                            dataSource.SetTByte(prod.OrderNo, Marshal.SizeOf(ms.abyOrderNo));
                            dataSource.SetTObberaDate(Convert.ToUInt16(prod.TradeDate.Split('/')[0]), Convert.ToByte(prod.TradeDate.Split('/')[1]), Convert.ToByte(prod.TradeDate.Split('/')[2]));
                            dataSource.SetTByte(prod.BasketNo, Marshal.SizeOf(ms.abyBasketNo));
                            dataSource.SetTByte(ObberaConst.API_CHANNEL, Marshal.SizeOf(ms.abyChannel));
                            dataSource.SetTByte(prod.Time_in_force, Marshal.SizeOf(ms.abyTime_in_force));
                            // The switches below only build readable labels for the summary. Codes
                            // they do not list fall back to the raw value, so an unknown code
                            // never fails the order.
                            switch (prod.APCode)
                            {
                                case 0: strAPCode = "現貨"; break;
                                case 2: strAPCode = "零股"; break;
                                case 4: strAPCode = "盤中零股"; break;
                                case 7: strAPCode = "盤後"; break;
                                default: strAPCode = prod.APCode.ToString(); break;
                            }
                            switch (prod.TradeKind)
                            {
                                case 0: strTradeKind = "委託"; break;
                                case 3: strTradeKind = "改量"; break;
                                case 4: strTradeKind = "取消"; break;
                                case 7: strTradeKind = "改價"; break;
                                default: strTradeKind = prod.TradeKind.ToString(); break;
                            }
                            switch (prod.OrderType.Trim())
                            {
                                case "0": strOrderType = "現股"; break;
                                case "3": strOrderType = "融資"; break;
                                case "4": strOrderType = "融券"; break;
                                case "5":
                                case "6": strOrderType = "借券(賣出)"; break;
                                case "9": strOrderType = "現股當沖"; break;
                                default: strOrderType = prod.OrderType.ToString(); break;
                            }
                            switch (prod.PriceFlag.Trim().ToUpper())
                            {
                                case "H": strPriceFlag = "漲停價"; break;
                                case "L": strPriceFlag = "跌停價"; break;
                                case "-": strPriceFlag = "平盤價"; break;
                                case "M": strPriceFlag = "市價單"; break;
                                // A flag that is empty after trimming labels the order with its
                                // numeric price, then sets the caller's PriceFlag to a single
                                // space. The binary field was already packed above, so this
                                // record's payload still holds the original value.
                                case "":
                                    try
                                    {
                                        strPriceFlag = prod.Price.ToString();
                                        prod.PriceFlag = " ";
                                    }
                                    catch (Exception) { strPriceFlag = prod.Price.ToString(); }
                                    break;
                                // Any other flag is shown with both the flag and the price.
                                default: strPriceFlag = string.Format("價格種類:{0},委託價格:{1}", prod.PriceFlag, prod.Price); break;
                            }
                            switch (prod.BuySell.Trim())
                            {
                                case "B": strBuySell = "買"; break;
                                case "S": strBuySell = "賣"; break;
                                default: strBuySell = prod.BuySell; break;
                            }
                            switch (prod.Time_in_force.Trim())
                            {
                                case "0": strTime_in_force = "ROD"; break;
                                case "3": strTime_in_force = "IOC"; break;
                                case "4": strTime_in_force = "FOK"; break;
                                default: strTime_in_force = prod.Time_in_force; break;
                            }
                            // Labels are joined into one summary line per order, with buy/sell and
                            // time-in-force written back to back.
                            msg.AppendLine($"帳號:{prod.Account},交易型態:{strAPCode},交易性質:{strTradeKind},交易種類:{strOrderType},商品代號:{prod.StkCode},委託價格:{strPriceFlag},委託單位:{prod.OrderQty},買賣別:{strBuySell}{strTime_in_force},委託書編號:{prod.OrderNo},交易日期:{prod.TradeDate}");
                        }
                        Encoding big5Encoding = Encoding.GetEncoding("BIG5");
                        bytPack = big5Encoding.GetBytes(msg.ToString());
                        // After all binary records, the BIG5 summary is appended as a uint byte
                        // length followed by the bytes. Three orders give three records, then the
                        // length, then the timestamp line plus three order lines.
                        dataSource.SetUInt((uint)bytPack.Length);
                        dataSource.SetByteArray(bytPack);
                        bytPack = dataSource.GetInputData();

                        // The returned plain text is the BIG5 decoding of the whole pack, binary
                        // records included, not just the summary.
                        return (bytPack, big5Encoding.GetString(bytPack));
                    }
                    finally
                    {
                        if (dataSource is not null)
                        {
                            // Runs on success and on failure alike; an exception still propagates
                            // to the outer catch after disposal.
                            dataSource.Dispose();
                        }
                    }
                }), nameof(SendStockOrder));
            }
            catch (Exception ex)
            {
                ex.LogException(functionName: nameof(SendStockOrderSync));
                return CallErrorOnResponse(1, 301001031, "", 0, "SendStockOrder 執行異常").As<StkOrderResult>();
            }
        }
        /// <summary>
        /// 證券多筆下單免簽章(依資料佇列寫入方式)
        /// </summary>
        /// <param name="LoginAcno">主帳號</param>
        /// <param name="lstStockOrder">股票下單物件集合</param>
        public bool SendStockOrder(string LoginAcno, List<StockOrder> lstStockOrder, enumLangType lng = enumLangType.NORMAL)
        {
            // Collapses the response to a bool, treating a missing response as failure.
            return SendStockOrderSync(LoginAcno, lstStockOrder, lng)?.Success ?? false;
        }
        #endregion
    }
}
