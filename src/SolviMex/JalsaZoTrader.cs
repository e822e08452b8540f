/*
 * Registers this module, starts response handling and sets up a reconnect routine, then offers
 * guarded wrappers that run a request only after a fixed chain of checks: connection state,
 * gRPC/block state, call limit, account lookup in dicAcno, an optional per-account check, and the
 * enabled/signature check. A non-null result from the request becomes a success response, and
 * anything else becomes an error response. Open stores the environment mode and starts a
 * background start-up when the mode changes or the connection is down. 連線流程 drops the old quote
 * servers, waits for permission on a ConnectTask, loads server settings and opens the quote
 * servers again. RqSb runs subscribe and unsubscribe jobs one after another on a queue. Each job
 * compares the request with the account's subscription table, enforces per-call and total limits,
 * sends packets per market in parallel, and updates the table after each successful send.
 */
#region 引用函式庫
using System;
using BusinessLogicLayer;
using Nexus.TCBus.NXLogin;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Runtime.InteropServices;
using static APIInfo;
using System.Runtime.CompilerServices;
using System.Threading.Tasks.Dataflow;
using JalsaZo.Extension;
#endregion

namespace SolviMex
{
    public partial class JalsaZoTrader : IModule
    {
        /// <summary>
        /// Init creates it around this instance; it stays null until Init has run.
        /// </summary>
        private EasyLocker<JalsaZoTrader> ConnectState = null;

        private bool 是否呼叫過Open = false;

        /// <summary>
        /// An expression-bodied property, so the registry is read on every access and RqSb uses
        /// whichever GrpcClient is registered at call time.
        /// </summary>
        private static GrpcClient grpcClient => BusinessLogicLayer.ModuleHandle<GrpcClient>.Instance;

        internal LoginSVCClientHandle LoginClientHandle = null;

        private int? LastHash = null;

        /// <summary>
        /// RqSb posts every subscribe job here. Init creates the queue, so RqSb depends on Init
        /// having run first.
        /// </summary>
        private EasyActionBlock<Action> RqSbExecuteQueue = null;

        #region OnResponse事件處理
        public event OnResponseEventHandler OnResponse;
        #endregion

        /// <summary>
        /// Registers this instance with the module registry, creates the locker, starts the receive
        /// routine, registers the reconnect callback, and creates the queue that RqSb posts to.
        /// </summary>
        private void Init()
        {
            BusinessLogicLayer.LogicHandle.RegisterModule<JalsaZoTrader>(() => this, BusinessLogicLayer.RegisterMode.NullRegister);

            ConnectState = EasyLocker.CreateLocker(this);

            // The returned task is discarded, so Init does not wait for the receive routine to
            // finish.
            _ = ResponseRecive();

            // Each reconnect creates a fresh ConnectTask, hands it to ReOpenQuoteServer through
            // Update, and then starts 連線流程 with the current lstQuoteServerInfo, so the servers in
            // use are disconnected before new ones are loaded.
            ReOpenQuoteServer.Execute(x =>
            {
                var newTask = new ConnectTask();

                ReOpenQuoteServer.Update(newTask);

                連線流程(newTask, lstQuoteServerInfo);
            });

            RqSbExecuteQueue = new EasyActionBlock<Action>((action) =>
            {
                // Null actions are skipped, so posting null does nothing instead of throwing.
                if (action != null)
                {
                    action.Invoke();
                }
            }, 1);
        }

        /// <summary>
        /// Passed as the handle argument of every CallOnResponse in RqSb. Nothing shown assigns it,
        /// so it stays 0.
        /// </summary>
        int intHandle = 0;
        private bool IsAlreadyDisposed = false;
        private bool IsAlreadyJumpMessage = false;

        /// <summary>
        /// Language handed to every ObberaDataHelper that RqSb builds.
        /// </summary>
        private enumLangType enumLng;

        /// <summary>
        /// 環境類型
        /// </summary>
        internal APIInfo apiInfo;// 環境

        /// <summary>
        /// Null until Open runs. 連線流程 reads EnvMode.Value, so Open must have set a mode before
        /// settings can be fetched.
        /// </summary>
        internal enumEnvironmentMode? EnvMode;

