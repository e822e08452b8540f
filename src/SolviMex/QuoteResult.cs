/*
 * Decodes quote push payloads into typed results. Each constructor calls Load, which reads the
 * shared subscription key, market byte and commodity code through ObberaDataHelper. Load then
 * returns the helper positioned just after those fields, and the subclass reads its own fields in
 * wire order before disposing the helper. QuoteValuesResult reads repeated index/value pairs into
 * a dictionary keyed by an enum.
 */
using System.Collections.Generic;

namespace SolviMex
{
    /// <summary>
    /// 報價推播：資料開頭為 22 bytes 訂閱鍵，接著 市場別(1) + 商品代號(12)，之後依 FunctionID 而定。價格為 ×10000 的整數。
    /// </summary>
    public abstract class QuotePushResult
    {
        /// <summary>訂閱鍵</summary>
        public string Key;
        /// <summary>商品市場別</summary>
        public enumMarketType MarketType;
        /// <summary>商品代號</summary>
        public string StkCode;

        /// <summary>讀出共同欄位，回傳停在其後的 ObberaDataHelper</summary>
        protected ObberaDataHelper Load(byte[] data)
        {
            var dh = new ObberaDataHelper(enumLangType.NORMAL);
            dh.OutMsgLoad(data);
            // The fixed widths 22 + 1 + 12 place the first type-specific byte at offset 35. The
            // pair loop in QuoteValuesResult depends on that offset.
            Key = dh.GetStr(22);
            MarketType = (enumMarketType)dh.GetByte();
            StkCode = dh.GetStr(12);
            return dh;
        }
    }

    /// <summary>自選股即時行情推播（210.10.70.11）：行情內容(1) + 值(4)</summary>
    public class WatchListResult : QuotePushResult
    {
        public enumQuoteIndexType IndexFlag;
        public int Value;

        public WatchListResult(byte[] data)
        {
            using (var dh = Load(data))
            {
                IndexFlag = (enumQuoteIndexType)dh.GetByte();
                Value = dh.GetInt();
            }
        }
    }

    /// <summary>市場資訊推播（210.10.70.15）：與自選股即時行情相同格式</summary>
    public class MarketInfoResult : WatchListResult
    {
        /// <summary>
        /// Reuses the WatchListResult decoding unchanged.
        /// </summary>
        public MarketInfoResult(byte[] data) : base(data) { }
    }

    /// <summary>多筆 行情內容(1) + 值(4) 至資料結尾</summary>
    public abstract class QuoteValuesResult<TIndex> : QuotePushResult where TIndex : Enum
    {
        public Dictionary<TIndex, int> Values = new Dictionary<TIndex, int>();

        protected QuoteValuesResult(byte[] data)
        {
            using (var dh = Load(data))
            {
                // Counts pairs from the raw payload length, starting at offset 35 in steps of
                // five. A 45-byte payload gives two pairs, and any trailing one to four bytes are
                // left unread.
                for (int i = 35; i + 5 <= data.Length; i += 5)
                {
                    // A repeated index overwrites the earlier value instead of throwing.
                    Values[(TIndex)Enum.ToObject(typeof(TIndex), dh.GetByte())] = dh.GetInt();
                }
            }
        }
    }

    /// <summary>自選股即時行情（全部）推播（98.10.70.10）</summary>
    public class WatchListAllResult : QuoteValuesResult<enumQuoteIndexType>
    {
        public WatchListAllResult(byte[] data) : base(data) { }
    }

    /// <summary>五檔即時行情A推播（210.10.60.10）</summary>
    public class FiveTickAResult : QuoteValuesResult<enumQuoteFiveTickIndexType>
    {
        public FiveTickAResult(byte[] data) : base(data) { }
    }

    /// <summary>逐筆成交推播（210.10.40.10）：成交時間(5) + 成交價(4) + 成交量(4) + 序號(4)</summary>
    public class StockTickResult : QuotePushResult
    {
        public TObberaTime TradeTime;
        public double DealPrice;
        public int DealVol;
        public int SeqNo;

        public StockTickResult(byte[] data)
        {
            using (var dh = Load(data))
            {
                TradeTime = dh.GetTObberaTime();
                // The price is a scaled integer divided by 10000; volume and sequence number stay
                // raw.
                DealPrice = dh.GetInt() / 10000d;
                DealVol = dh.GetInt();
                SeqNo = dh.GetInt();
            }
        }
    }

    /// <summary>個股其他資訊推播（210.10.70.16）：行情內容(1) + 試搓成交時間(5)，由 HandleControl 填入</summary>
    public class StockOtherInfoResult : QuotePushResult
    {
        public enumQuoteStkInfoIndexType IndexFlag;
        public TObberaTime TradeTime;
    }
}
