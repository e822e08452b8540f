/*
 * Holds the public JalsaZoTrader entry points for login and logout, quote subscriptions and
 * portfolio queries. Login passes several checks, then, under objHandleControl, calls
 * grpcClient.Login and builds Acno and AcnoDetail from the reply for LoginCore. LogOut empties
 * dicAcno, clears the blocks and the login list, sends combined remove messages for all accounts,
 * disposes each Acno and closes. Each subscribe and unsubscribe method is one RqSb call. Each
 * portfolio query comes in three forms: Async runs Sync on the thread pool, Sync validates and
 * calls CheckWithResponse with a lambda around the GrpcClient call, and the bool form returns
 * Success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BusinessLogicLayer;
using Microsoft.Extensions.Logging;
using Nexus.TCBus.NXLogin;
using System.Globalization;
using JalsaZo.Extension;

namespace SolviMex
{
    public partial class JalsaZoTrader : IModule
    {
        #region 對外公開方法

        #region [log in/out]
        public bool Login(string Pfxpath, string PfxPass, String Account, String Pass)
        {
            String ShowMessage = "";
            bool success = false;
            try
            {
                // When the service is marked disconnected, Login returns false at once, without a
                // callback or log entry.
                if (IsGsDisconnected)
                {
                    return false;
                }


                // The login channel must be ready. If it is not, the caller gets error code 3 and
                // no login is attempted.
                if (grpcClient.CheckGrpcClient("NX_LoginSVCClient") == false)
                {
                    Extension.Log(LogLevel.Information, $"NX_LoginSVCClient CheckGrpcClient Fail", "Login");
                    CallOnResponse((int)enumErrorType.Error, 3, "", 0, "連線異常");
                    return false;
                }

                // An account already in dicAcno is rejected with code 100000 before any server
                // call or rate counting.
                if (dicAcno.Execute((x) => x.ContainsKey(Account)))
                {
                    ShowMessage = $"Login 執行異常，{Account} 此帳號己登入過，不再執行登入作業";
                    CallOnResponse((int)enumErrorType.APIError, 100000, "", 0, ShowMessage);
                    LogHandle.WriteTxtLog(enumLogType.System, $"[DibRqSb] Msg:{ShowMessage}");
                    return false;
                }

                // The login is passed to FunctionCounter before the limit is checked, so an
                // attempt that is then rejected for the limit has still been counted.
                APIHandle.FunctionCounter(null, "Login");
                if (APIHandle.FunctionOverLimit("Login", out int limit))
                {
                    ShowMessage = APIHandle.ShowLimitMessage(enumQueryErrorType.OverRQRPLoginLimit, "Login", limit);
                    CallOnResponse((int)enumErrorType.APIError, 13, "", 0, ShowMessage);
                    LogHandle.WriteTxtLog(enumLogType.System, $"[DibRqSb] Msg:{ShowMessage}");
                    return false;
                }

                // The lock means concurrent Login calls run the server login and LoginCore one at
                // a time.
                lock (objHandleControl)
                {
                    // ISSVCNameList is sent as one comma-joined string; for example, ["A","B"]
                    // becomes "A,B".
                    SgnAPILoginYoRP loginBlock = grpcClient.Login(Account, Pass, string.Join(',', ISSVCNameList));

                    if (loginBlock != null)
                    {
                        // Only RtnCode "0001" counts as success. Any other code skips building the
                        // account, still sends the LoginResult callback, and returns false.
                        if (loginBlock.RtnCode == "0001")
                        {
                            success = true;

                            Acno acnoInfo = new Acno();
                            acnoInfo.HeaderAccount = Account;
                            acnoInfo.HeaderPass = Pass;

                            // An account counts as a sub-account only when it contains "S" and is
                            // longer than 12 characters. A 13-character account with an S
                            // qualifies, but a 12-character one never does.
                            bool subAccount = (loginBlock.Account.Contains("S") && loginBlock.Account.Length > 12);

                            // byte.Parse throws when CertFlag is not a number from 0 to 255. That
                            // exception lands in the outer catch, which only logs it and returns
                            // false.
                            AcnoDetail detail = new AcnoDetail
                            {
                                Account = loginBlock.Account,
                                Pass = Pass,
                                IsSubAccount = subAccount,
                                ID = loginBlock.InvesotrID,
                                SalesmanNo = loginBlock.Seller.ToString(),
                                AttributeFlag = byte.Parse(loginBlock.CertFlag),
                                Token = loginBlock.Token,
                                TTL = loginBlock.TTL,
                                ECToken = loginBlock.ECToken,
                                SubAccount = subAccount ? loginBlock.Name : "",
                            };

                            // The server's permission entries are copied field by field into
                            // MarketRight objects stored on the Acno.
                            List<MarketRight> lstMarketRight = new List<MarketRight>();
                            loginBlock.PermissionInfoList.ToList().ForEach(p =>
                            {
                                lstMarketRight.Add(new MarketRight
                                {
                                    MarketNo = p.MarketNo,
                                    Item = p.Item,
                                    StkCode = p.StkCode,
                                    Right = p.Right,
                                });
                            });

                            acnoInfo.LstMarketRight = lstMarketRight;
                            acnoInfo.CertInfo = loginBlock.CertInfo;

                            // When LoginCore fails, Login returns false before the Login callback
                            // is sent.
                            if (!LoginCore(Pfxpath, PfxPass, Account, Pass, acnoInfo, detail, "Login"))
                            {
                                return false;
                            }
                        }

                        // This callback is sent for both a successful login and a non-"0001" code,
                        // so callers read RtnCode from the LoginResult.
                        CallOnResponse((int)enumErrorType.APIError, 100000, "Login", 0, new LoginResult(loginBlock));
                    }
                    else
                    {
                        ShowMessage = $"Login 執行異常，登入資料無法取得";
                        CallOnResponse((int)enumErrorType.APIError, 100000, "", 0, ShowMessage);
                        // A null reply gets a message callback and returns false, since success is
                        // still false.
                        LogHandle.WriteTxtLog(enumLogType.System, $"[LoginPfx] Msg:Login Failed");
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                // The exception path only logs the error, so the caller gets false with no
                // callback.
                LogHandle.WriteTxtLog(enumLogType.System, $"[LoginPfx] Error:{ex.Message}");
                return false;
            }
        }

        public bool LogOut()
        {
            try
            {
                // With no accounts, the whole summary block is skipped and Close runs directly.
                int AcnoCount = dicAcno.Execute(x => x.Count);
                string acno = "";
                if (AcnoCount > 0)
                {
                    using (ObberaDataHelper qry = new ObberaDataHelper())
                    using (ObberaDataHelper reg = new ObberaDataHelper())
                    {
                        qry.SetFunctionID(200, 10, 10, 26); //登出彙總
                        reg.SetFunctionID(200, 10, 10, 27); //登入彙總 
                        // Both buffers start with the account count, followed by each account
                        // written as a 22-byte field in the loop below.
                        qry.SetUInt((uint)AcnoCount);
                        reg.SetUInt((uint)AcnoCount);

                        //連線清空
                        Dictionary<string, Acno> LstAcno = dicAcno.Execute(x =>
                        {
                            dicAcno.Update(new Dictionary<string, Acno>());
                            return x;
                        });

                        // All account blocks are cleared, not only those of the accounts being
                        // logged out.
                        ModuleHandle<GrpcClient>.Instance.AccountBlockData.Execute(dic =>
                        {
                            dic.Clear();
                        });

                        ModuleHandle<GrpcClient>.Instance.LoginAccountList.Clear();

                        foreach (KeyValuePair<string, Acno> acnoInfo in LstAcno)
                        {
                            try
                            {
                                acno = acnoInfo.Key;
                                qry.SetTByte(acno, 22);
                                reg.SetTByte(acno, 22);

                                ObberaMsg msgInfo = null;
                                // A quote server message object is looked up again for each
                                // account. When none is returned, nothing is sent for that
                                // account.
                                APIHandle.GetPMMServer(ref lstQuoteServerInfo, out msgInfo, "TW");
                                // Sending waits until the last key, so both buffers already hold
                                // every account. It uses the last account's header credentials.
                                // For accounts A and B, both are written and the messages go out
                                // on B with B's HeaderAccount and HeaderPass.
                                if (msgInfo != null && acnoInfo.Key == LstAcno.Keys.Last()) //彙總：所有帳號都加入後才送出
                                {
                                    msgInfo.DibRqSb((uint)enumBaseId.QuoteRhlSecondFlow, ObberaConst.SUBSCRIBE_REMOVE, qry.GetFunctionID, 0, enc.GetBytes(acnoInfo.Value.HeaderAccount), enc.GetBytes(acnoInfo.Value.HeaderPass), qry.GetInputData());
                                    msgInfo.DibRqSb((uint)enumBaseId.QuoteRhlSecondFlow, ObberaConst.SUBSCRIBE_REMOVE, reg.GetFunctionID, 0, enc.GetBytes(acnoInfo.Value.HeaderAccount), enc.GetBytes(acnoInfo.Value.HeaderPass), reg.GetInputData());
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure for one account is logged and the loop moves on. The
                                // finally block still disposes that Acno.
                                LogEx.LogException(ex, "", nameof(LogOut));
                            }
                            finally
                            {
                                acnoInfo.Value.SafeDispose();
                            }
                        }
                        // The logout callback is sent only when there were accounts to log out.
                        CallOnResponse((int)enumErrorType.APIError, (int)enumOnResponseType.Logout, "", intHandle, "LogOut!!");
                        LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(LogOut)}]");
                    }
                }

                // Close runs in every non-throwing case, including when no account was logged in.
                Close();

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above leads to a logout error callback and false,
                // and Close is skipped.
                CallOnResponse((int)enumErrorType.APIError, (int)enumOnResponseType.Logout, "", intHandle, $"Logout 執行異常");
                LogHandle.WriteTxtLog(enumLogType.System, $"[Logout] Error:{ex.Message}");
                return false;
            }
        }

        #endregion

        #region [quote subscribe]

        /// <summary>
        /// 建立訂閱/反訂閱自選股清單(首檔五檔成交單)
        /// </summary>
        /// <param name="LoginAcno">登入帳號</param>
        /// <param name="LstWatchlist">自選股資訊</param>
        /// <param name="Lng">語言編號</param>
        public void SubscribeWatchlist(string LoginAcno, List<Watchlist> LstWatchlist, enumLangType Lng = enumLangType.NORMAL)
        {
            // The Watchlist subscription is the only one that uses each item's IndexFlag as the
            // index selector and writes it as the first byte. The stock code follows in a 20-byte
            // field, while the other quote types write 21 bytes. The last four numbers are the
            // function ID, and unsubscribe must repeat them.
            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_ADD, 1000, LoginAcno, enumQuoteType.Watchlist, LstWatchlist, Lng, x => x.IndexFlag, (dataSetter, data) =>
            {
                dataSetter.SetByte(Convert.ToByte(data.IndexFlag));
                dataSetter.SetByte(Convert.ToByte(data.MarketType));
                dataSetter.SetTByte(data.StockCode, 20);
            }, 210, 10, 70, 11);
        }

        public void SubscribeWatchlistAll(string LoginAcno, List<WatchlistAll> LstWatchlistAll, enumLangType Lng = enumLangType.NORMAL)
        {
            // The WatchlistAll layout is market byte plus 21-byte code, like the others, but its
            // function ID starts with 98 instead of 210.
            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_ADD, 1000, LoginAcno, enumQuoteType.WatchlistAll, LstWatchlistAll, Lng, x => enumQuoteIndexType.開盤,
                (dataSetter, data) =>
                {
                    dataSetter.SetByte(Convert.ToByte(data.MarketType));
                    dataSetter.SetTByte(data.StockCode, 21);
                }, 98, 10, 70, 10);
        }

        public void SubscribeStockTick(string LoginAcno, List<StockTick> LstStocktick, enumLangType Lng = enumLangType.NORMAL)
        {
            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_ADD, 1000, LoginAcno, enumQuoteType.StockTick, LstStocktick, Lng, x => enumQuoteIndexType.開盤,
                (dataSetter, data) =>
                {
                    dataSetter.SetByte(Convert.ToByte(data.MarketType));
                    dataSetter.SetTByte(data.StockCode, 21);
                }, 210, 10, 40, 10);
        }

        public void SubscribeFiveTickA(string LoginAcno, List<FiveTickA> LstFiveTickA, enumLangType Lng = enumLangType.NORMAL)
        {
            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_ADD, 1000, LoginAcno, enumQuoteType.FiveTickA, LstFiveTickA, Lng, x => enumQuoteIndexType.開盤,
                (dataSetter, data) =>
                {
                    dataSetter.SetByte(Convert.ToByte(data.MarketType));
                    dataSetter.SetTByte(data.StockCode, 21);
                }, 210, 10, 60, 10);
        }

        public void SubscribeMarketInformation(string LoginAcno, List<MarketInformation> LstMarketInfo, enumLangType Lng = enumLangType.NORMAL)
        {

            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_ADD, 1000, LoginAcno, enumQuoteType.MarketInformation, LstMarketInfo, Lng, x => enumQuoteIndexType.開盤,
                (dataSetter, data) =>
                {
                    dataSetter.SetByte(Convert.ToByte(data.MarketType));
                    dataSetter.SetTByte(data.StockCode, 21);
                }, 210, 10, 70, 15);
        }

        public void SubscribeStockInformation(string LoginAcno, List<StockOtherInformation> LstStockInfo, enumLangType Lng = enumLangType.NORMAL)
        {
            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_ADD, 1000, LoginAcno, enumQuoteType.StockInformation, LstStockInfo, Lng, x => enumQuoteIndexType.開盤,
                (dataSetter, data) =>
                {
                    dataSetter.SetByte(Convert.ToByte(data.MarketType));
                    dataSetter.SetTByte(data.StockCode, 21);
                }, 210, 10, 70, 16);
        }

        #endregion

        #region [quote unsubscribe]

        /// <summary>
        /// Each unsubscribe mirrors its subscribe twin with SUBSCRIBE_REMOVE, the same function ID
        /// and the same item layout. A change to one must be made to the other.
        /// </summary>
        public void UnSubscribeFiveTickA(string LoginAcno, List<FiveTickA> LstFiveTickA, enumLangType Lng = enumLangType.NORMAL)
        {
            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_REMOVE, 1000, LoginAcno, enumQuoteType.FiveTickA, LstFiveTickA, Lng, x => enumQuoteIndexType.開盤,
                (dataSetter, data) =>
                {
                    dataSetter.SetByte(Convert.ToByte(data.MarketType));
                    dataSetter.SetTByte(data.StockCode, 21);
                }, 210, 10, 60, 10);
        }

        public void UnSubscribeStockTick(string LoginAcno, List<StockTick> LstStockTick, enumLangType Lng = enumLangType.NORMAL)
        {
            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_REMOVE, 1000, LoginAcno, enumQuoteType.StockTick, LstStockTick, Lng, x => enumQuoteIndexType.開盤,
                (dataSetter, data) =>
                {
                    dataSetter.SetByte(Convert.ToByte(data.MarketType));
                    dataSetter.SetTByte(data.StockCode, 21);
                }, 210, 10, 40, 10);
        }

        public void UnSubscribeWatchlist(string LoginAcno, List<Watchlist> LstWatchlist, enumLangType Lng = enumLangType.NORMAL)
        {
            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_REMOVE, 1000, LoginAcno, enumQuoteType.Watchlist, LstWatchlist, Lng, x => x.IndexFlag, (dataSetter, data) =>
            {
                dataSetter.SetByte(Convert.ToByte(data.IndexFlag));
                dataSetter.SetByte(Convert.ToByte(data.MarketType));
                dataSetter.SetTByte(data.StockCode, 20);
            }, 210, 10, 70, 11);
        }

        public void UnSubscribeWatchlistAll(string LoginAcno, List<WatchlistAll> LstWatchlistAll, enumLangType Lng = enumLangType.NORMAL)
        {
            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_REMOVE, 1000, LoginAcno, enumQuoteType.WatchlistAll, LstWatchlistAll, Lng, x => enumQuoteIndexType.開盤,
                (dataSetter, data) =>
                {
                    dataSetter.SetByte(Convert.ToByte(data.MarketType));
                    dataSetter.SetTByte(data.StockCode, 21);
                }, 98, 10, 70, 10);
        }

        public void UnSubscribeMarketInformation(string LoginAcno, List<MarketInformation> LstMarketInfo, enumLangType Lng = enumLangType.NORMAL)
        {
            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_REMOVE, 1000, LoginAcno, enumQuoteType.MarketInformation, LstMarketInfo, Lng, x => enumQuoteIndexType.開盤,
                 (dataSetter, data) =>
                 {
                     dataSetter.SetByte(Convert.ToByte(data.MarketType));
                     dataSetter.SetTByte(data.StockCode, 21);
                 }, 210, 10, 70, 15);
        }

        public void UnSubscribeStockInformation(string LoginAcno, List<StockOtherInformation> LstStockInfo, enumLangType Lng = enumLangType.NORMAL)
        {
            RqSb(ObberaConst.WM_OBBERA_SB, ObberaConst.SUBSCRIBE_REMOVE, 1000, LoginAcno, enumQuoteType.StockInformation, LstStockInfo, Lng, x => enumQuoteIndexType.開盤,
                 (dataSetter, data) =>
                 {
                     dataSetter.SetByte(Convert.ToByte(data.MarketType));
                     dataSetter.SetTByte(data.StockCode, 21);
                 }, 210, 10, 70, 16);
        }

        #endregion

        #region [portfolio]

        public Task<OnResponse<BankBalanceResult>> GetBankBalanceAsync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // The Async form only runs the Sync form on the thread pool, so its result and
            // callbacks are the same.
            return Task.Run(() => GetBankBalanceSync(Account, lng));
        }

        public OnResponse<BankBalanceResult> GetBankBalanceSync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // CheckWithResponse receives the account, the service channel to check, this method's
            // error code and the call itself. A null gRPC reply makes the lambda return null.
            return CheckWithResponse<BankBalanceResult>(
                Account, "NX_PositionPortfolioSVCClient", 201041014, lng,
                detail =>
                {
                    var resp = grpcClient.GetBankBalance(detail);
                    if (resp != null)
                    {
                        // Unlike the other results, the bank balance result also records the
                        // requested account.
                        return new BankBalanceResult(resp, Account);
                    }
                    return null;
                },
                nameof(GetBankBalance)
            );
        }

        public bool GetBankBalance(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            // A null OnResponse is reported as false.
            return GetBankBalanceSync(Account, lng)?.Success ?? false;
        }

        public Task<OnResponse<ConditionStrategyResult>> GetConditionStrategyAsync(string Account, int StrategyType, string StkCode, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() => GetConditionStrategySync(Account, StrategyType, StkCode, lng));
        }

        public OnResponse<ConditionStrategyResult> GetConditionStrategySync(string Account, int StrategyType, string StkCode, enumLangType lng = enumLangType.NORMAL)
        {
            // Strategy types must be in the range 1 to 6, inclusive. A value of 0 or 7 gets error
            // 100003 without any server call.
            if (StrategyType < 1 || StrategyType > 6)
            {
                return CallErrorOnResponse((int)enumErrorType.APIError, 100003, "", 0, $"{nameof(GetConditionStrategy)} 執行異常，策略類型設定有誤，請檢查條件參數").As<ConditionStrategyResult>();
            }

            return CheckWithResponse<ConditionStrategyResult>(
                Account, "NX_AlgoCOSVCClient", 100003, lng,
                detail =>
                {
                    // A null StkCode is allowed here. GrpcClient sends it as an empty string.
                    var resp = grpcClient.GetConditionStrategy(detail, StrategyType, StkCode);
                    if (resp != null)
                    {
                        return new ConditionStrategyResult(resp);
                    }
                    return null;
                },
                nameof(GetConditionStrategy)
            );
        }

        public bool GetConditionStrategy(string Account, int StrategyType, string StkCode, enumLangType lng = enumLangType.NORMAL)
        {
            return GetConditionStrategySync(Account, StrategyType, StkCode, lng)?.Success ?? false;
        }

        public Task<OnResponse<DepositOptimumResult>> GetFutDepositOptimumAsync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() => GetFutDepositOptimumSync(Account, lng));
        }

        public OnResponse<DepositOptimumResult> GetFutDepositOptimumSync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return CheckWithResponse<DepositOptimumResult>(
                Account, "NX_PositionPortfolioSVCClient", 201042017u, lng,
                detail =>
                {
                    // The futures queries below take only the account, apart from the interest
                    // query, and differ in error code and result type.
                    var resp = grpcClient.GetFutDepositOptimum(detail);
                    if (resp != null)
                    {
                        return new DepositOptimumResult(resp);
                    }
                    return null;
                },
                nameof(GetFutDepositOptimum)
            );
        }

        public bool GetFutDepositOptimum(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return GetFutDepositOptimumSync(Account, lng)?.Success ?? false;
        }

        public Task<OnResponse<FutInterestStoreResult>> GetFutInterestStoreAsync(string Account, string Type, string Currency, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() => GetFutInterestStoreSync(Account, Type, Currency, lng));
        }

        public OnResponse<FutInterestStoreResult> GetFutInterestStoreSync(string Account, string Type, string Currency, enumLangType lng = enumLangType.NORMAL)
        {
            return CheckWithResponse<FutInterestStoreResult>(
                Account, "NX_PositionPortfolioSVCClient", 201042020u, lng,
                detail =>
                {
                    // Type and Currency are not checked here. Null values are sent as empty
                    // strings.
                    var resp = grpcClient.GetFutInterestStore(detail, Type, Currency);
                    if (resp != null)
                    {
                        return new FutInterestStoreResult(resp);
                    }
                    return null;
                },
                nameof(GetFutInterestStore)
            );
        }

        public bool GetFutInterestStore(string Account, string Type, string Currency, enumLangType lng = enumLangType.NORMAL)
        {
            return GetFutInterestStoreSync(Account, Type, Currency, lng)?.Success ?? false;
        }

        public Task<OnResponse<FutSprStoreResult>> GetFutSprStoreAsync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() => GetFutSprStoreSync(Account, lng));
        }

        public OnResponse<FutSprStoreResult> GetFutSprStoreSync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return CheckWithResponse<FutSprStoreResult>(
                Account, "NX_PositionPortfolioSVCClient", 201032012, lng,
                detail =>
                {
                    var resp = grpcClient.GetFutSprStore(detail);
                    if (resp != null)
                    {
                        return new FutSprStoreResult(resp);
                    }
                    return null;
                },
                nameof(GetFutSprStore)
            );
        }

        public bool GetFutSprStore(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return GetFutSprStoreSync(Account, lng)?.Success ?? false;
        }

        public Task<OnResponse<FutStoreSummaryResult>> GetFutStoreSummaryAsync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() => GetFutStoreSummarySync(Account, lng));
        }

        public OnResponse<FutStoreSummaryResult> GetFutStoreSummarySync(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return CheckWithResponse<FutStoreSummaryResult>(
                Account, "NX_PositionPortfolioSVCClient", 201032013u, lng,
                detail =>
                {
                    var resp = grpcClient.GetFutStoreSummary(detail);
                    if (resp != null)
                    {
                        return new FutStoreSummaryResult(resp);
                    }
                    return null;
                },
                nameof(GetFutStoreSummary)
            );
        }

        public bool GetFutStoreSummary(string Account, enumLangType lng = enumLangType.NORMAL)
        {
            return GetFutStoreSummarySync(Account, lng)?.Success ?? false;
        }

        public Task<OnResponse<HisConditionStrategyResult>> GetHisConditionStrategyAsync(string Account, int StrategyType, string StkCode, string SDate, string EDate, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() => GetHisConditionStrategySync(Account, StrategyType, StkCode, SDate, EDate, lng));
        }

        public OnResponse<HisConditionStrategyResult> GetHisConditionStrategySync(string Account, int StrategyType, string StkCode, string SDate, string EDate, enumLangType lng = enumLangType.NORMAL)
        {
            if (StrategyType < 1 || StrategyType > 6)
            {
                // This type check matches GetConditionStrategySync's, but the date errors below
                // use code 100004.
                return CallErrorOnResponse((int)enumErrorType.APIError, 100003, "", 0, $"{nameof(GetHisConditionStrategy)} 執行異常，策略類型設定有誤，請檢查條件參數").As<HisConditionStrategyResult>();
            }

            // Both dates must match "yyyy/MM/dd" exactly. Otherwise the format error is returned.
            if (DateTime.TryParseExact(SDate, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtSDate) &&
                DateTime.TryParseExact(EDate, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtEDate))
            {
                // The parsed start is midnight, while the limit keeps the current time of day. A
                // start exactly two years back from today is therefore still rejected unless it is
                // run at midnight.
                if (dtSDate < DateTime.Now.AddYears(-2))
                {
                    return CallErrorOnResponse((int)enumErrorType.APIError, 100004, "", 0, $"{nameof(GetHisConditionStrategy)} 執行異常，查詢區間超過範圍，僅提供近兩年之條件單設定明細查詢").As<HisConditionStrategyResult>();
                }

                // An end on the same calendar day one year after the start is rejected, and the
                // day before it is accepted.
                if (dtEDate >= dtSDate.AddYears(1))
                {
                    return CallErrorOnResponse((int)enumErrorType.APIError, 100004, "", 0, $"{nameof(GetHisConditionStrategy)} 執行異常，查詢起訖日區間僅限一年，請檢查條件參數").As<HisConditionStrategyResult>();
                }
            }
            else
            {
                return CallErrorOnResponse((int)enumErrorType.APIError, 100004, "", 0, $"{nameof(GetHisConditionStrategy)} 執行異常，日期輸入格式有誤，請檢查條件參數").As<HisConditionStrategyResult>();
            }

            return CheckWithResponse<HisConditionStrategyResult>(
                Account, "NX_AlgoCOSVCClient", 100004, lng,
                detail =>
                {
                    // The original date strings are sent, and the parsed start date goes into the
                    // result.
                    var resp = grpcClient.GetHisConditionStrategy(detail, StrategyType, StkCode, SDate, EDate);
                    if (resp != null)
                    {
                        return new HisConditionStrategyResult(resp, dtSDate);
                    }
                    return null;
                },
                nameof(GetHisConditionStrategy)
            );
        }

        public bool GetHisConditionStrategy(string Account, int StrategyType, string StkCode, string SDate, string EDate, enumLangType lng = enumLangType.NORMAL)
        {
            return GetHisConditionStrategySync(Account, StrategyType, StkCode, SDate, EDate, lng)?.Success ?? false;
        }

        public Task<OnResponse<RealizedGainLossResult>> GetHisRealizedGainLossAsync(string Account, string SDate, string EDate, enumLangType lng = enumLangType.NORMAL)
        {
            return Task.Run(() => GetHisRealizedGainLossSync(Account, SDate, EDate, lng));
        }

        public OnResponse<RealizedGainLossResult> GetHisRealizedGainLossSync(string Account, string SDate, string EDate, enumLangType lng = enumLangType.NORMAL)
        {
            try
            {
                string dateFormat = "yyyy/MM/dd";
                // ParseExact throws on any other format. The catch below turns that into the
                // generic error 201021011.
                DateTime dtSDate = DateTime.ParseExact(SDate, dateFormat, CultureInfo.InvariantCulture);
                DateTime dtEDate = DateTime.ParseExact(EDate, dateFormat, CultureInfo.InvariantCulture);

                // This uses the same two-year rule as the condition history, so a start exactly
                // two years back from today is rejected except at midnight.
                if (dtSDate < DateTime.Now.AddYears(-2))
                {
                    LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(GetHisRealizedGainLoss)}] Msg:{"輸入日期不符"} ");
                    return CallErrorOnResponse((int)enumErrorType.APIError, 201021011, "", 0, $"{nameof(GetHisRealizedGainLoss)} 執行異常，僅提供近2年內資料").As<RealizedGainLossResult>();
                }

                // The comparison is strict here, so an end exactly one year after the start is
                // accepted and one day later is rejected.
                if (dtEDate > dtSDate.AddYears(1))
                {
                    LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(GetHisRealizedGainLoss)}] Msg:{"輸入日期不符"} ");
                    return CallErrorOnResponse((int)enumErrorType.APIError, 201021011, "", 0, $"{nameof(GetHisRealizedGainLoss)} 執行異常，單次查詢區間不得超過1年").As<RealizedGainLossResult>();
                }

                return CheckWithResponse<RealizedGainLossResult>(
                    Account, "NX_PositionPortfolioSVCClient", 201021011, lng,
                    detail =>
                    {
                        // The parsed DateTime values are passed on, and GrpcClient converts them
                        // to UTC timestamps.
                        var resp = grpcClient.GetHisRealizedGainLoss(detail, dtSDate, dtEDate);
                        if (resp != null)
                        {
                            return new RealizedGainLossResult(resp);
                        }
                        return null;
                    },
                    nameof(GetHisRealizedGainLoss)
                );
            }
            catch (Exception ex)
            {
                // Any exception, including a date format error, is logged and returned as error
                // 201021011.
                LogEx.LogException(ex, "", nameof(GetHisRealizedGainLossSync));
                return CallErrorOnResponse((int)enumErrorType.APIError, 201021011, "", 0, $"{nameof(GetHisRealizedGainLoss)} 執行異常").As<RealizedGainLossResult>();
            }
        }

        public bool GetHisRealizedGainLoss(string Account, string SDate, string EDate, enumLangType lng = enumLangType.NORMAL)
        {
            return GetHisRealizedGainLossSync(Account, SDate, EDate, lng)?.Success ?? false;
        }

        #endregion
        #endregion
    }
}
