/*
 * Handles incoming server events and runs the account login sequence. HandleControl dispatches on
 * event type. Plain replies are checked for failed return codes or collected as service names.
 * Subscription pushes are wrapped into typed result objects and passed on through CallOnResponse.
 * Connect events send an echo to the matching trade or quote server, and a disconnect triggers
 * LogOut. LoginCore signs the caller name through CheckSign, then (for main accounts only) fetches
 * a hash and strategy levels over gRPC. It then loads API permissions and limits, merges those
 * limits into the shared apiInfo.AccountControlHandle, subscribes two real-report feeds whose
 * pushes come back through HandleControl, and registers the account in dicAcno, which
 * SetHeaderAccount later reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using libCGCrypt;
using Microsoft.Extensions.Logging;
using JalsaZo.Extension;

namespace SolviMex
{
    public partial class JalsaZoTrader : BusinessLogicLayer.IModule
    {
        #region 應答函數處裡

        /// <summary>
        /// Event callback for the server connection. functionName and errMsg are computed once for
        /// every branch; errMsg falls back to "RtnCode:n" when the return code has no entry in
        /// ErrMsgDis.
        /// </summary>
        private void HandleControl(object obj, MessageReceivedEventArgs e)
        {
            var functionName = ObberaShareFunction.GetFunctionName(e.GetFunctionID);
            var errMsg = ErrMsgDis.ContainsKey(e.GetReturnCode) ? ErrMsgDis[e.GetReturnCode] : $"RtnCode:{e.GetReturnCode}";
            switch (e.GetEventType)
            {
                case (uint)enumGsEvent.SOCKET_DATA:
                    // Formats the ID as eight uppercase, zero-padded hex digits so it matches the
                    // case labels, e.g. ID 0x15 becomes "00000015".
                    var functionID = string.Format("{0:X8}", e.GetFunctionID);
                    switch (functionID)
                    {
                        //檢核的ErrorCode要另外處理   
                        case "2864001A":    //CheckServerCode
                        // These three IDs return at once, so a failed return code on them produces
                        // no error callback here.
                        case "2864002D":    //PagInqUser
                        case "1469005B":
                            return;

                        case "00000015":
                            // Only successful replies, with return code 1, are read; each one
                            // appends one "name：description" entry to ISSVCNameList.
                            if (e.GetReturnCode != 1) return;
                            using (var dh = new ObberaDataHelper(enumLng))
                            {
                                dh.GetMsgLoad(e);
                                // The helper reads fields one after another, so the 18-character
                                // name must be read before the 20-character description. All
                                // whitespace is removed from the name, including inner spaces.
                                var 服務名 = string.Concat(dh.GetStr(18).Where(c => !char.IsWhiteSpace(c)));
                                var 服務說明 = dh.GetStr(20);
                                ISSVCNameList.Add(服務名 + "：" + 服務說明);
                                LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] IS_ServiceInfo:{1}  IS_ServiceName:{2}", "HandleControl", 服務名, 服務說明), "", "HandleControl");
                            }
                            break;
                        default:
                            // For any other plain reply, a return code other than 1 is treated as
                            // failure. The caller gets the mapped errMsg, while the log records
                            // the raw code.
                            if (e.GetReturnCode != 1)
                            {
                                CallOnResponse((int)enumResponseType.ErrorMsg_Callbeck, (uint)enumInfoMessageId.LogicError, "", intHandle, string.Format("{0} 執行異常，{1}", functionName, errMsg));
                                LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] {1} 執行異常，RtnCode={2}", "HandleControl", functionName, e.GetReturnCode), "", "HandleControl");
                            }
                            break;
                    }
                    return;
                case (uint)enumGsEvent.SOCKET_DATA_SUB:
                    var subFunctionID = ObberaShareFunction.GetFunctionID(e.GetFunctionID);
                    switch (subFunctionID)
                    {
                        case "200.10.10.26":
                            CallOnResponse((int)enumResponseType.DataSub_Callbeck, e.GetFunctionID, functionName, intHandle, new RealReport(e.GetData));
                            break;
                        case "200.10.10.27":
                            CallOnResponse((int)enumResponseType.DataSub_Callbeck, e.GetFunctionID, functionName, intHandle, new RealReportMerge(e.GetData));
                            break;
                        case "210.10.70.11":
                            CallOnResponse((int)enumResponseType.DataSub_Callbeck, e.GetFunctionID, functionName, intHandle, new WatchListResult(e.GetData));
                            break;
                        case "98.10.70.10":
                            CallOnResponse((int)enumResponseType.DataSub_Callbeck, e.GetFunctionID, functionName, intHandle, new WatchListAllResult(e.GetData));
                            break;
                        case "210.10.40.10":
                            CallOnResponse((int)enumResponseType.DataSub_Callbeck, e.GetFunctionID, functionName, intHandle, new StockTickResult(e.GetData));
                            break;
                        case "210.10.60.10":
                            CallOnResponse((int)enumResponseType.DataSub_Callbeck, e.GetFunctionID, functionName, intHandle, new FiveTickAResult(e.GetData));
                            break;
                        case "210.10.70.15":
                            CallOnResponse((int)enumResponseType.DataSub_Callbeck, e.GetFunctionID, functionName, intHandle, new MarketInfoResult(e.GetData));
                            break;
                        case "210.10.70.16":
                            // Parsed inline in a fixed order: 22-character key, market type byte,
                            // 12-character stock code, index flag byte. Only the trial-match time
                            // flag reads a time and forwards a report; every other flag is dropped
                            // without a callback.
                            using (var dh = new ObberaDataHelper(enumLangType.NORMAL))
                            {
                                dh.OutMsgLoad(e.GetData);
                                var rptData = new StockOtherInfoResult
                                {
                                    Key = dh.GetStr(22),
                                    MarketType = (enumMarketType)dh.GetByte(),
                                    StkCode = dh.GetStr(12),
                                    IndexFlag = (enumQuoteStkInfoIndexType)dh.GetByte()
                                };

                                // 只回傳 試搓時間 的 增量 報告
                                if (rptData.IndexFlag == enumQuoteStkInfoIndexType.試搓成交時間)
                                {
                                    rptData.TradeTime = dh.GetTObberaTime();
                                    CallOnResponse((int)enumResponseType.DataSub_Callbeck, e.GetFunctionID, functionName, intHandle, rptData);
                                }
                            }

                            break;
                        default:
                            // Unrecognised subscription IDs are still forwarded, carrying the raw
                            // data bytes instead of a typed object.
                            CallOnResponse((int)enumResponseType.DataSub_Callbeck, e.GetFunctionID, functionName, intHandle, e.GetData);
                            break;
                    }

                    break;
                case (uint)enumGsEvent.CONNECT:
                    // The event data holds the server name. After announcing the connection, the
                    // trade server under key "RQRP" is looked up and pinged.
                    CallOnResponse((int)enumResponseType.MsgInfo_Callbeck, (uint)enumInfoMessageId.Connect, "", intHandle, string.Format("{0}Is Connected!!", enc.GetString(e.GetData)));

                    ObberaMsg tradeApi = null;
                    APIHandle.GetPMMServer(ref lstTradeServerInfo, out tradeApi, "RQRP");
                    // The echo is sent only when a server object came back and reports ready;
                    // otherwise the connect is announced with no echo.
                    if (tradeApi != null && tradeApi.IsReady())
                    {
                        tradeApi.SendEcho("lstTradeServerInfo");
                    }

                    break;
                case (uint)enumGsEvent.CONNECT_PMMQuote:
                {
                    var quoteName = enc.GetString(e.GetData);
                  // Joins the code of every market label found in the quote server name. A name
                  // containing "國內期貨" gives "TF", a name matching two labels gives both codes run
                  // together, and a name matching none gives an empty string.
                  var quoteCode = string.Concat(new (string quote, string code)[]
                  {
                      ("台股", "TW"),
                      ("國內期貨", "TF"),
                      ("國外期貨", "OF"),
                      ("複委託", "OV"),
                  }.Where(x => quoteName.Contains(x.quote)).Select(x => x.code));

                    ObberaMsg quoteApi = null;
                    APIHandle.GetPMMServer(ref lstQuoteServerInfo, out quoteApi, quoteCode);
                    if (quoteApi != null && quoteApi.IsReady())
                    {
                        // The echo payload is the code padded to eight characters plus
                        // "ServerInfo", e.g. "TF" followed by six spaces and then "ServerInfo".
                        quoteApi.SendEcho(quoteCode.PadRight(8) + "ServerInfo");
                    }

                    CallOnResponse((int)enumResponseType.MsgInfo_Callbeck, (uint)enumInfoMessageId.Connect, "", intHandle, string.Format("{0}Is Connected!!", quoteName));
                    break;
                }
                case (uint)enumGsEvent.DISCONNECT:
                    CallOnResponse((int)enumResponseType.MsgInfo_Callbeck, (uint)enumInfoMessageId.Disconnect, "", intHandle, string.Format("{0}Is Disconnected", enc.GetString(e.GetData)));
                    // A disconnect from any server is announced first and then runs LogOut.
                    LogOut();
                    break;
                case (uint)enumGsEvent.SOCKET_ERROR:
                    // Socket errors report the raw return code instead of the mapped errMsg.
                    CallOnResponse((int)enumResponseType.ErrorMsg_Callbeck, (uint)enumInfoMessageId.LogicError, "", intHandle, string.Format("{0} Error執行異常，RtnCode={1}", functionName, e.GetReturnCode));
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Produces the encoded account and password bytes for request headers. With bCheck set, it
        /// validates and encodes the given values. Otherwise it takes the stored HeaderAccount and
        /// HeaderPass of an account already registered in dicAcno by LoginCore.
        /// </summary>
        private void SetHeaderAccount(string LoginAcno, string Pass, out byte[] abyAccount, out byte[] abyPass, bool bCheck = false)
        {
            try
            {
                if (bCheck)
                {
                    if (LoginAcno != null && Pass != null)
                    {
                        // The upper bound uses the untrimmed length, the lower bound the trimmed
                        // one. "  abc  " is 7 characters long but only 3 after trimming, so it is
                        // rejected.
                        if (LoginAcno.Length > 22 || LoginAcno.Trim().Length <= 5)
                            throw new Exception("帳號長度不正確");
                        if (Pass.Length > 20 || Pass.Trim().Length == 0)
                            throw new Exception("密碼長度不正確");

                        abyAccount = enc.GetBytes(LoginAcno);
                        abyPass = enc.GetBytes(Pass);
                    }
                    else
                        throw new Exception("參數不可為null");
                }
                else
                {
                    // Only the empty string counts as not entered here; a non-empty account that
                    // was never registered raises "尚未登入" instead.
                    if (LoginAcno != string.Empty)
                    {
                        var acno = dicAcno.Execute<Acno>(x => x.TryGetValue(LoginAcno, out var result) ? result : null);

                        if (acno != null)
                        {
                            abyAccount = enc.GetBytes(acno.HeaderAccount);
                            abyPass = enc.GetBytes(acno.HeaderPass);
                        }
                        else
                            throw new Exception("尚未登入");
                    }
                    else
                        throw new Exception("帳號未輸入");
                }
            }
            catch (Exception e)
            {
                // Every failure reaches the caller as a plain Exception that carries only the
                // original message.
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Checks the DLL version against apiInfo. It returns true only when the version is past
        /// its expiry, after sending a reject message and calling Close. When no version is
        /// configured, the DLL is newer, or the remind date has not passed, it returns false and
        /// sends nothing.
        /// </summary>
        internal bool CheckUpdateDLL(bool bShowMsgBox)
        {
            var strToday = System.DateTime.Now.ToString("yyyyMMdd");
            var text = "";
            if (!apiInfo.Version.Equals(""))
            {
                // This is a string comparison, not a numeric one, so "1.10" compares as lower than
                // "1.9" because '1' sorts before '9'.
                if (strDllFileVersion.CompareTo(apiInfo.Version) <= 0)
                {
                    // The dates are yyyyMMdd strings parsed as integers, so numeric order matches
                    // calendar order. An empty or non-numeric value makes int.Parse throw.
                    if (int.Parse(apiInfo.EXpireRemindDate) < int.Parse(strToday))
                    {
                        // An expiry date equal to today fails this test, so that day already takes
                        // the expired branch.
                        if (int.Parse(apiInfo.ExpireDate) > int.Parse(strToday))
                        {
                            text = string.Format("API版本過舊,請至官網下載更新!!\r此版本將於[{0}]終止服務!!", apiInfo.ExpireDate.ToString().Trim());
                            // The reminder pop-up is also suppressed when IsAlreadyJumpMessage is
                            // set. The RejectLogin message below is still sent in every case, and
                            // the method returns false.
                            if (bShowMsgBox && IsAlreadyJumpMessage == false)
                            {
                                LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg:{1}", "更新API版本通知", text), "", "CheckUpdateDLL");
                                CallOnResponse((int)enumResponseType.MsgInfo_Callbeck, (uint)enumInfoMessageId.UpdateApiMsg, "", 0, string.Format("[{0}] {1}", "更新API版本通知", text));
                            }
                            CallOnResponse((int)enumResponseType.MsgInfo_Callbeck, (uint)enumInfoMessageId.RejectLogin, "", 0, text);
                            LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg:{1}", "CheckUpdateDLL", text), "", "CheckUpdateDLL");
                            return false;
                        }
                        else
                        {
                            text = string.Format("API版本過舊,請至官網下載更新!!\r此版本己終止服務!!", apiInfo.ExpireDate.ToString().Trim());
                            // In the expired branch only bShowMsgBox is checked;
                            // IsAlreadyJumpMessage does not suppress this notice.
                            if (bShowMsgBox)
                            {
                                LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg:{1}", "更新API版本通知", text), "", "CheckUpdateDLL");
                                CallOnResponse((int)enumResponseType.MsgInfo_Callbeck, (uint)enumInfoMessageId.UpdateApiMsg, "", 0, string.Format("[{0}] {1}", "更新API版本通知", text));
                            }
                            CallOnResponse((int)enumResponseType.MsgInfo_Callbeck, (uint)enumInfoMessageId.RejectLogin, "", 0, text);
                            LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg:{1}", "CheckUpdateDLL", text), "", "CheckUpdateDLL");
                            Close();
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public void ShowPostA(bool bShowMsgBox)
        {
            var strMsg = "";
            if (!apiInfo.PostA.Equals(""))
            {
                // The announcement text stores line breaks as the two characters backslash and r;
                // they are turned into real carriage returns before it is shown.
                strMsg = apiInfo.PostA.Replace(@"\r", "\r");
                if (bShowMsgBox && IsAlreadyJumpMessage == false)
                {
                    LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg:{1}", "API公告通知", strMsg.ToString().Trim()), "", "ShowPostA");
                    CallOnResponse((int)enumResponseType.MsgInfo_Callbeck, (uint)enumInfoMessageId.ProgramPostA, "", 0, string.Format("[{0}] {1}", "API公告通知", strMsg.ToString().Trim()));
                }
            }
        }

        /// <summary>
        /// Closes the quote servers on every call. The trade host disconnect notice is guarded by
        /// IsGsDisconnected, so repeated calls send it only once.
        /// </summary>
        public void Close()
        {
            try
            {
                CloseQuoteServer();
                if (IsGsDisconnected == false)
                {
                    CallOnResponse((int)enumResponseType.MsgInfo_Callbeck, (uint)enumInfoMessageId.Disconnect, "", intHandle, "交易主機 Is Disconnected");
                    IsGsDisconnected = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void SetLogType(enumLogType logType)
        {
            LogHandle.SetLogType(logType);
        }

        public void SetPMMServerCheck(bool flag)
        {
            isCheckPMMServer = flag;
        }

        /// <summary>
        /// Signs abyPlainText with the signing routine for the current OS and returns true only
        /// when that routine's code is 0. Empty, null or all-zero input is refused before any
        /// signing, leaving OutSignInt at -1. On an OS other than Windows, Linux or macOS, nothing
        /// is signed and the failure message reports -1.
        /// </summary>
        private bool CheckSign(string Pfxpath, string PfxPass,string ID, string CertInfo, byte[] abyPlainText, out int OutSignInt, out string OutSignString)
        {
            OutSignString = string.Empty;
            OutSignInt = -1;
            bool rsult = false;
            var errMsg = string.Empty;
            var big5 = System.Text.Encoding.GetEncoding("BIG5");
            byte[] outData;

            try
            {
                // An all-zero buffer is treated the same as an empty one.
                if (abyPlainText == null || abyPlainText.Length == 0 || abyPlainText.All(b => b == 0))
                {
                    Extension.Log(LogLevel.Information, "簽章原文有誤");
                    return false;
                }

                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    using var fsc = new FSCAPI_Base();
                    // Windows signs with the certificate named by CertInfo through FSCAPI_Base;
                    // the signature bytes are decoded as BIG5 text.
                    OutSignInt = fsc.Sign(abyPlainText, $"TW{ID} Obbera", CertInfo, out outData);
                    if (OutSignInt == 0)
                    {
                        rsult = true;
                        OutSignString = big5.GetString(outData);
                    }
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    if (string.IsNullOrWhiteSpace(Pfxpath) || string.IsNullOrWhiteSpace(PfxPass))
                    {
                        CallOnResponse((int)enumResponseType.ErrorMsg_Callbeck, (uint)enumInfoMessageId.ApiError, "", intHandle, "執行異常，輸入的憑證資訊異常");
                    }
                    
                    // 参数值
                    long options = 0x00010000; // CIT_PKCS12_FILE
                    long idnum = 0; // 0 表示不指定特定的身份證號碼
                    long signopt = 2; // 2 表示使用 SHA1 作為簽章的摘要演算法
                    
                    try
                    {
                        // Linux signs the BIG5-decoded text as it is, while the macOS branch
                        // strips NUL characters and trims first, so the two can sign different
                        // strings from the same bytes.
                        string strPlainText = big5.GetString(abyPlainText);
                        
                        // 调用 P12Sign 方法
                        string signedData = CGCrypt.P12Sign(Pfxpath, PfxPass, strPlainText, options, idnum, signopt);
                        // 处理返回的错误代码
                        OutSignInt = CGCrypt.GetErrorCode();
                        if (OutSignInt == 0)
                        {
                            rsult = true;
                            OutSignString = signedData;
                        }
                    }
                    catch (Exception ex) {
                        // An exception here is logged, and the method then falls through to the
                        // generic failure message below with whatever OutSignInt holds.
                        LogEx.LogException(ex);
                    }
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    if (string.IsNullOrWhiteSpace(Pfxpath) || string.IsNullOrWhiteSpace(PfxPass))
                    {
                      CallOnResponse((int)enumResponseType.ErrorMsg_Callbeck, (uint)enumInfoMessageId.ApiError, "", intHandle, "執行異常，輸入的憑證資訊異常");
                    }
                    // 参数值
                    long options = 0x00010000; // CIT_PKCS12_FILE
                    long idnum = 0; // 0 表示不指定特定的身份證號碼
                    long signopt = 2; // 2 表示使用 SHA1 作為簽章的摘要演算法
                    // 输入要签名的资料
                    try
                    {
                        // mac 使用的儲存空間和輸上方法不同 先使用原方法迂迴
                        // 将 byte[] 转换为 string
                        string plainText = big5.GetString(abyPlainText).Replace("\0","").Trim();
                        // The macOS wrapper returns a native pointer that must be turned into a
                        // managed string before use.
                        string signedData = SolviMex.Comm.CGCryptWrapper.ChangeIntPtrToString(SolviMex.Comm.CGCryptWrapper.P12Sign(Pfxpath, PfxPass, plainText, options, idnum, signopt));
                        
                        // 处理返回的错误代码
                        OutSignInt = SolviMex.Comm.CGCryptWrapper.GetErrorCode();
                        if (OutSignInt == 0)
                        {
                            rsult = true;
                            OutSignString = signedData;
                        }
                    }
                    catch (Exception e)
                    {
                        LogEx.LogException(e);
                    }
                }

                // Every non-success path reaches this point, so the caller gets one ApiError
                // message that includes the signing code.
                if (rsult == false)
                {
                    errMsg = $"執行異常，憑證檢核失敗:{OutSignInt}";
                    CallOnResponse((int)enumResponseType.ErrorMsg_Callbeck, (uint)enumInfoMessageId.ApiError, "", intHandle, errMsg);
                    Extension.Log(LogLevel.Information, errMsg);
                }
            }
            catch (Exception e)
            {
                errMsg = $"憑證異常：{OutSignInt}";
                CallOnResponse((int)enumResponseType.ErrorMsg_Callbeck, (uint)enumInfoMessageId.ApiError, "", intHandle, errMsg);
                LogEx.LogException(e);
            }
            return rsult;
        }

        public bool Login(string Account, string Pass)
        {
            // Passes an empty certificate file path and password to the four-argument Login.
            return Login(string.Empty, string.Empty, Account, Pass);
        }

        /// <summary>
        /// Runs the login steps in order, and any failing step returns false before later steps.
        /// The signed text is the BIG5 bytes of caller. The certificate path and password are
        /// stored on acnoDetail only after signing succeeds.
        /// </summary>
        private bool LoginCore(string Pfxpath, string PfxPass,string Account, string Pass, Acno acno, AcnoDetail acnoDetail, string caller)
        {
            try
            {
                var big5 = System.Text.Encoding.GetEncoding("BIG5");
                var inData = big5.GetBytes(caller);
                if (CheckSign(Pfxpath, PfxPass, acnoDetail.ID, acno.CertInfo, inData, out var outSignInt, out var outSignString))
                {
                    acnoDetail.Pfxpath = Pfxpath;
                    acnoDetail.PfxPass = PfxPass;
                }
                else
                {
                    return false;
                }

                // Sub-accounts skip the hash and strategy-permission requests and go straight to
                // API permissions.
                if (!acnoDetail.IsSubAccount)
                {
                    var sgnAPILoginNxYoRP = grpcClient.GetNxHash(Account, Pass, acnoDetail.ID, acno.CertInfo);
                    if (sgnAPILoginNxYoRP != null)
                    {
                        // Both the check flag and the certificate flag must be set before the
                        // private hash is kept.
                        if (sgnAPILoginNxYoRP.CheckFlag && sgnAPILoginNxYoRP.CheckCertFlag)
                        {
                            acnoDetail.PrivateHash = sgnAPILoginNxYoRP.PrivateHash;
                        }
                        else // 憑證檢核失敗
                        {
                            CallOnResponse((int)enumResponseType.ErrorMsg_Callbeck, (uint)enumInfoMessageId.ApiLoginErrorCode, "", 0, caller + " 執行異常，憑證認證失敗");
                            LogHandle.WriteTxtLog(enumLogType.System, $"[{caller}] Msg:{caller} Failed 憑證認證失敗", "", "LoginCore");
                            return false;
                        }
                    }
                    else
                    {
                        CallOnResponse((int)enumResponseType.ErrorMsg_Callbeck, (uint)enumInfoMessageId.ApiLoginErrorCode, "", 0, caller + " 執行異常，認證資料無法取得");
                        LogHandle.WriteTxtLog(enumLogType.System, $"[{caller}] Msg:{caller} Failed 認證資料無法取得", "", "LoginCore");
                        return false;
                    }

                    var rsGetUserPermission = grpcClient.GetUserPermission(acnoDetail);
                    if (rsGetUserPermission != null)
                    {
                        StrategyType[] priorityStrategyArray =
                        {
                            StrategyType.STO, StrategyType.MLP,
                            StrategyType.OCO, StrategyType.MS_Spider,
                            StrategyType.Spider
                        };

                        // The two characters at positions 2 and 3 of the first RoleID give a
                        // level. Levels 2 to 6 grant the first level−1 strategies: e.g. "xx03..."
                        // grants STO and MLP, and anything above 6 is capped so all five are
                        // granted. A level of 0 or 1, or an unparsable one, leaves
                        // StrategyPermissions untouched. An empty Result makes First() throw,
                        // which the outer catch turns into false.
                        var roleID = rsGetUserPermission.Result.First().RoleID;
                        if (roleID.Length >= 4 && int.TryParse(roleID.Substring(2, 2), out int role01level) && role01level > 1)
                        {
                            if (role01level > 6)
                            {
                                role01level = 6;
                            }

                            acnoDetail.StrategyPermissions = priorityStrategyArray.Take(role01level - 1).ToList();

                            LogHandle.WriteTxtLog(
                                enumLogType.System,
                                acnoDetail.Account + "條件單權限：" +
                                string.Join(", ",
                                    acnoDetail.StrategyPermissions.Select(p => p.GetDescriptionName())),
                                "", "LoginCore");
                        }
                    }
                    else
                    {
                        CallOnResponse((int)enumResponseType.ErrorMsg_Callbeck, (uint)enumInfoMessageId.ApiLoginErrorCode, "", 0, caller + " 執行異常，條件單權限取得失敗");
                        LogHandle.WriteTxtLog(enumLogType.System, $"[{caller}] Msg:{caller} Failed 條件單權限取得失敗", "", "LoginCore");
                        return false;
                    }
                }

                APIInfo.AccountControl accountControl = null;

                var rsGetAPIPermissions = grpcClient.GetAPIPermissions(acnoDetail);
                // Both permission lists must be non-empty. Otherwise the built-in function list
                // below is used, with an AccountControl that sets only Account and leaves every
                // limit at its default.
                if (rsGetAPIPermissions != null && rsGetAPIPermissions.FuncPermissionList.Count > 0 && rsGetAPIPermissions.PermissionList.Count > 0)
                {
                    acno.LstFCodeRight = rsGetAPIPermissions.FuncPermissionList.Select(f => new FCodeRight
                    { FCode = f.FuncName, IsSignature = f.IsSignature, Desc = f.Desc, IsEnabled = f.IsEnabled }).ToList();

                    var permission = rsGetAPIPermissions.PermissionList.FirstOrDefault();
                    
                    accountControl = new APIInfo.AccountControl
                    {
                        Account = rsGetAPIPermissions.Account,
                        BATCHCount = permission.BATCHCount,
                        OrderRQRPSCount = permission.OrderRQRPSCount,
                        AccountRQRPSCount = permission.AccountRQRPSCount,
                        QuoteRQRPSCount = permission.QuoteRQRPSCount,
                        QuoteSubCount = permission.QuoteSubCount,
                        QuoteSubCountForOnce = permission.QuoteSubCountForOnce,
                        QuoteSubMax = permission.QuoteSubMax,
                        KLineCount = permission.KLineCount,
                    };
                }
                else
                {
                    LogHandle.WriteTxtLog(enumLogType.System, $"[{caller}] Msg:{caller} Failed API權限取得失敗填入預設值", "", "LoginCore");

                    // Fallback function rights, all enabled. Only order sending and strategy
                    // add/delete entries require a signature.
                    acno.LstFCodeRight = new List<FCodeRight>()
                    {
                        new FCodeRight { Desc = "海外期貨下單", FCode = "OVFutureOrderYo", IsEnabled = true, IsSignature = true },
                        new FCodeRight { Desc = "API心跳", FCode = "QryHeartBit", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "海外期貨倉儲彙總查詢", FCode = "QryOVFutStoreSummaryYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "期貨未平倉權益倉儲查詢", FCode = "QryFutInterestStoreYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "台灣期貨下單", FCode = "TWFutureOrderYo", IsEnabled = true, IsSignature = true },
                        new FCodeRight { Desc = "股票未實現損益查詢", FCode = "QryStoUnrealizedGainLossYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "查詢API可用權限", FCode = "QryAPIPermissionsYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "股票未實現損益明細查詢", FCode = "QryStoUnrealizedGainLossDetailYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "API登入", FCode = "QrySgnAPILoginYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "期貨倉儲彙總查詢", FCode = "QryFutStoreSummaryYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "API登入含Hash驗證", FCode = "QrySgnAPILoginNxYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "股票資訊查詢", FCode = "QryStockInfoYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "僅發Token(無EC驗證碼) Yuantaon內部專用", FCode = "QrySgnIntLoginOnlyGenTokenYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "即時回報合併查詢", FCode = "QryRRRealReportMergeYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "即時回報查詢", FCode = "QryRRRealReportYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "歷史委託成交彙總查詢", FCode = "QryRptOrderTradeReportGroupYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "股票倉儲彙總查詢", FCode = "QryStoStoreSummaryGroupYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "台股現股下單", FCode = "TWStkOrderYo", IsEnabled = true, IsSignature = true },
                        new FCodeRight { Desc = "查詢所有WatchListAll資料", FCode = "QryWatchListAllYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "K線查詢", FCode = "QryKLineYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "股票逐筆明細查詢", FCode = "QryStkTickDetailYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "銀行餘額查詢", FCode = "QryPriCustomerBankBalanceYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "已實現損益查詢", FCode = "QryHisRealizedGainLossYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "沖銷明細查詢", FCode = "QryHisStkHistoryReportReversalYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "資券交易查詢", FCode = "QryPriStkTransactionOutlayYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "分類報價查詢", FCode = "QryClassifyPriceListYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "營業日查詢", FCode = "QryWorkDayListYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "期貨簡易權益數查詢", FCode = "QryFutInterestYo", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "新增/刪除條件單", FCode = "SendAlgoCOOdrStrategy", IsEnabled = true, IsSignature = true },
                        new FCodeRight { Desc = "取得功能權限", FCode = "GetUserPermission", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "期貨登入(外IB/FCM)", FCode = "QrySgnFutFCMLogin", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "有效策略查詢", FCode = "GetConditionStrategy", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "歷史策略查詢", FCode = "GetHisConditionStrategy", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "策略明細查詢", FCode = "GetConditionSpiderDetail", IsEnabled = true, IsSignature = false },
                        new FCodeRight { Desc = "刪除條件單", FCode = "DeleteAlgoCOOdrStrategy", IsEnabled = true, IsSignature = true }
                    };

                    accountControl = new APIInfo.AccountControl { Account = Account };
                }

                // The first login stores a Clone of this account's limits rather than the instance
                // later attached to acno. Each later login raises every shared limit to the larger
                // of the old and new values, e.g. an existing BATCHCount of 10 stays 10 when the
                // new value is 5.
                apiInfo.AccountControlHandle.Execute(x =>
                {
                    if (x == null)
                    {
                        apiInfo.AccountControlHandle.Update(accountControl.Clone());
                        return;
                    }

                    x.BATCHCount = Math.Max(x.BATCHCount, accountControl.BATCHCount);
                    x.OrderRQRPSCount = Math.Max(x.OrderRQRPSCount, accountControl.OrderRQRPSCount);
                    x.AccountRQRPSCount = Math.Max(x.AccountRQRPSCount, accountControl.AccountRQRPSCount);
                    x.QuoteRQRPSCount = Math.Max(x.QuoteRQRPSCount, accountControl.QuoteRQRPSCount);
                    x.QuoteSubCount = Math.Max(x.QuoteSubCount, accountControl.QuoteSubCount);
                    x.QuoteSubCountForOnce = Math.Max(x.QuoteSubCountForOnce, accountControl.QuoteSubCountForOnce);
                    x.QuoteSubMax = Math.Max(x.QuoteSubMax, accountControl.QuoteSubMax);
                    x.KLineCount = Math.Max(x.KLineCount, accountControl.KLineCount);

                    apiInfo.AccountControlHandle.Update(x);
                });

                // The log shows this account's own limits, not the merged shared values.
                LogHandle.WriteTxtLog(enumLogType.System,
                    $"[{caller}] 更新權限:{Account}" +
                    $"單筆下單每次內含最多筆數:{accountControl.BATCHCount}|" +
                    $"單筆下單每秒限制:{accountControl.OrderRQRPSCount}筆|" +
                    $"帳務類查詢每秒限制:{accountControl.AccountRQRPSCount}筆|" +
                    $"報價類查詢每秒限制:{accountControl.QuoteRQRPSCount}筆|" +
                    $"訂閱報價每秒限制:{accountControl.QuoteSubCount}筆|" +
                    $"訂閱報價每次最多:{accountControl.QuoteSubCountForOnce}個商品|" +
                    $"訂閱報價上限:{accountControl.QuoteSubMax}個商品|" +
                    $"K線查詢每秒限制:{accountControl.KLineCount}筆"

                    , "", "LoginCore");

                ObberaMsg quoteApi = null;
                // Both real-report subscriptions go to the TW quote server. If no server is
                // returned, the requests are skipped without an error and login still succeeds.
                APIHandle.GetPMMServer(ref lstQuoteServerInfo, out quoteApi, "TW");
                using (var dh = new ObberaDataHelper(enumLangType.NORMAL))
                {
                    // Payload: the function ID, an unsigned 1, and the account padded to 22 bytes.
                    // Replies arrive in HandleControl under the matching dotted ID.
                    dh.SetFunctionID(200, 10, 10, 26);
                    dh.SetUInt(1);
                    dh.SetTByte(Account, 22);
                    if (quoteApi != null)
                    {
                        quoteApi.DibRqSb((uint)enumBaseId.QuoteRhlSecondFlow, ObberaConst.SUBSCRIBE_ADD, dh.GetFunctionID, 0, enc.GetBytes(Account), enc.GetBytes(Pass), dh.GetInputData());
                    }

                    using (var dh1 = new ObberaDataHelper(enumLangType.NORMAL))
                    {
                        dh1.SetFunctionID(200, 10, 10, 27);
                        dh1.SetUInt(1);
                        dh1.SetTByte(Account, 22);

                        if (quoteApi != null)
                        {
                            quoteApi.DibRqSb((uint)enumBaseId.QuoteRhlSecondFlow, ObberaConst.SUBSCRIBE_ADD, dh1.GetFunctionID, 0, enc.GetBytes(Account), enc.GetBytes(Pass), dh1.GetInputData());
                        }

                        // The account is registered only if its HeaderAccount key is new. A repeat
                        // login keeps the existing entry and does not restart its token check, and
                        // the detail and limits are attached before the entry is added.
                        dicAcno.Execute(x =>
                        {
                            if (!x.ContainsKey(acno.HeaderAccount))
                            {
                                acno.AcnoDetail = acnoDetail;
                                acno.AccountControl = accountControl;
                                x.Add(acno.HeaderAccount, acno);
                                acno.StartTokenCheck();
                            }
                        });
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the steps above is logged and reported as a login error, and
                // the method returns false.
                LogEx.LogException(ex);
                CallErrorOnResponse((int)enumResponseType.ErrorMsg_Callbeck, (uint)enumInfoMessageId.ApiLoginErrorCode, "", 0, caller + " 執行異常");
                return false;
            }
        }
    }
}