        /// <summary>
        /// Runs func for the account only if every gate passes, in a fixed order: disconnected,
        /// gRPC/block, call limit, account lookup, acnoCheck, enabled/signature. A failing gate
        /// returns its own response converted with As&lt;T&gt;. A missing account, a null result or
        /// an exception each produce an error response with code 1 and dwIndex. While disconnected
        /// it returns null instead of any response.
        /// </summary>
        private OnResponse<T> CheckWithResponse<T>(string Account, string clientName, uint dwIndex, enumLangType lng, Func<AcnoDetail, T> func, [CallerMemberName]string functionName = "", Func<Acno,OnResponse<T> > acnoCheck = null)
        {
            try
            {
                // Returning null means no response object is produced while disconnected; Check
                // turns this null into false.
                if (IsGsDisconnected)
                {
                    return null;
                }

                OnResponse resp;

                // Each Core check signals failure by returning false and filling resp, which is
                // then passed on in typed form.
                if (!CheckGRPCandBlockCore(Account, functionName, clientName, out resp))
                    return resp.As<T>();

                if (!CheckFuncWorkCore(functionName, Account, enumQueryErrorType.OverRQRPLimit, 0, out resp))
                    return resp.As<T>();
                // The lookup runs inside dicAcno.Execute and yields null for an unknown account,
                // which leads to the error response below.
                var acno = this.dicAcno.Execute(x =>
                {
                    if (!x.TryGetValue(Account, out Acno a)) return null;
                    return a;
                });
                if (acno == null)
                {
                    LogHandle.WriteTxtLog(enumLogType.System, $"[{functionName}] Msg:TryGetValue_Acno=NULL", "", nameof(CheckWithResponse));
                    return CallErrorOnResponse(1, dwIndex, "", 0, $"{functionName} 執行異常，無法取得帳戶資料").As<T>();
                }

                // acnoCheck lets the caller reject per account: any non-null response it returns
                // goes back unchanged, and null lets processing continue to the signature check.
                if (acnoCheck != null)
                {
                    var result = acnoCheck(acno);
                    if (result != null)
                    {
                        return result;
                    }
                }

                string DigestUserNameWithServerTime;
                // In this overload only the pass/fail result and resp are used; the digest is not
                // passed on.
                if (!CheckEnabledAndSignatureCore(functionName, acno, out DigestUserNameWithServerTime, out resp))
                    return resp.As<T>();

                // Example: if func returns an object, the caller gets
                // CallOnResponseWithResponse(1, dwIndex, functionName, 0, value); if it returns
                // null, the RP=NULL log is written and an error response follows.
                var oReturn = func(acno.AcnoDetail);
                if (oReturn != null)
                {
                    return CallOnResponseWithResponse<T>(1, dwIndex, functionName, 0, oReturn);
                }
                LogHandle.WriteTxtLog(enumLogType.System, $"[{functionName}] Msg: RP=NULL", "", nameof(CheckWithResponse));
                return CallErrorOnResponse(1, dwIndex, "", 0, $"{functionName} 執行異常，無法取得資料").As<T>();
            }
            catch (System.Exception ex)
            {
                LogEx.LogException(ex, "", nameof(CheckWithResponse));
                return CallErrorOnResponse(1, dwIndex, "", 0, $"{functionName} 執行異常").As<T>();
            }
        }

        /// <summary>
        /// Reduces the response to a flag: both a null response (the disconnected case) and a
        /// response whose Success is false give false.
        /// </summary>
        private bool Check<T>(string Account, string clientName, uint dwIndex, enumLangType lng, Func<AcnoDetail, T> func, [CallerMemberName] string functionName = "")
        {
            return this.CheckWithResponse<T>(Account, clientName, dwIndex, lng, func, functionName)?.Success ?? false;
        }

