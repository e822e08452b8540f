/*
 * Holds a login reply's account, return code and message. The bus-response constructor copies them
 * field by field; the empty constructor leaves all three null.
 */
namespace SolviMex
{
    /// <summary>
    /// 登入結果
    /// </summary>
    public class LoginResult
    {
        /// <summary>帳號</summary>
        public string Account;
        /// <summary>回傳代碼 (0001 為登入成功)</summary>
        public string RtnCode;
        /// <summary>回傳訊息</summary>
        public string RtnMsg;

        public LoginResult() { }

        public LoginResult(Nexus.TCBus.NXLogin.SgnAPILoginYoRP loginRP)
        {
            this.Account = loginRP.Account;
            this.RtnCode = loginRP.RtnCode;
            this.RtnMsg = loginRP.RtnMsg;
        }
    }
}
