/*
 * Holds the trader's shared state and runs the gate checks that requests pass before any work is
 * done. The state includes the quote and trade server lists, the account and authority tables, the
 * error-message table and the overseas futures exchange codes. The constructor sets up encoding
 * and logging, and starts background initialisation without waiting for it. Every response,
 * success or error, goes into one dataflow queue, ResponseBuffer, as a tuple. OpenServer opens the
 * PMM connections for a server type, and Dispose closes the quote servers. The check methods use
 * the account stored in dicAcno at login: CheckGRPCandBlockCore tests the gRPC link and account
 * blocks, CheckFuncWorkCore tests rate limits and account type, and CheckEnabledAndSignatureCore
 * tests function rights and signing.
 */
using BusinessLogicLayer;
using NX_LiteShareLibrary;
using Nexus.TCBus.NXLogin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using JalsaZo.Extension;

namespace SolviMex
{
    public partial class JalsaZoTrader : IModule
    {
        #region Declaare

        /// <summary>
        /// Holds the ConnectTask of the current quote reconnection round and starts as null.
        /// CloseQuoteServer reads its 連線完成 task, so a task must be stored here before that method
        /// runs.
        /// </summary>
        private global::EasyLocker<ConnectTask> ReOpenQuoteServer = new global::EasyLocker<ConnectTask>(null);
        /// <summary>
        /// Built with a ten-second TimeSpan and typed for heartbeat request and reply pairs keyed
        /// by string.
        /// </summary>
        private EasyWait<string, HeartBitRQ, HeartBitRP> WaitForHeartBitRP = new EasyWait<string, HeartBitRQ, HeartBitRP>(TimeSpan.FromSeconds(10));
        private object objHandleControl = new object();
        /// <summary>
        /// Only a placeholder: the constructor replaces it with Big5 after registering the
        /// code-page provider.
        /// </summary>
        private System.Text.Encoding enc = System.Text.Encoding.Default;


        /// <summary>
        /// Accounts keyed by the account string. CheckFuncWorkCore treats a missing key as "not
        /// logged in" and rejects the call.
        /// </summary>
        internal global::EasyLocker<System.Collections.Generic.Dictionary<string, SolviMex.Acno>> dicAcno = global::EasyLocker.CreateLocker(new System.Collections.Generic.Dictionary<string, SolviMex.Acno>());

        /// <summary>
        /// OpenServer picks this list or the quote list by the type string it is given.
        /// PMMServerDispose walks only the quote list.
        /// </summary>
        List<APIInfo.ServerInfo> lstTradeServerInfo = new List<APIInfo.ServerInfo>();
        List<APIInfo.ServerInfo> lstQuoteServerInfo = new List<APIInfo.ServerInfo>();

        List<MarketRight> lstMaxMarketRight = new List<MarketRight>();
        List<int> lstMaxMarket = new List<int>
        {
            1, 2, 3, 4, 5, 6, 202, 203, 204, 205, 206, 207, 208, 209, 210, 211, 212, 215, 216, 217
        };


        internal global::EasyLocker<System.Collections.Generic.Dictionary<string, SolviMex.Authority>> dicAuthority = global::EasyLocker.CreateLocker(new System.Collections.Generic.Dictionary<string, SolviMex.Authority>());


        /// <summary>
        /// Set once in the constructor from the executing assembly's file version, then written to
        /// the system log.
        /// </summary>
        internal string strDllFileVersion = "";

        private bool isCheckPMMServer = true;