        /// <summary>
        /// 執行指定動作，存在任一錯誤則呼叫"OnResponse"事件將錯誤訊息及事件代碼回傳。
        /// </summary>
        /// <typeparam name="T">簽進簽出DLL回傳的實體類型</typeparam>
        /// <param name="Account">登入帳號</param>
        /// <param name="clientName">使用端名稱</param>
        /// <param name="dwIndex">唯一值</param>
        /// <param name="lng">錯誤訊息的語系代碼</param>
        /// <param name="func">要執行的動作，Func(acnoDetail, 原始訊息(string簽章)，原始訊息(byte陣列)，string)，簽進簽出DLL加入訊息。</param>
        /// <param name="abyPlainTextFunc">PlainText，要加入簽進簽出DLL的訊息</param>
        /// <param name="functionName">呼叫功能名稱</param>
        private OnResponse<T> CheckWithResponse<T>(string Account, string clientName, uint dwIndex, enumLangType lng, Func<AcnoDetail, string, string, T> func, Func<(byte[], string)> abyPlainTextFunc, [CallerMemberName] string functionName = "", Func<Acno, OnResponse<T>> acnoCheck = null)
        {
            // Uses the same gates as the other overload. The payload is built by abyPlainTextFunc
            // after the account checks and before signing. Its byte part is signed, and its string
            // part is given to func together with the digest.
            try
            {
                if (IsGsDisconnected)
                {
                    return null;
                }

                OnResponse resp;

                if (!CheckGRPCandBlockCore(Account, functionName, clientName, out resp))
                    return resp.As<T>();

                if (!CheckFuncWorkCore(functionName, Account, enumQueryErrorType.OverRQRPLimit, 0, out resp))
                    return resp.As<T>();

                var acno = this.dicAcno.Execute(x =>
                {
                    if (!x.TryGetValue(Account, out Acno a)) return null;
                    return a;
                });
                if (acno == null)
                {
                    LogHandle.WriteTxtLog(enumLogType.System, $"[{functionName}] Msg:TryGetValue_Acno=NULL", "", nameof(CheckWithResponse));
                    return CallErrorOnResponse(1, dwIndex, "", 0, $"{functionName} 執行異常，無法取得帳戶資料").As<T>();
                }

                if (acnoCheck != null) {
                    var result = acnoCheck(acno);
                    if (result != null)
                    {
                        return result;
                    }
                }

                // Built only after the account and acnoCheck have passed, so rejected requests
                // never build a payload. Item1 is the data to sign and Item2 is the text passed to
                // func.
                var bySendByte = abyPlainTextFunc();

                if (!CheckEnabledAndSignatureCore(functionName, acno, out string DigestUserNameWithServerTime, out resp, bySendByte.Item1))
                    return resp.As<T>();

                var oReturn = func(acno.AcnoDetail, DigestUserNameWithServerTime, bySendByte.Item2);
                if (oReturn != null)
                {
                    return CallOnResponseWithResponse<T>(1, dwIndex, functionName, 0, oReturn);
                }
                LogHandle.WriteTxtLog(enumLogType.System, $"[{functionName}] Msg: RP=NULL", "", nameof(CheckWithResponse));
                return CallErrorOnResponse(1, dwIndex, "", 0, $"{functionName} 執行異常，無法取得資料").As<T>();
            }
            catch (System.Exception ex)
            {
                LogEx.LogException(ex, "", nameof(CheckWithResponse));
                return CallErrorOnResponse(1, dwIndex, "", 0, $"{functionName} 執行異常").As<T>();
            }
        }

        /// <summary>
        /// Runs its own chain with the non-Core check methods instead of calling CheckWithResponse.
        /// It therefore has no disconnected check and no acnoCheck, and builds no success response.
        /// Every failure, including an exception, simply returns false.
        /// </summary>
        private bool Check<T>(string Account, string clientName, uint dwIndex, enumLangType lng, Func<AcnoDetail, string, string, T> func, Func<(byte[], string)> abyPlainTextFunc, [CallerMemberName] string functionName = "")
        {
            try
            {
                if (!CheckGRPCandBlock(Account, functionName, clientName))
                    return false;
                if (!CheckFuncWork(functionName, Account, enumQueryErrorType.OverRQRPLimit, 0))
                    return false;
                Acno acno = this.dicAcno.Execute(x =>
                {
                    if (!x.TryGetValue(Account, out Acno a)) return null;
                    return a;
                });
                if (acno == null)
                {
                    LogHandle.WriteTxtLog(enumLogType.System, $"[{functionName}] Msg:TryGetValue_Acno=NULL", "", nameof(Check));
                    return false;
                }
                var bySendByte = abyPlainTextFunc();
                if (!CheckEnabledAndSignature(functionName, acno, out string DigestUserNameWithServerTime, bySendByte.Item1))
                    return false;

                // Success depends only on func returning non-null; the returned value itself is
                // discarded.
                if (func(acno.AcnoDetail, DigestUserNameWithServerTime, bySendByte.Item2) != null)
                {
                    return true;
                }
                LogHandle.WriteTxtLog(enumLogType.System, $"[{functionName}] Msg: RP=NULL", "", nameof(Check));
                return false;
            }
            catch (System.Exception ex)
            {
                LogEx.LogException(ex, "", nameof(Check));
                return false;
            }
        }

