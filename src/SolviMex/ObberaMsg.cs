/*
 * Manages one TCP session to a trading or quote server. Open resolves the host and calls
 * OpenConnection, which connects, posts a receive, sends the start request and starts the
 * CheckAlive watchdog. OnSocketCompleted and GetCompletedPackage then rebuild whole packets from
 * each received chunk, and DataControlWorker decodes them. The handshake moves intConnectionStatus
 * through 1, 2 and 3 to 5. The start reply yields the key material sent back as FunctionID 30, and
 * the reply to that carries the per-FunctionID crypt and zip flags stored in dnFunctioList.
 * Outgoing calls pass DibRqSb and PackagedContent, and incoming ones are filtered in
 * OnMessageReceived against HandleList, HeaderAcnoList and qHandle before OnReply is raised.
 */
using FSCrypt;
using NX_LiteShareLibrary.LocalLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SolviMex
{
    /// <summary>
    /// 負責連線的核心類別
    /// </summary>
    class ObberaMsg
    {
        /// <summary> 連線使用的 Socket 物件 </summary>
        Socket _Socket = null;
        /// <summary> 連線最大失敗重試次數 </summary>
        const int intConnectionRetryNum = 5;
        /// <summary> 連線重試計數器 </summary>
        int intConnectionRetryCount = 0;
        /// <summary> 連線描述（用於識別此連線實例） </summary>
        string strDescription = "";
        /// <summary> 連線最大等待時間（毫秒） </summary>
        const int _maxWaitAsyncOpen = 5000;
        /// <summary> 連線通道 </summary>
        byte byChannel = 0;
        /// <summary> 語言編碼 </summary>
        byte byLanguage = 0;
        /// <summary> 語言編碼暫存區 </summary>
        byte bySavedLanguage = 0;
        /// <summary> 標記 Header 的起始碼（固定值） </summary>
        byte byHeaderStart = 6;
        /// <summary> 處理封包失敗時的重試迴圈次數上限 </summary>
        int intErrorRetryCount = 500;
        /// <summary> 用來表示交易伺服器的IP或URL </summary>
        string strTradeServer = "";
        /// <summary> 連線使用的通訊埠 </summary>
        int intPort = ObberaConst.OBBERA_SERVER_PORT_SSL;
        /// <summary> Socket 緩衝區大小 </summary>
        int intBufferSize = 8192 * 2;
        /// <summary> 是否啟用除錯模式 </summary>
        bool bolDebugMode = true;
        /// <summary> 是否已完成握手流程（HandShake） </summary>
        bool bolIsHandShakeCompleted = false;
        /// <summary> 封包錯誤次數計數，用以判定連線穩定性 </summary>
        int intPKErrorCount = 0;
        /// <summary> 是否為第一次登入 </summary>
        bool bolIsFirstLogin = true;
        /// <summary> 連線成功的時間戳 </summary>
        TObberaDateTime struConnectedDateTime;
        /// <summary> 編碼器使用 Big5（台灣繁中）進行封包字串轉換 </summary>
        Encoding enc = Encoding.GetEncoding("Big5");
        /// <summary> 連線狀態：0=關閉, 1=建立連線, 2=通道建立, 3=握手中, 5=握手完成 </summary>
        int intConnectionStatus = 0;
        /// <summary> 記錄送出請求的帳號清單，用於驗證回應封包 </summary>
        List<string> HeaderAcnoList = new List<string>();
        /// <summary> 服務鍵（例如 "RQRP" 或訂閱伺服器名稱） </summary>
        string strServerKey = "";
        /// <summary> FSCrypt 加密模組實例 </summary>
        FSCrypt.FSCryptFunction objFSCrypt = new FSCryptFunction();
        /// <summary> AES 對稱加密金鑰物件 </summary>
        Rijndael aesKey = null;
        /// <summary> 隨機數，用於加解密 </summary>
        int intRandNum = 0;
        /// <summary> 加解密的迭代次數 </summary>
        UInt32 uintIteration = 0;
        /// <summary> Zlib 壓縮模組實例 </summary>
        ObberaZlib.Zlib objObberaZlib = new ObberaZlib.Zlib();
        /// <summary> 實際接收到的資料長度 </summary>
        int intReceiveLength = 0;
        /// <summary> 記憶體緩衝區，暫存未完整的封包資料 </summary>
        MemoryStream memReceiveData = new MemoryStream();
        /// <summary> 儲存未完成封包的位元組 </summary>
        byte[] abyBalance = null;
        /// <summary> 資料串流目前位置指標 </summary>
        long lngMemoryStreamPosition = 0;
        /// <summary> 伺服器回傳的 FunctionID 加密/壓縮設定清單 </summary>
        Dictionary<UInt32, FunctionIDStruct> dnFunctioList = new Dictionary<uint, FunctionIDStruct>();
        /// <summary> 最後有效封包時間，用來檢查連線逾時 </summary>
        public DateTime _LastEffectivePacketTime = DateTime.Now;
        /// <summary> 連線活動檢查 Thread </summary>
        Thread CheckAlive_Thread = null;
        /// <summary> 儲存訂閱中的 Key 清單 </summary>
        List<string> qHandle = new List<string>();
        /// <summary> 存放訂閱 Key 與其位元組資料的Dictionary物件 </summary>
        HandleDictionary qHandle_KeyByteData = new HandleDictionary();
        /// <summary> 已被使用過的 Handle 集合，避免重複 </summary>
        List<UInt32> HandleList = new List<uint>();
        /// <summary> 共用工具函式 </summary>
        ObberaShareFunction objShareFunc = new ObberaShareFunction();
        /// <summary> 封包日誌錄製工具（僅在 LogType.ALL 時啟用） </summary>
        private readonly NX_LiteShareLibrary.LocalLog.LocalLog Record;

        /// <summary> 收到回應或事件時通知外部 </summary>
        internal event MessageReceivedEventHandler OnReply;

        #region 內部建構與解構
        /// <summary>
        /// 初始化連線，通常在建立 ObberaMsg 實例時調用
        /// </summary>
        /// <param name="ServerKey"> 用來區分連線 (例如: "RQRP" 或自定義訂閱伺服器名稱) </param>
        internal ObberaMsg(string ServerKey)
        {
            // 若允許輸出全部 Log，建立封包層級的 Log 工具
            if (LogHandle.SaveLogType == enumLogType.ALL)
            {
                // If building the binary recorder fails for any reason, the failure is logged and
                // swallowed and Record stays null. OnSocketCompleted writes through Record?, so
                // receiving behaves the same with or without the recorder.
                try
                {
                    // 改用跟 LogHandle.CreateLog() 相同的來源，AppContext.BaseDirectory
                    // 在 SDK 場景中可能指向奇怪的路徑，改為用主程式的執行檔路徑
                    string logPath = null;
                    // The inner try isolates the path lookup. If it throws, logPath stays null and
                    // the fallback below still runs, so the recorder is not abandoned.
                    try
                    {
                        // 嘗試取得主程式路徑 (跟 LogHandle 一樣的來源)
                        string mainProgram = NX_LiteShareLibrary.Platform.取得當前執行程式的所在路徑();
                        if (!string.IsNullOrEmpty(mainProgram))
                        {
                            // GetDirectoryName drops the executable's file name, so the BinaryLog
                            // folder sits beside the main program. A null or empty result leaves
                            // logPath null and triggers the fallback.
                            string mainDir = System.IO.Path.GetDirectoryName(mainProgram);
                            if (!string.IsNullOrEmpty(mainDir))
                            {
                                logPath = System.IO.Path.Combine(mainDir, "BinaryLog");
                            }
                        }
                    }
                    catch (Exception pathEx)
                    {
                        LogHandle.WriteTxtLog(enumLogType.System,
                            $"[ObberaMsg] 無法取得 BinaryLog 路徑: {pathEx.Message}", "", ".ctor");
                    }

                    // fallback: 如果無法取得主程式路徑，用 AppContext.BaseDirectory
                    if (string.IsNullOrEmpty(logPath))
                    {
                        // The fallback is AppContext.BaseDirectory, or the working directory when
                        // that is null, still with a BinaryLog subfolder.
                        logPath = System.IO.Path.Combine(
                            AppContext.BaseDirectory ?? System.IO.Directory.GetCurrentDirectory(),
                            "BinaryLog");
                    }
                    // The file name combines ServerKey, a timestamp to the second and the process
                    // id. Instances with different keys, and the same key in different processes,
                    // therefore write separate files. The arguments pass 3 as keepDays, a zero
                    // reset time and LocalLog.DefineFileMaxSize as the size limit.
                    Record = new Binary($"Binary.{ServerKey}_{DateTime.Now:yyyyMMdd_HHmmss}_{Environment.ProcessId}", 3, logPath, new TimeSpan(0, 0, 0), NX_LiteShareLibrary.LocalLog.LocalLog.DefineFileMaxSize);
                } catch (Exception logEx)
                {
                    LogHandle.WriteTxtLog(enumLogType.System,
                        $"[ObberaMsg] 建立 Binary Log 失敗: {logEx.Message}", "", ".ctor");
                }
            }
            // The ServerKey argument only names the recorder file. strServerKey stays empty until
            // SetServerKey is called, and strDescription is still empty at this point, so this log
            // line carries no description.
            LogHandle.WriteTxtLog(enumLogType.System,
                                  string.Format("[{0}] Msg={1}",
                                                nameof(ObberaMsg),
                                                string.Format("{0}", "Create ClassInstance"))
                                  , strDescription, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// 同步釋放資源
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void DisposeInstance()
        {
            // MethodImplOptions.Synchronized locks on this instance. The cleanup therefore cannot
            // interleave with ReconnectCheck's counter update or with SubscribeController, which
            // also lock on this.
            Dispose();
        }

        /// <summary>
        /// 實例銷毀器（由 GC 調用）
        /// </summary>
        ~ObberaMsg()
        {
            // The finalizer runs the same reset as an explicit dispose and only touches the socket
            // if _Socket is still set.
            Dispose();
        }

        /// <summary>
        /// 釋放所有與此實例有關的連線資料
        /// 按順序清理 Socket、執行緒、暫存資料
        /// </summary>
        internal void Dispose()
        {
            // One try covers every step, so an exception from an early step skips all the resets
            // after it and is only logged.
            try
            {
                // 1. 關閉 Socket 連線，終止與伺服器通訊
                if (_Socket != null)
                {
                    // Disconnect(false) ends the session and does not allow this Socket object to
                    // be reused for another connect.
                    _Socket.Disconnect(false);
                }

                // 2. 終止連線活動檢查 Thread
                if (CheckAlive_Thread != null)
                {
                    // Interrupt wakes CheckAlive out of Thread.Sleep with a
                    // ThreadInterruptedException. CheckAlive's catch logs it and the thread ends.
                    CheckAlive_Thread.Interrupt();
                }

                // 3. 清空所有連線相關的成員變數
                _Socket = null;
                // These are new objects rather than cleared ones, so the lock(qHandle) blocks
                // elsewhere lock the new list from now on. ClearAllList then empties the new
                // collections along with dnFunctioList and HeaderAcnoList.
                qHandle = new List<string>();
                qHandle_KeyByteData = new HandleDictionary();
                ClearAllList();

                // 4. 清理狀態，防止重新連線時錯誤判斷
                bolIsFirstLogin = true;
                // With bolIsFirstLogin true again, a connect that fails after this point is
                // handled by ReconnectCheck as a give-up instead of a retry.
                bolIsHandShakeCompleted = false;
                struConnectedDateTime = default(TObberaDateTime);
                intConnectionStatus = 0;
                // Dropping the leftover tail and the stream position stops a later session from
                // putting stale bytes in front of its first receive.
                abyBalance = null;
                lngMemoryStreamPosition = 0;

                // 5. 清空接收資料緩衝區
                if (memReceiveData != null)
                {
                    memReceiveData.SetLength(0);
                }
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        "Dispose"
                                                                        , ex.Message),
                                        strDescription, "Dispose");
            }
        }

        /// <summary>
        /// 檢查 Socket 物件是否為 null
        /// </summary>
        /// <returns> true=Socket 為 null，false=Socket 存在 </returns>
        public bool IsSocketNull()
        {
            return _Socket == null;
        }
        #endregion

        #region 內部連線處理

        /// <summary>
        /// 檢查 Socket 到伺服器的連線是否仍然存在
        /// </summary>
        /// <returns> true=仍然連線，false=已斷線 </returns>
        private bool IsConnected()
        {
            try
            {
                if (IsSocketNull())
                {
                    LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg={1}", nameof(IsConnected), "Socket is null"), strDescription, nameof(IsConnected));
                    return false;
                }

                // Poll with SelectRead and a one-microsecond timeout is true when data is readable
                // or the peer has closed. Readable with nothing available is the closed case. An
                // idle open socket and a socket with pending data both give true.
                bool bolResult = !(_Socket.Poll(1, SelectMode.SelectRead) && (_Socket.Available == 0));
                // The logged values come from fresh Poll and Available calls, so they can differ
                // from the values that decided bolResult.
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] SelectRead:{1} Available:{2}",
                                                                        nameof(IsConnected)
                                                                        , _Socket.Poll(1, SelectMode.SelectRead)
                                                                        , _Socket.Available)
                                        , "", nameof(IsConnected));
                return bolResult;
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(IsConnected)
                                                                        , ex.Message),
                                        strDescription, nameof(IsConnected));
                // Socket exceptions, for example from a disposed socket, are reported as
                // disconnected rather than propagated.
                return false;
            }
        }

        /// <summary>
        /// 查詢伺服器連線狀態並寫入日誌
        /// </summary>
        internal bool PMMServerChecktoLog()
        {
            try
            {
                // SelectRead 為 true 且 Available == 0 表示連線已關閉
                bool bolResult = !(_Socket.Poll(1, SelectMode.SelectRead) && (_Socket.Available == 0));
                // These logged values are sampled separately from the check above.
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] SelectRead:{1} Available:{2}",
                                                                        nameof(PMMServerChecktoLog)
                                                                        , _Socket.Poll(1, SelectMode.SelectRead)
                                                                        , _Socket.Available)
                                        , "", nameof(PMMServerChecktoLog));

                // 第一次判定為斷線時再檢查一次
                if (bolResult == false)
                {
                    // The recheck is the same test rewritten by De Morgan's law, taken a moment
                    // later. Its outcome replaces the first, so one "closed" reading is reported
                    // only if it repeats.
                    bolResult = !_Socket.Poll(1, SelectMode.SelectRead) || (_Socket.Available > 0);
                    LogHandle.WriteTxtLog(enumLogType.System,
                                            string.Format("[{0}] SelectRead2:{1} Available2:{2}",
                                                                            nameof(PMMServerChecktoLog)
                                                                            , _Socket.Poll(1, SelectMode.SelectRead)
                                                                            , _Socket.Available)
                                            , "", nameof(PMMServerChecktoLog));
                }
                return bolResult;
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(PMMServerChecktoLog)
                                                                        , ex.Message),
                                        strDescription, nameof(PMMServerChecktoLog));
                // A null _Socket throws on Poll and ends up here, so the method returns false
                // instead of throwing when no connection exists.
                return false;
            }
        }

        /// <summary>
        /// 建立與伺服器的 Socket 連線，並啟動資料接收監聽
        ///
        /// 流程步驟：
        /// 1. 使用 BeginConnect 非同步連線到伺服器
        /// 2. 連線成功後啟動 SocketAsyncEventArgs 非同步接收
        /// 3. 發送初始封包（SendStartPackage）
        /// 4. 啟動 Alive 檢查執行緒
        ///
        /// 異常處理：
        /// - 若連線超時（5秒）或失敗，執行 ReconnectCheck 進行重試
        /// </summary>
        private void OpenConnection()
        {
            try
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Msg={1}",
                                                                        nameof(OpenConnection)
                                                                        , "START"),
                                        strDescription, nameof(OpenConnection));

                #region Set Socket Monitor
                _Socket = null;

                // Every attempt, including each retry from ReconnectCheck, creates a new IPv4 TCP
                // socket. BeginConnect gets the host string, which Open has already turned into an
                // address on non-Windows platforms.
                _Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IAsyncResult asyResult = _Socket.BeginConnect(strTradeServer, intPort, null, null);

                if (asyResult != null)
                {
                    //等待連線,5秒連不上就啟動重連機制
                    bool wasConnected = asyResult.AsyncWaitHandle.WaitOne(_maxWaitAsyncOpen, false);
                    // Either a timeout after _maxWaitAsyncOpen milliseconds or a completed but
                    // failed connect goes to ReconnectCheck. ReconnectCheck may sleep and call
                    // OpenConnection again on this same thread, so retries nest on the stack.
                    if (wasConnected == false || _Socket.Connected == false)
                    {
                        ReconnectCheck();
                    }
                    else
                    {
                        // Clearing bolIsFirstLogin as soon as TCP connects lets ReconnectCheck
                        // retry later failures. It also makes the FunctionID 30 handler restore
                        // the saved language on the handshake that follows.
                        bolIsFirstLogin = false;
                        intConnectionStatus = 1;

                        LogHandle.WriteTxtLog(enumLogType.System,
                                                string.Format("[{0}] Msg={1}",
                                                                                nameof(OpenConnection)
                                                                                , string.Format("ConnectionStatus = {0}", 1)),
                                                strDescription, nameof(OpenConnection));

                        // 成功建立 Socket 連線，啟動非同步接收監聽
                        byte[] abyBuffer = new byte[intBufferSize];
                        // One SocketAsyncEventArgs with a 16384-byte buffer (8192 * 2) serves the
                        // whole session, because OnSocketCompleted reposts the same object after
                        // each chunk.
                        SocketAsyncEventArgs socketEventArgs = new SocketAsyncEventArgs();
                        socketEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(OnSocketCompleted);
                        socketEventArgs.RemoteEndPoint = _Socket.RemoteEndPoint;
                        socketEventArgs.UserToken = _Socket;
                        socketEventArgs.SetBuffer(abyBuffer, 0, abyBuffer.Length);
                        // ReceiveAsync returns false when it finished synchronously, and in that
                        // case no Completed event fires, so the handler is called directly. The
                        // receive is posted before the start request below, so the start reply
                        // flows straight into OnSocketCompleted.
                        if (!_Socket.ReceiveAsync(socketEventArgs))
                        {
                            OnSocketCompleted(null, socketEventArgs);
                        }

                        // 發送初始封包,開始與伺服器通訊
                        SendStartPackage();

                        LogHandle.WriteTxtLog(enumLogType.System,
                                                string.Format("[{0}] Msg={1}",
                                                                                nameof(OpenConnection)
                                                                                , "SET SocketCompleted OK"),
                                                strDescription, nameof(OpenConnection));

                        // 初始化連線活動時間戳記錄，啟動生存檢查（Alive Check）
                        _LastEffectivePacketTime = DateTime.Now;
                        // The activity time was reset just above. Without that, a timestamp left
                        // from an earlier session could be over 30 seconds old and the new
                        // watchdog would close the connection at once. Any old watchdog is
                        // interrupted so that only one CheckAlive thread watches this instance.
                        if (CheckAlive_Thread != null)
                        {
                            CheckAlive_Thread.Interrupt();
                            CheckAlive_Thread = null;
                        }
                        // IsBackground stops the watchdog from keeping the process alive at exit.
                        CheckAlive_Thread = new Thread(new ThreadStart(CheckAlive)) { IsBackground = true };
                        CheckAlive_Thread.Start();
                    }
                }
                // FINISH is also logged on the failure path, after ReconnectCheck has returned.
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Msg={1}",
                                                                        nameof(OpenConnection)
                                                                        , "FINISH"),
                                        strDescription, nameof(OpenConnection));
                #endregion
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(OpenConnection)
                                                                        , ex.Message),
                                        strDescription, nameof(OpenConnection));
                // printObj adds the stack trace and, in debug mode, the socket state and
                // intPKErrorCount. The text is Big5-encoded as the event payload.
                byte[] abyErr = this.enc.GetBytes(this.printObj("OpenConnection:", ex));
                // A connection failure is reported with the disconnect event of this key, as
                // CloseConnection does: WM_OBBERA_DISCONNECT for RQRP, WM_OBBERA_QUOTEDISCONNECT for a subscription server.
                SendEventDelegate(GetServerKey() == "RQRP" ? ObberaConst.WM_OBBERA_DISCONNECT : ObberaConst.WM_OBBERA_QUOTEDISCONNECT, null, null, uint.MaxValue, uint.MaxValue, abyErr);
            }
        }

        /// <summary>
        /// 關閉連線
        /// </summary>
        /// <param name="bolUserDisconnectOrder"> 是否為使用者主動關閉連線 </param>
        /// <param name="bolAbortCheckAlive"> 是否要關閉連線活動檢查執行緒 </param>
        private void CloseConnection(bool bolUserDisconnectOrder, bool bolAbortCheckAlive)
        {
            try
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Msg={1}",
                                                                        nameof(CloseConnection)
                                                                        , "CLOSE SOCKET START"),
                                        strDescription, nameof(CloseConnection));
                // Clearing the connect time makes GetConectedDateTime return the default value
                // while disconnected.
                struConnectedDateTime = default(TObberaDateTime);

                // The language is saved and zeroed here. Handshake completion in DataControlWorker
                // copies it back from bySavedLanguage.
                bySavedLanguage = byLanguage;
                byLanguage = Convert.ToByte(0);
                intConnectionStatus = 0;
                abyBalance = null;
                lngMemoryStreamPosition = 0;
                // The reassembly state is reset here, again after Close and again in finally, so a
                // later session starts from an empty stream even if Close throws.
                memReceiveData.SetLength(0);

                if (_Socket != null)
                {
                    // After Close, a receive still posted on the socket completes.
                    // OnSocketCompleted then finds intConnectionStatus 0 and does nothing, so no
                    // new receive is posted.
                    _Socket.Close();
                    abyBalance = null;
                    _Socket = null;
                    intConnectionStatus = 0;
                    lngMemoryStreamPosition = 0;
                    memReceiveData.SetLength(0);

                    // The disconnect event is raised only when a socket existed. A second
                    // CloseConnection, for example from CheckAlive after a receive error already
                    // closed the socket, emits nothing more. The Big5 description is the event
                    // payload.
                    byte[] abyDescription = enc.GetBytes(GetDescption());
                    // The RQRP connection reports WM_OBBERA_DISCONNECT and subscription connections
                    // report WM_OBBERA_QUOTEDISCONNECT, matching the WM_OBBERA_CONNECT and
                    // WM_OBBERA_QUOTECONNECT events raised on handshake completion.
                    if (GetServerKey() == "RQRP")
                    {
                        SendEventDelegate(ObberaConst.WM_OBBERA_DISCONNECT, null, null, uint.MaxValue, uint.MaxValue, abyDescription);
                    }
                    else
                    {
                        SendEventDelegate(ObberaConst.WM_OBBERA_QUOTEDISCONNECT, null, null, uint.MaxValue, uint.MaxValue, abyDescription);
                    }
                }

                // CheckAlive passes false here, so it never interrupts its own thread. The
                // receive-error and disconnect paths pass true to stop the watchdog.
                if ((CheckAlive_Thread != null) && (bolAbortCheckAlive == true))
                {
                    CheckAlive_Thread.Interrupt();
                    CheckAlive_Thread = null;
                }

                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Msg={1}",
                                                                        nameof(CloseConnection)
                                                                        , "CLOSE SOCKET SUCCESS"),
                                        strDescription, nameof(CloseConnection));
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(CloseConnection)
                                                                        , ex.Message),
                                        strDescription, nameof(CloseConnection));
            }
            finally
            {
                //這段我改成無論如何都會將Socket清掉,因為怕有只執行CheckAlive沒將Socket關掉的狀況
                abyBalance = null;
                _Socket = null;
                intConnectionStatus = 0;
                lngMemoryStreamPosition = 0;
                memReceiveData.SetLength(0);
            }
        }

        /// <summary>
        /// 檢查收到的封包是否屬於已送出請求的帳號
        /// </summary>
        /// <param name="ReturnCode"> 回應碼，1=成功 </param>
        /// <param name="abyAccount"> 回應封包內的帳號位元組 </param>
        /// <returns> true=驗證通過，false=驗證失敗 </returns>
        private bool chkHeaderAcno(int ReturnCode, byte[] abyAccount)
        {
            try
            {
                string strAcno = "";

                // Only successful replies are checked against the account list. Any other result
                // code passes this check, even when the account field is blank.
                if (ReturnCode != 1)
                {
                    return true;
                }

                // A successful reply without account bytes is rejected.
                if (abyAccount == null)
                {
                    return false;
                }

                // 將帳號位元組轉換為字串進行驗證
                strAcno = enc.GetString(abyAccount).Replace("\0", "").Trim();
                // 確認帳號存在於清單
                lock (HeaderAcnoList)
                {
                    // Trailing NULs and spaces were stripped before the lookup. A 22-byte field
                    // holding ABC padded with zeros therefore matches the entry ABC that DibRqSb
                    // stored from the same padded bytes. An all-blank account never matches.
                    if ((strAcno != null) && (strAcno != "") && HeaderAcnoList.Contains(strAcno))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(chkHeaderAcno)
                                                                        , ex.Message),
                                        strDescription, nameof(chkHeaderAcno));
                return false;
            }
        }

        /// <summary>
        /// 設定此 ObberaMsg 實例的服務鍵（用於事件回呼區分）
        /// </summary>
        /// <param name="strKey"> 服務鍵，例如 "RQRP" 或自訂訂閱鍵 </param>
        internal void SetServerKey(string strKey)
        {
            // Set this before connecting. Handshake completion, CloseConnection and
            // OpenConnection's error path compare the key with "RQRP" to choose between the plain
            // and the quote connect and disconnect events.
            strServerKey = strKey;
        }
        /// <summary>
        /// 取得此 ObberaMsg 實例的服務鍵
        /// </summary>
        /// <returns> 服務鍵字串 </returns>
        internal string GetServerKey()
        {
            return strServerKey;
        }

        /// <summary>
        /// 設定此連線的識別描述（供多連線場景下日誌區分）
        /// </summary>
        /// <param name="strDesc"> 描述文字 </param>
        internal void SetDescption(string strDesc)
        {
            // The description is also the Big5 payload of the connect and disconnect events.
            strDescription = strDesc;
        }
        /// <summary>
        /// 取得此連線的識別描述
        /// </summary>
        /// <returns> 描述文字 </returns>
        internal string GetDescption()
        {
            return strDescription;
        }

        /// <summary>
        /// 檢查 Handle 是否在發送清單中，收到回應後移除（避免重複回呼）
        /// </summary>
        /// <param name="uintHandle"> 收到的 Handle 值 </param>
        /// <returns> true=Handle 有效且已移除，false=Handle 無效或已被處理 </returns>
        private bool chkHandle(UInt32 uintHandle)
        {
            try
            {
                lock (HandleList)
                {
                    // Removal makes each handle valid for one reply. A second reply with the same
                    // handle fails this check and OnMessageReceived drops it.
                    if (HandleList.Contains(uintHandle))
                    {
                        HandleList.Remove(uintHandle);
                        return true;
                    }
                    else
                    {
                        // Handles that were never issued fail here. So does handle 0, which start
                        // and handshake requests carry.
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(chkHandle)
                                                                        , ex.Message),
                                        strDescription, nameof(chkHandle));
                return false;
            }
        }

        #endregion

        #region 事件處理區

        /// <summary>
        /// 處理接收到的封包事件，根據事件類型分派到對應的處理邏輯
        ///
        /// 事件類型說明：
        /// - 2027：請求回應（RQ 的回應）
        /// - 2026：即時回報推送
        /// - 1280, 2028~2033, 2039, 2040：各種系統事件，直接轉發
        /// - 2034~2038：不處理
        ///
        /// 2027 的處理：
        /// 1. 只接受帳號已驗證的回應（chkHeaderAcno）
        /// 2. 只接受 Handle 有效的回應（chkHandle），FunctionID == 21 除外
        ///
        /// 2026 的處理：
        /// 1. 從資料中提取 Key（22 位元組）
        /// 2. 對比本地訂閱清單（qHandle），只轉發訂閱中的即時回報
        /// 3. 即時回報 (3356101146) 與即時回報彙總 (3356101147) 會另外記錄詳細日誌
        /// </summary>
        /// <param name="e"> 事件參數，包含封包資料、帳號、回應碼等 </param>
        internal virtual void OnMessageReceived(MessageReceivedEventArgs e)
        {
            try
            {
                // This runs on the receive path for server packets, and on whichever thread called
                // SendEventDelegate for events raised locally.
                switch (e.GetEventType)
                {
                    #region RQ 請求回應
                    case ObberaConst.WM_OBBERA_RP:
                        // 記錄最後有效封包時間（用於 Alive 檢查）
                        _LastEffectivePacketTime = DateTime.Now;
                        // The && short-circuits, so chkHandle (which consumes the handle) runs
                        // only when the account check passes. An echo reply is forwarded whatever
                        // both checks return.
                        try
                        {
                            // 驗證帳號與 Handle，確保只轉發合法的回應
                            if ((chkHeaderAcno(e.GetReturnCode, e.GetAccount) && chkHandle(e.GetHandle)) || e.GetFunctionID == ObberaConst.OBBERA_MSG_ECHO)
                            {
                                // OnReply is invoked synchronously, so a slow subscriber delays
                                // parsing of the remaining packets in the current receive chunk.
                                OnReply(this, e);
                            }
                        }
                        // HandleDictionary.Get() 丟 KeyNotFound 時不轉發給外部
                        catch (System.Collections.Generic.KeyNotFoundException ex)
                        {
                            LogHandle.WriteTxtLog(enumLogType.System,
                                                    $"[{nameof(OnMessageReceived)}] KeyNotFoundException ErrMsg={ex.Message}",
                                                    strDescription, nameof(OnMessageReceived));
                        }
                        break;
                    #endregion RQ 請求回應

                    #region 即時回報推送
                    case ObberaConst.WM_OBBERA_PB:
                        // 記錄最後有效封包時間
                        _LastEffectivePacketTime = DateTime.Now;
                        byte[] abyKeyBytes = null;
                        string strRealKey = null;
                        UInt32 uintReplyFunctionID = 0;

                        // 從封包中提取前 22 位元組的 Key
                        abyKeyBytes = new byte[22];
                        // If the pushed body is shorter than 22 bytes, Array.Copy throws, the
                        // outer catch logs it and the push is dropped.
                        Array.Copy(e.GetData, 0, abyKeyBytes, 0, abyKeyBytes.Length);

                        // 生成唯一識別 Key（FunctionID + HEX 編碼 Key）
                        uintReplyFunctionID = e.GetFunctionID;
                        // The key has the same form that SubscribeController stores in qHandle.
                        // For example, FunctionID 0x1A with key bytes 0A 0B … gives "1A;0A-0B-…".
                        // Only an exact match of FunctionID and key is forwarded.
                        strRealKey = GetRealKey(uintReplyFunctionID, abyKeyBytes);

                        // 只轉發訂閱過的即時回報
                        bool bolSubscribed;
                        // qHandle is read under its lock because SubscribeController can change it
                        // from a caller's thread at the same time.
                        lock (qHandle) bolSubscribed = qHandle.Contains(strRealKey);
                        if (bolSubscribed)
                        {
                            try
                            {
                                string strMsg = string.Empty;
                                string strSubType = string.Empty;
                                // Only the two FunctionIDs below get a decoded content log. Every
                                // subscribed push still reaches OnReply after this switch.
                                switch (e.GetFunctionID)
                                {
                                    case 3356101146:
                                        // 即時回報：記錄詳細日誌
                                        strSubType = "即時回報";
                                        // The decoders catch their own exceptions and return the
                                        // exception text, so a malformed body only affects the log
                                        // line.
                                        strMsg = funRealReport_Log(e.GetData);
                                        LogHandle.WriteTxtLog(enumLogType.COMMON,
                                                              $"[{strSubType}訂閱] FunctionID={e.GetFunctionID.ToString()} Content={strMsg}",
                                                              "", nameof(OnMessageReceived));
                                        break;
                                    case 3356101147:
                                        // 即時回報彙總：記錄詳細日誌
                                        strSubType = "即時回報彙總";
                                        strMsg = funRealReportMerge_log(e.GetData);
                                        LogHandle.WriteTxtLog(enumLogType.COMMON,
                                                              $"[{strSubType}訂閱] FunctionID={e.GetFunctionID.ToString()} Content={strMsg}",
                                                              "", nameof(OnMessageReceived));
                                        break;
                                }

                                OnReply(this, e);
                            }
                            catch (System.Collections.Generic.KeyNotFoundException ex)
                            {
                                LogHandle.WriteTxtLog(enumLogType.System,
                                                      $"[{nameof(OnMessageReceived)}] KeyNotFoundException ErrMsg={ex.Message}",
                                                      strDescription, nameof(OnMessageReceived));
                            }
                        }
                        break;
                    #endregion 即時回報推送

                    #region 系統事件
                    // Events raised locally through SendEventDelegate also arrive here. Internal
                    // errors and disconnect notices therefore refresh _LastEffectivePacketTime
                    // just as heartbeats do.
                    case ObberaConst.WM_OBBERA_INTERNAL_ERROR:
                    case ObberaConst.WM_OBBERA_CONNECT:
                    case ObberaConst.WM_OBBERA_DISCONNECT:
                    case ObberaConst.WM_OBBERA_CLOSE:
                    case ObberaConst.WM_OBBERA_HEARTBIT:
                    case ObberaConst.WM_OBBERA_SBFAILED:
                    case ObberaConst.WM_OBBERA_SENDFAIL:
                    case ObberaConst.WM_OBBERA_QUOTECONNECT:
                    case ObberaConst.WM_OBBERA_QUOTEDISCONNECT:
                        // 記錄最後有效封包時間並轉發事件
                        _LastEffectivePacketTime = DateTime.Now;
                        OnReply(this, e);
                        break;
                    #endregion 系統事件

                    // The event types from here down are accepted silently: they neither refresh
                    // the activity time nor reach OnReply.
                    case ObberaConst.WM_OBBERA_SB_EX:
                        //Nothing
                        break;

                    case 2035:
                        //Nothing
                        break;

                    case 2036:
                        //Nothing
                        break;

                    case ObberaConst.WM_OBBERA_NOTIFY:
                        //Nothing
                        break;

                    case 2038:
                        //Nothing
                        break;

                }
            }
            catch (System.Collections.Generic.KeyNotFoundException ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        $"[{nameof(OnMessageReceived)}] KeyNotFoundException ErrMsg={ex.Message}",
                                        strDescription, nameof(OnMessageReceived));
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(OnMessageReceived)
                                                                        , ex.Message),
                                        strDescription, nameof(OnMessageReceived));
            }
        }

        /// <summary>
        /// Socket 非同步操作完成時的事件處理
        ///
        /// 事件類型根據 e.LastOperation 決定：
        /// - Disconnect：斷線，關閉連線並發送事件
        /// - Receive：收到資料，進行封包重組與分發
        ///
        /// Receive 處理步驟：
        /// 1. 檢查連線狀態（必須已建立連線）
        /// 2. 檢查 Socket 錯誤與接收長度
        /// 3. 合併上次剩餘的封包碎片（abyBalance）
        /// 4. 逐個解析完整封包並呼叫 DataControlWorker
        /// 5. 將不完整的尾部資料暫存供下次接收使用
        /// 6. 重新監聽 Socket（ReceiveAsync）
        ///
        /// 異常處理：
        /// - 若有錯誤碼或未收到資料，關閉 Socket 並標記 ConnectionStatus = 0
        /// </summary>
        /// <param name="sender"> 觸發事件的物件 </param>
        /// <param name="e"> Socket 非同步操作結果 </param>
        private void OnSocketCompleted(object sender, SocketAsyncEventArgs e)
        {
            try
            {
                byte[] abyFunctionData = null;
                // The same handler serves the synchronous first completion, the Completed event
                // and the direct re-entry below. It can run on the thread that called
                // OpenConnection or on an I/O completion thread.
                switch (e.LastOperation)
                {
                    // A finished disconnect operation on this args object closes the connection
                    // and stops the watchdog.
                    case SocketAsyncOperation.Disconnect:
                        // 斷線，終止所有連線並清理資源
                        abyFunctionData = enc.GetBytes(GetDescption());
                        LogHandle.WriteTxtLog(enumLogType.System,
                                                string.Format("[{0}] Msg={1} {2}",
                                                                                nameof(OnSocketCompleted),
                                                                                GetDescption(),
                                                                                "Is Disconnected"),
                                                strDescription, nameof(OnSocketCompleted));
                        CloseConnection(false, true);
                        break;
                    // The raw chunk is recorded before the status check, so bytes that arrive
                    // after the session state was reset are still captured. A zero-length read is
                    // handed to the recorder as null.
                    case SocketAsyncOperation.Receive:
                        // 錄制原始接收的二進制資料（用於除錯分析）
                        Record?.Write(e.BytesTransferred > 0 ? e.Buffer[..e.BytesTransferred] : null);

                        // 只有在連線已建立後才處理接收資料
                        if (intConnectionStatus >= 1)
                        {
                            // 檢查 Socket 接收是否出錯或無資料
                            if ((e.SocketError != SocketError.Success) || (e.BytesTransferred <= 0))
                            {
                                // A zero-byte read is how a graceful close by the server shows up,
                                // so it is handled like a socket error.
                                LogHandle.WriteTxtLog(enumLogType.System,
                                                        string.Format("[{0}] Msg={1} {2}",
                                                                                        nameof(OnSocketCompleted),
                                                                                        GetDescption(),
                                                                                        "Receive  SocketError"),
                                                        strDescription, nameof(OnSocketCompleted));

                                // 更新連線狀態為「未連線」
                                LogHandle.WriteTxtLog(enumLogType.System,
                                                        string.Format("[{0}] Msg={1} {2}",
                                                                                        nameof(OnSocketCompleted),
                                                                                        GetDescption(),
                                                                                        "ConnectionStatus = 0"),
                                                        strDescription, nameof(OnSocketCompleted));
                                intConnectionStatus = 0;

                                // No receive is reposted on this path, so this
                                // SocketAsyncEventArgs stays idle with the closed socket.
                                CloseConnection(false, true);
                            }
                            else
                            {
                                // 重置未完成封包長度
                                int intBalanceLength = 0;
                                // 使用 SocketAsyncEventArgs 提供的實際緩衝區
                                abyFunctionData = e.Buffer;
                                // Only the first BytesTransferred bytes of the shared buffer are
                                // valid. The bytes after them can still hold data from an earlier,
                                // longer read.
                                intReceiveLength = e.BytesTransferred;

                                // 封包接收日誌
                                int intLogLevel = 4;
                                LogHandle.WriteTxtLog((enumLogType)intLogLevel,
                                                      "[DataControlWorker] ReceiveLength=" + intReceiveLength +
                                                      " Time=" + DateTime.Now.ToString("HH:mm:ss.fff"),
                                                      strDescription, nameof(OnSocketCompleted));

                                // 合併上次遺留的不完整封包
                                if (abyBalance != null)
                                {
                                    intBalanceLength = abyBalance.Length;
                                }

                                if (intReceiveLength > 0)
                                {
                                    // The stream is rebuilt for every chunk as the leftover tail
                                    // followed by the new bytes. For example, a 15-byte tail plus
                                    // a 200-byte read gives a 215-byte stream, scanned from
                                    // position 0.
                                    memReceiveData.SetLength(0);
                                    lngMemoryStreamPosition = 0;
                                    memReceiveData.Position = lngMemoryStreamPosition;

                                    // 先放入上次剩餘的封包碎片（若有）
                                    if (intBalanceLength != 0)
                                    {
                                        memReceiveData.Write(abyBalance, 0, abyBalance.Length);
                                    }
                                    // 再放入本次接收的資料
                                    memReceiveData.Write(abyFunctionData, 0, intReceiveLength);

                                    memReceiveData.Position = lngMemoryStreamPosition;
                                    // abyBalance is cleared before parsing because
                                    // GetCompletedPackage sets it again only when it leaves an
                                    // incomplete tail.
                                    abyBalance = null;

                                    // 逐個解析並處理完整封包
                                    int intCnt = 0;
                                    bool bolResults = false;
                                    // GetCompletedPackage returns true while it consumed something
                                    // and bytes remain, so each pass cuts out at most one packet.
                                    // intErrorRetryCount caps the passes at 500 per chunk. A
                                    // checksum failure gives a null abyRealData, which is skipped.
                                    do
                                    {
                                        byte[] abyRealData = null;
                                        bolResults = GetCompletedPackage(ref memReceiveData, ref abyBalance, ref abyRealData);
                                        intCnt++;
                                        // 解析出完整封包後進行處理
                                        if (abyRealData != null)
                                        {
                                            // DataControlWorker runs inline, in arrival order,
                                            // before the next packet is cut out, so it finishes
                                            // its handshake state changes before later packets are
                                            // decoded.
                                            DataControlWorker(abyRealData);
                                        }
                                    } while ((bolResults == true) && (intCnt < intErrorRetryCount));
                                    // Bytes left after the last allowed call are carried over like an incomplete tail.
                                    if ((bolResults == true) && (memReceiveData.Position < memReceiveData.Length))
                                    {
                                        // Example: if the 500th pass still returned true with 60
                                        // bytes unread, those 60 bytes become abyBalance and are
                                        // parsed ahead of the next read.
                                        abyBalance = new byte[memReceiveData.Length - memReceiveData.Position];
                                        memReceiveData.Read(abyBalance, 0, abyBalance.Length);
                                    }

                                    // 初始化緩衝區
                                    if (abyFunctionData != null)
                                    {
                                        abyFunctionData.Initialize();
                                    }
                                    if (e.Buffer != null)
                                    {
                                        e.Buffer.Initialize();
                                    }

                                    // 當所有封包都解析完畢，清空暫存區
                                    if (memReceiveData.Position == memReceiveData.Length)
                                    {
                                        // Once the end is reached nothing is pending, so the
                                        // stream is truncated and does not hold this chunk's bytes
                                        // until the next receive.
                                        memReceiveData.SetLength(0);
                                        lngMemoryStreamPosition = 0;
                                    }

                                    // 重複監聽：持續接收伺服器後續資料
                                    bool bolResult = _Socket.ReceiveAsync(e);
                                    if (!bolResult)
                                    {
                                        LogHandle.WriteTxtLog(enumLogType.System,
                                                                string.Format("[{0}] result={1}",
                                                                              "Socket.ReceiveAsync", bolResult),
                                                                "", nameof(OnSocketCompleted));
                                        OnSocketCompleted(null, e);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1} {2}",
                                                                        nameof(OnSocketCompleted),
                                                                        GetDescption(),
                                                                        ex.Message),
                                        strDescription, nameof(OnSocketCompleted));
            }
        }

        /// <summary>
        /// Socket 非同步發送完成時的事件處理
        /// 此方法為空實現，發送結果由 OutputSocketWorker 負責記錄
        /// </summary>
        /// <param name="sender"> 觸發事件的物件 </param>
        /// <param name="e"> Socket 發送結果 </param>
        private void OnSocketSend(object sender, SocketAsyncEventArgs e)
        {
        }
        #endregion
        #region 封包處理

        /// <summary>
        /// 統一的請求/訂閱入口
        ///
        /// uintEventType：
        /// - 2025（RQ）：向伺服器請求資料，會分配 Handle 追蹤回應
        /// - 2024（SB）：訂閱資料推送，由 SubscribeController 組成訂閱封包
        /// </summary>
        internal bool DibRqSb(uint uintEventType, byte bySubscribeFlag, uint uintFunctionID, uint uintScreenID, byte[] abyAccount, byte[] abyPass, byte[] abyData)
        {
            // Returns false on exceptions and when the status gate below refuses the request.
            // Returns true when the send was queued or completed, and also when an SB call changed
            // no subscription.
            bool bolResult = false;
            MessageReceivedEventArgs objE = null;
            string strAcno = "";
            uint uintHandle = 0;
            // BitConverter gives bytes in host order, so on a little-endian host the log below
            // prints index 3 first. FunctionID 0x01020304 is shown as 1.2.3.4.
            byte[] abyFunctionID = BitConverter.GetBytes(uintFunctionID);
            string strEventType = "";

            try
            {
                // 根據事件類型設置日誌標記
                switch (uintEventType)
                {
                    case ObberaConst.WM_OBBERA_RQ:
                        strEventType = string.Format("[{0}]", "RQ");
                        break;
                    case ObberaConst.WM_OBBERA_SB:
                        strEventType = string.Format("[{0}]", "SB");
                        break;
                    default:
                        strEventType = string.Format("[{0}]", uintEventType);
                        break;
                }

                // 確保資料不為空
                if (abyData == null)
                {
                    // A null body becomes an empty array, so PackagedContent can always copy
                    // GetData after the 42-byte account block.
                    abyData = new byte[0];
                }

                // 為 RQ 請求分配唯一 Handle（用於追蹤此請求的回應）
                // 例外：FunctionID=0 與 FunctionID=30 不需要 Handle
                if ((uintEventType == ObberaConst.WM_OBBERA_RQ) && (uintFunctionID != ObberaConst.OBBERA_START_COMMUNICATION) && (uintFunctionID != ObberaConst.OBBERA_MSG_HANDSHAKE))
                {
                    // The loop starts at handle 0, which counts as taken, so RNG is drawn at least
                    // once. Drawing repeats until the value is not already pending, and the lock
                    // stops two callers from picking the same handle. Start and handshake requests
                    // keep handle 0; end and echo requests get a real handle.
                    lock (HandleList)
                    {
                        while ((HandleList.Contains(uintHandle)) || (uintHandle == 0))
                        {
                            uintHandle = (uint)RNG.Next(1, int.MaxValue);
                        }
                        // The handle stays listed until a reply matches it in chkHandle, which is
                        // the only place that removes it.
                        HandleList.Add(uintHandle);
                    }
                }

                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Msg={1}",
                                                                        nameof(DibRqSb),
                                                                        string.Format("uintHandle={0},uintEventType={1},bySubscribeFlag={2},uintFunctionID={3},uintScreenID={4}",
                                                                                                        uintHandle, strEventType, bySubscribeFlag, string.Format("{0}.{1}.{2}.{3}", abyFunctionID[3], abyFunctionID[2], abyFunctionID[1], abyFunctionID[0]), uintScreenID)),
                                        strDescription, nameof(DibRqSb));

                // 處理訂閱請求（SB）：轉換訂閱鍵列表為訂閱封包資料
                if (uintEventType == ObberaConst.WM_OBBERA_SB)
                {
                    LogHandle.WriteTxtLog(enumLogType.System,
                                            string.Format("[{0}] Msg=[即時訂閱_{1}]",
                                                                            nameof(DibRqSb),
                                                                            string.Format("{0:X8}", uintFunctionID)),
                                            strDescription, nameof(DibRqSb));
                    // For SB calls, the caller's key list is replaced by the added and removed
                    // entries computed against qHandle. The handle passed is 0, because handles
                    // are only allocated for RQ calls.
                    abyData = SubscribeController(bySubscribeFlag, abyData, uintFunctionID, uintHandle);
                    if (abyData == null)
                    {
                        LogHandle.WriteTxtLog(enumLogType.System,
                                                string.Format("[{0}] Msg={1}",
                                                                                nameof(DibRqSb),
                                                                                "SubscribeController abyData is null"),
                                                strDescription, nameof(DibRqSb));
                        // No key was added or removed, so nothing needs sending. Returning true
                        // lets callers treat a repeated subscription as success.
                        bolResult = true;
                        return bolResult;
                    }
                }

                // 構建內部事件參數，準備送往伺服器
                objE = new MessageReceivedEventArgs(uintHandle, uintEventType, abyAccount, abyPass, uintFunctionID, uintScreenID, abyData, 0);

                // 將帳號新增至清單，後續用於驗證接收封包
                if (abyAccount != null)
                {
                    // The account is registered before the status gate. Even a request refused
                    // below therefore lets later replies for that account pass chkHeaderAcno.
                    strAcno = enc.GetString(abyAccount).Replace("\0", "").Trim();
                    // 同一帳號只需記錄一次
                    lock (HeaderAcnoList)
                    {
                        // The Contains check keeps one entry per account. Entries leave the list
                        // only through ClearAllList.
                        if ((strAcno != null) && (strAcno != "") && (HeaderAcnoList.Contains(strAcno) == false))
                        {
                            HeaderAcnoList.Add(strAcno);
                        }
                    }
                }

                // 連線狀態檢查：
                // - 連線狀態 5：已完成握手，可正常收送封包
                // - FunctionID=21、10、30、0：任何狀態都可送
                if ((intConnectionStatus == 5) ||
                    (uintFunctionID == ObberaConst.OBBERA_MSG_ECHO) || (uintFunctionID == ObberaConst.OBBERA_END_COMMUNICATION) ||
                    (uintFunctionID == ObberaConst.OBBERA_MSG_HANDSHAKE) || (uintFunctionID == ObberaConst.OBBERA_START_COMMUNICATION))
                {
                    // Start and handshake requests go out while status is 1 or 2, before status 5
                    // exists, and end and echo are allowed in any state. Every other FunctionID
                    // waits for handshake completion.
                    bolResult = OutputSocketWorker(objE);
                }
                else
                {
                    // A refused request is only logged. No event is raised and the return value
                    // stays false.
                    LogHandle.WriteTxtLog(enumLogType.System,
                                            string.Format("[{0}] ObberaMsg.intConnectionStatus={1},FunctionID={2}",
                                                                            nameof(DibRqSb),
                                                                            intConnectionStatus,
                                                                            uintFunctionID.ToString("X").ToUpper()),
                                            strDescription, nameof(DibRqSb));
                }
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}", nameof(DibRqSb),
                                                                        ex.Message),
                                        strDescription, nameof(DibRqSb));
            }

            return bolResult;
        }

        /// <summary>
        /// 【連線建立】初始化與伺服器的連線
        ///
        /// 流程：
        /// 1. 非 Windows 平台先解析 IPv4 位址
        /// 2. 設定連線參數（IP、Port、加密參數）
        /// 3. 呼叫 OpenConnection 建立 TCP 連線
        /// </summary>
        internal void Open(string strServerName, int intPortNum)
        {
            try
            {
                string strServerip;
                // On Windows the host string goes to BeginConnect unchanged. Elsewhere it is
                // resolved here to an IPv4 address, to match the InterNetwork socket created in
                // OpenConnection.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    strServerip = strServerName;
                }
                else
                {
                    // 非 Windows 平台使用 Dns.GetHostEntry() 解析 IPv4 位址
                    try
                    {
                        IPAddress[] addresses = Dns.GetHostEntry(strServerName, AddressFamily.InterNetwork).AddressList;
                        if (addresses.Length == 0)
                        {
                            throw new Exception("無法解析 IPv4 位址: " + strServerName);
                        }
                        // Only the first address is used, and other addresses are not tried if the
                        // connect fails.
                        strServerip = addresses[0].ToString();
                        LogHandle.WriteTxtLog(enumLogType.System,
                                              string.Format("[{0}] Msg=Resolved IPv4 Server={1} Address={2}",
                                                            nameof(DibRqSb), strServerName, strServerip),
                                              strDescription, nameof(Open));
                    }
                    catch (Exception dnsEx)
                    {
                        LogEx.LogException(dnsEx, "DNS 解析失敗,降級使用 hostname: " + strServerName, nameof(Open));
                        // If DNS lookup fails, the raw host name is kept and BeginConnect resolves
                        // it itself.
                        strServerip = strServerName;
                    }
                }

                // A null or whitespace-only host is rejected before any socket exists. The
                // exception is logged below and rethrown to the caller.
                if ((strServerip != null) && !"".Equals(strServerip.Trim()))
                {
                    strTradeServer = strServerip;
                }
                else
                {
                    throw new Exception("連線主機參數不可為Null或Empty");
                }

                // Port 0 selects ObberaConst.OBBERA_SERVER_PORT_SSL.
                if (intPortNum == 0)
                {
                    intPort = ObberaConst.OBBERA_SERVER_PORT_SSL;
                }
                else
                {
                    intPort = intPortNum;
                }

                // Both values feed GenKey and CryptKey when the start reply arrives, so they must
                // stay unchanged between Open and the handshake. Every Open draws new ones.
                intRandNum = RNG.Next(1, 1000);
                uintIteration = (uint)RNG.Next(1, 1000);
                LogHandle.WriteTxtLog(enumLogType.System,
                                                string.Format("[{0}] Msg={1}",
                                                                                nameof(Open),
                                                                                "intRandNum/uintIteration generated"),
                                                strDescription, nameof(Open));

                // A fresh Open starts with zero retries and first-login set, so ReconnectCheck
                // disconnects on the very first failed connect instead of retrying.
                intConnectionRetryCount = 0;
                bolIsFirstLogin = true;

                // OpenConnection handles connection failures itself and reports them as events.
                // Open therefore throws only for bad arguments or for failures before this call.
                OpenConnection();
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                                string.Format("[{0}] ErrMsg={1}",
                                                                                nameof(Open),
                                                                                ex.Message),
                                                strDescription, nameof(Open));
                throw ex;
            }
        }

        /// <summary>
        /// 【重連檢查】檢查重連策略，若為首次連線或已達最大重試次數則中斷連線，否則延遲後重新連線
        ///
        /// 重連策略：
        /// - 首次連線失敗或重試次數 >= intConnectionRetryNum - 1：中斷連線
        /// - 其他情況：等待 5~15 秒後重試
        ///
        /// 此方法由 OpenConnection 在連線失敗時呼叫
        /// </summary>
        private void ReconnectCheck()
        {
            try
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Msg={1}",
                                                                        nameof(ReconnectCheck),
                                                                        string.Format("intConnectionRetryCount={0},intConnectionRetryNum={1},bolIsFirstLogin={2}",
                                                                                                        intConnectionRetryCount, intConnectionRetryNum, bolIsFirstLogin)),
                                        strDescription, nameof(ReconnectCheck));

                // 判斷是否已超過重試次數或為首次連線
                if ((intConnectionRetryCount >= intConnectionRetryNum - 1) || bolIsFirstLogin)
                {
                    // Example: intConnectionRetryNum 5 makes the limit count >= 4. When
                    // bolIsFirstLogin is false, counts 0 to 3 each lead to one retry, so four
                    // retries follow the first failure before this branch gives up. Whenever
                    // first-login is set, it gives up at once.
                    LogHandle.WriteTxtLog(enumLogType.System,
                                            string.Format("[{0}] Msg={1}",
                                                                            nameof(ReconnectCheck),
                                                                            "ReconnectCheck Too Many Times"),
                                            strDescription, nameof(ReconnectCheck));

                    // Resetting these flags makes the next Open start a full handshake again.
                    bolIsFirstLogin = true;
                    bolIsHandShakeCompleted = false;
                    intConnectionStatus = 0;
                    byte[] abyMsg = enc.GetBytes("is Disconnected");
                    LogHandle.WriteTxtLog(enumLogType.System,
                                            string.Format("[{0}] Msg={1}",
                                                                            nameof(ReconnectCheck),
                                                                            "Is Disconnected"),
                                            strDescription,
                                            nameof(ReconnectCheck));
                    try
                    {
                        // Disconnect sends the end packet if a socket exists, then closes and
                        // disposes. Its exceptions are logged here so the give-up path still
                        // completes.
                        Disconnect();
                    }
                    catch (Exception ex)
                    {
                        LogHandle.WriteTxtLog(enumLogType.System,
                                                string.Format("[{0}] ErrMsg={1}",
                                                                                nameof(ReconnectCheck),
                                                                                ex.Message),
                                                strDescription,
                                                nameof(ReconnectCheck));
                    }
                }
                else // 尚未超過上限，增加重試次數後延遲重試
                {
                    // The increment is done under lock(this), the same lock DisposeInstance and
                    // SubscribeController take.
                    lock (this)
                    {
                        intConnectionRetryCount++;
                    }
                    // 重連前隨機延遲 5~15 秒
                    Thread.Sleep(RNG.Next(_maxWaitAsyncOpen, 15000));

                    // The retry runs on the current thread after a pause of 5000 to 15000
                    // milliseconds and can come back here, so the thread that called Open can stay
                    // blocked for the whole retry sequence.
                    OpenConnection();
                }
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(ReconnectCheck),
                                                                        ex.Message),
                                        strDescription, nameof(ReconnectCheck));
                throw ex;
            }
        }

        /// <summary>
        /// 若 Socket 存在則發送 Echo 封包
        /// </summary>
        /// <param name="ServerInfo"> ServerInfo </param>
        internal void SendEcho(string ServerInfo)
        {
            // Echo is sent only when a socket object exists. DibRqSb then lets it past the status
            // gate in any connection state.
            if (_Socket != null)
            {
                SendEchoPackage(ServerInfo);
            }
        }

        /// <summary>
        /// 中斷連線：發送關閉封包、關閉連線並釋放資源
        /// </summary>
        internal void Disconnect()
        {
            try
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Msg={1} {2}",
                                                                        nameof(Disconnect),
                                                                        GetDescption(),
                                                                        "Is Disconnected"),
                                        strDescription, nameof(Disconnect));
                // The handshake flag is cleared before the end packet is built, so PackagedContent
                // sends it without encryption or compression.
                bolIsFirstLogin = true;
                bolIsHandShakeCompleted = false;
                intConnectionRetryCount = 0;
                if (_Socket != null)
                {
                    SendClosePackage();
                }
                CloseConnection(true, true);
                // CloseConnection has already set _Socket to null, so Dispose only resets lists
                // and state. Subscriptions in qHandle are dropped here, and nothing in this class
                // sends them again after a later Open.
                Dispose();
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1} {2}",
                                                                        nameof(Disconnect),
                                                                        GetDescption(),
                                                                        ex.Message),
                                        strDescription, nameof(Disconnect));
                throw ex;
            }
        }

        /// <summary>
        /// 清空 FunctionID、訂閱與帳號清單
        /// </summary>
        internal void ClearAllList()
        {
            try
            {
                // HandleList is not among the collections cleared here, so handles still waiting
                // for replies survive a disconnect.
                dnFunctioList.Clear();
                qHandle.Clear();
                qHandle_KeyByteData.Clear();
                HeaderAcnoList.Clear();
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1} {2}",
                                                                        nameof(ClearAllList),
                                                                        GetDescption(),
                                                                        ex.Message),
                                        strDescription, nameof(ClearAllList));
                throw ex;
            }
        }

        /// <summary>
        /// 連線存在且已完成握手
        /// </summary>
        internal bool IsReady()
        {
            // A connected socket poll and a completed handshake are both required. IsConnected
            // logs a line on every call.
            if (!IsConnected())
            {
                return false;
            }
            return bolIsHandShakeCompleted;
        }

        /// <summary>
        /// 取得握手完成的時間
        /// </summary>
        internal TObberaDateTime GetConectedDateTime()
        {
            // Holds the local time of the last handshake completion. CloseConnection and Dispose
            // reset it to the default value.
            return struConnectedDateTime;
        }

        /// <summary>
        /// 將請求組成封包並以非同步方式送出
        /// </summary>
        /// <param name="objE"> 要送出的請求 </param>
        /// <returns> 是否送出成功 </returns>
        private bool OutputSocketWorker(MessageReceivedEventArgs objE)
        {
            bool bolResult = false;
            try
            {
                // The packet is only built for a connected socket. Otherwise an internal-error
                // event is raised and false is returned.
                if ((_Socket != null) && _Socket.Connected)
                {
                    byte[] abyPackage = PackagedContent(objE);
                    // Each send uses a new SocketAsyncEventArgs, unlike the single reused receive
                    // object. Its buffer is the freshly built packet, so concurrent sends share
                    // nothing.
                    SocketAsyncEventArgs socketEventArgs = new SocketAsyncEventArgs();
                    socketEventArgs.SetBuffer(abyPackage, 0, abyPackage.Length);
                    socketEventArgs.UserToken = _Socket;
                    socketEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(OnSocketSend);
                    // SendAsync returning true means the send is pending, and that counts as
                    // success without waiting for it to finish. False means it finished
                    // synchronously, and the outcome is then read from SocketError and
                    // BytesTransferred.
                    bolResult = _Socket.SendAsync(socketEventArgs);
                    if (!bolResult)
                    {
                        OnSocketSend(null, socketEventArgs);
                        if ((socketEventArgs.SocketError == SocketError.Success) && (socketEventArgs.BytesTransferred > 0))
                        {
                            bolResult = true;
                        }
                    }
                }
                else
                {
                    // The socket is null or not connected here, so nothing is sent and the result
                    // stays false.
                    SendEventDelegate(ObberaConst.WM_OBBERA_INTERNAL_ERROR, null, null, uint.MaxValue, uint.MaxValue, enc.GetBytes("Socket尚未連線"));
                }

                int intLogLevel = 1;
                LogHandle.WriteTxtLog((enumLogType)intLogLevel,
                                      $"[OutputSocketWorker] uintFunctionID={(objE != null ? ObberaShareFunction.GetFunctionName(objE.GetFunctionID) : "NULL")} SendSuccess={bolResult}",
                                      strDescription, nameof(OutputSocketWorker));
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(OutputSocketWorker),
                                                                        ex.Message),
                                        strDescription, nameof(OutputSocketWorker));
                byte[] abyErr = enc.GetBytes(printObj("OutputSocketWorker:intConnectionRetryCount:" + intConnectionRetryCount.ToString(), ex));
                // The error event carries the failing request's FunctionID and ScreenID, with
                // uint.MaxValue when no request object exists.
                SendEventDelegate(ObberaConst.WM_OBBERA_INTERNAL_ERROR, null, null,
                                  objE != null ? objE.GetFunctionID : uint.MaxValue,
                                  objE != null ? objE.GetScreenID : uint.MaxValue,
                                  abyErr);
            }
            return bolResult;
        }

        /// <summary>
        /// 處理一個完整封包：握手流程、RQ 回應與即時回報
        /// </summary>
        /// <param name="abyPackage"> 完整封包 </param>
        private void DataControlWorker(byte[] abyPackage)
        {
            MemoryStream memIn = null;
            BinaryReader brIn = null;
            MessageReceivedEventArgs objE = null;
            try
            {
                // The packet is copied into a private stream, so header reads and body parsing
                // cannot move the shared reassembly stream.
                memIn = new MemoryStream(abyPackage.Length);
                brIn = new BinaryReader(memIn);
                memIn.Write(abyPackage, 0, abyPackage.Length);
                memIn.Position = 0;

                // Byte 1 is the header type, the same byte GetCompletedPackage used to choose the
                // header size: 0 for the 40-byte request/reply form, 1 for the 12-byte push form.
                // Any other value produces no event.
                switch (abyPackage[1])
                {
                    case 0: // RQRP 封包
                        {
                            // GetHeaderStruct leaves the stream right after the 40-byte header,
                            // where RQRPPackageParser takes the body from.
                            HeaderStruct strucHeader = GetHeaderStruct(ref brIn);
                            switch ((uint)strucHeader.dwFunctionID)
                            {
                                case 0: // 開始通訊回應
                                    {
                                        // Status 2 means the start request was answered. This
                                        // reply's body becomes the input to CryptKey below.
                                        intConnectionStatus = 2;
                                        LogHandle.WriteTxtLog(enumLogType.System,
                                                                string.Format("[{0}] Msg={1}", nameof(DataControlWorker), "intConnectionStatus = 2"),
                                                                strDescription, nameof(DataControlWorker));
                                        byte[] abyStartData = null;
                                        HeaderAcnoStruct strucStartAcno = new HeaderAcnoStruct();
                                        // This body is parsed before the handshake flag is set, so
                                        // no decompression or decryption is applied to it.
                                        abyStartData = RQRPPackageParser(ref memIn, ref strucStartAcno, strucHeader);
                                        // The key depends on intRandNum and uintIteration drawn in
                                        // Open. The same two values are passed to CryptKey along
                                        // with the start body.
                                        aesKey = objFSCrypt.GenKey(7, intRandNum, uintIteration, 32);
                                        if (aesKey != null)
                                        {
                                            // CryptKey's output becomes the body of the handshake
                                            // request, which SendHandShakePackage sends
                                            // unencrypted. If GenKey returns null, nothing is sent
                                            // and status stays 2.
                                            byte[] abyAESKey = objFSCrypt.CryptKey(abyStartData, intRandNum, uintIteration);
                                            SendHandShakePackage(abyAESKey);
                                            LogHandle.WriteTxtLog(enumLogType.System,
                                                                    string.Format("[{0}] Msg={1}", nameof(DataControlWorker), "START_COMMUNICATION Completed"),
                                                                    strDescription, nameof(DataControlWorker));
                                        }
                                        else
                                        {
                                            LogHandle.WriteTxtLog(enumLogType.System,
                                                                    string.Format("[{0}] Msg={1}", nameof(DataControlWorker), "aesKey IS NULL"),
                                                                    strDescription, nameof(DataControlWorker));
                                        }
                                        break;
                                    }
                                case 30: // 握手完成，收到 FunctionID 列表
                                    {
                                        // The connect time comes from the local clock when the
                                        // handshake reply arrives, not from the packet header.
                                        struConnectedDateTime.struDate.ushtYear = (ushort)DateTime.Now.Year;
                                        struConnectedDateTime.struDate.bytMon = Convert.ToByte(DateTime.Now.Month);
                                        struConnectedDateTime.struDate.bytDay = Convert.ToByte(DateTime.Now.Day);
                                        struConnectedDateTime.struTime.bytHour = Convert.ToByte(DateTime.Now.Hour);
                                        struConnectedDateTime.struTime.bytMin = Convert.ToByte(DateTime.Now.Minute);
                                        struConnectedDateTime.struTime.bytSec = Convert.ToByte(DateTime.Now.Second);
                                        struConnectedDateTime.struTime.ushtMSec = (ushort)DateTime.Now.Millisecond;
                                        // Status 5 opens DibRqSb's gate for ordinary requests.
                                        intConnectionStatus = 5;
                                        LogHandle.WriteTxtLog(enumLogType.System,
                                                                string.Format("[{0}] Msg={1}", nameof(DataControlWorker), "intConnectionStatus = 5"),
                                                                strDescription, nameof(DataControlWorker));
                                        byte[] abyFunctionList = null;
                                        HeaderAcnoStruct strucListAcno = new HeaderAcnoStruct();
                                        // bolIsHandShakeCompleted is still false while this body
                                        // is read, so it is taken as plain bytes. Crypto for later
                                        // packets starts only after FunctionListParser has filled
                                        // dnFunctioList and the flag below is set.
                                        abyFunctionList = RQRPPackageParser(ref memIn, ref strucListAcno, strucHeader);
                                        FunctionListParser(abyFunctionList);
                                        if (!bolIsFirstLogin)
                                        {
                                            // The restore runs on every handshake reached through
                                            // OpenConnection, because OpenConnection clears
                                            // bolIsFirstLogin as soon as TCP connects.
                                            byLanguage = bySavedLanguage;
                                            bySavedLanguage = Convert.ToByte(0);
                                        }
                                        // From here on PackagedContent, RQRPPackageParser and
                                        // RealPackagePaser apply encryption and compression
                                        // according to dnFunctioList.
                                        bolIsHandShakeCompleted = true;
                                        intConnectionRetryCount = 0;
                                        bolIsFirstLogin = false;
                                        // An instance whose key was never set with SetServerKey
                                        // counts as a subscription server here.
                                        if (GetServerKey() == "RQRP")
                                        {
                                            SendEventDelegate(ObberaConst.WM_OBBERA_CONNECT, null, null, uint.MaxValue, uint.MaxValue, enc.GetBytes(GetDescption()));
                                        }
                                        else
                                        {
                                            SendEventDelegate(ObberaConst.WM_OBBERA_QUOTECONNECT, null, null, uint.MaxValue, uint.MaxValue, enc.GetBytes(GetDescption()));
                                        }
                                        LogHandle.WriteTxtLog(enumLogType.System,
                                                                string.Format("[{0}] Msg={1}", nameof(DataControlWorker), "Handshake Completed"),
                                                                strDescription, nameof(DataControlWorker));
                                        break;
                                    }
                                default: // 一般 RQ 回應
                                    {
                                        byte[] abyRPData = null;
                                        uint uintHandle = 0;
                                        // The handle comes back in the first four reserve bytes in
                                        // host order, mirroring PackagedContent's BitConverter
                                        // write, so no byte swap is applied.
                                        uintHandle = BitConverter.ToUInt32(strucHeader.abyReserve.abyByte, 0);
                                        try
                                        {
                                            // The result field is four bytes of text, decoded as
                                            // Big5 and filtered before Convert.ToInt32. A
                                            // non-numeric value throws FormatException, which is
                                            // not a CryptException, so it ends in the outer catch
                                            // as an internal-error event.
                                            int intResultNo = Convert.ToInt32(objShareFunc.FilterBreakChar(enc.GetString(strucHeader.abyResultNo.abyByte, 0, strucHeader.abyResultNo.abyByte.Length)));
                                            byte[] abyFunctionID = BitConverter.GetBytes(strucHeader.dwFunctionID);
                                            LogHandle.WriteTxtLog(enumLogType.System,
                                                                    string.Format("[{0}] Msg={1}",
                                                                                  nameof(DataControlWorker),
                                                                                  string.Format("[RP]=ResultNo={0},FunctionID={1},Handle={2}",
                                                                                                intResultNo,
                                                                                                string.Format("{0}.{1}.{2}.{3}", abyFunctionID[3], abyFunctionID[2], abyFunctionID[1], abyFunctionID[0]),
                                                                                                uintHandle)),
                                                                    strDescription, nameof(DataControlWorker));
                                            // Only result 1 carries a body. Other codes forward an
                                            // empty body with no account, and chkHeaderAcno lets
                                            // those through.
                                            if (intResultNo == 1)
                                            {
                                                HeaderAcnoStruct strucHeaderAcno = new HeaderAcnoStruct();
                                                abyRPData = RQRPPackageParser(ref memIn, ref strucHeaderAcno, strucHeader);
                                                objE = new MessageReceivedEventArgs(uintHandle, ObberaConst.WM_OBBERA_RP, strucHeaderAcno.abyAccount.abyByte, strucHeaderAcno.abyPWD.abyByte, (uint)strucHeader.dwFunctionID, (uint)strucHeader.dwScreenID, abyRPData, intResultNo);
                                            }
                                            else
                                            {
                                                abyRPData = new byte[0];
                                                objE = new MessageReceivedEventArgs(uintHandle, ObberaConst.WM_OBBERA_RP, null, null, (uint)strucHeader.dwFunctionID, (uint)strucHeader.dwScreenID, abyRPData, intResultNo);
                                            }
                                        }
                                        catch (CryptException)
                                        {
                                            // On a decompression or decryption failure the reply
                                            // is still forwarded, with empty data and result code
                                            // ERRPMMZIPDRYPT. Because that code is not 1, chkHandle still
                                            // consumes the pending handle.
                                            abyRPData = new byte[0];
                                            objE = new MessageReceivedEventArgs(uintHandle, ObberaConst.WM_OBBERA_RP, null, null, (uint)strucHeader.dwFunctionID, (uint)strucHeader.dwScreenID, abyRPData, (int)ObberaConst.ERRPMMZIPDRYPT);
                                        }
                                        break;
                                    }
                            }
                            break;
                        }
                    case 1: // 即時回報封包
                        {
                            RealHeaderStruct strucRealHeader = GetRealHeaderStruct(ref brIn);
                            // Heartbeats skip the crypto decision in RealPackagePaser and become
                            // WM_OBBERA_HEARTBIT events, which refresh the watchdog time in
                            // OnMessageReceived.
                            if (strucRealHeader.dwFunctionID == ObberaConst.OBBERA_MSG_HEARTBIT)
                            {
                                byte[] abyHeartBeat = null;
                                abyHeartBeat = RealPackagePaser(ref memIn, strucRealHeader);
                                objE = new MessageReceivedEventArgs(0, ObberaConst.WM_OBBERA_HEARTBIT, null, null, (uint)strucRealHeader.dwFunctionID, 0, abyHeartBeat, 1);
                                int intLogLevel = 4;
                                LogHandle.WriteTxtLog((enumLogType)intLogLevel,
                                                      "[DataControlWorker] HeartBitTime=" + DateTime.Now.ToString("HH:mm:ss.fff"),
                                                      strDescription, nameof(DataControlWorker));
                            }
                            else
                            {
                                byte[] abyRealData = null;
                                abyRealData = RealPackagePaser(ref memIn, strucRealHeader);
                                // Pushes carry handle 0 and result 1. OnMessageReceived forwards
                                // them only when their key is subscribed.
                                objE = new MessageReceivedEventArgs(0, ObberaConst.WM_OBBERA_PB, null, null, (uint)strucRealHeader.dwFunctionID, 0, abyRealData, 1);
                            }
                            break;
                        }
                }

                // objE stays null for the start and handshake replies, so those two steps raise no
                // OnMessageReceived call.
                if (objE != null)
                {
                    OnMessageReceived(objE);
                }
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(DataControlWorker),
                                                                        ex.Message),
                                        strDescription, nameof(DataControlWorker));
                // Any parsing failure becomes an internal-error event. This packet is lost, but
                // the caller's loop goes on to the next one.
                byte[] abyErr = enc.GetBytes(printObj("DataControlWorker Exception :", ex));
                SendEventDelegate(ObberaConst.WM_OBBERA_INTERNAL_ERROR, null, null,
                                  objE != null ? objE.GetFunctionID : uint.MaxValue,
                                  objE != null ? objE.GetScreenID : uint.MaxValue,
                                  abyErr);
            }
            finally
            {
                if (memIn != null)
                {
                    memIn.Close();
                    memIn = null;
                }
                if (brIn != null)
                {
                    // BinaryReader.Close also closes memIn, and closing a MemoryStream twice is
                    // harmless.
                    brIn.Close();
                    brIn = null;
                }
            }
        }

        /// <summary>
        /// 【Echo】向伺服器發送 Echo 封包（FunctionID=21）
        ///
        /// 由 SendEcho 方法調用
        /// </summary>
        /// <param name="ServerInfo"> ServerInfo </param>
        private void SendEchoPackage(string ServerInfo)
        {
            try
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Msg={1}",
                                                                        nameof(SendEchoPackage),
                                                                        ""),
                                        strDescription, nameof(SendEchoPackage));

                // The echo text is Big5-encoded as the body. Under the handle rules in DibRqSb,
                // the request gets a handle and passes the status gate in any state.
                DibRqSb(ObberaConst.WM_OBBERA_RQ, 0, ObberaConst.OBBERA_MSG_ECHO, 0, null, null, enc.GetBytes(ServerInfo));
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(SendEchoPackage),
                                                                        ex.Message),
                                        strDescription, nameof(SendEchoPackage));
                byte[] abyErr = enc.GetBytes(printObj(nameof(SendEchoPackage) + ":", ex));
                SendEventDelegate(ObberaConst.WM_OBBERA_INTERNAL_ERROR, null, null, uint.MaxValue, uint.MaxValue, abyErr);
            }
        }

        /// <summary>
        /// 【握手 - 初始】發送開始通訊封包（FunctionID=0）
        /// </summary>
        private void SendStartPackage()
        {
            try
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Msg={1}",
                                                                        nameof(SendStartPackage),
                                                                        "ing"),
                                        strDescription, nameof(SendStartPackage));

                // The start request carries handle 0 and an empty body and goes out before any key
                // exists, so it is plain. Its reply moves the status to 2 in DataControlWorker.
                DibRqSb(ObberaConst.WM_OBBERA_RQ, 0, ObberaConst.OBBERA_START_COMMUNICATION, 0, null, null, new byte[0]);
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(SendStartPackage),
                                                                        ex.Message),
                                        strDescription, nameof(SendStartPackage));
                byte[] abyErr = enc.GetBytes(printObj(nameof(SendStartPackage) + ":", ex));
                SendEventDelegate(ObberaConst.WM_OBBERA_INTERNAL_ERROR, null, null, uint.MaxValue, uint.MaxValue, abyErr);
            }
        }

        /// <summary>
        /// 【握手 - 金鑰交換】發送加密後的金鑰資料（FunctionID=30）
        /// </summary>
        /// <param name="abyAESKey"> 以隨機數與 iteration 加密後的資料 </param>
        private void SendHandShakePackage(byte[] abyAESKey)
        {
            try
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Msg={1}",
                                                                        nameof(SendHandShakePackage),
                                                                        string.Format("{0} = {1}", "intConnectionStatus", 3)),
                                        strDescription, nameof(SendHandShakePackage));
                // Status 3 is set before sending, so a fast reply that moves the status to 5
                // cannot be overwritten by this assignment afterwards.
                intConnectionStatus = 3;
                // aesKey exists at this point but bolIsHandShakeCompleted is still false, so
                // PackagedContent sends this body as it is.
                DibRqSb(ObberaConst.WM_OBBERA_RQ, 0, ObberaConst.OBBERA_MSG_HANDSHAKE, 0, null, null, abyAESKey);
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(SendHandShakePackage),
                                                                        ex.Message),
                                        strDescription, nameof(SendHandShakePackage));
                byte[] abyErr = enc.GetBytes(printObj(nameof(SendHandShakePackage) + ":", ex));
                SendEventDelegate(ObberaConst.WM_OBBERA_INTERNAL_ERROR, null, null, uint.MaxValue, uint.MaxValue, abyErr);
            }
        }

        /// <summary>
        /// 【斷線通知】發送關閉連線封包（FunctionID=10），通知伺服器客戶端即將結束通訊
        /// </summary>
        private void SendClosePackage()
        {
            try
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Msg={1}",
                                                                        nameof(SendClosePackage),
                                                                        ""),
                                        strDescription, nameof(SendClosePackage));

                // Disconnect clears bolIsHandShakeCompleted before calling this, so the end packet
                // is never encrypted or compressed.
                DibRqSb(ObberaConst.WM_OBBERA_RQ, 0, ObberaConst.OBBERA_END_COMMUNICATION, 0, null, null, new byte[0]);
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(SendClosePackage),
                                                                        ex.Message),
                                        strDescription, nameof(SendClosePackage));
                byte[] abyErr = enc.GetBytes(printObj(nameof(SendClosePackage) + ":", ex));
                SendEventDelegate(ObberaConst.WM_OBBERA_INTERNAL_ERROR, null, null, uint.MaxValue, uint.MaxValue, abyErr);
            }
        }

        /// <summary>
        /// 【封包解析 - RQRP】解析 RQRP 封包的資料區
        ///
        /// 處理步驟：
        /// 1. 取出 Header（40 位元組）之後的資料
        /// 2. 依握手狀態與 FunctionID 列表決定是否解壓縮、解密
        /// 3. 前 42 位元組解析為帳號結構（帳號 22 + 密碼 20）
        /// 4. 其餘部分為業務資料
        /// </summary>
        /// <param name="memIn"> 原始封包記憶體串流 </param>
        /// <param name="strucHeaderAcno"> 輸出：帳號結構 </param>
        /// <param name="strucHeader"> 封包 Header </param>
        /// <returns> 業務資料位元組陣列 </returns>
        private byte[] RQRPPackageParser(ref MemoryStream memIn, ref HeaderAcnoStruct strucHeaderAcno, HeaderStruct strucHeader)
        {
            bool bolZip = false;
            bool bolCrypt = false;
            byte[] abyOut = null;
            byte[] abyACNO = null;

            try
            {
                // 提取封包主體資料
                abyOut = new byte[memIn.Length - ObberaConst.HEADER_SIZE];
                // The body that follows the 40-byte header is copied out. A packet that is exactly
                // HEADER_SIZE bytes long gives an empty array, which then fails the 42-byte
                // account read below.
                objShareFunc.MemoryToByteArray(ref memIn, ref abyOut);

                UInt32 uintFunctionID = (UInt32)strucHeader.dwFunctionID;
                // 握手完成後預設解密與解壓縮，再依 FunctionID 列表調整
                if ((aesKey != null) && bolIsHandShakeCompleted)
                {
                    // After the handshake both steps are on by default, and a dnFunctioList entry
                    // can only switch them off. FunctionIDs missing from the list are therefore
                    // always decompressed and decrypted.
                    bolZip = true; bolCrypt = true;
                    if (dnFunctioList.ContainsKey(uintFunctionID))
                    {
                        // 依照伺服器傳回的 FunctionID 列表確認是否需要解密/解壓縮
                        FunctionIDStruct strucFunListID = dnFunctioList[uintFunctionID];
                        // Receiving uses the byGet flags. PackagedContent uses the byPut pair for
                        // sending.
                        if (strucFunListID.byGetCrypt != 1)
                        {
                            bolCrypt = false;
                        }
                        if (strucFunListID.byGetZip != 1)
                        {
                            bolZip = false;
                        }
                    }
                }

                if (bolZip == true)
                {
                    try
                    {
                        // Decompression runs before decryption, the reverse of PackagedContent's
                        // encrypt-then-compress order.
                        abyOut = objObberaZlib.decompressByteArray(abyOut); // 解壓縮
                    }
                    catch (Exception)
                    {
                       // Both kinds of failure are turned into CryptException, so
                       // DataControlWorker can forward the reply with ERRPMMZIPDRYPT instead of
                       // raising an internal error.
                       throw new CryptException();
                    }
                }

                if (bolCrypt == true)
                {
                    try
                    {
                        abyOut = (byte[])objFSCrypt.CryptDecrypt(aesKey, abyOut, (uint)abyOut.Length);
                    }
                    catch (Exception)
                    {
                        throw new CryptException();
                    }
                }

                // The account block is 42 bytes, 22 for the account and 20 for the password,
                // matching PackagedContent. A body shorter than 42 bytes makes Write throw, and
                // the general catch logs and rethrows it.
                MemoryStream memAcnoData = new MemoryStream(Marshal.SizeOf<HeaderAcnoStruct>(strucHeaderAcno));
#pragma warning disable CS8604 // Possible null reference argument.
                memAcnoData.Write(abyOut, 0, 42);
                memAcnoData.Position = 0;
#pragma warning restore CS8604 // Possible null reference argument.
                // 提取帳號結構（用於後續驗證）
                strucHeaderAcno = objShareFunc.MemoryToStruct<HeaderAcnoStruct>(ref memAcnoData, strucHeaderAcno);

                memAcnoData.Close();

                // 分離出實際的業務資料部分
                abyACNO = new byte[abyOut.Length - 42];
                // Example: a 142-byte decrypted body gives a 100-byte result starting at offset
                // 42.
                Array.Copy(abyOut, 42, abyACNO, 0, abyACNO.Length);
            }
            catch (CryptException ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] CryptException ErrMsg={1}",
                                                                        nameof(RQRPPackageParser),
                                                                        ex.Message),
                                        strDescription, nameof(RQRPPackageParser));
                // CryptException is rethrown unchanged, so DataControlWorker's specific catch can
                // handle it.
                throw ex;
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] Exception ErrMsg={1}",
                                                                        nameof(RQRPPackageParser),
                                                                        ex.Message),
                                        strDescription, nameof(RQRPPackageParser));
                // Any other failure propagates to DataControlWorker's general catch.
                throw ex;
            }
            return abyACNO;
        }

        /// <summary>
        /// 【封包解析 - 即時回報】解析即時回報封包的資料區
        ///
        /// 處理步驟：
        /// 1. 取出 Header（12 位元組）之後的資料
        /// 2. 握手完成且非心跳封包（FunctionID=20）時，依 FunctionID 列表決定是否解壓縮與解密
        /// 3. 返回處理後的資料
        /// </summary>
        /// <param name="memIn"> 原始回報封包 </param>
        /// <param name="strucRealHeader"> 回報 Header 結構 </param>
        /// <returns> 處理後的回報資料 </returns>
        private byte[] RealPackagePaser(ref MemoryStream memIn, RealHeaderStruct strucRealHeader)
        {
            bool bolZip = false;
            bool bolCrypt = false;
            byte[] abyOut = null;
            try
            {
                // A push of 12 + N bytes gives an N-byte body. The 12 bytes are REAL_HEADER_SIZE,
                // matching what GetRealHeaderStruct reads.
                abyOut = new byte[memIn.Length - ObberaConst.REAL_HEADER_SIZE];
                objShareFunc.MemoryToByteArray(ref memIn, ref abyOut);

                // Unlike RQRPPackageParser, both steps are off by default. A push is decompressed
                // or decrypted only when its FunctionID is listed with that flag set to 1, and
                // heartbeats are never transformed.
                UInt32 uintFunctionID = (UInt32)strucRealHeader.dwFunctionID;

                // 判斷FunctionID是否需要解密或解壓縮
                if ((aesKey != null) && bolIsHandShakeCompleted && (ObberaConst.OBBERA_MSG_HEARTBIT != strucRealHeader.dwFunctionID) && dnFunctioList.ContainsKey(uintFunctionID))
                {
                    // 根據 FunctionID 列表決定是否需要解密/解壓縮
                    FunctionIDStruct strucFunListID = dnFunctioList[uintFunctionID];
                    if (strucFunListID.byGetCrypt == 1)
                    {
                        bolCrypt = true;
                    }
                    if (strucFunListID.byGetZip == 1)
                    {
                        bolZip = true;
                    }
                }
                // The order matches RQRPPackageParser: zlib first, then AES. Failures here are not
                // wrapped in CryptException and reach DataControlWorker's general catch.
                if (bolZip == true)
                {
                    // ZLib解壓縮
                    abyOut = objObberaZlib.decompressByteArray(abyOut);
                }
                if (bolCrypt == true)
                {
                    //  aes解密
                    abyOut = (byte[])objFSCrypt.CryptDecrypt(aesKey, abyOut, (uint)abyOut.Length);
                }
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(RealPackagePaser),
                                                                        ex.Message),
                                        strDescription, nameof(RealPackagePaser));
                throw ex;
            }
            return abyOut;
        }

        /// <summary>
        /// 【封包解析 - FunctionList】解析握手後伺服器回傳的功能列表
        /// 此封包列出伺服器支援的 FunctionID 及其加密/壓縮旗標，用於後續封包的處理決策
        /// </summary>
        /// <param name="abyFunctionList"> 功能列表的原始位元組 </param>
        private void FunctionListParser(byte[] abyFunctionList)
        {
            BinaryReader reader = null;
            MemoryStream memIn = null;
            FunctionIDStruct strucFunctionIdList = new FunctionIDStruct();
            try
            {
                // 初始化解析器
                memIn = new MemoryStream(abyFunctionList.Length);
                // Layout: a 4-byte big-endian count, then that many 8-byte entries. Each entry is
                // a 4-byte big-endian FunctionID followed by the put-crypt, get-crypt, put-zip and
                // get-zip flag bytes. For example, count bytes 00 00 00 03 announce three entries.
                reader = new BinaryReader(memIn);
                memIn.Write(abyFunctionList, 0, abyFunctionList.Length);
                memIn.Position = 0;

                // 解析 FunctionID 總數
                UInt32 uintFunctionIDListCount = (UInt32)IPAddress.NetworkToHostOrder((int)GetFunctionListStruct(ref reader).uintCnt);
                // 逐個解析每個 FunctionID 定義
                for (int i = 0; i < uintFunctionIDListCount; i++)
                {
                    // 解析單個 FunctionID 結構
                    strucFunctionIdList = GetFunctionIDStruct(ref reader);
                    // IDs are stored in host order so that lookups with header FunctionIDs match.
                    // A repeated ID overwrites the earlier entry, and entries from an earlier
                    // session stay until ClearAllList. If the count exceeds the data, the read
                    // throws and the entries already stored remain.
                    UInt32 uintFunID = (UInt32)IPAddress.NetworkToHostOrder((int)strucFunctionIdList.unitFunID);
                    strucFunctionIdList.unitFunID = uintFunID;
                    // 儲存為 Dictionary（方便後續快速查詢）
                    dnFunctioList[uintFunID] = strucFunctionIdList;
                }
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(FunctionListParser),
                                                                        ex.Message),
                                        strDescription, nameof(FunctionListParser));
                throw ex;
            }
            finally
            {
                if (memIn != null)
                {
                    memIn.Close();
                }
                if (reader != null)
                {
                    reader.Close();
                }
                memIn = null;
                reader = null;
            }
        }

        /// <summary>
        /// 【Header 解析】從 BinaryReader 讀取並解析 RQRP Header 結構
        ///
        /// RQRP Header 結構（40 位元組）：
        /// - 1 byte: byStart (6, 起始符號)
        /// - 1 byte: byHeaderType (0=RQRP 封包, 1=即時回報封包)
        /// - 1 byte: byChannel (通道編號)
        /// - 9 bytes: 日期時間 (year 2 + month + day + hour + min + sec + msec 2)
        /// - 4 bytes: dwFunctionID (功能代碼)
        /// - 4 bytes: dwScreenID (畫面代碼)
        /// - 4 bytes: abyResultNo (回應碼)
        /// - 4 bytes: dwDataLen (資料區長度)
        /// - 1 byte: byCheckSum (校驗碼)
        /// - 1 byte: byFlag (旗標)
        /// - 10 bytes: abyReserve (保留欄位，存放 Handle 等)
        /// </summary>
        /// <param name="brHeader"> 用於讀取的 BinaryReader </param>
        /// <returns> 解析後的 HeaderStruct </returns>
        private HeaderStruct GetHeaderStruct(ref BinaryReader brHeader)
        {
            #region Header
            HeaderStruct strucHeader = new HeaderStruct();

            try
            {
                // 讀取標頭基本欄位
                strucHeader.byStart = brHeader.ReadByte();     // 起始碼（6）
                strucHeader.byHeaderType = brHeader.ReadByte(); // 封包類型
                strucHeader.byChannel = brHeader.ReadByte();    // 通道編號
                // BinaryReader reads two-byte fields little-endian, and NetworkToHostOrder then
                // swaps them, so the wire is big-endian: bytes 01 02 become 0x0102.
                strucHeader.struDateTime.struDate.ushtYear = (ushort)IPAddress.NetworkToHostOrder((Int16)brHeader.ReadUInt16());
                strucHeader.struDateTime.struDate.bytMon = brHeader.ReadByte();
                strucHeader.struDateTime.struDate.bytDay = brHeader.ReadByte();
                strucHeader.struDateTime.struTime.bytHour = brHeader.ReadByte();
                strucHeader.struDateTime.struTime.bytMin = brHeader.ReadByte();
                strucHeader.struDateTime.struTime.bytSec = brHeader.ReadByte();
                strucHeader.struDateTime.struTime.ushtMSec = (ushort)IPAddress.NetworkToHostOrder((Int16)brHeader.ReadUInt16());
                // Four-byte fields get the same swap. The result and reserve bytes are kept as
                // they are.
                strucHeader.dwFunctionID = IPAddress.NetworkToHostOrder(brHeader.ReadInt32()); // 功能代碼
                strucHeader.dwScreenID = IPAddress.NetworkToHostOrder(brHeader.ReadInt32());  // 畫面代碼
                strucHeader.abyResultNo.abyByte = brHeader.ReadBytes(4); // 回應碼（伺服器填入）
                strucHeader.dwDataLen = IPAddress.NetworkToHostOrder(brHeader.ReadInt32());  // 資料長度
                strucHeader.byCheckSum = brHeader.ReadByte(); // 校驗碼
                strucHeader.byFlag = brHeader.ReadByte();     // 旗標
                // The reader now sits 40 bytes in, which is the HEADER_SIZE used elsewhere. The
                // checksum is at offset 28.
                strucHeader.abyReserve.abyByte = brHeader.ReadBytes(10); // 保留欄位（含 Handle）
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}", nameof(GetHeaderStruct), ex.Message),
                                        strDescription, nameof(GetHeaderStruct));
                throw ex;
            }
            #endregion Header
            return strucHeader;
        }

        /// <summary>
        /// 【Header 解析】從 BinaryReader 讀取並解析即時回報 Header 結構
        ///
        /// Header 結構（12 位元組）：
        /// - 1 byte: byStart (6)
        /// - 1 byte: byHeaderType
        /// - 1 byte: byFlag
        /// - 4 bytes: dwFunctionID
        /// - 4 bytes: dwDataLen
        /// - 1 byte: byCheckSum
        /// </summary>
        /// <param name="brHeader"> BinaryReader </param>
        /// <returns> 解析後的 RealHeaderStruct </returns>
        private RealHeaderStruct GetRealHeaderStruct(ref BinaryReader brHeader)
        {
            #region RealHeader
            RealHeaderStruct strucRealHeader = new RealHeaderStruct();

            try
            {
                // 讀取即時回報的標頭欄位
                strucRealHeader.byStart = brHeader.ReadByte();          // 起始碼 (6)
                strucRealHeader.byHeaderType = brHeader.ReadByte();     // 類型
                strucRealHeader.byFlag = brHeader.ReadByte();           // 旗標
                strucRealHeader.dwFunctionID = IPAddress.NetworkToHostOrder(brHeader.ReadInt32()); // 功能代碼
                strucRealHeader.dwDataLen = IPAddress.NetworkToHostOrder(brHeader.ReadInt32());   // 資料長度
                // The checksum is the twelfth byte read, at offset 11, which GetCompletedPackage
                // zeroes when verifying a push.
                strucRealHeader.byCheckSum = brHeader.ReadByte();       // 校驗碼
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion RealHeader

            return strucRealHeader;
        }

        /// <summary>
        /// 【封包組裝】將請求轉換為可傳送的 TCP 位元組封包
        ///
        /// 流程：
        /// 1. 準備帳號與密碼區（22 + 20 位元組）
        /// 2. 將 Handle 與語言編碼存入 Reserve 位置（10 位元組）
        /// 3. 根據握手完成度與 FunctionID 列表決定加密與壓縮旗標
        /// 4. 依序加密（AES）→ 壓縮（Zlib）資料區
        /// 5. 組裝 Header（40 位元組）與資料區
        /// 6. 計算校驗碼並返回完整封包
        ///
        /// 封包結構：
        /// [Header 40 bytes][Account 22 bytes][Password 20 bytes][Data N bytes]
        /// </summary>
        /// <param name="objE"> 事件參數（包含發送資料與目標） </param>
        /// <returns> 完整的 TCP 封包位元組陣列 </returns>
        private byte[] PackagedContent(MessageReceivedEventArgs objE)
        {
            #region Process
            bool bolZip = false;
            bool bolCrypt = false;
            byte byCheckSum = 0;
            int intAcnoLength = 0;
            byte[] abyPWD = null;
            byte[] abyACNO = null;
            byte[] abyOut = null; // 完整封包
            byte[] abyReserve = null;
            byte[] abyResultNo = null;
            byte[] abyData = null; // Header後面的資料部份
            MemoryStream memOut = null;
            try
            {
                // 初始化保留欄位與結果碼陣列
                abyResultNo = new byte[4];
                abyResultNo.Initialize(); // initial 0
                abyReserve = new byte[10];
                abyReserve.Initialize();
                // [0]~[3] 存放 Handle
                // [5] 存放 byLanguage

                // 取得帳號與密碼資料
                abyACNO = objE.GetAccount;
                // A null account becomes 22 zero bytes. An account longer than 22 bytes would run
                // into the password slot, so accounts must be at most 22 bytes and passwords at
                // most 20.
                if (abyACNO == null)
                {
                    abyACNO = new byte[22];
                    abyACNO.Initialize();
                }

                abyPWD = objE.GetPass;
                if (abyPWD == null)
                {
                    abyPWD = new byte[20];
                    abyPWD.Initialize();
                }

                // 將 Handle 值複製到 Reserve 位置（用於追蹤請求）
                BitConverter.GetBytes(objE.GetHandle).CopyTo(abyReserve, 0);
                // Reserve byte 5 carries the language, and bytes 4 and 6 to 9 stay zero.
                // byLanguage is 0 while disconnected because CloseConnection zeroes it.
                new byte[]
                {
                    byLanguage
                }.CopyTo(abyReserve, 5);
                // Until the handshake completes every request is sent plain. After it, FunctionIDs
                // missing from dnFunctioList are both encrypted and compressed.
                if ((aesKey != null) && bolIsHandShakeCompleted) //握手完成後預設加密並壓縮
                {
                    bolZip = true;
                    bolCrypt = true;
                    if (dnFunctioList.ContainsKey(objE.GetFunctionID))
                    {
                        // 依照伺服器傳回的 FunctionID 列表確認是否需要加密/壓縮
                        FunctionIDStruct strucFunListID = dnFunctioList[objE.GetFunctionID];
                        // Sending uses the byPut flags. Only a value of exactly 1 keeps a step on.
                        if (strucFunListID.byPutCrypt != 1)
                        {
                            bolCrypt = false;
                        }
                        if (strucFunListID.byPutZip != 1)
                        {
                            bolZip = false;
                        }
                    }
                }

                // 組合資料段：帳號 22 + 密碼 20 + 業務資料
                abyData = new byte[42 + objE.GetData.Length];
                Array.Copy(abyACNO, 0, abyData, 0, abyACNO.Length);
                Array.Copy(abyPWD, 0, abyData, 22, abyPWD.Length);
                Array.Copy(objE.GetData, 0, abyData, 42, objE.GetData.Length);
                // 加密封包
                if (bolCrypt == true)
                {
                    // Encryption covers the account, password and body together, so the account
                    // block is not readable in clear either when bolCrypt is set.
                    abyData = (byte[])objFSCrypt.CryptEncrypt(aesKey, abyData, (uint)abyData.Length);
                }

                if (bolZip == true)
                {
                    // Compression is applied to the ciphertext. RQRPPackageParser handles replies
                    // in the opposite order.
                    abyData = objObberaZlib.compressByteArray(abyData); // 壓縮整個資料段
                }

                // 組合 TCP 請求封包：Header 40 byte + Acno_PWD 42 byte + Data N byte
                // Header(40) = 起始碼 1 byte + 封包類型 1 byte + 通道編號 1 byte + 封包時間 9 byte + FunctionID 4 byte
                //              + 畫面代碼 4 byte + 執行結果回傳碼 4 byte + 資料長度 4 byte + Checksum 1 byte + Flag 1 byte + 保留位置 10 byte

                // 建立 Header 結構
                HeaderStruct strucHeader = SetHeaderStruct(byHeaderStart, objE.GetEventType, byChannel, objE.GetFunctionID, objE.GetScreenID, abyResultNo, abyData.Length, Convert.ToByte(0), Convert.ToByte(0), abyReserve);

                // 計算封包長度並建立串流
                intAcnoLength = objE.GetData.Length;
                // The capacity is only a starting size. The stream grows as the header and the
                // transformed body are written.
                memOut = new MemoryStream(ObberaConst.HEADER_SIZE + intAcnoLength);

                // 依欄位順序寫入 Header（40 bytes）
                memOut.Position = 0;
                // Each single-byte field is written as the first byte of its Int16 form, which on
                // a little-endian host is the value itself: start code 6 is written as 06.
                memOut.Write(BitConverter.GetBytes((Int16)strucHeader.byStart), 0, 1);  // 1 byte
                memOut.Write(BitConverter.GetBytes((Int16)strucHeader.byHeaderType), 0, 1);  // 1 byte
                memOut.Write(BitConverter.GetBytes((Int16)strucHeader.byChannel), 0, 1);  // 1 byte
                // SetHeaderStruct already swapped the year, the milliseconds and the 4-byte fields
                // to network order, so BitConverter's little-endian bytes come out big-endian on
                // the wire. For example, FunctionID 30 (0x1E) is written 00 00 00 1E.
                memOut.Write(BitConverter.GetBytes(strucHeader.struDateTime.struDate.ushtYear), 0, 2);  // 2 byte
                memOut.Write(BitConverter.GetBytes((Int16)strucHeader.struDateTime.struDate.bytMon), 0, 1);  // 1 byte
                memOut.Write(BitConverter.GetBytes((Int16)strucHeader.struDateTime.struDate.bytDay), 0, 1);  // 1 byte
                memOut.Write(BitConverter.GetBytes((Int16)strucHeader.struDateTime.struTime.bytHour), 0, 1);  // 1 byte
                memOut.Write(BitConverter.GetBytes((Int16)strucHeader.struDateTime.struTime.bytMin), 0, 1);  // 1 byte
                memOut.Write(BitConverter.GetBytes((Int16)strucHeader.struDateTime.struTime.bytSec), 0, 1);  // 1 byte
                memOut.Write(BitConverter.GetBytes(strucHeader.struDateTime.struTime.ushtMSec), 0, 2);  // 2 byte
                memOut.Write(BitConverter.GetBytes(strucHeader.dwFunctionID), 0, 4);  // 4 byte
                memOut.Write(BitConverter.GetBytes(strucHeader.dwScreenID), 0, 4);  // 4 byte
                memOut.Write(strucHeader.abyResultNo.abyByte, 0, 4);  // 4 byte
                // dwDataLen is the length after encryption and compression, not the length of the
                // caller's data.
                memOut.Write(BitConverter.GetBytes(strucHeader.dwDataLen), 0, 4);  // 4 byte
                memOut.Write(BitConverter.GetBytes((Int16)strucHeader.byCheckSum), 0, 1);  // 1 byte
                memOut.Write(BitConverter.GetBytes((Int16)strucHeader.byFlag), 0, 1);  // 1 byte
                memOut.Write(strucHeader.abyReserve.abyByte, 0, 10);  // 10 byte

                // 附加加密/壓縮後的資料
                memOut.Write(abyData, 0, abyData.Length);

                abyOut = memOut.ToArray();
                // The checksum byte was written as 0, so getCheckSum sees the packet with offset
                // 28 zeroed. Offset 28 is the 12 bytes of start code, type, channel and time plus
                // four 4-byte fields. GetCompletedPackage recreates the same zeroed state before
                // it verifies a received packet.
                byCheckSum = objShareFunc.getCheckSum(abyOut);
                abyOut[28] = byCheckSum;
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}", nameof(PackagedContent), ex.Message),
                                        strDescription, nameof(PackagedContent));
                throw ex;
            }
            finally
            {
                if (memOut != null)
                {
                    memOut.Close();
                }
            }
            #endregion Process
            return abyOut;
        }

        /// <summary>
        /// 【Header 結構建立】建立 RQRP 封包的 Header 結構
        /// </summary>
        /// <param name="byStart"> 起始碼（通常為 6） </param>
        /// <param name="uintEventType"> 事件類型（2025 時封包類型為 0，其餘為 1） </param>
        /// <param name="byChannel"> 通訊通道編號 </param>
        /// <param name="dwFunctionID"> 功能代碼 </param>
        /// <param name="dwScreenID"> 畫面代碼 </param>
        /// <param name="abyResultNo"> 回應碼（請求時為空） </param>
        /// <param name="dwDataLen"> 資料部分長度 </param>
        /// <param name="byCheckSum"> 校驗碼（初始為 0，後續計算填入） </param>
        /// <param name="byFlag"> 旗標 </param>
        /// <param name="abyReserve"> 保留欄位（含 Handle 與語言編碼） </param>
        /// <returns> 組裝完成的 HeaderStruct </returns>
        private HeaderStruct SetHeaderStruct(byte byStart, UInt32 uintEventType, byte byChannel, UInt32 dwFunctionID, UInt32 dwScreenID, Byte[] abyResultNo, int dwDataLen, byte byCheckSum, byte byFlag, Byte[] abyReserve)
        {
            #region Header
            HeaderStruct strucRTN = new HeaderStruct();

            try
            {
                strucRTN.byStart = byStart;
                // Header type 0 marks a request. Every other event type, SB included, is sent as
                // type 1.
                strucRTN.byHeaderType = (byte)(uintEventType == ObberaConst.WM_OBBERA_RQ ? 0 : 1);
                strucRTN.byChannel = byChannel;

                DateTime objNow = DateTime.Now;
                // Converting here leaves network-order values in the struct. PackagedContent must
                // therefore write them with BitConverter and no further swap.
                strucRTN.struDateTime.struDate.ushtYear = (UInt16)IPAddress.HostToNetworkOrder((Int16)objNow.Year);
                strucRTN.struDateTime.struDate.bytMon = Convert.ToByte(objNow.Month);
                strucRTN.struDateTime.struDate.bytDay = Convert.ToByte(objNow.Day);
                strucRTN.struDateTime.struTime.bytHour = Convert.ToByte(objNow.Hour);
                strucRTN.struDateTime.struTime.bytMin = Convert.ToByte(objNow.Minute);
                strucRTN.struDateTime.struTime.bytSec = Convert.ToByte(objNow.Second);
                strucRTN.struDateTime.struTime.ushtMSec = (UInt16)IPAddress.HostToNetworkOrder((Int16)objNow.Millisecond);
                strucRTN.dwFunctionID = IPAddress.HostToNetworkOrder((Int32)dwFunctionID);
                strucRTN.dwScreenID = IPAddress.HostToNetworkOrder((Int32)dwScreenID);
                // The result and reserve arrays are stored by reference and not converted.
                strucRTN.abyResultNo.abyByte = abyResultNo;
                strucRTN.dwDataLen = IPAddress.HostToNetworkOrder(dwDataLen);
                strucRTN.byCheckSum = byCheckSum;
                strucRTN.byFlag = byFlag;
                strucRTN.abyReserve.abyByte = abyReserve;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion Header

            return strucRTN;
        }

        /// <summary>
        /// 【訂閱資料讀取】從 BinaryReader 讀取即時回報請求結構（TObberaRealReportInput）
        /// </summary>
        /// <param name="brHeader"> BinaryReader </param>
        /// <returns> 解析後的即時回報輸入結構 </returns>
        private TObberaRealReportInput GetTObberaRealReportInput(ref BinaryReader brHeader)
        {
            // 讀取即時回報請求結構
            TObberaRealReportInput strucRealReportInput = new TObberaRealReportInput();
            try
            {
                // The count is returned as read. SubscribeController applies NetworkToHostOrder
                // itself.
                strucRealReportInput.dwCnt = (UInt32)brHeader.ReadInt32();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return strucRealReportInput;
        }

        /// <summary>
        /// 【訂閱鍵讀取】從 BinaryReader 讀取單個訂閱鍵結構（TObberaSubscribeKeyClient）
        /// </summary>
        /// <param name="brHeader"> BinaryReader </param>
        /// <returns> 解析後的訂閱鍵結構 </returns>
        private TObberaSubscribeKeyClient GetTObberaSubscribeKey(ref BinaryReader brHeader)
        {
            TObberaSubscribeKeyClient strucSubscribeKey = new TObberaSubscribeKeyClient();
            try
            {
                // ReadBytes returns fewer than 22 bytes when the stream ends. The short array then
                // makes the 22-byte Write in SetTObberaSubscribeKey throw.
                strucSubscribeKey.struRealTimeKey.abyByte = brHeader.ReadBytes(22);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return strucSubscribeKey;
        }

        private FunctionListStruct GetFunctionListStruct(ref BinaryReader brHeader)
        {
            FunctionListStruct strucFunctionIdList = new FunctionListStruct();

            try
            {
                // This is a raw read. FunctionListParser swaps the count to host order.
                strucFunctionIdList.uintCnt = brHeader.ReadUInt32();
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}", nameof(GetFunctionListStruct), ex.Message),
                                        strDescription,
                                        nameof(GetFunctionListStruct));
                throw ex;
            }
            return strucFunctionIdList;
        }

        private FunctionIDStruct GetFunctionIDStruct(ref BinaryReader brHeader)
        {
            FunctionIDStruct strucFunctionIdList = new FunctionIDStruct();

            try
            {
                // The ID is raw here and FunctionListParser swaps it. The four flag bytes need no
                // swap.
                strucFunctionIdList.unitFunID = brHeader.ReadUInt32();
                strucFunctionIdList.byPutCrypt = brHeader.ReadByte();
                strucFunctionIdList.byGetCrypt = brHeader.ReadByte();
                strucFunctionIdList.byPutZip = brHeader.ReadByte();
                strucFunctionIdList.byGetZip = brHeader.ReadByte();
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}", nameof(GetFunctionIDStruct), ex.Message),
                                        strDescription,
                                        nameof(GetFunctionIDStruct));
                throw ex;
            }
            return strucFunctionIdList;
        }
        /// <summary>
        /// 【訂閱資料寫入】將即時回報請求結構寫入記憶體串流
        /// </summary>
        /// <param name="strucRealReportInput"> 即時回報請求結構 </param>
        /// <param name="memOut"> 輸出記憶體串流 </param>
        private void SetTObberaRealReportInput(TObberaRealReportInput strucRealReportInput, ref MemoryStream memOut)
        {
            try
            {
                // dwCnt is written as BitConverter bytes with no swap, so callers pass it already
                // in network order, as SubscribeController does.
                memOut.Write(BitConverter.GetBytes(strucRealReportInput.dwCnt), 0, 4);
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(SetTObberaRealReportInput),
                                                                        ex.Message),
                                        strDescription, nameof(SetTObberaRealReportInput));
                throw ex;
            }
        }

        /// <summary>
        /// 【訂閱鍵寫入】將訂閱鍵結構寫入記憶體串流（用於訂閱請求封包構建）
        /// </summary>
        /// <param name="strucSubscribeKey"> 訂閱鍵結構 </param>
        /// <param name="memOut"> 輸出記憶體串流 </param>
        private void SetTObberaSubscribeKey(TObberaSubscribeKeyComm strucSubscribeKey, ref MemoryStream memOut)
        {
            try
            {
                // Each entry is 23 bytes: the update byte (0 to add, 1 to remove in
                // SubscribeController) as the low byte of its Int16 form, then the 22 key bytes.
                memOut.Write(BitConverter.GetBytes((Int16)strucSubscribeKey.byUpdate), 0, 1);
                memOut.Write(strucSubscribeKey.struRealTimeKey.abyByte, 0, 22);
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(SetTObberaSubscribeKey),
                                                                        ex.Message),
                                        strDescription, nameof(SetTObberaSubscribeKey));
                throw ex;
            }
        }
        /// <summary>
        /// Returns a copy of the 22 key bytes, or null when the key array is too short for the
        /// Write.
        /// </summary>
        private byte[] GetTObberaSubscribeKey(TObberaSubscribeKeyComm strucSubscribeKey)
        {
            byte[] abyOut = null;
            MemoryStream memOut = null;

            try
            {
                memOut = new MemoryStream();
                memOut.Position = 0;
                memOut.Write(strucSubscribeKey.struRealTimeKey.abyByte, 0, 22);
                abyOut = memOut.ToArray();
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                        string.Format("[{0}] ErrMsg={1}",
                                                                        nameof(GetTObberaSubscribeKey),
                                                                        ex.Message),
                                        strDescription, nameof(GetTObberaSubscribeKey));
            }
            finally
            {
                if (memOut != null)
                {
                    memOut.Close();
                }
            }

            return abyOut;
        }

        /// <summary>
        /// Cuts the next packet from memData at its current position. On success abyRealData holds
        /// the whole packet, or null if its checksum failed, and the return value says whether more
        /// bytes follow. An incomplete packet's tail moves to abyBalance and the method returns
        /// false.
        /// </summary>
        private bool GetCompletedPackage(ref MemoryStream memData, ref byte[] abyBalance, ref byte[] abyRealData)
        {
            BinaryReader brHeader = null;

            try
            {
                // lngMemoryStreamPosition marks where this packet starts, so the stream can be
                // rewound after peeking at the start code and type.
                lngMemoryStreamPosition = memData.Position;
                if (((int)memData.ReadByte()) == byHeaderStart)
                {
                    int intHeaderType = memData.ReadByte();
                    // Rewinding after the two-byte peek lets the header parser read from the
                    // packet's first byte.
                    memData.Position = lngMemoryStreamPosition;
                    switch (intHeaderType)
                    {
                        // RQRP 封包
                        case 0:
                            HeaderStruct strucHeader = new HeaderStruct();
                            brHeader = new BinaryReader(memData);
                            int intHeaderSize = ObberaConst.HEADER_SIZE;
                            // More than a full header must be buffered before the header is
                            // parsed. With 40 bytes or fewer, all of them are kept as balance.
                            if ((memData.Length - memData.Position) > intHeaderSize) //數字隨電文內容調整
                            {
                                strucHeader = GetHeaderStruct(ref brHeader);
                                memData.Position = lngMemoryStreamPosition;
                                // dwDataLen comes from the peer. Rejecting negatives and values
                                // above int.MaxValue - 40 keeps intHeaderSize + dwDataLen from
                                // overflowing; a length of int.MaxValue would otherwise wrap to a
                                // negative size. The whole buffer is then discarded, since no
                                // packet boundary in it can be trusted.
                                if ((strucHeader.dwDataLen < 0) || (strucHeader.dwDataLen > int.MaxValue - intHeaderSize))
                                {
                                    LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg=Invalid DataLen={1}", nameof(GetCompletedPackage), strucHeader.dwDataLen), strDescription, nameof(GetCompletedPackage));
                                    intPKErrorCount++;
                                    memData.SetLength(0);
                                    lngMemoryStreamPosition = 0;
                                    memData.Position = lngMemoryStreamPosition;
                                    return false;
                                }
                                int intPackageSize = intHeaderSize + strucHeader.dwDataLen;
                                // Example: 60 bytes are buffered but the header announces 100
                                // bytes of data, 140 in total. All 60 bytes go to abyBalance to
                                // wait for the next receive.
                                if ((memData.Length - memData.Position) < intPackageSize) //目前暫存的data長度未達下一個封包的長度，需等下個封包的資料都進來
                                {
                                    abyBalance = new byte[memData.Length - memData.Position];
                                    memData.Read(abyBalance, 0, Convert.ToInt32(memData.Length - memData.Position)); //暫存的Data轉成餘額
                                    memData.SetLength(0);
                                    lngMemoryStreamPosition = 0;
                                    memData.Position = lngMemoryStreamPosition;
                                    return false;
                                }
                                else //暫存資料已包含完整封包
                                {
                                    abyRealData = new byte[intPackageSize];
                                    memData.Read(abyRealData, 0, intPackageSize);

                                    // The stream now points at the next packet, and the mark moves
                                    // with it.
                                    lngMemoryStreamPosition = memData.Position;
                                    byte byBeforeCheckSum = strucHeader.byCheckSum;
                                    // Offset 28 is zeroed because the sender computed its checksum
                                    // with that byte at 0. The stored value is put back when the
                                    // checksum matches.
                                    abyRealData[28] = 0;
                                    byte byCheckSum = objShareFunc.getCheckSum(abyRealData);
                                    if (byCheckSum != byBeforeCheckSum)
                                    {
                                        // A packet with a bad checksum is consumed and dropped,
                                        // and intPKErrorCount is not increased for it.
                                        abyRealData = null;
                                    }
                                    else
                                    {
                                        abyRealData[28] = byBeforeCheckSum;
                                    }
                                    // Returning false when the data ends exactly on a packet
                                    // boundary stops the caller's loop. Returning true means at
                                    // least one more byte follows.
                                    if (memData.Position == memData.Length)
                                    {
                                        memData.SetLength(0);
                                        lngMemoryStreamPosition = 0;
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                abyBalance = new byte[memData.Length - memData.Position];
                                memData.Read(abyBalance, 0, Convert.ToInt32(memData.Length - memData.Position));
                                memData.SetLength(0);
                                lngMemoryStreamPosition = 0;
                                memData.Position = lngMemoryStreamPosition;
                                return false;
                            }
                            break;
                        // 即時回報封包
                        case 1:
                            RealHeaderStruct strucRealHeader = new RealHeaderStruct();
                            brHeader = new BinaryReader(memData);
                            int intRealHeaderSize = ObberaConst.REAL_HEADER_SIZE; //數字隨電文內容調整
                            // Pushes go through the same steps with a 12-byte header and the
                            // checksum at offset 11.
                            if ((memData.Length - memData.Position) > intRealHeaderSize)
                            {
                                strucRealHeader = GetRealHeaderStruct(ref brHeader);
                                memData.Position = lngMemoryStreamPosition;
                                if ((strucRealHeader.dwDataLen < 0) || (strucRealHeader.dwDataLen > int.MaxValue - intRealHeaderSize))
                                {
                                    LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] Msg=Invalid DataLen={1}", nameof(GetCompletedPackage), strucRealHeader.dwDataLen), strDescription, nameof(GetCompletedPackage));
                                    intPKErrorCount++;
                                    memData.SetLength(0);
                                    lngMemoryStreamPosition = 0;
                                    memData.Position = lngMemoryStreamPosition;
                                    return false;
                                }
                                // The same overflow guard applies here with intRealHeaderSize in
                                // place of the 40-byte header.
                                int intPackageSize = intRealHeaderSize + strucRealHeader.dwDataLen;
                                if ((memData.Length - memData.Position) < intPackageSize)
                                {
                                    abyBalance = new byte[memData.Length - memData.Position];
                                    memData.Read(abyBalance, 0, Convert.ToInt32(memData.Length - memData.Position));
                                    memData.SetLength(0);
                                    lngMemoryStreamPosition = 0;
                                    memData.Position = lngMemoryStreamPosition;
                                    return false;
                                }
                                else
                                {
                                    abyRealData = new byte[intPackageSize];
                                    memData.Read(abyRealData, 0, intPackageSize);

                                    lngMemoryStreamPosition = memData.Position;

                                    // CheckSum 校驗：將 CheckSum 位置歸零後計算，不符則視為損壞
                                    byte byBeforeCheckSum = strucRealHeader.byCheckSum;
                                    // The sender's checksum covers the push with offset 11 zeroed,
                                    // so the same state is recreated before comparing.
                                    abyRealData[11] = 0;
                                    byte byCheckSum = objShareFunc.getCheckSum(abyRealData);
                                    if (byCheckSum != byBeforeCheckSum)
                                    {
                                        abyRealData = null;
                                    }
                                    else
                                    {
                                        abyRealData[11] = byBeforeCheckSum;
                                    }

                                    if (memData.Position == memData.Length)
                                    {
                                        memData.SetLength(0);
                                        lngMemoryStreamPosition = 0;
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                abyBalance = new byte[memData.Length - memData.Position];
                                memData.Read(abyBalance, 0, Convert.ToInt32(memData.Length - memData.Position));
                                memData.SetLength(0);
                                lngMemoryStreamPosition = 0;
                                memData.Position = lngMemoryStreamPosition;
                                return false;
                            }
                            break;
                        // An unknown type after a valid start code returns false without saving a
                        // balance. Its bytes are lost when the next receive resets memReceiveData.
                        default:
                            return false;
                    }
                }
                else //分封包導致第一個Byte 不是起始碼
                {
                    // The start code did not match. When bytes remain, the rewind and the ReadByte
                    // leave the stream one byte past the bad byte, and the method returns true.
                    // The caller then calls again, so the scan moves forward one byte per call,
                    // within the 500-call cap, until a start code lines up.
                    intPKErrorCount++;
                    if (memData.Position < memData.Length)
                    {
                        memData.Position = lngMemoryStreamPosition;
                        while ((int)memData.ReadByte() == byHeaderStart)
                        {
                            memData.Position = memData.Position - 1;
                            lngMemoryStreamPosition = memData.Position;
                        }
                    }
                    else
                    {
                        memData.SetLength(0);
                        lngMemoryStreamPosition = 0;
                        memData.Position = lngMemoryStreamPosition;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a header read past the end, returns false and ends this
                // chunk's loop.
                LogHandle.WriteTxtLog(enumLogType.System, string.Format("[{0}] ErrMsg={1}", nameof(GetCompletedPackage), ex.Message), strDescription, nameof(GetCompletedPackage));
                return false;
            }
            return true;
        }
        #endregion

        #region 其他內部函數
        /// <summary>
        /// 設定語言編碼
        /// </summary>
        /// <param name="byLanguage"> 語言編碼 </param>
        public void SetLanguage(byte byLanguage)
        {
            // This value goes into reserve byte 5 of every packet. CloseConnection zeroes it, and
            // handshake completion copies it back from bySavedLanguage when bolIsFirstLogin is
            // false.
            this.byLanguage = bySavedLanguage = byLanguage;
        }

        /// <summary>
        /// 設定通訊通道編號
        /// </summary>
        /// <param name="byChannel"> 通道編號 </param>
        public void SetChannel(byte byChannel)
        {
            // The channel byte goes into header offset 2 of every packet built afterwards. It is
            // not reset on disconnect.
            this.byChannel = byChannel;
        }

        /// <summary>
        /// 內部事件回呼（用於傳送系統事件與錯誤訊息）
        /// </summary>
        /// <param name="uintEventType"> 事件類型 </param>
        /// <param name="abyAccount"> 帳號 </param>
        /// <param name="abyPass"> 密碼 </param>
        /// <param name="uintFunctionID"> 功能代碼 </param>
        /// <param name="uintScreenID"> 畫面代碼 </param>
        /// <param name="abyData"> 資料 </param>
        private void SendEventDelegate(uint uintEventType, byte[] abyAccount, byte[] abyPass, uint uintFunctionID, uint uintScreenID, byte[] abyData)
        {
            // Local events carry handle 0 and result 0 and pass through OnMessageReceived's
            // switch, so only the event types listed there reach OnReply.
            MessageReceivedEventArgs objE = new MessageReceivedEventArgs(0, uintEventType, abyAccount, abyPass, uintFunctionID, uintScreenID, abyData, 0);
            OnMessageReceived(objE);
        }

        /// <summary>
        /// 組合訂閱 Key（FunctionID + HEX 編碼的位元組陣列）
        /// 用於區分不同的訂閱項目
        /// </summary>
        /// <param name="uintFunctionID"> FunctionID </param>
        /// <param name="abyKey"> 訂閱鍵位元組 </param>
        /// <returns> 組合後的字串 Key </returns>
        private string GetRealKey(uint uintFunctionID, byte[] abyKey)
        {
            // X formats the FunctionID as uppercase hex without padding, and BitConverter.ToString
            // joins the bytes with hyphens: 0x1A with bytes 0A 0B gives "1A;0A-0B".
            // SubscribeController's prefix test depends on the same X format.
            return string.Format("{0:X};{1}", uintFunctionID, BitConverter.ToString(abyKey));
        }

        /// <summary>
        /// 【訂閱控制】處理訂閱與取消訂閱操作
        /// 流程：
        /// 1. 將訂閱項目轉換為 Key 存儲
        /// 2. 新增訂閱：只有尚未訂閱的 Key 才會送伺服器
        /// 3. 取消訂閱：移除指定的訂閱項目（未指定時移除該 FunctionID 的所有項目）
        /// 4. 構建最終訂閱封包
        /// </summary>
        /// <param name="bySubscribeFlag"> 訂閱動作：0=新增，1=取消 </param>
        /// <param name="abyData"> 訂閱清單（包含 RealTimeKey） </param>
        /// <param name="uintFunctionID"> FunctionID </param>
        /// <param name="uintHandle"> 訂閱操作的 Handle </param>
        /// <returns> 構建好的訂閱封包，無變更則返回 null </returns>
        private byte[] SubscribeController(byte bySubscribeFlag, byte[] abyData, uint uintFunctionID, uint uintHandle)
        {
            byte[] abyOut = null;
            MemoryStream memData = null;
            MemoryStream memOut = null;
            BinaryReader brData = null;
            BinaryReader brIn = null;
            int intCnt = 0;
            List<object> objOutList = new List<object>();
            List<object> objAddList = new List<object>();
            TObberaRealReportInput strucRealReportInput = new TObberaRealReportInput();

            // lock(this) serializes subscription changes from different callers, and also against
            // DisposeInstance and ReconnectCheck's counter.
            lock (this)
            try
            {
                memOut = new MemoryStream();
                brIn = new BinaryReader(memOut);
                // The first four bytes are skipped now and filled with the entry count at the end,
                // once it is known.
                memOut.Position = 4; //數字隨電文內容調整

                // 解析訂閱封包中的訂閱項目清單
                if (abyData != null)
                {
                    // Four bytes or fewer means no key list. With flag 1 that leads to the
                    // cancel-all branch below.
                    if (abyData.Length > 4)
                    {
                        memData = new MemoryStream(abyData.Length);
                        brData = new BinaryReader(memData);
                        memData.Write(abyData, 0, abyData.Length);
                        memData.Position = 0;
                        strucRealReportInput = GetTObberaRealReportInput(ref brData);
                        // The count arrives big-endian: bytes 00 00 00 02 give two keys of 22
                        // bytes each, read right after the count.
                        int intKeyCount = IPAddress.NetworkToHostOrder((Int32)strucRealReportInput.dwCnt);
                        for (int i = 0; i < intKeyCount; i++)
                        {
                            TObberaSubscribeKeyClient strucSubscribeKey = new TObberaSubscribeKeyClient();
                            strucSubscribeKey = GetTObberaSubscribeKey(ref brData);

                            var strCheck = "";

                            strCheck = GetRealKey(uintFunctionID, strucSubscribeKey.struRealTimeKey.abyByte);
                            if (!string.IsNullOrEmpty(strCheck))
                            {
                                // Flag 0 collects keys in objOutList and flag 1 collects them in
                                // objAddList. The loop below uses objAddList as the set to remove,
                                // and uses the combined count to detect a cancel that named no
                                // keys.
                                switch (bySubscribeFlag)
                                {
                                    case 0:
                                        objOutList.Add(strCheck);
                                        break;
                                    case 1:
                                        objAddList.Add(strCheck);
                                        break;
                                }
                                if (bySubscribeFlag == 0)
                                {
                                    lock (qHandle)
                                    {
                                        // Keys already in qHandle are skipped, so repeating a
                                        // subscription sends nothing for them. Only new keys are
                                        // recorded and written with byUpdate 0.
                                        if (qHandle.Contains(strCheck) == false)
                                        {
                                            // The raw key bytes are stored next to the string key
                                            // because removal entries have to send the original 22
                                            // bytes.
                                            qHandle_KeyByteData.Add(strCheck, strucSubscribeKey.struRealTimeKey.abyByte);
                                            qHandle.Add(strCheck);

                                            // memOut 寫入新增訂閱的 Key
                                            TObberaSubscribeKeyComm strucTempSubscribeKey = new TObberaSubscribeKeyComm();
                                            strucTempSubscribeKey.byUpdate = 0;
                                            strucTempSubscribeKey.struRealTimeKey.abyByte = strucSubscribeKey.struRealTimeKey.abyByte;
                                            SetTObberaSubscribeKey(strucTempSubscribeKey, ref memOut);
                                            intCnt++;

                                            LogHandle.WriteTxtLog(enumLogType.System,
                                                                  string.Format("[{0}] Msg={1}",
                                                                                 MethodBase.GetCurrentMethod().Name, string.Format("SUBSCRIBE_ADD:{0}", strCheck)),
                                                                  strDescription, nameof(SubscribeController));
                                            if (strucTempSubscribeKey.struRealTimeKey.abyByte != null)
                                                new MessageReceivedEventArgs(uintHandle, ObberaConst.WM_OBBERA_SB, null, null, uintFunctionID, 0, strucTempSubscribeKey.struRealTimeKey.abyByte, 0);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Iterating a copy allows entries to be removed from qHandle inside the loop
                // without shifting the index.
                List<string> arrTemQhandle = new List<string>();
                lock (qHandle)
                {
                    arrTemQhandle.AddRange(qHandle);
                    for (int intIndex = 0; intIndex < arrTemQhandle.Count; intIndex++)
                    {
                        string strResult = arrTemQhandle[intIndex];
                        // This case is flag 1 with no keys given. It removes every subscription
                        // whose key starts with this FunctionID.
                        if (objOutList == null || objAddList == null || (objOutList.Count + objAddList.Count == 0 && bySubscribeFlag == 1)) //如果只有下取消一次，objOutList與objAddList都會是空的，要重批訂閱清單
                        {
                            // The prefix uses the same unpadded uppercase hex as GetRealKey. The
                            // ';' stops FunctionID 1A from matching keys of 1AB.
                            if (strResult.StartsWith(uintFunctionID.ToString("X").ToUpper() + ";"))
                            {
                                qHandle.Remove(strResult);
                                // Element 0 of the stored entry is taken as the 22 key bytes. The
                                // entry itself stays in qHandle_KeyByteData after the removal.
                                List<object> objTemp = (List<object>)qHandle_KeyByteData.Get(strResult);

                                if (!qHandle.Contains(strResult))
                                {
                                    TObberaSubscribeKeyComm strucTempSubscribeKey = new TObberaSubscribeKeyComm();
                                    strucTempSubscribeKey.byUpdate = 1;
                                    strucTempSubscribeKey.struRealTimeKey.abyByte = (byte[])objTemp[0];

                                    SetTObberaSubscribeKey(strucTempSubscribeKey, ref memOut);
                                    intCnt++;
                                    LogHandle.WriteTxtLog(enumLogType.System,
                                                          string.Format("[{0}] Msg={1}",
                                                                         MethodBase.GetCurrentMethod().Name,
                                                                        string.Format("SUBSCRIBE_REMOVE:{0}", strResult)),
                                                          strDescription, nameof(SubscribeController));
                                }
                            }
                        }
                        // An explicit cancel removes only keys that are both subscribed and
                        // listed. Cancelling a key that is not subscribed writes nothing.
                        if (objAddList != null && strResult.ToString().StartsWith(uintFunctionID.ToString("X").ToUpper() + ";") && objAddList.Contains(strResult))
                        {
                            qHandle.Remove(strResult);
                            List<object> objTemp = (List<object>)qHandle_KeyByteData.Get(strResult);

                            if (!qHandle.Contains(strResult))
                            {
                                TObberaSubscribeKeyComm strucTempSubscribeKey = new TObberaSubscribeKeyComm();
                                strucTempSubscribeKey.byUpdate = 1;
                                strucTempSubscribeKey.struRealTimeKey.abyByte = (byte[])objTemp[0];

                                SetTObberaSubscribeKey(strucTempSubscribeKey, ref memOut);
                                intCnt++;

                                LogHandle.WriteTxtLog(enumLogType.System,
                                                      string.Format("[{0}] Msg={1}",
                                                                     MethodBase.GetCurrentMethod().Name, string.Format("SUBSCRIBE_REMOVE:{0}", strResult)),
                                                      strDescription, nameof(SubscribeController));
                            }
                        }
                    }
                }

                if (intCnt > 0)
                {
                    // Trimming to the written length before rewinding makes ToArray return exactly
                    // the count plus the entries. For example, two entries give 4 + 2 * 23 = 50
                    // bytes.
                    memOut.Capacity = (int)memOut.Position;
                    memOut.SetLength(memOut.Position);
                    memOut.Position = 0;
                    // The count is converted to network order here and written as is by
                    // SetTObberaRealReportInput.
                    strucRealReportInput.dwCnt = (UInt32)IPAddress.HostToNetworkOrder(intCnt);
                    SetTObberaRealReportInput(strucRealReportInput, ref memOut);
                    abyOut = memOut.ToArray();
                }
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                                                      string.Format("[{0}] ErrMsg={1}",
                                                                     MethodBase.GetCurrentMethod().Name, ex.Message),
                                                      strDescription, nameof(SubscribeController));
                throw ex;
            }
            finally
            {
                if (brData != null)
                {
                    brData.Close();
                }
                if (memData != null)
                {
                    memData.Close();
                }

                if (brIn != null)
                {
                    brIn.Close();
                }
                if (memOut != null)
                {
                    memOut.Close();
                }
            }

            // The result is null when no entry was written. DibRqSb then sends nothing and returns
            // true.
            return abyOut;
        }
        /// <summary>
        /// 組合除錯訊息（包含 Socket 狀態等）
        /// </summary>
        /// <param name="str"> 原始訊息 </param>
        /// <param name="exp"> 例外物件 </param>
        /// <returns> 完整除錯訊息 </returns>
        public string printObj(string str, Exception exp)
        {
            string strTemp = "";
            strTemp += str;
            // The message is followed by the stack trace. bolDebugMode is set true when declared
            // and never changed in this class, so the socket's Connected flag and intPKErrorCount
            // are also appended.
            strTemp += " - [" + (exp == null ? "" : exp.Message) + "] \r\n";
            strTemp += " exp.StackTrace:[" + exp.StackTrace + "]\r\n";
            if (bolDebugMode == true)
            {
                strTemp += " Socket:[" + (_Socket != null ? _Socket.Connected.ToString() : "null") + "]\r\n";
                strTemp += " intPKErrorCount:[" + intPKErrorCount.ToString() + "]\r\n";
                strTemp += " ============================================== \r\n";
            }
            return strTemp;
        }

        /// <summary>
        /// 【連線保活檢查】判斷連線是否存活的執行緒迴圈
        ///
        /// 此方法在 OpenConnection 中啟動，運行在獨立執行緒中
        /// </summary>
        private void CheckAlive()
        {
            try
            {
                // 每 10 秒檢查一次，超過 30 秒未收到有效封包則判定連線逾時
                LogHandle.WriteTxtLog(enumLogType.System,
                                                      string.Format("[{0}] Msg={1}",
                                                                     nameof(CheckAlive), "START"),
                                                      strDescription, nameof(CheckAlive));

                // The loop ends once 30000 ms (2 * 15000) pass without OnMessageReceived
                // refreshing _LastEffectivePacketTime. With 10-second sleeps, the close comes
                // between 30 and just under 40 seconds after the last packet.
                while ((DateTime.Now - _LastEffectivePacketTime).TotalMilliseconds < 2 * 15000)
                {
                    LogHandle.WriteTxtLog(enumLogType.ALL, "[CheckAlive] LastEffectivePacketTime=" + _LastEffectivePacketTime.ToString("HH:mm:ss.fff"), strDescription, nameof(CheckAlive));
                    Thread.Sleep(10000);
                }

                LogHandle.WriteTxtLog(enumLogType.System,
                                                      string.Format("[{0}] Msg={1}",
                                                                      nameof(CheckAlive), string.Format("ConnectionStatus = {0}", 0)),
                                                      strDescription, nameof(CheckAlive));
                // Status 0 is set before closing, so a receive that completes in the meantime is
                // ignored by OnSocketCompleted. Nothing in this method reconnects.
                intConnectionStatus = 0;
                CloseConnection(false, false); // 不中止背景執行緒
            }
            catch (Exception ex)
            {
                // An Interrupt from Dispose, OpenConnection or CloseConnection arrives as
                // ThreadInterruptedException in Sleep and ends the thread here.
                LogHandle.WriteTxtLog(enumLogType.System,
                                                      string.Format("[{0}] ErrMsg={1}",
                                                                     nameof(CheckAlive), ex.Message),
                                                      strDescription, nameof(CheckAlive));
            }
        }
        #endregion
        #region 即時回報彙總解碼(FunctionID=3356101147)

        /// <summary>
        /// 解析即時回報彙總的資料內容（FunctionID=3356101147），供日誌使用
        /// </summary>
        /// <param name="abyData"></param>
        /// <returns></returns>
        private string funRealReportMerge_log(byte[] abyData)
        {
            string strMsg = "";
            TByte tShort = new TByte();
            TByte3 tShort_3 = new TByte3();
            TByte4 tShort_4 = new TByte4();
            TByte5 tShort_5 = new TByte5();
            TByte12 tShort_12 = new TByte12();
            TByte14 tShort_14 = new TByte14();
            TByte22 tShort_22 = new TByte22();
            TByte20 tShort_20 = new TByte20();
            try
            {
                // The fields are read in call order with no offsets, so this sequence is the body
                // layout. Moving or removing a call shifts every field after it.
                using (ObberaDataHelper objReportMerge = new ObberaDataHelper(enumLangType.NORMAL))
                {
                    // Each string read takes Marshal.SizeOf of a TByte struct, so changing one of
                    // those structs changes how many bytes that read consumes.
                    objReportMerge.OutMsgLoad(abyData);
                    //查詢訂閱鍵
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_22)) + ",";
                    //異動型態
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetByte()) + ",";
                    //憑證批號
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_20)) + ",";
                    //交易通路別
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetByte()) + ",";
                    //User ID
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_20)) + ",";
                    //委託日
                    TObberaDate objRealTimeTD = objReportMerge.GetTObberaDate();
                    // Date and time print unpadded: month 3 and minute 5 appear as 3 and 5.
                    strMsg = strMsg + string.Format("{0}/{1}/{2}", objRealTimeTD.ushtYear, objRealTimeTD.bytMon, objRealTimeTD.bytDay) + ",";
                    //委託時間
                    TObberaTime objRealTimeTT = objReportMerge.GetTObberaTime();
                    strMsg = strMsg + string.Format("{0}:{1}:{2}.{3}", objRealTimeTT.bytHour, objRealTimeTT.bytMin, objRealTimeTT.bytSec, objRealTimeTT.ushtMSec) + ",";
                    //使用來源
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_3)) + ",";
                    //刪單種類
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort)) + ",";
                    //分公司
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_14)) + ",";
                    //下單者帳號
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_14)) + ",";
                    //資料處理者帳號
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_14)) + ",";
                    //刪單者帳號
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_14)) + ",";
                    //SUBREGION
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetInt()) + ",";
                    //ACCTSEQ
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetInt()) + ",";
                    //ORDSEQ
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetInt()) + ",";
                    //CALLTYPE
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort)) + ",";
                    //POSITIVE
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort)) + ",";
                    //ORDERTYPE
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort)) + ",";
                    //ORDSIDE
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_4)) + ",";
                    //NOUSE2
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetByte()) + ",";
                    //NOUSE3
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetShort()) + ",";
                    //NOUSE4
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetByte()) + ",";
                    //TRADEDATETIME
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_20)) + ",";
                    //LASTADJDATETIME
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_20)) + ",";
                    //原刪單理由 int
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetUInt()) + ",";
                    //刪單理由 string
                    strMsg += objReportMerge.GetStr(Marshal.SizeOf(new TByte32())) + ",";
                    //STATUS
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetByte()) + ",";
                    //RPTSEPERATOR
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetByte()) + ",";
                    //REASONSEPERATOR
                    strMsg = strMsg + string.Format("{0}", objReportMerge.GetByte()) + ",";
                    //NOUSE
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort_12)) + ",";
                    //REQSEPERATOR
                    strMsg = strMsg + objReportMerge.GetStr(Marshal.SizeOf(tShort)) + ",";
                    //回報資料
                    strMsg += objReportMerge.GetStr(Marshal.SizeOf(tShort_5));
                }
            }
            catch (Exception ex)
            {
                // A read past the end of the data, or any other error, replaces the whole line
                // with the exception text. OnMessageReceived still forwards the push.
                strMsg = ex.ToString();
            }
            return strMsg;
        }
        #endregion
        #region 即時回報解碼(FunctionID=3356101146)

        /// <summary>
        /// 解析即時回報的資料內容（FunctionID=3356101146），供日誌使用
        /// </summary>
        /// <param name="abyData"></param>
        /// <returns></returns>
        private string funRealReport_Log(byte[] abyData)
        {

            string strMsg = "";
            TByte tShort = new TByte();
            TByte3 tShort_3 = new TByte3();
            TByte4 tShort_4 = new TByte4();
            TByte5 tShort_5 = new TByte5();
            TByte12 tShort_12 = new TByte12();
            TByte14 tShort_14 = new TByte14();
            TByte22 tShort_22 = new TByte22();
            TByte20 tShort_20 = new TByte20();

            try
            {
                using (ObberaDataHelper objReport = new ObberaDataHelper(enumLangType.NORMAL))
                {
                    // The order matches funRealReportMerge_log up to User ID. After that it adds
                    // an order-number string and leaves out several fields, so the two layouts are
                    // not interchangeable.
                    objReport.OutMsgLoad(abyData);
                    //查詢訂閱鍵
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort_22)) + ",";
                    //異動型態
                    strMsg = strMsg + string.Format("{0}", objReport.GetByte()) + ",";
                    //憑證批號
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort_20)) + ",";
                    //交易通路別
                    strMsg = strMsg + string.Format("{0}", objReport.GetByte()) + ",";
                    //User ID
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort_20)) + ",";
                    //委託單號
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort_20)) + ",";
                    //委託日
                    TObberaDate objRealTimeTD = objReport.GetTObberaDate();
                    strMsg = strMsg + string.Format("{0}/{1}/{2}", objRealTimeTD.ushtYear, objRealTimeTD.bytMon, objRealTimeTD.bytDay) + ",";
                    //委託時間
                    TObberaTime objRealTimeTT = objReport.GetTObberaTime();
                    strMsg = strMsg + string.Format("{0}:{1}:{2}.{3}", objRealTimeTT.bytHour, objRealTimeTT.bytMin, objRealTimeTT.bytSec, objRealTimeTT.ushtMSec) + ",";
                    //使用來源
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort_3)) + ",";
                    //刪單種類
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort)) + ",";
                    //分公司
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort_14)) + ",";
                    //下單者帳號
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort_14)) + ",";
                    //SUBREGION
                    strMsg = strMsg + string.Format("{0}", objReport.GetInt()) + ",";
                    //ACCTSEQ
                    strMsg = strMsg + string.Format("{0}", objReport.GetInt()) + ",";
                    //CALLTYPE
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort)) + ",";
                    //POSITIVE
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort)) + ",";
                    //ORDERTYPE
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort)) + ",";
                    //ORDSIDE
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort_4)) + ",";
                    //NOUSE2
                    strMsg = strMsg + string.Format("{0}", objReport.GetByte()) + ",";
                    //NOUSE3
                    strMsg = strMsg + string.Format("{0}", objReport.GetByte()) + ",";
                    //刪單理由 string
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(new TByte32())) + ",";
                    //STATUS
                    strMsg = strMsg + string.Format("{0}", objReport.GetByte()) + ",";
                    //RPTSEPERATOR
                    strMsg = strMsg + string.Format("{0}", objReport.GetByte()) + ",";
                    //REASONSEPERATOR
                    strMsg = strMsg + string.Format("{0}", objReport.GetByte()) + ",";
                    //NOUSE4
                    strMsg = strMsg + string.Format("{0}", objReport.GetByte()) + ",";
                    //NOUSE
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort_12)) + ",";
                    //原刪單理由 int
                    strMsg = strMsg + objReport.GetUInt().ToString() + ",";
                    //REQSEPERATOR
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort)) + ",";
                    //回報資料
                    strMsg = strMsg + objReport.GetStr(Marshal.SizeOf(tShort_5)) + ",";
                }
            }
            catch (Exception ex)
            {
                // As in the merge decoder, a failure becomes the log text and does not stop
                // forwarding.
                strMsg = ex.ToString();
            }
            return strMsg;
        }
        #endregion

        /// <summary>
        /// This is the recorder that the constructor builds when LogHandle.SaveLogType is
        /// enumLogType.ALL. It stores the raw received chunks.
        /// </summary>
        private class Binary : LocalLog
        {
            protected override void ProcessData(FileStream fileStream, byte[] data)
            {
                // Each record is an 8-byte DateTime tick count in host byte order, then the chunk
                // bytes with no length prefix.
                fileStream.Write(BitConverter.GetBytes(DateTime.Now.Ticks));
                fileStream.Write(data);
                // Flush(true) pushes every record through to disk as it is written.
                fileStream.Flush(true);
            }

            public Binary(string fileName, int keepDays, string path) : base(fileName, keepDays, path)
            {
            }

            public Binary(string fileName, int keepDays, string path, TimeSpan resetTime) : base(fileName, keepDays, path, resetTime)
            {
            }

            /// <summary>
            /// The constructor uses this five-argument form, passing LocalLog.DefineFileMaxSize as
            /// fileMaxSize.
            /// </summary>
            public Binary(string fileName, int keepDays, string path, TimeSpan resetTime, long? fileMaxSize) : base(fileName, keepDays, path, resetTime, fileMaxSize)
            {
            }
        }
    }
}
