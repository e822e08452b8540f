using Google.Protobuf.WellKnownTypes;

namespace SolviMex
{
    /// <summary>
    /// 共用函式
    /// </summary>
    public class ShareFunc
    {
        /// <summary>
        /// 將廣域回傳的 UTC 時間轉為台灣時間 (UTC+8)
        /// </summary>
        public DateTime ChangeTaiwanDateTime(Timestamp timestamp)
        {
            return DateTime.SpecifyKind(timestamp.ToDateTime().AddHours(8), DateTimeKind.Unspecified);
        }
    }
}