        /// <summary>
        /// Returns true when the batch must be rejected, with response set to the error, and false
        /// when it may proceed. With SecurityControl off it always returns false. An unknown
        /// account is rejected with code 3 whatever funcCode is. Example: with BATCHCount 20,
        /// listCount 25 gives true with the OverRQRPOrderLimit message, 0 gives true with the
        /// object-check message, and 20 gives false.
        /// </summary>
        private bool CheckOverRQRPOrderLimit(string Account, uint funcCode, string functionName, int listCount, out OnResponse response)
        {
            response = null;
            if (!apiInfo.SecurityControl)
                return false;
            var acno = dicAcno.Execute(x =>
            {
                if (!x.TryGetValue(Account, out Acno a)) return null;
                return a;
            });
            if (acno == null)
            {
                string msg = $"{functionName} 執行異常，尚未登入";
                LogHandle.WriteTxtLog(enumLogType.System, $"[RqSb] Msg:{msg}", "", nameof(CheckOverRQRPOrderLimit));
                response = CallErrorOnResponse(1, 3, "", 0, msg);
                return true;
            }
            try
            {
                if (listCount < 1)
                {
                    LogHandle.WriteTxtLog(enumLogType.System, $"[{functionName}] Msg:{"lstSTOStrategy.Count < 1"} ", "", nameof(CheckOverRQRPOrderLimit));
                    response = CallErrorOnResponse(1, funcCode, "", 0, functionName + " 執行異常，請檢查物件是否有誤");
                    return true;
                }

                // BATCHCount is the per-account ceiling, and a count equal to it is allowed.
                int orderLimit = acno.AccountControl.BATCHCount;
                if (listCount > orderLimit)
                {
                    string strErrMessage = APIHandle.ShowLimitMessage(enumQueryErrorType.OverRQRPOrderLimit, functionName ?? "", orderLimit);
                    LogHandle.WriteTxtLog(enumLogType.System, $"[{functionName ?? ""}] Msg:{$"lstSTOStrategy.Count > {orderLimit}"} ", "", nameof(CheckOverRQRPOrderLimit));
                    response = CallErrorOnResponse(1, funcCode, "", 0, strErrMessage);
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                // Because false means "not over the limit", an exception here lets the batch
                // through with response left null.
                LogEx.LogException(ex, "", nameof(CheckOverRQRPOrderLimit));
                return false;
            }
            return false;
        }

        /// <summary>
        /// 開啟連線服務
        /// </summary>
        public void Open(enumEnvironmentMode Mode = enumEnvironmentMode.PROD)
        {
            // Restarts only when the mode differs from the stored one or the connection is down.
            // The first call always differs, because EnvMode starts null. A repeat call with the
            // same mode while connected does nothing.
            try
            {
                if (!(EnvMode == Mode) || IsGsDisconnected)
                {
                    // Stored before the background task starts, so 連線流程 reads the new mode.
                    EnvMode = Mode;

                    // The start-up runs on the thread pool and is not awaited, so Open returns
                    // early and this catch never sees errors raised inside it.
                    Task.Run(async () =>
                    {
                        await new gu { doit = this, Mode = Mode }.StartAsync();
                    });
                }
            }
            catch (System.Exception ex)
            {
                LogEx.LogException(ex, "");
            }
        }

        public void Ini(IConfiguration configuration)
        {
        }

        /// <summary>
        /// 使用非同步的方式先中斷舊的報價主機連線，取得AP主機清單後開啟報價主機連線。
        /// </summary>
        private void 連線流程(ConnectTask connectTask, List<ServerInfo> lstQuoteServer)
        {
            // Runs on the thread pool, and callers are not awaited. The only completion signal is
            // connectTask.連線完成, which the finally sets on every path, including cancellation and
            // errors.
            Task.Run(async () =>
            {
                //1.斷線
                if (lstQuoteServer != null)
                {
                    // Old servers are disconnected before the wait, so they are dropped even if
                    // this attempt is later cancelled.
                    for (int i = 0; i < lstQuoteServer.Count; i++)
                    {
                        lstQuoteServer[i].PMMServerDisconnect();
                    }
                }

                // Nothing below runs until the owner of the ConnectTask completes 允許連線.
                await connectTask.允許連線.Task;
                try
                {
                    //如果取消連線事件沒有被呼叫就走取得AP流程
                    if (!connectTask.取消連線.IsCancellationRequested)
                    {
                        try
                        {
                            APIInfoForJson json = null;
                            // Settings are fetched only while apiInfo is null. Otherwise only
                            // GenericServer runs, rebuilding the server lists for the current
                            // EnvMode.
                            if(apiInfo == null)
                            {
                                 json = await APIHandle.GetAPIInfoForJson(EnvMode.Value);
                                 apiInfo = APIHandle.GetAPIInfo(json);
                            }
                            List<APIInfo.ServerInfo> lstGrpcServer;
                            // lstQuoteServer is the method parameter reused as the out target, so
                            // from here on it holds the new quote server list.
                            apiInfo.GenericServer(EnvMode.ToString(), out lstGrpcServer, out lstQuoteServer);
                        }
                        catch (System.Exception ex)
                        {
                            // A settings failure is reported with code 3 but does not stop the
                            // flow. If it happened before GenericServer, the old list passed in is
                            // what gets stored and reopened below.
                            LogEx.LogException(ex, "", "開啟連線");
                            CallOnResponse(0, 3, "", 0, $"[{"開啟連線"}] {"無法取得服務主機設定檔"}");
                        }
                    }

                    // Checked again after the settings fetch, so a cancellation during the await
                    // keeps the new list from being stored or opened.
                    if (connectTask.取消連線.IsCancellationRequested)
                        return;

                    // RqSb routes packets by this shared list, so it is replaced before
                    // OpenQuoteServer runs.
                    lstQuoteServerInfo = lstQuoteServer;
                    OpenQuoteServer();
                }
                catch (System.Exception ex)
                {
                    LogEx.LogException(ex, "", "連線流程");
                }
                finally
                {
                    // TrySetResult does not throw if the result is already set.
                    connectTask.連線完成.TrySetResult();
                }
            });
        }

        /// <summary>
        /// 刪除指定目錄下，符合前綴名稱且檔案修改日期早於指定時間的檔案
        /// </summary>
        /// <param name="directoryPath">目錄路徑</param>
        /// <param name="filePrefix">檔案前綴名稱 (不區分大小寫)</param>
        /// <param name="deleteBeforeDate">刪除此日期之前的檔案</param>
        private static void DeleteOldFiles(string directoryPath, string filePrefix, DateTime deleteBeforeDate)
        {
            // Example: prefix "log" with a cutoff of today's midnight deletes "Log_a.txt" written
            // yesterday, keeps "catalog.txt" because the name must start with the prefix, and
            // skips ".log" because it starts with a dot. A missing directory only logs at Debug
            // level.
            try
            {
                if (!System.IO.Directory.Exists(directoryPath))
                {
                    Extension.Log(LogLevel.Debug, $"目錄不存在，跳過刪除: {directoryPath}", nameof(DeleteOldFiles));
                    return;
                }

                var directoryInfo = new System.IO.DirectoryInfo(directoryPath);
                var filesToDelete = directoryInfo.EnumerateFiles()
                    .Where(f =>
                    {
                        // 略過隱藏檔案：macOS 會建立 .DS_Store、._開頭檔案（資源分支）等隱藏檔
                        if (f.Name.StartsWith(".", StringComparison.Ordinal) || f.Name.StartsWith("._", StringComparison.Ordinal))
                            return false;

                        // The prefix is matched against the name without its extension.
                        // LastWriteTime is local time and is compared by ticks, whatever the Kind
                        // of deleteBeforeDate.
                        return System.IO.Path.GetFileNameWithoutExtension(f.Name)
                            .StartsWith(filePrefix, StringComparison.OrdinalIgnoreCase)
                            && f.LastWriteTime < deleteBeforeDate;
                    })
                    .ToList();

                int deleted = 0;
                int failed = 0;
                // A failed file is counted and logged, and the loop moves on to the next file.
                foreach (var file in filesToDelete)
                {
                    try
                    {
                        // macOS 上先解除唯讀屬性再刪除
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && file.IsReadOnly)
                        {
                            file.IsReadOnly = false;
                        }
                        file.Delete();
                        deleted++;
                        Extension.Log(LogLevel.Debug, $"已刪除舊檔案: {file.Name}", nameof(DeleteOldFiles));
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        // 權限不足，檔案可能受系統保護或正被其他應用程式存取
                        failed++;
                        LogEx.LogException(ex, $"刪除檔案失敗(權限不足):{file.Name}", nameof(DeleteOldFiles));
                    }
                    catch (System.IO.IOException ex)
                    {
                        // 檔案可能被其他程序使用中
                        failed++;
                        string platformHint = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "（可能被 Time Machine/Spotlight 使用中）" : "";
                        LogEx.LogException(ex, $"刪除檔案失敗(檔案使用中{platformHint}):{file.Name}", nameof(DeleteOldFiles));
                    }
                    catch (System.Exception ex)
                    {
                        failed++;
                        LogEx.LogException(ex, $"刪除檔案失敗: {file.Name}", nameof(DeleteOldFiles));
                    }
                }

                // The summary is logged only when at least one file matched.
                if (filesToDelete.Count > 0)
                {
                    Extension.Log(LogLevel.Information, $"刪除 {filePrefix} 舊檔案完成 - 成功: {deleted}, 失敗: {failed}, 總數: {filesToDelete.Count}", nameof(DeleteOldFiles));
                }
            }
            catch (System.Exception ex)
            {
                LogEx.LogException(ex, $"列舉目錄檔案失敗: {directoryPath}", nameof(DeleteOldFiles));
            }
        }

