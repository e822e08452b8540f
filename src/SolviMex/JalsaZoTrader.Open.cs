/*
 * Opens the trading connection. It first loads the host settings for the current environment mode,
 * prunes old log files, and checks whether this library's version has reached end of service. It
 * then compares the configured hosts with the persisted ones and warns about any change. After a
 * channel check it obtains the group gRPC client, and when SetRunStatus succeeds it schedules a
 * ten-second heartbeat for the logged-in accounts. Outcomes are reported through CallOnResponse
 * codes. Open returns false only when the version check says service has ended, and exceptions in
 * the main sequence are rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks; 
using BusinessLogicLayer;
using NX_LiteShareLibrary;
using GrpcConnects;
using Microsoft.Extensions.Logging;

using Nexus.TCBus.NXLogin;


using System.Threading.Tasks.Dataflow;
using JalsaZo.Extension;

#pragma warning disable IDE0060 // 基於相容性的考量 移除未使用的參數

namespace SolviMex
{
    public partial class JalsaZoTrader : IModule
    {
        public async Task<bool> Open(bool bShowMsgBox = true)
        {
            async Task<bool> CheckVerAndPopShowMessage(bool bShowMsgBox = true)
            {
                try
                {
                    // A failure here is reported with code 3, and the method carries on with
                    // whatever apiInfo already holds.
                    var apiInfoForJson = await APIHandle.GetAPIInfoForJson(EnvMode.Value);
                    apiInfo = APIHandle.GetAPIInfo(apiInfoForJson);
                    apiInfo.GenericServer(EnvMode.ToString(), out var outServerList, out var outServerListForLog); 
                }
                catch(Exception ex)
                {
                    LogEx.LogException(ex, "", "開啟連線");
                    CallOnResponse(0, 3, "", 0, $"[{"開啟連線"}] {"無法取得服務主機設定檔"}");
                }
                #region  舊log移除
                try
                {
                    string logBasePath = LogHandle.SaveLogPath;
                    // With RetentionLogDay 30, the cutoff handed to DeleteOldFiles is midnight
                    // thirty days before today.
                    var removeDate = DateTime.Now.Date.AddDays(-apiInfo.RetentionLogDay);

                    // 保證只刪除 .dll 同層下 BinaryLog 目錄
                    string? binaryLogPath = null;
                    try
                    {
                        string dllPath = Platform.取得當前執行程式的所在路徑();
                        if (!string.IsNullOrEmpty(dllPath))
                        {
                            string dllDir = Path.GetDirectoryName(dllPath)!;
                            if (!string.IsNullOrEmpty(dllDir))
                            {
                                binaryLogPath = Path.Combine(dllDir, "BinaryLog");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Extension.Log(LogLevel.Warning, $"無法取得 BinaryLog 路徑: {ex.Message}", "Open");
                    }

                    // 如果無法取得 DLL 路徑,fallback 到應用程式根目錄 (容器環境、嵌入式場景)
                    if (string.IsNullOrEmpty(binaryLogPath))
                    {
                        binaryLogPath = Path.Combine(AppContext.BaseDirectory ?? Directory.GetCurrentDirectory(), "BinaryLog");
                    }

                    // Each directory is pruned only if it exists, so a missing folder is skipped.
                    // Any error in this block is logged and does not stop Open.
                    if (!string.IsNullOrEmpty(logBasePath) && Directory.Exists(logBasePath))
                    {
                        DeleteOldFiles(logBasePath, "JalsaZo", removeDate);
                    }
                    if (!string.IsNullOrEmpty(binaryLogPath) && Directory.Exists(binaryLogPath))
                    {
                        DeleteOldFiles(binaryLogPath, "Binary", removeDate);
                    }
                }
                catch(Exception ex)
                { 
                    LogEx.LogException(ex, "移除舊log", "Open");
                }
                #endregion

                var dtToday = DateTime.Today;
                if (!string.IsNullOrEmpty(apiInfo.Version) && 
                    Version.TryParse(strDllFileVersion, out var dllVersion) &&
                    Version.TryParse(apiInfo.Version, out var remoteVersion) &&
                    dllVersion <= remoteVersion &&
                    DateTime.ParseExact(apiInfo.EXpireRemindDate, "yyyyMMdd", null) < dtToday)
                {
                    var dtExpireDate = DateTime.ParseExact(apiInfo.ExpireDate, "yyyyMMdd", null);
                    var blistop = dtExpireDate <= dtToday;
                    var msg = blistop ? $"API版本過舊,請至官網下載更新!!{Environment.NewLine}此版本己終止服務!!" : $"API版本過舊,請至官網下載更新!!{Environment.NewLine}此版本將於[{dtExpireDate:yyyy-MM-dd}]終止服務!!";
                    if (bShowMsgBox)
                    {
                        LogHandle.WriteTxtLog(enumLogType.System, $"[{"更新API版本通知"}] Msg:{msg}");
                        CallOnResponse(0,4, "", 0, $"[{"更新API版本通知"}] {msg}");
                    }
                    // True means the expiry date is today or earlier, which makes Open return
                    // false without connecting. The message is skipped when bShowMsgBox is false,
                    // but the result is the same.
                    return blistop;
                }
                return false;
            }

            try
            {
                if(await CheckVerAndPopShowMessage(bShowMsgBox)) return false;

                // GenericServer runs again here to get the host dictionary plus the server lists
                // that the group connection uses.
                var svrHostDict = apiInfo.GenericServer(EnvMode.ToString(), out var outServerList, out var outServerListForLog);

                #region  檢查連線主機是否更換
                // Only keys already recorded in Persistence.XChangeLog are compared, and a warning
                // goes out when the recorded host differs from the first host now configured. The
                // message reads index 1, so each host list needs at least two entries.
                foreach(var generic in svrHostDict.WhereNotNull(kv => apiInfo.Persistence.XChangeLog.TryGetValue(kv.Key, out var _))
                    .Where(kv=> apiInfo.Persistence.XChangeLog[kv.Key] != kv.Value[0]))
                {
                    var lstHost = generic.Value; 
                    CallOnResponse(0,4, "", 0, $"提醒！需連線主機{(lstHost[0].Contains(lstHost[1])? lstHost[1]: lstHost[0])}已有異動，請再次確認設定要連線的電腦主機名稱或IP是否正確，如有疑義請撥服務電話 0800-000-000。");
                }
                await apiInfo.Save(); 
                #endregion

                await ConnLogin.通道檢查(a => { }, b => { }, IntPtr.Zero, strUID);
                GrpcClient? grpcClient = await ConnLogin.取得群組連線(outServerList,outServerListForLog);
                
                void action()
                {
                    // Sends one heartbeat carrying every logged-in account joined by commas
                    // (accounts A and B become "A,B") to the login client's buffer block. A null
                    // or empty account list sends nothing.
                    var lstAcc = grpcClient.LoginAccountList;
                    if (lstAcc?.Count > 0)
                    {
                        HeartBitRQ heartBitRQ = new() { Type = HeartBitType.HeartBitLongLink };
                        heartBitRQ.KeyValue.Add("Account", string.Join(",", lstAcc));
                        DataflowBlock.Post(ModuleHandle<LoginSVCClientHandle>.Instance.BufferBlock,
                            (grpcClient.LoginAccount, heartBitRQ));
                    }
                }; 

                if (await SetRunStatus())
                {
                    string scheduleName = "LoginAccountConnection";
                    TimeSpan interval = TimeSpan.FromSeconds(10);
                    // The schedule is registered only after SetRunStatus succeeds.
                    NX_LiteShareLibrary.Schedule.Schedule.CreatePerTimeSpanSchedule(scheduleName, interval, action);

                    CallOnResponse(0, 1, "", intHandle, "交易主機 Is Connected!!");
                    IsGsDisconnected = false;
                }
                else
                { 
                    CallOnResponse(0, 0, "", intHandle, "無法連線交易主機");
                }

                // LoginClientHandle is created whether or not the run status succeeded.
                LoginClientHandle = new LoginSVCClientHandle(ChannelSetting.GetChannelSetting("NX_LoginSVCClient").GetCurrentHandle());
            }
            catch (Exception ex)
            { 
                throw;
            } 

            return true;
        }
    }
}