        /// <summary>
        /// Maps numeric result codes to user-facing Chinese messages. -1 is a read failure, 1 is
        /// success, 1xx codes cover password, account and certificate problems, 9xx codes cover
        /// system, sign-on and adapter errors, and 1001 to 1004 ask the user to act. The codes are
        /// not contiguous (144 is absent, for one), so lookups must allow for a missing key. 117
        /// and 118 map to the same text.
        /// </summary>
        private Dictionary<int, string> ErrMsgDis = new Dictionary<int, string>
        {
            { -1, "資料讀取失敗!" },
            { 0, "請按確定繼續使用如仍異常，請洽客服中心02-55501234！" },
            { 1, "執行成功!" },
            { 101,"查無資料" },
            { 102,"密碼凍結或未啟用" },
            { 103,"密碼變更失敗，由於安全考量，此組密碼已被設限，請另設一組新的密碼(密碼過於簡單)" },
            { 104,"密碼錯誤，請重新輸入" },
            { 105,"密碼已凍結，請洽分公司開戶櫃檯重新申請" },
            { 106,"帳號使用時間超過期限" },
            { 107,"參數不足" },
            { 108,"測試帳號期限已過" },
            { 109,"已過下單日" },
            { 110,"密碼只能為數字" },
            { 111,"新密碼的長度過長或不足" },
            { 112,"無此權限使用此功能" },
            { 113,"CA憑證認證失敗" },
            { 114,"CA憑證重複申請" },
            { 115,"個人資料檢核失敗" },
            { 116,"此IP無法登入" },
            { 117,"連線逾時，請重新登入" },
            { 118,"連線逾時，請重新登入" },
            { 119,"子帳號不正確" },
            { 120,"子帳號不存在" },
            { 121,"非實動交易客戶，請洽詢您的專屬營業員服務" },
            { 122,"SignOn密碼錯誤" },
            { 123,"SignOn使用者帳號已存在" },
            { 124,"密碼只能為英數字" },
            { 125,"CA電子憑證已過期，請臨櫃註銷後，重新申請憑證!" },
            { 126,"行動憑證未上傳，請先由網站上傳憑證！" },
            { 127,"行動憑證已過期，請重新上傳憑證！" },
            { 128,"CA電子憑證已註銷，請重新申請憑證！" },
            { 129,"查無客戶憑證資料，請重新申請憑證！" },
            { 130,"憑證不符合，請檢查憑證或者臨櫃註銷後，重新申請憑證!" },
            { 131,"Base64編碼錯誤" },
            { 132,"身分證字號不符" },
            { 133,"出生年月日不符" },
            { 134,"連絡電話不符" },
            { 135,"未設定連絡電話" },
            { 136,"未設定電子帳單Email" },
            { 137,"客戶姓名不符" },
            { 138,"通行密碼凍結，請重新申請" },
            { 139,"通行密碼已失效，請重新申請" },
            { 140,"錯誤已達上限，請洽分公司開戶櫃檯重新申請" },
            { 141,"帳號輸入錯誤" },
            { 142,"上傳查詢資料不正確" },
            { 143,"密碼輸入錯誤(不能含有單引號)" },
            { 145,"委託狀態異常，請查詢委託回報是否已接收或洽詢業務員！" },
            { 146,"連線逾時，請重新查詢或洽詢所屬業務員、客服人員！" },
            { 900, "系統錯誤" },
            { 901, "資料庫讀寫錯誤 " },
            { 902, "電子護照執行錯誤" },
            { 903, "執行登入發生錯誤" },
            { 904, "等候逾時" },
            { 905, "登入帳號不得為空白" },
            { 906, "SignOn認證失敗" },
            { 907, "傳送SignOnServer失敗" },
            { 908, "無法傳送給SignOnServer" },
            { 909, "SignOn執行發生例外" },
            { 910, "SignOn類別失敗" },
            { 911, "系統因維護作業而暫停服務" },
            { 912, "WebQuery回傳失敗" },
            { 913, "PMMServer解密解壓失敗" },
            { 914, "Value=PMM尚未連線主機" },
            { 915, "Value=PMMServer已服務另一個程式" },
            { 951, "AdapterService回傳的錯誤訊息" },
            { 952, "AdapterService無法傳送" },
            { 953, "AdapterService傳送失敗" },
            { 954, "資料不正確 for AdapterService" },
            { 955, "回覆鍵值不一致 for AdapterToHost" },
            { 956, "等待伺服器回覆TimeOut for AdapterToHost" },
            { 957, "共享記憶體旗標TimeOut for AdapterToHost" },
            { 961, "AdapterAPI執行失敗" },
            { 962, "共享記憶體無法使用 for AdapterAPI" },
            { 971, "系統檔失敗 for AdapterMultiSend" },
            { 972, "建立Adapter共享記憶體失敗 for AdapterMultiSend" },
            { 973, "AdapterThread執行失敗 for AdapterMultiSend" },
            { 990, "查詢電文逾時，請關閉功能重新查詢，或洽詢所屬業務員、客服人員！"},
            { 1001, "請更改密碼" },
            { 1002, "請輸入下兩組電子護照" },
            { 1003, "請設電子護照自設密碼" },
            { 1004, "請先開通期貨帳號" },
            { 1599, "Alter的Message" },
            { 2001, "此股票暫停融資融券 (4050語音)" },
            { 7001, "Value=傳送筆數超過系統限制!" }
        };