        #region 報價兩大函式封裝
        /// <summary>
        /// Returns as soon as the job is posted; the work then runs on RqSbExecuteQueue. The
        /// account's 報價訂閱商品表 maps each product key from GetUnQuoteIndex to a set of
        /// "QuoteType|index type" strings, so one product can be held under several quote types.
        /// Example: adding items A and B when A's set already holds the same pair sends only B.
        /// </summary>
        private void RqSb<T>(uint uintEventType, byte bySubscribeFlag, uint uintScreenID, string LoginAcno, enumQuoteType QuoteType, List<T> lstQuote,
            enumLangType Lng, Func<T, enumQuoteIndexType> getQuoteIndexType, Action<ObberaDataHelper, T> dataWriter,
            byte functionID1, byte functionID2, byte functionID3, byte functionID4) where T : QuoteBasic
        {
            RqSbExecuteQueue.Post(() =>
            {
                try
                {
                    // Declared outside the inner try so the catch below can name the function. It
                    // is still 0 if computing the id failed.
                    uint uintFunctionID = 0;
                    string strMessageContent = "";
                    try
                    {
                        // This helper is built only to turn the four bytes into a function id and
                        // is disposed right away.
                        using (ObberaDataHelper dataHelper = new ObberaDataHelper(enumLng))
                        {
                            dataHelper.SetFunctionID(functionID1, functionID2, functionID3, functionID4);
                            uintFunctionID = dataHelper.GetFunctionID;
                        }

                        string strFunctionName = ObberaShareFunction.GetFunctionName(uintFunctionID);
                        var acno = this.dicAcno.Execute(x =>
                        {
                            if (!x.TryGetValue(LoginAcno, out Acno a)) return null;
                            return a;
                        });
                        if (acno == null)
                        {
                            strMessageContent = strFunctionName + " 執行異常，尚未登入";
                            CallOnResponse(1, 3, "", intHandle, strMessageContent);
                            LogHandle.WriteTxtLog(enumLogType.System, "[RqSb] Msg:" + strMessageContent, "", nameof(RqSb));
                            return;
                        }

                        // FunctionCounter runs before the limit check, which is keyed by
                        // HeaderAccount and the function name.
                        APIHandle.FunctionCounter(acno, strFunctionName);
                        int qryCount = 0;
                        if (APIHandle.FunctionOverLimit($"{acno.HeaderAccount}_{strFunctionName}", out qryCount))
                        {
                            strMessageContent = APIHandle.ShowLimitMessage(enumQueryErrorType.OverRQRPLimit, strFunctionName, qryCount);
                            CallOnResponse(1, 13, "", intHandle, strMessageContent);
                            LogHandle.WriteTxtLog(enumLogType.System, "[RqSb] Msg:" + strMessageContent, "", nameof(RqSb));
                            return;
                        }

                        var accountControl = acno != null ? acno.AccountControl : apiInfo.AccountControlHandle.Execute(x => x);
                        // The per-call size limit applies only to adds and only with
                        // SecurityControl on, so unsubscribes of any size pass. Example: with
                        // QuoteSubCountForOnce 50, adding 60 items is rejected with
                        // OverSBOnceLimit.
                        if (apiInfo.SecurityControl && lstQuote.Count > accountControl.QuoteSubCountForOnce && bySubscribeFlag == ObberaConst.SUBSCRIBE_ADD)
                        {
                            strMessageContent = APIHandle.ShowLimitMessage(enumQueryErrorType.OverSBOnceLimit, strFunctionName, accountControl.QuoteSubCountForOnce);
                            CallOnResponse(2, 1, "", intHandle, strMessageContent);
                            LogHandle.WriteTxtLog(enumLogType.System, "[RqSb] Msg:" + strMessageContent, "", nameof(RqSb));
                            return;
                        }
                        var 已報價訂閱商品明細表 = acno.報價訂閱商品表;
                        // Inside one Execute, adds keep only pairs not yet in the table and
                        // removes keep only pairs that are present. x.Count is read in the same
                        // call, and it counts product keys, not pairs.
                        var (lstToSend, intOldCount) = 已報價訂閱商品明細表.Execute(x =>
                        {
                            IEnumerable<T> toSend = null;
                            if (bySubscribeFlag == ObberaConst.SUBSCRIBE_ADD)
                            {
                                //待訂閱
                                toSend = lstQuote.Where(q => !(x.TryGetValue(q.GetUnQuoteIndex(), out var set) && set.Contains($"{QuoteType}|{getQuoteIndexType(q)}")));
                            }
                            else
                            {
                                toSend = lstQuote.Where(q => x.TryGetValue(q.GetUnQuoteIndex(), out var set) && set.Contains($"{QuoteType}|{getQuoteIndexType(q)}"));
                            }

                            return (toSend.ToList(), x.Count);
                        });
                        // When there is nothing new to add or remove, the job ends silently with
                        // no response.
                        if (lstToSend.Count == 0)
                            return;

                        // Example: with QuoteSubMax 100 and 95 products already held, adding 6
                        // gives 101 and is rejected.
                        if (apiInfo.SecurityControl && bySubscribeFlag == ObberaConst.SUBSCRIBE_ADD && lstToSend.Count + intOldCount > accountControl.QuoteSubMax)
                        {
                            strMessageContent = APIHandle.ShowLimitMessage(enumQueryErrorType.OverSBTotalLimit, strFunctionName, accountControl.QuoteSubMax);
                            CallOnResponse(2, 1, "", intHandle, strMessageContent);
                            LogHandle.WriteTxtLog(enumLogType.System, "[RqSb] Msg:" + strMessageContent, "", nameof(RqSb));
                            return;
                        }

                        // The payload GUID ties the reply to this request. Count is signed: adding
                        // 3 items sends "3", removing 3 sends "-3".
                        var payload = Guid.NewGuid().ToString();
                        var req = new HeartBitRQ() { Type = HeartBitType.Http };
                        req.KeyValue.Add("Account", LoginAcno);
                        req.KeyValue.Add("Count", (lstToSend.Count * (bySubscribeFlag == ObberaConst.SUBSCRIBE_ADD ? 1 : -1)).ToString());
                        req.KeyValue.Add("payload", payload);

                        //滿足條件List<XXX>(商品清單)
                        grpcClient.ShareQryHeartBit(LoginAcno, req);
                        var (rq, rp) = WaitForHeartBitRP.WaitForReceive(payload, req, false).SafeResult(100);
                        // The total check runs only when a reply arrives, so a missing reply lets
                        // the request go ahead.
                        if (rq != null || rp != null)
                        {
                            if (rp != null)
                            {
                                rp.KeyValue.TryGetValue("Count", out var strCount);
                                // Example: with SubscribeTotalCount 1000, a reply Count of "1001"
                                // rejects, while "1000" or a non-numeric value passes.
                                if (int.TryParse(strCount, out var count) && count > apiInfo.SubscribeTotalCount)
                                {
                                    strMessageContent = $"{strFunctionName} 執行異常，訂閱的商品數將超過總可訂閱數量{apiInfo.SubscribeTotalCount}，請減少並重新訂閱";
                                    CallOnResponse(2, 1, "", intHandle, strMessageContent);
                                    LogHandle.WriteTxtLog(enumLogType.System, "[RqSb] Msg:" + strMessageContent, "", nameof(RqSb));
                                    return;
                                }
                            }
                        }


                        //呼叫查詢封包打包
                        Task.WaitAll(
                        lstToSend.GroupBy(x => Convert.ToByte(x.MarketType)).Select(x => (lstQuoteServerInfo.FirstOrDefault(s => s.LstMarket.Contains(x.Key) && lstMaxMarket.Contains(x.Key)), x)).Where(x => x.Item1 != null).Select(x =>
                            Task.Run(() =>
                            {
                                try
                                {
                                    var lstSub = x.Item2.ToList();


                                    using (ObberaDataHelper dataHelper = new ObberaDataHelper(enumLng))
                                    {
                                        dataHelper.SetFunctionID(functionID1, functionID2, functionID3, functionID4);
                                        // Packet layout: function id, item count, then each item
                                        // as written by dataWriter.
                                        dataHelper.SetUInt((uint)lstSub.Count);
                                        foreach (var item in lstSub)
                                        {
                                            dataWriter(dataHelper, item);
                                        }
                                        // The table changes only when DibRqSb returns true, so a
                                        // failed send leaves the subscription state as it was.
                                        if (x.Item1.ObberaPMMServer.DibRqSb(uintEventType, bySubscribeFlag, uintFunctionID, uintScreenID, enc.GetBytes(acno.HeaderAccount), enc.GetBytes(acno.HeaderPass), dataHelper.GetInputData()))
                                        {
                                            if (bySubscribeFlag == ObberaConst.SUBSCRIBE_ADD)
                                            {

                                                // The first pair for a product creates its set.
                                                已報價訂閱商品明細表.Execute(a =>
                                                {
                                                    foreach (var item in lstSub)
                                                    {
                                                        var key = item.GetUnQuoteIndex();
                                                        var value = $"{QuoteType}|{getQuoteIndexType(item)}";
                                                        if (!a.TryGetValue(key, out var set))
                                                        {
                                                            set = new HashSet<string>();
                                                            a.Add(key, set);
                                                        }
                                                        set.Add(value);

                                                    }
                                                });
                                            }
                                            else
                                            {
                                                // Removing a pair drops the product key once its set
                                                // is empty, so x.Count above counts only products
                                                // with at least one subscription.
                                                已報價訂閱商品明細表.Execute(a =>
                                                {
                                                    foreach (var item in lstSub)
                                                    {
                                                        var key = item.GetUnQuoteIndex();
                                                        var value = $"{QuoteType}|{getQuoteIndexType(item)}";
                                                        if (a.TryGetValue(key, out var set))
                                                        {
                                                            set.Remove(value);
                                                            if (set.Count == 0)
                                                            {
                                                                a.Remove(key);
                                                            }
                                                        }
                                                    }
                                                });
                                            }
                                        }
                                        dataHelper.ClearInputData();
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    // A failure in one group is only logged; other groups still
                                    // run and the caller gets no response for it.
                                    LogEx.LogException(ex, "", nameof(RqSb));
                                }
                            })).ToArray());
                    }
                    catch (System.Exception ex)
                    {
                        // Reports code 2/1 with the function name, which is looked up from id 0 if
                        // the failure came before the id was set.
                        strMessageContent = string.Format("{0} 執行異常", ObberaShareFunction.GetFunctionName(uintFunctionID));
                        CallOnResponse(2, 1, "", intHandle, strMessageContent);
                        LogHandle.WriteTxtLog(enumLogType.System, "[RqSb] Msg:" + strMessageContent + " ex:" + ex.ToString(), "", nameof(RqSb));
                    }
                }
                catch (Exception) { }
            });
        }
        #endregion
    }

}
