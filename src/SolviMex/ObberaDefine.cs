using System.Runtime.InteropServices;

namespace SolviMex
{
    #region "用到TByte常用typedef宣告"

    /// <summary>
    /// TByte
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public Byte[] abyByte;
    }

    /// <summary>
    /// TByte10
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TByte10
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public Byte[] abyByte;
    }

    #endregion

    #region PMM 封包結構

    /// <summary>
    /// RQRP Header（40 bytes，多位元組欄位為 Big-Endian）
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct HeaderStruct
    {
        /// <summary> 起始碼（6） </summary>
        public byte byStart;
        /// <summary> 封包類型（0=RQRP，1=即時回報/訂閱） </summary>
        public byte byHeaderType;
        /// <summary> 通道編號 </summary>
        public byte byChannel;
        /// <summary> 封包時間 </summary>
        public TObberaDateTime struDateTime;
        /// <summary> 功能代碼 </summary>
        public int dwFunctionID;
        /// <summary> 畫面代碼 </summary>
        public int dwScreenID;
        /// <summary> 執行結果回傳碼（ASCII 數字） </summary>
        public TByte4 abyResultNo;
        /// <summary> 資料區長度 </summary>
        public int dwDataLen;
        /// <summary> 校驗碼 </summary>
        public byte byCheckSum;
        /// <summary> 旗標 </summary>
        public byte byFlag;
        /// <summary> 保留欄位：[0]~[3] Handle，[5] 語言 </summary>
        public TByte10 abyReserve;
    }

    /// <summary>
    /// 即時回報 Header（12 bytes）
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct RealHeaderStruct
    {
        public byte byStart;
        public byte byHeaderType;
        public byte byFlag;
        public int dwFunctionID;
        public int dwDataLen;
        public byte byCheckSum;
    }

    /// <summary>
    /// 資料區開頭的帳號（22 bytes）與密碼（20 bytes）
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct HeaderAcnoStruct
    {
        public TByte22 abyAccount;
        public TByte20 abyPWD;
    }

    /// <summary>
    /// 握手回應的 FunctionID 列表筆數
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct FunctionListStruct
    {
        public uint uintCnt;
    }

    /// <summary>
    /// FunctionID 列表的一筆：加密/壓縮旗標（Put=送出，Get=接收）
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct FunctionIDStruct
    {
        public uint unitFunID;
        public byte byPutCrypt;
        public byte byGetCrypt;
        public byte byPutZip;
        public byte byGetZip;
    }

    #endregion

    /// <summary> ObberaMsg 收到回應或事件時的通知 </summary>
    internal delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

    /// <summary> OnResponse 事件 </summary>
    public delegate void OnResponseEventHandler(int intMark, uint dwIndex, string strIndex, object objHandle, object objValue);

    /// <summary>
    /// ObberaMsg 送出的事件類型（ObberaConst.WM_USER + n）
    /// </summary>
    internal enum enumGsEvent : uint
    {
        /// <summary> 即時回報推送 </summary>
        SOCKET_DATA_SUB = ObberaConst.WM_OBBERA_PB,
        /// <summary> RQ 回應 </summary>
        SOCKET_DATA = ObberaConst.WM_OBBERA_RP,
        /// <summary> 握手完成（RQRP） </summary>
        CONNECT = ObberaConst.WM_OBBERA_CONNECT,
        /// <summary> 斷線（RQRP） </summary>
        DISCONNECT = ObberaConst.WM_OBBERA_DISCONNECT,
        /// <summary> 握手完成（報價主機） </summary>
        CONNECT_PMMQuote = ObberaConst.WM_OBBERA_QUOTECONNECT,
        /// <summary> 內部錯誤 </summary>
        SOCKET_ERROR = ObberaConst.WM_OBBERA_INTERNAL_ERROR,
    }

    /// <summary>
    /// DibRqSb 的事件類型
    /// </summary>
    internal enum enumBaseId : uint
    {
        /// <summary> 即時回報訂閱（SB） </summary>
        QuoteRhlSecondFlow = ObberaConst.WM_OBBERA_SB,
    }

    /// <summary>
    /// OnResponse 的 intMark
    /// </summary>
    public enum enumResponseType : int
    {
        /// <summary> 訊息 </summary>
        MsgInfo_Callbeck = 0,
        /// <summary> 錯誤訊息 </summary>
        ErrorMsg_Callbeck = 1,
        /// <summary> 訂閱資料 </summary>
        DataSub_Callbeck = 2,
    }

    /// <summary>
    /// OnResponse 的 dwIndex（訊息類別）
    /// </summary>
    public enum enumInfoMessageId : uint
    {
        /// <summary> 斷線 </summary>
        Disconnect = 0,
        /// <summary> 連線 </summary>
        Connect = 1,
        /// <summary> 執行異常 </summary>
        LogicError = 2,
        /// <summary> API 錯誤 </summary>
        ApiError = 3,
        /// <summary> 更新API版本通知 </summary>
        UpdateApiMsg = 4,
        /// <summary> API公告通知 </summary>
        ProgramPostA = 6,
        /// <summary> 版本停用，拒絕登入 </summary>
        RejectLogin = 7,
        /// <summary> 登入認證失敗 </summary>
        ApiLoginErrorCode = 9,
    }
}