        /// <summary>
        /// Maps an overseas futures exchange to the three-letter code used for orders. Some codes
        /// are not the enum name cut short, for example CBOT gives "CBT" and CBOE gives "CFE", so a
        /// code must always come from this table.
        /// </summary>
        private Dictionary<enumMarketType, string> OVFutOrderMarketNo = new Dictionary<enumMarketType, string>
        {
            { enumMarketType.SGX, "SGX" },
            { enumMarketType.CME, "CME" },
            { enumMarketType.CBOT, "CBT" },
            { enumMarketType.TCE, "TCE" },
            { enumMarketType.OSE, "OSE" },
            { enumMarketType.HKFE, "HKF" },
            { enumMarketType.NYBOT, "NBT" },
            { enumMarketType.LIFFE, "LIF" },
            { enumMarketType.XEUREX, "EUX" },
            { enumMarketType.ASX, "ASX" },
            { enumMarketType.CBOE, "CFE" },
        };


        /// <summary>
        /// Starts true, so the GS link counts as down until something else sets it to false.
        /// </summary>
        internal bool IsGsDisconnected = true;


        #endregion


        /// <summary>
        /// Unbounded dataflow queue shared by the three Call*OnResponse methods. Post adds the
        /// tuple without blocking, so responses keep the order in which they were posted.
        /// </summary>
        private BufferBlock<(int intMark, uint dwIndex, string strIndex, object objHandle, object objValue)> ResponseBuffer = new BufferBlock<(int intMark, uint dwIndex, string strIndex, object objHandle, object objValue)>();

        /// <summary>
        /// Order matters here. The gRPC DNS setting is applied before Init(), and the code-page
        /// provider is registered before Big5 is requested. Logging is set up before the version
        /// lines are written.
        /// </summary>
        public JalsaZoTrader(string LogPath = "")
        {
            // Set before Init() runs, so any gRPC channel created during Init() already resolves
            // names with the native resolver.
            Environment.SetEnvironmentVariable("GRPC_DNS_RESOLVER", "native");
            Environment.SetEnvironmentVariable("GRPC_DNS_RESOLVER", "native", EnvironmentVariableTarget.Process);
            Init();

            // .NET Core ships only a few encodings by default. Without this registration,
            // GetEncoding("Big5") on the next line throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            enc = Encoding.GetEncoding("Big5");

            // Reads LocalIPAddress on a pool thread only for the effect of computing it. The value
            // is thrown away.
            Task.Run(() => { var force = PropertyExtension.LocalIPAddress; });
            // Not awaited. The constructor returns before the notification receiver, the error
            // mapping and memProxy are ready. The three steps run one after another inside the
            // task, so the mapping is set only after the receiver has been initialised.
            Task.Run(async () => {
                INotification notification = await ModuleHelper.InitializeA<INotification>(
                    "NotificationReceiver",
                    null,
                    false,
                    (Action<object, EventArgs>)null
                );
                // The rules fetched here are given to XMsgEx as its error mapping. This happens
                // only once the notification receiver above has been created.
                var errMapping = await RuleJson.GetRulesFromTigerAsync();
                XMsgEx.SetNotificationErrMapping(errMapping);
                await memProxy.Init("10080", ":memory:");
            });

            // An empty LogPath picks a default folder by OS. On a platform that is neither
            // Windows, Linux nor macOS, SetLogHandle is never called. SaveLogType then stays NONE,
            // and every WriteTxtLog call returns without writing.
            if (LogPath.Equals(""))
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    string path = Path.Combine("C:", "Obbera", "JalsaZo", "Log");
                    LogHandle.SetLogHandle(enumLogType.COMMON, path);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // Uses $HOME/Log. If HOME is unset, GetEnvironmentVariable returns null and
                    // Path.Combine throws ArgumentNullException.
                    LogHandle.SetLogHandle(enumLogType.COMMON, Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Log"));
                }
            }
            else
            {
                // call this function when user setup log path.
                LogHandle.SetLogHandle(enumLogType.COMMON, LogPath);
            }

