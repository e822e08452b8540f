/*
 * Turns a bank-balance reply into display rows, one BankBalance per entry in the reply's balance
 * list, in the same order. Balances arrive as scaled integers and are divided by a power of ten
 * taken from the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    public class BankBalance
    {
        /// <summary>帳號</summary>
        public string Account;
        /// <summary>回應時間</summary>
        public string ResponseTime;
        /// <summary>銀行帳號</summary>
        public string BankAccount;
        /// <summary>可用餘額</summary>
        public double AvailableBalance;
        /// <summary>訊息</summary>
        public string Message;
    }

    /// <summary>
    /// Holds the converted rows. The parameterless constructor leaves BankBalanceList null.
    /// </summary>
    public class BankBalanceResult
    {
        public List<BankBalance> BankBalanceList;

        public BankBalanceResult() { }

        public BankBalanceResult(Nexus.TCBus.NXPositionPortfolio.PriCustomerBankBalanceYoRP balanceRP,string account)
        {
            // The reply's Decimal sets the divisor. With Decimal 2 the divisor is 100, so a raw
            // balance of 150000 becomes 1500.
            double multiple = Math.Pow(10, balanceRP.Decimal);

            this.BankBalanceList = balanceRP.BalanceList.Select(b =>
            {
                // A failed entry still gets a row, so its message and response time reach the
                // caller. Its account and bank account are blanked and its balance is zero, and
                // the caller's account is used only for correct entries.
                if (b.IsCorrect)
                    return new BankBalance
                    {
                        Account = account,
                        ResponseTime = new ShareFunc().ChangeTaiwanDateTime(b.ResponseTime).ToString("HH:mm:ss"),
                        BankAccount = b.BankAccount,
                        AvailableBalance = b.AvailableBalance / multiple,
                        Message = b.Message
                    };
                else
                    return new BankBalance
                    {
                        Account = string.Empty,
                        ResponseTime = new ShareFunc().ChangeTaiwanDateTime(b.ResponseTime).ToString("HH:mm:ss"),
                        BankAccount = string.Empty,
                        AvailableBalance = 0,
                        Message = b.Message
                    };
            }).ToList();
        }
    }
}
