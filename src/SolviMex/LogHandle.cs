using NX_LiteShareLibrary.LocalLog;

namespace SolviMex
{
    /// <summary>
    /// 程式文字日誌：SetLogHandle 指定的資料夾下，檔名以 JalsaZo 開頭，依 enumLogType 過濾
    /// </summary>
    internal static class LogHandle
    {
        /// <summary> 日誌寫入工具 </summary>
        static LocalLog Log = null;

        /// <summary> 日誌等級：寫入等級不高於此值的訊息 </summary>
        internal static enumLogType SaveLogType { get; private set; } = enumLogType.NONE;

        /// <summary> 日誌資料夾 </summary>
        internal static string SaveLogPath { get; private set; } = "";

        /// <summary>
        /// 設定日誌等級與資料夾，並建立日誌檔
        /// </summary>
        internal static void SetLogHandle(enumLogType logType, string path)
        {
            SaveLogType = logType;
            SaveLogPath = path;
            CreateLog();
        }

        /// <summary>
        /// 設定日誌等級
        /// </summary>
        internal static void SetLogType(enumLogType logType)
        {
            SaveLogType = logType;
        }

        /// <summary>
        /// 建立（或換用）日誌檔
        /// </summary>
        static void CreateLog()
        {
            lock (typeof(LogHandle))
            {
                Log?.Dispose();
                Log = new LocalLog("JalsaZo", 30, SaveLogPath) { DefaultEncoding = System.Text.Encoding.UTF8 };
            }
        }

        /// <summary>
        /// 寫入一筆文字日誌
        /// </summary>
        /// <param name="logType"> 訊息等級 </param>
        /// <param name="strMsg"> 訊息 </param>
        /// <param name="strDescription"> 識別（帳號或連線描述） </param>
        /// <param name="strMethod"> 呼叫函式 </param>
        internal static void WriteTxtLog(enumLogType logType, string strMsg, string strDescription = "", string strMethod = "")
        {
            if (logType == enumLogType.NONE || logType > SaveLogType)
            {
                return;
            }
            Log?.Write($"[{logType}][{strMethod}][{strDescription}] {strMsg}");
        }
    }
}
