/*
 * Decodes the two real-time order report pushes into objects that share RealReportBase. Each
 * constructor loads the payload into an ObberaDataHelper and reads fields strictly in wire order
 * with fixed widths. Filler and separator bytes are read and discarded, so skipping or resizing
 * any read shifts every field after it. Only the single report carries the order number. The
 * merged report adds handler and canceller accounts, a sequence number and two date-time strings,
 * and places the shared fields differently.
 */
namespace SolviMex
{
    /// <summary>即時回報推播的共同欄位</summary>
    public abstract class RealReportBase
    {
        /// <summary>查詢訂閱鍵（帳號）</summary>
        public string Key;
        public byte 異動型態;
        public string 憑證批號;
        public byte 交易通路別;
        public string UserID;
        public TObberaDate 委託日;
        public TObberaTime 委託時間;
        public string 使用來源;
        public string 刪單種類;
        public string 分公司;
        public string 下單者帳號;
        public int SUBREGION;
        public int ACCTSEQ;
        public string CALLTYPE;
        public string POSITIVE;
        public string ORDERTYPE;
        public string ORDSIDE;
        public string 刪單理由;
        public byte STATUS;
        public uint 原刪單理由;
        public string 回報資料;
    }

    /// <summary>即時回報推播（200.10.10.26）</summary>
    public class RealReport : RealReportBase
    {
        public string 委託單號;

        public RealReport(byte[] data)
        {
            using (var dh = new ObberaDataHelper(enumLangType.NORMAL))
            {
                dh.OutMsgLoad(data);
                Key = dh.GetStr(22);
                異動型態 = dh.GetByte();
                憑證批號 = dh.GetStr(20);
                交易通路別 = dh.GetByte();
                UserID = dh.GetStr(20);
                // Here the order number sits between UserID and the order date. That is where this
                // layout first departs from the merged one.
                委託單號 = dh.GetStr(20);
                委託日 = dh.GetTObberaDate();
                委託時間 = dh.GetTObberaTime();
                使用來源 = dh.GetStr(3);
                刪單種類 = dh.GetStr(1);
                分公司 = dh.GetStr(14);
                下單者帳號 = dh.GetStr(14);
                SUBREGION = dh.GetInt();
                ACCTSEQ = dh.GetInt();
                CALLTYPE = dh.GetStr(1);
                POSITIVE = dh.GetStr(1);
                ORDERTYPE = dh.GetStr(1);
                ORDSIDE = dh.GetStr(4);
                // These reads only move past bytes that are not kept.
                dh.GetByte(); //NOUSE2
                dh.GetByte(); //NOUSE3
                刪單理由 = dh.GetStr(32);
                STATUS = dh.GetByte();
                dh.GetByte(); //RPTSEPERATOR
                dh.GetByte(); //REASONSEPERATOR
                dh.GetByte(); //NOUSE4
                dh.GetStr(12); //NOUSE
                // In this layout the original cancel reason comes after the separators. In the
                // merged layout it comes before the cancel reason text.
                原刪單理由 = dh.GetUInt();
                dh.GetStr(1); //REQSEPERATOR
                回報資料 = dh.GetStr(5);
            }
        }
    }

    /// <summary>即時回報彙總推播（200.10.10.27）</summary>
    public class RealReportMerge : RealReportBase
    {
        public string 資料處理者帳號;
        public string 刪單者帳號;
        public int ORDSEQ;
        public string TRADEDATETIME;
        public string LASTADJDATETIME;

        public RealReportMerge(byte[] data)
        {
            using (var dh = new ObberaDataHelper(enumLangType.NORMAL))
            {
                dh.OutMsgLoad(data);
                Key = dh.GetStr(22);
                異動型態 = dh.GetByte();
                憑證批號 = dh.GetStr(20);
                交易通路別 = dh.GetByte();
                UserID = dh.GetStr(20);
                // No order number here; the order date follows UserID directly.
                委託日 = dh.GetTObberaDate();
                委託時間 = dh.GetTObberaTime();
                使用來源 = dh.GetStr(3);
                刪單種類 = dh.GetStr(1);
                分公司 = dh.GetStr(14);
                下單者帳號 = dh.GetStr(14);
                資料處理者帳號 = dh.GetStr(14);
                刪單者帳號 = dh.GetStr(14);
                SUBREGION = dh.GetInt();
                ACCTSEQ = dh.GetInt();
                ORDSEQ = dh.GetInt();
                CALLTYPE = dh.GetStr(1);
                POSITIVE = dh.GetStr(1);
                ORDERTYPE = dh.GetStr(1);
                ORDSIDE = dh.GetStr(4);
                dh.GetByte(); //NOUSE2
                // This filler is read as a short here but as a single byte in the single report.
                dh.GetShort(); //NOUSE3
                dh.GetByte(); //NOUSE4
                TRADEDATETIME = dh.GetStr(20);
                LASTADJDATETIME = dh.GetStr(20);
                原刪單理由 = dh.GetUInt();
                刪單理由 = dh.GetStr(32);
                STATUS = dh.GetByte();
                dh.GetByte(); //RPTSEPERATOR
                dh.GetByte(); //REASONSEPERATOR
                // Unlike the single report, no NOUSE4 byte follows the separators; that byte is
                // read earlier, before the date-time strings.
                dh.GetStr(12); //NOUSE
                dh.GetStr(1); //REQSEPERATOR
                回報資料 = dh.GetStr(5);
            }
        }
    }
}