            // Reads the Win32 file version of this assembly's file, not the assembly version.
            strDllFileVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion.ToString();

            // Goes through WriteTxtLog's level filter, so whether these lines appear depends on
            // the level just set by SetLogHandle.
            LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(JalsaZoTrader)}] DLL Version:{strDllFileVersion}");
            LogHandle.WriteTxtLog(enumLogType.System, $"OS:{RuntimeInformation.OSDescription}");
        }

        /// <summary>
        /// Fire-and-forget form: it queues the tuple and gives nothing back to the caller.
        /// </summary>
        internal void CallOnResponse(int intMark, uint dwIndex, string strIndex, object objHandle, object objValue)
        {
            ResponseBuffer.Post((intMark, dwIndex, strIndex, objHandle, objValue));
        }

        /// <summary>
        /// Queues the value unless it implements IIgnoreResponse with Ignore true. The returned
        /// OnResponse has Success = true either way. For example, a value whose Ignore is true puts
        /// nothing in ResponseBuffer, but the caller still gets a successful OnResponse that
        /// carries the value.
        /// </summary>
        internal OnResponse<T> CallOnResponseWithResponse<T>(int intMark, uint dwIndex, string strIndex, object objHandle, T objValue)
        {
            if (!(objValue is IIgnoreResponse ignoreResponse && ignoreResponse.Ignore))
                ResponseBuffer.Post((intMark, dwIndex, strIndex, objHandle, objValue));
            
            return new OnResponse<T>
            {
                Success = true,
                intMark = intMark,
                dwIndex = dwIndex,
                strIndex = strIndex,
                objHandle = objHandle,
                objValue = objValue
            };
        }

        /// <summary>
        /// Queues the error text as the tuple's value and returns it as ErrorMessage. Success is
        /// not assigned here, so it keeps whatever default OnResponse gives it.
        /// </summary>
        internal OnResponse CallErrorOnResponse(int intMark, uint dwIndex, string strIndex, object objHandle, string objValue)
        {
            ResponseBuffer.Post((intMark, dwIndex, strIndex, objHandle, objValue));
            return new OnResponse
            {
                intMark = intMark,
                dwIndex = dwIndex,
                strIndex = strIndex,
                objHandle = objHandle,
                ErrorMessage = objValue
            };
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalisation.
        /// </summary>
        ~JalsaZoTrader()
        {
            try
            {
                Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        // 當程式結束時，釋放掉所有記憶體和資源 ////
        public void Dispose()
        {
            try
            {
                // The flag is set before the servers are closed, so a second Dispose call skips
                // the closing step.
                if (!this.IsAlreadyDisposed)
                {
                    this.IsAlreadyDisposed = true;
                    // Stops the finalizer from calling Dispose again after an explicit Dispose.
                    GC.SuppressFinalize(this);

                    //server close
                    PMMServerDispose();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The finally block runs on every Dispose call, including repeat calls and calls
                // where closing threw, so apiInfo is always cleared.
                apiInfo = null;
            }
        }

        /// <summary>
        /// Closes only the quote servers; lstTradeServerInfo is not touched here. An exception from
        /// one server ends the loop, so the servers after it in the list are left unclosed, and the
        /// exception is rethrown.
        /// </summary>
        private void PMMServerDispose()
        {
            try
            {
                if (lstQuoteServerInfo != null)
                {
                    for (int i = 0; i < lstQuoteServerInfo.Count; i++)
                    {
                        lstQuoteServerInfo[i].PMMServerDispose();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private bool OpenQuoteServer()
        {
            return OpenServer("QUOTE");
        }

        /// <summary>
        /// Two gates in order. First, a failed gRPC client check returns false with a mark 0, index
        /// 3 "connection error" response. Second, the account's block entry is checked. An active
        /// block returns false with mark 1, index 13 and the block reason. For example, with
        /// BlockUntilDatetime at 10:05, a call at 10:00 is refused; a call at 10:06 removes the
        /// entry and passes. errorResponse is null when both gates pass.
        /// </summary>
        private bool CheckGRPCandBlockCore(string Account, string funcName,string clientName, out OnResponse errorResponse)
        {
            if (!grpcClient.CheckGrpcClient(clientName))
            {
                LogHandle.WriteTxtLog(enumLogType.System, $"[DibRqSb] {funcName} CheckGrpcClient Fail", "", nameof(CheckGRPCandBlockCore));
                errorResponse = CallErrorOnResponse(0, 3, "", 0, "連線異常");
                return false;
            }
            // The lambda can only return a bool, so the blocked response is captured through this
            // local and copied out afterwards.
            OnResponse response = null;
            bool notBlocked = grpcClient.AccountBlockData.Execute(dic =>
            {
                if (dic.TryGetValue(Account, out var value))
                {
                    if (value.BlockUntilDatetime > DateTime.Now)
                    {
                        LogHandle.WriteTxtLog(enumLogType.System, $"[DibRqSb] {funcName} Msg:{value.Reason}", "", nameof(CheckGRPCandBlockCore));
                        response = CallErrorOnResponse(1, 13, "", 0, value.Reason);
                        return false;
                    }
                    else
                    {
                        // An expired block is removed, so the next call finds no entry and passes
                        // at once.
                        ModuleHandle<GrpcClient>.Instance.AccountBlockData.Execute(b => b.Remove(Account));
                    }
                }
                return true;
            });
            errorResponse = response;
            return notBlocked;
        }

        private bool CheckGRPCandBlock(string Account, string funcName, string clientName)
        {
            return CheckGRPCandBlockCore(Account, funcName, clientName, out _);
        }

        /// <summary>
        /// 連線
        /// </summary>
        /// <returns></returns>
        private bool OpenServer(string strType)
        {
            bool bolResult = false;
            string strDes = "";
            string strServerName = "";
            List<APIInfo.ServerInfo> LstServerInfo = null;
            // ToUpper makes "quote" and "Quote" match. Any other string leaves LstServerInfo null
            // and strDes empty, which ends in the no-server-info branch below.
            switch (strType.ToUpper())
            {
                case "QUOTE":
                    LstServerInfo = lstQuoteServerInfo;
                    strDes = "報價";
                    break;
                case "TRADE":
                    LstServerInfo = lstTradeServerInfo;
                    strDes = "交易";
                    break;
            }

            try
            {
                // No servers configured: the message is posted through CallOnResponse, not the
                // error variant, and false is returned.
                if (LstServerInfo == null || LstServerInfo.Count == 0)
                {
                    strServerName = string.Format("無法取得{0}主機資訊", strDes);
                    CallOnResponse(0, 0, "", 0, strServerName);

                    LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(OpenServer)}] Msg:{strServerName}", "", nameof(OpenServer));

                    return bolResult;
                }

                // Starts true and turns false on any failed open. The loop still goes on, so every
                // server gets a try. For example, with three servers where the second fails, the
                // result is false but the third is still opened.
                bolResult = true;
                for (int i = 0; i < LstServerInfo.Count; i++)
                {
                    // Servers that are already ready are skipped, so calling this again retries
                    // only the ones that failed.
                    if (LstServerInfo[i].ObberaPMMServer == null || LstServerInfo[i].ObberaPMMServer.IsReady() == false)
                    {
                        // Sleeps 100 ms on the calling thread for each server that is not ready.
                        // Three such servers block the caller for at least 300 ms.
                        Thread.Sleep(100);
                        // The handle, description, key and language are set only while no handle
                        // exists, so repeated opens do not register HandleControl twice.
                        if (LstServerInfo[i].PMMServerHasHandle() == false)
                        {
                            LstServerInfo[i].PMMServerSetHandle(LstServerInfo[i].ServerKey, HandleControl);
                            LstServerInfo[i].PMMServerSetDescription(LstServerInfo[i].Description);
                            LstServerInfo[i].PMMServerSetServerKey(LstServerInfo[i].ServerKey);
                            LstServerInfo[i].PMMServerSetLanguage(Convert.ToByte(enumLng));
                        }

                        if (LstServerInfo[i].PMMServerOpen() == false)
                        {
                            bolResult = false;
                            strServerName = string.Format("無法取得{0}主機資訊", LstServerInfo[i].Description);
                            CallOnResponse(0, 0, "", 0, strServerName);

                            LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(OpenServer)}] Msg:{strServerName} Number:{i}", "", nameof(OpenServer));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception gives false and is logged, but no response is posted, unlike the
                // branches above.
                bolResult = false;
                LogEx.LogException(ex);
            }

            return bolResult;
        }

        /// <summary>
        /// Starts a new quote connection round rather than only closing. If the stored
        /// ConnectTask's 連線完成 has completed, a fresh ConnectTask replaces it and 連線流程 runs with the
        /// quote list. If the round is still running, nothing happens. Returns false on every path.
        /// </summary>
        internal bool CloseQuoteServer()
        {
            try
            {
                ReOpenQuoteServer.Execute(x => {
                    if (x.連線完成.Task.IsCompleted)
                    {
                        var newTask = new ConnectTask();
                        // The new task is stored before 連線流程 starts. While that task has not
                        // completed, a later call finds it unfinished and does not start another
                        // round.
                        ReOpenQuoteServer.Update(newTask);
                        連線流程(newTask, lstQuoteServerInfo);
                    }
                });
            }
            catch (Exception ex)
            {
                LogEx.LogException(ex);
            }
            return false;
        }

        #region 次數限制

        /// <summary>
        /// Checks run in a fixed order: the account is logged in, the header account and password
        /// are set, the call count is within the limit, and the account type fits the function. The
        /// index codes tell failures apart: 3 for not logged in, 11 for account problems, 13 for
        /// the rate limit. The counter runs before the limit test, so a call refused later by the
        /// limit or the type check has already been counted. response is null only when the method
        /// returns true.
        /// </summary>
        private bool CheckFuncWorkCore(string funcName, string Account, enumQueryErrorType type, int count, out OnResponse response)
        {
            int intWaitSeconds = 0;
            string QueryLimitMsg = string.Empty;

            // Returns the Acno, or null when the account is not in dicAcno.
            var acno = dicAcno.Execute(x => x.TryGetValue(Account, out var v) ? v : null);
            if (acno == null)
            {
                QueryLimitMsg = funcName + " 執行異常，尚未登入";
                response = CallErrorOnResponse(1, 3, "",  intHandle, QueryLimitMsg);
                LogHandle.WriteTxtLog(enumLogType.System, "[DibRqSb] Msg:" + QueryLimitMsg, "", nameof(CheckFuncWorkCore));
                return false;
            }

            if (string.IsNullOrEmpty(acno.HeaderAccount) || string.IsNullOrEmpty(acno.HeaderPass))
            {
                QueryLimitMsg = funcName + " 執行異常，帳號資訊異常";
                response = CallErrorOnResponse(1, 11, "", intHandle, QueryLimitMsg);
                LogHandle.WriteTxtLog(enumLogType.System, "[DibRqSb] Msg:" + QueryLimitMsg, "", nameof(CheckFuncWorkCore));
                return false;
            }

            APIHandle.FunctionCounter(acno, funcName);

            // The limit key is the header account plus the function name, for example
            // "A1_SendStockOrder". Each header account therefore has its own limit per function.
            // intWaitSeconds feeds the wait time into the message.
            if (APIHandle.FunctionOverLimit(acno.HeaderAccount + "_" + funcName, out intWaitSeconds))
            {
                QueryLimitMsg = APIHandle.ShowLimitMessage(type, funcName, intWaitSeconds);
                response = CallErrorOnResponse(1, 13, "", intHandle, QueryLimitMsg);
                LogHandle.WriteTxtLog(enumLogType.System, "[DibRqSb] Msg:" + QueryLimitMsg, "", nameof(CheckFuncWorkCore));
                return false;
            }


            // Account type is judged by a case-sensitive substring. Futures functions need "FF"
            // anywhere in the account, and stock functions need "S". Function names not listed
            // here skip the type check.
            switch (funcName)
            {
                case "SendFutureOrder":
                case "SendFutureApart":
                case "SendOVFutureOrder":
                case "GetFutStoreSummary":
                case "SendFutureCombined":
                case "GetOVFutStoreSummary":
                case "GetFutDepositOptimum":
                case "GetFutInterestStore":
                case "GetFutSprStore":
                    if (!Account.Contains("FF"))
                    {
                        QueryLimitMsg = string.Format("{0} 執行異常，請使用期貨帳號執行", funcName);
                        response = CallErrorOnResponse(1, 11, "", intHandle, QueryLimitMsg);
                        LogHandle.WriteTxtLog(enumLogType.System, "[DibRqSb] Msg:" + QueryLimitMsg, "", nameof(CheckFuncWorkCore));
                        return false;
                    }
                    break;

                case "GetStoreSummary":
                case "SendStockOrder":
                case "GetHisRealizedGainLoss":
                case "GetUnrealizedGainLossDetail":
                case "GetStkHistoryReportReversal":
                case "GetStkTransactionOutlay":
                    if (!Account.Contains("S"))
                    {
                        QueryLimitMsg = string.Format("{0} 執行異常，請使用證券帳號執行", funcName);
                        response = CallErrorOnResponse(1, 11, "", intHandle, QueryLimitMsg);
                        LogHandle.WriteTxtLog(enumLogType.System, "[DibRqSb] Msg:" + QueryLimitMsg, "", nameof(CheckFuncWorkCore));
                        return false;
                    }
                    break;

                // This group makes the same stock-account check, then also refuses sub-accounts.
                // The type failure is reported first when both apply.
                case "GetConditionStrategy":
                case "GetBankBalance":
                case "GetHisConditionStrategy":
                case "SendAlgoCOOdrStrategy":
                    if (!Account.Contains("S"))
                    {
                        QueryLimitMsg = string.Format("{0} 執行異常，請使用證券帳號執行", funcName);
                        response = CallErrorOnResponse(1, 11, "", intHandle, QueryLimitMsg);
                        LogHandle.WriteTxtLog(enumLogType.System, "[DibRqSb] Msg:" + QueryLimitMsg, "", nameof(CheckFuncWorkCore));
                        return false;
                    }

                    if (acno.AcnoDetail.IsSubAccount)
                    {
                        QueryLimitMsg = string.Format("{0} 執行異常，子帳號無法使用", funcName);
                        response = CallErrorOnResponse(1, 11, "", intHandle, QueryLimitMsg);
                        LogHandle.WriteTxtLog(enumLogType.System, "[DibRqSb] Msg:" + QueryLimitMsg, "", nameof(CheckFuncWorkCore));
                        return false;
                    }
                    break;
            }

            response = null;
            return true;
        }

        private bool CheckFuncWork(string funcName, string Account, enumQueryErrorType type, int count = 0)
        {
            return CheckFuncWorkCore(funcName, Account, type, count, out var _);
        }

        #endregion

        /// <summary>
        /// Maps funcName to its GS function name through FuncToGS_Dis. A missing entry leaves
        /// GS_FuncName null, and that null is still passed to GetFCodeRight. A missing or disabled
        /// right fails with index 5. When the right needs a signature, CheckSign signs abyPlainText
        /// with the account's PFX path, password, ID and CertInfo. Success needs CheckSign to
        /// return true, an rc of 0 and a non-null result; anything else fails with index 9. Without
        /// signing, the method returns true and signatureResult stays empty.
        /// </summary>
        private bool CheckEnabledAndSignatureCore(string funcName, Acno acno, out string signatureResult, out OnResponse response, byte[] abyPlainText = null)
        {
            string StrMsg = string.Empty;
            bool bolResult = false;
            signatureResult = string.Empty;
            FuncToGS_Dis.TryGetValue(funcName, out var GS_FuncName);

            FCodeRight _FCodeRight = acno.GetFCodeRight(GS_FuncName);
            if (_FCodeRight != null && _FCodeRight.IsEnabled)
            {
                if (_FCodeRight.IsSignature)
                {
                    // rc is copied only when CheckSign returns true, so a refused signature
                    // reports -1. For example, CheckSign returning false gives the message
                    // "…加簽資料異常:-1".
                    int ResultRC = -1;
                    try
                    {
                        FSCAPI_Base FSCAPI_Base = new FSCAPI_Base();
                        Encoding enc = Encoding.GetEncoding("BIG5");

                        AcnoDetail detail = acno.AcnoDetail;
                        string Pfxpath = detail.Pfxpath;
                        string PfxPass = detail.PfxPass;
                        string CustID = detail.ID;

                        if (CheckSign(Pfxpath, PfxPass, CustID, acno.CertInfo, abyPlainText, out var rc, out var result))
                        {
                            bolResult = true;
                            ResultRC = rc;
                            signatureResult = result;
                        }

                        // Also fails when CheckSign returned true but with a non-zero rc or a null
                        // result.
                        if (ResultRC != 0 || signatureResult == null)
                        {
                            StrMsg = $"{funcName} 執行異常，加簽資料異常:{ResultRC}";
                            response = CallErrorOnResponse(1, 9, "", intHandle, StrMsg);
                            LogHandle.WriteTxtLog(enumLogType.System, "[DibRqSb] Msg:" + StrMsg, "", nameof(CheckEnabledAndSignatureCore));
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception during signing is reported with the same index 9, and its
                        // message is added to the text.
                        StrMsg = $"{funcName} 執行異常，加簽資料異常:{ResultRC} Msg:{ex.Message}";
                        response = CallErrorOnResponse(1, 9, "", intHandle, StrMsg);
                        LogHandle.WriteTxtLog(enumLogType.System, "[DibRqSb] Msg:" + StrMsg, "", nameof(CheckEnabledAndSignatureCore));
                        return false;
                    }
                }
                else
                {
                    bolResult = true;
                }
            }
            else
            {
                // GS 連線有問題沒有下到GSFuncName 就會跑到這個判斷。
                StrMsg = funcName + " 執行異常， 無FunctionID權限";
                response = CallErrorOnResponse(1, 5, "", intHandle, StrMsg);
                LogHandle.WriteTxtLog(enumLogType.System, "[DibRqSb] Msg:" + StrMsg + " GSFuncName:" + GS_FuncName, "", nameof(CheckEnabledAndSignatureCore));
                return false;
            }
            response = null;
            return bolResult;
        }

        /// <summary>
        /// Wrapper for callers that need only the bool and the signature, not the error response.
        /// </summary>
        private bool CheckEnabledAndSignature(string funcName, Acno acno, out string signatureResult, byte[] abyPlainText = null)
        {
            return CheckEnabledAndSignatureCore(funcName, acno, out signatureResult, out _, abyPlainText);
        }
    }

}
