namespace SolviMex
{
    /// <summary>
    /// 成交明細
    /// </summary>
    public class StickDetail
    {
        /// <summary>成交價</summary>
        public double DealPrice;
        /// <summary>成交量</summary>
        public int DealVol;
        /// <summary>買價</summary>
        public double BuyPrice;
        /// <summary>賣價</summary>
        public double SellPrice;
        /// <summary>序號</summary>
        public int SeqNo;
        /// <summary>內外盤</summary>
        public string InOutFlag;
        /// <summary>成交時間</summary>
        public DateTime TimeStamp;
    }
}
