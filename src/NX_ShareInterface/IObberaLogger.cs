/*
 * Logging contracts: IEventLog takes error messages, and IObberaLogger checks a level and then
 * writes one entry made of system, network, customer, order and strategy fields. IObberaLogModule
 * is a log module whose payload carries those same fields as nested tuples, with the order fields
 * in one group and the strategy result, public key, company and bucket id in an inner NX group.
 */
using BusinessLogicLayer.LogModule;
using Microsoft.Extensions.Logging;

namespace NX_ShareInterface
{
    /// <summary>
    /// 系統事件紀錄
    /// </summary>
    public interface IEventLog
    {
        void LogError(string message);
    }

    /// <summary>
    /// 集中紀錄服務的用戶端
    /// </summary>
    public interface IObberaLogger
    {
        bool IsEnable(LogLevel logLevel);
        void Log(DateTime dateTime, string 系統name, string 系統ip, LogLevel level, string message, string 網路區域, string 網路區域ip, string 客戶編號, string 作業方式, string 使用者ip, string 委託單號, string 委託書號, double 帳號, string functionName, string 市場別, string 新舊刪改別, string 網路單號, string 後台用戶, string 策略結果, string pubKey, string company, string bucketId);
    }

    public interface IObberaLogModule : ILogModule<(string 系統name, string 系統ip, string 網路區域, string 網路區域ip, string 客戶編號, string 作業方式, string 使用者ip, (string 委託單號, string 委託書號, double 帳號, string 市場別, string 新舊刪改別, string 網路單號, string 後台用戶, (string 策略結果, string pubKey, string company, string bucketId) NX) param)>
    {
    }
}
