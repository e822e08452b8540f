/*
 * Result of an API call, mirroring the OnResponse event's intMark, dwIndex, strIndex and objHandle
 * arguments plus success and error text. As<T> returns the same instance when it already is an
 * OnResponse<T>. Otherwise it copies those header fields into a new OnResponse<T>, whose objValue
 * stays at its default.
 */
namespace SolviMex
{
    /// <summary>
    /// 呼叫結果
    /// </summary>
    public class OnResponse
    {
        /// <summary>是否成功</summary>
        public bool Success;
        /// <summary>回應類型 (enumResponseType)</summary>
        public int intMark;
        /// <summary>功能代碼</summary>
        public uint dwIndex;
        /// <summary>
        /// The same string index argument that OnResponseEventHandler receives; As&lt;T&gt; copies
        /// it unchanged.
        /// </summary>
        public string strIndex;
        public object objHandle;
        /// <summary>錯誤訊息</summary>
        public string ErrorMessage;

        /// <summary>
        /// 以同樣內容轉為指定資料型別的結果(錯誤回應沒有資料)
        /// </summary>
        internal OnResponse<T> As<T>() => this as OnResponse<T> ?? new OnResponse<T>
        {
            Success = Success,
            intMark = intMark,
            dwIndex = dwIndex,
            strIndex = strIndex,
            objHandle = objHandle,
            ErrorMessage = ErrorMessage
        };
    }

    /// <summary>
    /// 帶資料的呼叫結果
    /// </summary>
    public class OnResponse<T> : OnResponse
    {
        /// <summary>資料</summary>
        public T objValue;
    }

    /// <summary>
    /// 只回傳、不送出 OnResponse 事件的結果
    /// </summary>
    public interface IIgnoreResponse
    {
        bool Ignore { get; }
    }
}
