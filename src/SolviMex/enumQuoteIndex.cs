/*
 * Declares enumMessageQueryIndex, where value 1 marks a message-hash query.
 */
namespace SolviMex
{
    #region 類別別-查詢項目類型
    public enum enumMessageQueryIndex
    {
        无 = 0,
        msgHash = 1,//訊息編碼
    }
    #endregion
}
