/*
 * Builds outgoing binary request packets and parses incoming response packets for a fixed-layout
 * format. In that format, multi-byte numbers are big-endian and strings are fixed-width and
 * zero-padded, in Big5, UTF-8 or code page 936 as chosen in the constructor. Callers append fields
 * in wire order through the Set methods, which write into one input MemoryStream, then take the
 * bytes with GetInputData. A response is loaded by GetMsgLoad or OutMsgLoad into a separate output
 * stream. The Get methods must then be called in field order, since each read advances one shared
 * BinaryReader position.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using JalsaZo.Extension;

namespace SolviMex
{
    /// <summary>
    /// Holds one request buffer and one response buffer at a time. The function ID reflects
    /// whichever came last: SetFunctionID or a GetMsgLoad call. The result code changes only in
    /// GetMsgLoad.
    /// </summary>
    public class ObberaDataHelper : IDisposable
    {
        /// <summary>
        /// 結構大小定義
        /// N:無符號字元(BIG5)
        /// c:有符號字元
        /// w:串流字元
        /// b: Big5字串
        /// RT#: 自訂結構
        /// YYYY:Yeat{2B?Big-Endian}
        /// MM {byte}
        /// DD{byte}
        /// HH {byte}
        /// MM{byte}
        /// SS{byte}
        /// xxx{2b?Big-Endian Millisec} ="YYYYMMDDHHMMSSxxx"{20bytes}
        /// h:Byte
        /// i:Int-Big-Endian
        /// I:Unsigned Int-Big-Endian
        /// l:已完成{4B?Vol後3B}
        /// m:已完成{4B?Vol前1B+後3B}
        /// L:Long Int
        /// M:Unsigned Long Int
        /// s:Short-Big-Endian
        /// S:Unsigned Short-Big-Endian
        /// w:Wide Char{2B?UTF}
        /// Reserve
        /// RT520中的變數結構
        /// IDCode {i(4Bytes?Big-Endian)+7Bytes+Seq(4Bytes)+Lst_code(4B?Big-Endian)）+reserve}
        /// AcNo{i(4Bytes?Big-Endian)+7Bytes+Seq(4Bytes)+Lst_code(4B?Big-Endian）+Res（4Bytes）}
        /// SubAcNo {I(4Bytes?Big-Endian)}
        /// Unit{i(4Bytes?Big-Endian)}
        /// Broker{i(4Bytes?Big-Endian)}
        /// IBNo{i(4Bytes?Big-Endian)}
        /// Unit{i(4Bytes?Big-Endian)}
        /// AcNo{i(4Bytes?Big-Endian)+7Bytes+Seq(4Bytes?Big-Endian)}
        /// SubAcNo {I(4Bytes?Big-Endian)}
        /// Unit{i(4Bytes?Big-Endian)}
        /// AcNo2{i(4Bytes?Big-Endian)+7Bytes+Seq(4Bytes?Big-Endian)}
        /// AccType2{i(4Bytes?Big-Endian)}
        /// AcNo3{i(4Bytes?Big-Endian)+7Bytes+Seq(4Bytes?Big-Endian）}
        /// AccType3{i(4Bytes?Big-Endian)}
        /// AcNo4{i(4Bytes?Big-Endian)+7Bytes+Seq(4Bytes?Big-Endian)}
        /// Tradeday Tradeday{s(2Bytes?Big-Endian)}
        /// TradedayS{b(10Bytes?Big-Endian)}
        /// ReplyDateTime{y(2Bytes?Big-Endian)}
        /// {Nsys(4Bytes?Big-Endian)}*Nnum(4Bytes?Big-Endian)
        /// TObberaDate= "YYYYMMDD"{YYYY:2Bytes?BigEndian,MM:byte,DD:byte}
        /// TObberaTime = {HH(byte)}{MM(byte)}{SS(byte)}{MSec(2Bytes?Big-Endian | 0-999}
        /// TObberaDateTime = {Date+Time}
        /// </summary>
        private Encoding StructEncoding;
        /// <summary>
        /// 申報格式語言編碼別
        /// </summary>
        private enumLangType LanguageType;
        /// <summary>
        /// 輸入資料
        /// </summary>
        private MemoryStream memInput;
        /// <summary>
        /// 輸入區塊資料寫入
        /// </summary>
        private BinaryWriter binWriter;
        /// <summary>
        /// 接收封包de封裝物件
        /// </summary>
        private MemoryStream memOutput;
        /// <summary>
        /// 接收申報結果
        /// </summary>
        private BinaryReader binReader;
        /// <summary>
        /// FunctionID
        /// </summary>
        private uint uintFunctionID;
        /// <summary>
        /// 回應結果代碼
        /// </summary>
        private int intResultNo;
        #region 介面共用
        /// <summary>
        /// 應用程式申報資料包檢索類別
        /// </summary>
        /// <param name="lng">0:BIG5/1:UTF8/2:SC</param>
        public ObberaDataHelper(enumLangType lng = enumLangType.NORMAL)
        {
            LanguageType = lng;
            // Everything after storing the language runs inside this try, so any failure,
            // including the default branch below, comes out as the single initialization error
            // raised in the catch.
            try
            {
                //用來裝輸入資料
                memInput = new MemoryStream(0);
                //輸出區塊
                binWriter = new BinaryWriter(memInput);
                // A new MemoryStream already starts at position 0, so request writes begin at
                // offset 0.
                memInput.Position = 0;
                //申報文的語言設定
                switch (LanguageType)
                {
                    //0
                    case enumLangType.NORMAL: //Big5
                        // Big5 takes two bytes per traditional Chinese character and one per ASCII
                        // character, so widths passed to SetTByte and GetStr count encoded bytes,
                        // not characters.
                        StructEncoding = Encoding.GetEncoding("BIG5");
                        break;
                    //1
                    case enumLangType.UTF8:   //UTF8
                        // UTF-8 uses three bytes for most CJK characters, so the same text fills
                        // more of a fixed-width field than under Big5 or code page 936.
                        StructEncoding = Encoding.UTF8;
                        break;
                    //2
                    case enumLangType.SC:     //簡體
                        // Code page 936 is the simplified Chinese GBK encoding, two bytes per
                        // Chinese character.
                        StructEncoding = Encoding.GetEncoding(936);
                        break;
                    // An enum value outside the three cases, such as an integer cast to
                    // enumLangType, reaches this branch.
                    default:                          //錯誤
                        throw new Exception("LangType參數輸入錯誤");
                }
            }
            catch
            {
                // Every failure above, an unknown language included, is reported with this one
                // message, and the original exception is not attached as an inner exception.
                throw new Exception("initial初始化執行異常");
            }
        }

        #region Write to BigEndian

        /// <summary>
        /// 以四個byte設定FunctionID
        /// </summary>
        /// <param name="functionID1"></param>
        /// <param name="functionID2"></param>
        /// <param name="functionID3"></param>
        /// <param name="functionID4"></param>
        /// <exception cref="Exception"></exception>
        public void SetFunctionID
        (
            byte functionID1,
            byte functionID2,
            byte functionID3,
            byte functionID4
        )
        {
            try
            {
                // Each byte becomes exactly two hex digits, and the text is parsed back as base
                // 16, so functionID1 lands in the most significant byte: 0x01, 0x02, 0x0A, 0xFF
                // gives "01020AFF", which is 0x01020AFF.
                uintFunctionID = Convert.ToUInt32(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", functionID1, functionID2, functionID3, functionID4), 16);
            }
            catch
            {
                // Eight hex digits always fit in a UInt32, so the parse above cannot overflow.
                throw new Exception("設定FunctionID異常");
            }
        }

        /// <summary>
        /// 輸入byte資料
        /// </summary>
        /// <param name="inputdata"></param>
        /// <exception cref="Exception"></exception>
        public void SetByte
        (
            byte inputdata = 0
        )
        {
            // Writes one byte at the current position of the input stream; a single byte needs no
            // byte-order change.
            byte byteInput = 0;
            try
            {
                //設定輸入資料
                byteInput = inputdata;
                //輸出值
                binWriter.Write(byteInput);
            }
            catch
            {
                //執行SetByte異常
                throw new Exception($"SetByte執行異常，Input={inputdata}");
            }
        }

        /// <summary>
        /// 輸入Int資料，LE轉BE
        /// </summary>
        /// <param name="inputdata"></param>
        /// <exception cref="Exception"></exception>
        public void SetInt(int inputdata = 0)
        {
            int inputBe = 0;
            try
            {
                // BinaryWriter always writes little-endian, so swapping first gives big-endian
                // bytes on a little-endian host: 258 (0x00000102) becomes 0x02010000 and is
                // written as 00 00 01 02.
                inputBe = IPAddress.HostToNetworkOrder(inputdata);

                //輸出值
                binWriter.Write(inputBe);
            }
            catch
            {
                //執行SetInt異常
                throw new Exception($"SetInt執行異常，Input={inputdata}");
            }
        }

        /// <summary>
        /// 輸入uint資料，LE轉BE
        /// </summary>
        /// <param name="inputdata"></param>
        /// <exception cref="Exception"></exception>
        public void SetUInt(uint inputdata = 0)
        {
            uint inputBe = 0;
            try
            {
                // BitConverter supplies the host-order bytes; reversing them and rebuilding the
                // value yields a byte-swapped uint, which the little-endian write turns back into
                // big-endian bytes on a little-endian host. For 0x12345678 the stream receives 12
                // 34 56 78.
                byte[] bin = new byte[4];
                bin = BitConverter.GetBytes(inputdata);
                Array.Reverse(bin);
                inputBe = BitConverter.ToUInt32(bin, 0);

                //輸出值
                binWriter.Write(inputBe);
            }
            catch
            {
                //執行SetUInt異常
                throw new Exception($"SetUInt執行異常，Input={inputdata}");
            }
        }

        /// <summary>
        /// 輸入short資料，LE轉BE
        /// </summary>
        /// <param name="inputdata"></param>
        /// <exception cref="Exception"></exception>
        public void SetShort(short inputdata = 0)
        {
            short inputBe = 0;
            try
            {
                // Two bytes, big-endian on a little-endian host: 300 (0x012C) is written as 01 2C,
                // and -200 as FF 38.
                inputBe = IPAddress.HostToNetworkOrder(inputdata);

                //輸出值
                binWriter.Write(inputBe);
            }
            catch
            {
                //執行SetShort異常
                throw new Exception($"SetShort執行異常，Input={inputdata}");
            }
        }

        /// <summary>
        /// 輸入ushort資料，LE轉BE
        /// </summary>
        /// <param name="inputdata"></param>
        /// <exception cref="Exception"></exception>
        public void SetUShort(ushort inputdata = 0)
        {
            ushort inputBe = 0;
            try
            {
                // The same reverse-and-rebuild approach as SetUInt, over two bytes: 65000 (0xFDE8)
                // is written as FD E8.
                byte[] bin = new byte[2];
                bin = BitConverter.GetBytes(inputdata);
                Array.Reverse(bin);
                inputBe = BitConverter.ToUInt16(bin, 0);

                //輸出值
                binWriter.Write(inputBe);
            }
            catch
            {
                //執行SetUShort異常
                throw new Exception($"SetUShort執行異常，Input={inputdata}");
            }
        }

        /// <summary>
        /// 輸入long資料，LE轉BE
        /// </summary>
        /// <param name="inputdata"></param>
        /// <exception cref="Exception"></exception>
        public void SetLong(long inputdata = 0)
        {
            long inputBe = 0;
            try
            {
                // Eight bytes, big-endian on a little-endian host: 1 is written as seven 00 bytes
                // followed by 01.
                inputBe = IPAddress.HostToNetworkOrder(inputdata);

                //輸出值
                binWriter.Write(inputBe);
            }
            catch
            {
                //執行SetLong異常
                throw new Exception($"SetLong執行異常，Input={inputdata}");
            }
        }

        /// <summary>
        /// 輸入ulong資料，LE轉BE
        /// </summary>
        /// <param name="inputdata"></param>
        /// <exception cref="Exception"></exception>
        public void SetULong(ulong inputdata = 0)
        {
            ulong inputBe = 0;
            try
            {
                // Reverses all eight host-order bytes before the little-endian write, so
                // 0x0102030405060708 is written as 01 02 03 04 05 06 07 08.
                byte[] bin = new byte[8];
                bin = BitConverter.GetBytes(inputdata);
                Array.Reverse(bin);
                inputBe = BitConverter.ToUInt64(bin, 0);
                //輸出值
                binWriter.Write(inputBe);
            }
            catch
            {
                //執行SetULong異常
                throw new Exception($"SetULong執行異常，Input={inputdata}");
            }
        }


        /// <summary>
        /// 輸入string
        /// </summary>
        /// <param name="inputdata"></param>
        /// <param name="dataLen"></param>
        /// <exception cref="Exception"></exception>
        public void SetTByte
        (
            string inputdata,
            int dataLen
        )
        {
            // Writes a fixed-width text field of exactly dataLen bytes. The text is encoded with
            // the constructor's encoding and padded with zero bytes. It is written straight to
            // memInput, at the same position binWriter uses, so text fields and numeric fields
            // land in call order.
            byte[] output = null;
            byte[] input = null;
            // Under Big5, "AB" with dataLen 4 gives 41 42 00 00. An empty string gives four zero
            // bytes. Text of exactly dataLen encoded bytes is accepted unpadded. Longer text, a
            // null string or a dataLen of 0 or less throws. Every such failure is rethrown with
            // the SetTByte message, and nothing is written.
            try
            {
                //防呆
                if (inputdata == null)
                    throw new Exception("inputdata is null");
                //防呆
                if (dataLen <= 0)
                    throw new Exception("dataLen faild");
                //轉換編碼
                input = StructEncoding.GetBytes(inputdata);
                //如果輸入的data長度比較短
                if (input.Length <= dataLen)
                {
                    //new Byte[]陣列大小
                    output = new byte[dataLen];
                    //複製到指定Byte中
                    input.CopyTo(output, 0);
                    //輸出封包結果
                    memInput.Write(output, 0, output.Length);
                }
                else
                    throw new Exception("inputdata datalenth overflow");
            }
            catch
            {
                //執行SetTByte異常
                throw new Exception($"SetTByte執行異常，Input={inputdata}");
            }
        }

        /// <summary>
        /// 組合TObberaDate年月日，LE轉BE
        /// </summary>
        /// <param name="ushtYear"></param>
        /// <param name="bytMon"></param>
        /// <param name="bytDay"></param>
        /// <exception cref="Exception"></exception>
        public void SetTObberaDate
        (
            ushort ushtYear = 0,
            byte bytMon = 0,
            byte bytDay = 0
        )
        {
            // Writes four bytes: year high byte, year low byte, month, day. The year is cast
            // through short so HostToNetworkOrder can swap it; the cast keeps the bit pattern, so
            // 2024 (0x07E8) becomes 07 E8.
            try
            {
                //(year:值轉為BE)
                //Binary(year) , Binary(Mon) , Binary(Day)
                //輸出值
                binWriter.Write((ushort)IPAddress.HostToNetworkOrder((short)ushtYear));
                // Month and day are written as given with no range check, so values such as 0 or
                // 13 pass through unchanged.
                binWriter.Write(bytMon);
                binWriter.Write(bytDay);
            }
            catch
            {
                //執行SetTObberaDate異常，執行異常
                throw new Exception($"SetTObberaDate執行異常，Input Data:ushtYear={ushtYear},bytMon={bytMon},bytDay={bytDay}");
            }
        }

        /// <summary>
        /// 組合TObberaTime時分秒，LE轉BE
        /// </summary>
        /// <param name="bytHour"></param>
        /// <param name="bytMin"></param>
        /// <param name="bytSec"></param>
        /// <param name="ushtMSec"></param>
        /// <exception cref="Exception"></exception>
        public void SetTObberaTime
        (
            byte bytHour = 0,
            byte bytMin = 0,
            byte bytSec = 0,
            ushort ushtMSec = 0
        )
        {
            // Writes five bytes: hour, minute, second, then the millisecond value as two
            // big-endian bytes.
            try
            {
                //Binary(Hour) , Binary(Min) , Binary(Sec) , Binary(MSec)
                //輸出值
                binWriter.Write(bytHour);
                binWriter.Write(bytMin);
                binWriter.Write(bytSec);
                // 500 milliseconds (0x01F4) is written as 01 F4; no check holds the value to
                // 0–999.
                binWriter.Write((ushort)IPAddress.HostToNetworkOrder((short)ushtMSec));
            }
            catch
            {
                //執行SetTObberaTime異常，執行異常
                throw new Exception($"SetTObberaTime執行異常，" +
                                      $"Input Data:bytHour={bytHour},bytMin={bytMin},bytDay={bytSec},ushtMSec={ushtMSec}");
            }
        }

        /// <summary>
        /// 組合TObberaDateTime，LE轉BE
        /// </summary>
        /// <param name="ushtYear"></param>
        /// <param name="bytMon"></param>
        /// <param name="bytDay"></param>
        /// <param name="bytHour"></param>
        /// <param name="bytMin"></param>
        /// <param name="bytSec"></param>
        /// <param name="ushtMSec"></param>
        public void SetTObberaDateTime
        (
            ushort ushtYear = 0,
            byte bytMon = 0,
            byte bytDay = 0,
            byte bytHour = 0,
            byte bytMin = 0,
            byte bytSec = 0,
            ushort ushtMSec = 0
        )
        {
            // Writes nine bytes, the SetTObberaDate layout followed by the SetTObberaTime layout:
            // 2024-05-31 14:30:00.500 becomes 07 E8 05 1F 0E 1E 00 01 F4.
            try
            {
                //年月日
                binWriter.Write((ushort)IPAddress.HostToNetworkOrder((short)ushtYear));
                binWriter.Write(bytMon);
                binWriter.Write(bytDay);
                //時分秒
                binWriter.Write(bytHour);
                binWriter.Write(bytMin);
                binWriter.Write(bytSec);
                binWriter.Write((ushort)IPAddress.HostToNetworkOrder((short)ushtMSec));
            }
            catch
            {
                //執行SetTObberaDateTime異常，執行異常
                throw new Exception($"SetTObberaTime執行異常，" +
                                      $"Input Data:ushtYear={ushtYear},bytMon={bytMon},bytDay={bytDay},bytHour={bytHour},bytMin={bytMin},bytDay={bytSec},ushtMSec={ushtMSec}");
            }
        }

        /// <summary>
        /// 組合身分證帳號
        /// </summary>
        /// <param name="IDCode"></param>
        /// <param name="Reserve"></param>
        public void SetTObberaIDAccount
        (
            string IDCode = "",
            string Reserve = ""
        )
        {
            // Produces a 22-byte record: the one-byte tag "I", a 14-byte ID field and a 7-byte
            // reserve field. This is the same total length as the stock, futures and trust account
            // setters.
            try
            {
                //輸出帳號
                this.SetTByte("I", 0x1);
                // SetTByte rejects null, so null arguments become empty strings, which produce
                // all-zero fields of the same width.
                IDCode = IDCode == null ? "" : IDCode;
                // If IDCode exceeds 14 encoded bytes, SetTByte throws here, but the tag byte
                // written just before stays in the input stream.
                this.SetTByte(IDCode, 14);
                Reserve = Reserve == null ? "" : Reserve;
                this.SetTByte(Reserve, 7);
            }
            catch
            {
                //執行組合身分證帳號異常
                throw new Exception($"SetTObberaIDAccount執行異常，" +
                                      $"Input Data:IDCode={IDCode},Reserve={Reserve}");
            }
        }

        /// <summary>
        /// 組合證券帳號
        /// </summary>
        /// <param name="Unit"></param>
        /// <param name="Acno"></param>
        /// <param name="SubAcno"></param>
        /// <param name="Reserve"></param>
        public void SetTObberaStkAccount
        (
            string Unit = "",
            string Acno = "",
            string SubAcno = "",
            string Reserve = ""
        )
        {
            // Produces a 22-byte record: tag "S", then unit 4, account 7, sub-account 3 and
            // reserve 7 bytes, each zero-padded.
            try
            {
                this.SetTByte("S", 0x1);
                // Each field is written in turn, so an overlong value leaves the earlier fields of
                // this record already in the stream when the exception is raised.
                Unit = Unit == null ? "" : Unit;
                this.SetTByte(Unit, 4);
                Acno = Acno == null ? "" : Acno;
                this.SetTByte(Acno, 7);
                SubAcno = SubAcno == null ? "" : SubAcno;
                this.SetTByte(SubAcno, 3);
                Reserve = Reserve == null ? "" : Reserve;
                this.SetTByte(Reserve, 7);
            }
            catch
            {
                //執行組合證券帳號異常
                throw new Exception($"SetTObberaStkAccount執行異常，" +
                                      $"Input Data:Unit={Unit},Acno={Acno},SubAcno={SubAcno},Reserve={Reserve}");
            }
        }

        /// <summary>
        /// 組合期貨帳號
        /// </summary>
        /// <param name="Broker"></param>
        /// <param name="IBCode"></param>
        /// <param name="Acno"></param>
        /// <param name="SubAcno"></param>
        /// <param name="Reserve"></param>
        public void SetTObberaFutAccount
        (
            string Broker = "",
            string IBCode = "",
            string Acno = "",
            string SubAcno = "",
            string Reserve = ""
        )
        {
            // Produces a 22-byte record: tag "F", then broker 7, IB code 3, account 7, sub-account
            // 3 and reserve 1 byte.
            try
            {
                this.SetTByte("F", 0x1);
                Broker = Broker == null ? "" : Broker;
                this.SetTByte(Broker, 7);
                IBCode = IBCode == null ? "" : IBCode;
                this.SetTByte(IBCode, 3);
                Acno = Acno == null ? "" : Acno;
                this.SetTByte(Acno, 7);
                SubAcno = SubAcno == null ? "" : SubAcno;
                this.SetTByte(SubAcno, 3);
                Reserve = Reserve == null ? "" : Reserve;
                // The reserve here is one byte, so any value longer than one encoded byte makes
                // SetTByte throw after the first 21 bytes are written.
                this.SetTByte(Reserve, 1);
            }
            catch
            {
                //執行組合期貨帳號異常
                throw new Exception($"SetTObberaFutAccount執行異常，" +
                                      $"Input Data:Broker={Broker},IBCode={IBCode},Acno={Acno},SubAcno={SubAcno},Reserve={Reserve}");
            }
        }

        /// <summary>
        /// 組合信託子帳號
        /// </summary>
        /// <param name="Unit"></param>
        /// <param name="Acno"></param>
        /// <param name="Reserve"></param>
        public void SetTObberaWMAccount
        (
            string Unit = "",
            string Acno = "",
            string Reserve = ""
        )
        {
            // Produces a 22-byte record: tag "W", then unit 4, account 10 and reserve 7 bytes.
            try
            {
                this.SetTByte("W", 0x1);
                Unit = Unit == null ? "" : Unit;
                this.SetTByte(Unit, 4);
                Acno = Acno == null ? "" : Acno;
                this.SetTByte(Acno, 10);
                Reserve = Reserve == null ? "" : Reserve;
                this.SetTByte(Reserve, 7);
            }
            catch
            {
                //執行組合信託子帳號異常
                throw new Exception($"SetTObberaWMAccount執行異常，" +
                                      $"Input Data:Unit={Unit},Acno={Acno},Reserve={Reserve}");
            }
        }
        /// <summary>
        /// 將Resource來源以MemoryStream的格式存入，以完整填入的方式
        /// </summary>
        /// <param name="inputdata"></param>
        /// <exception cref="Exception"></exception>
        public void SetAllInputDataMemoryStream(MemoryStream inputdata)
        {
            // Empties the current buffer, then puts the caller's stream in its place, rewound to
            // offset 0. Later Set calls overwrite that stream from its start, GetInputData returns
            // all of it, including any tail that was not overwritten, and Dispose releases it.
            try
            {
                //防呆
                if (inputdata == null)
                    throw new Exception("inputdata is null");
                //清除緩衝區及資料
                memInput.SetLength(0);
                //起始位置重設
                memInput.Position = 0;
                //起始位置重設
                inputdata.Position = 0;
                //指定全局變數
                memInput = inputdata;
                // The writer must be rebound here, otherwise Set methods would keep writing into
                // the previous, now empty stream.
                binWriter = new BinaryWriter(memInput);
            }
            catch
            {
                //SetAllInputDataMemoryStream異常，執行異常
                throw new Exception($"SetAllInputDataMemoryStream執行異常");
            }
        }

        /// <summary>
        /// 將Resource來源以byte陣列的格式存入，以完整填入的方式
        /// </summary>
        /// <param name="inputdata"></param>
        /// <exception cref="Exception"></exception>
        public void SetAllInputDataByteArray(byte[] inputdata)
        {
            // Replaces the request contents with a copy of the array. The position is then left at
            // the end, so later Set calls append after these bytes.
            try
            {
                //防呆
                if (inputdata == null)
                    throw new Exception("inputdata is null");
                //清除緩衝區及資料
                memInput.SetLength(0);
                //起始位置重設
                memInput.Position = 0;
                //輸出封包結果
                memInput.Write(inputdata, 0, inputdata.Length);
            }
            catch
            {
                //SetAllInputDataByteArray異常，執行異常
                throw new Exception($"SetAllInputDataByteArray執行異常");
            }
        }
        /// <summary>
        /// 將Resource來源以byte陣列的格式存入，以尾端相連的方式
        /// </summary>
        /// <param name="inputdata"></param>
        /// <exception cref="Exception"></exception>
        public void SetByteArray(byte[] inputdata)
        {
            // Appends the raw bytes at the current position with no padding or byte-order change;
            // an empty array writes nothing.
            try
            {
                //防呆
                if (inputdata == null)
                    throw new Exception("inputdata is null");
                //輸出封包結果
                memInput.Write(inputdata, 0, inputdata.Length);
            }
            catch
            {
                //SetByteArray異常，執行異常
                throw new Exception($"SetByteArray執行異常");
            }
        }


        #endregion Write to BigEndian

        /// <summary>
        /// 讀出回應值的訊息
        /// </summary>
        /// <param name="e"></param>
        /// <exception cref="Exception"></exception>
        internal void GetMsgLoad(MessageReceivedEventArgs e)
        {
            // Takes the function ID, result code and payload of a received message and prepares
            // the payload for the Get methods, starting at its first byte.
            try
            {
                //防呆
                if (e == null)
                {
                    // A null argument throws here and comes out as the GetMsgLoad error from the
                    // catch.
                    throw new Exception();
                }
                //釋放殘餘資料
                binReader?.SafeDispose(null, true);
                // The old reader and stream are released before being replaced, so no read
                // position from an earlier response carries over.
                memOutput?.SafeDispose(null, true);
                //基本資料
                //FunctionID
                uintFunctionID = e.GetFunctionID;
                // Stored as-is for GetResultNo. The function ID above overwrites any value set
                // earlier by SetFunctionID.
                intResultNo = e.GetReturnCode;
                memOutput = new MemoryStream(0);
                // With no payload the stream stays empty. The numeric and date Get methods and
                // GetDataReadEnd then throw, while GetStr and GetByteArray return an empty string
                // or array.
                if (e.GetData != null)
                {
                    memOutput.Write(e.GetData, 0, e.GetData.Length);
                }

                // Write leaves the position at the end, so without this rewind the reader would
                // start past all the data.
                memOutput.Position = 0;
                // Each load binds a new reader, so reads from a previous response cannot mix with
                // this one.
                binReader = new BinaryReader(memOutput);
            }
            catch
            {
                //執行GetMsgLoad異常，執行異常
                throw new Exception($@"{"GetMsgLoad執行異常"}");
            }
        }
        /// <summary>
        /// 讀出回應值的訊息
        /// </summary>
        /// <param name="data"></param>
        /// <exception cref="Exception"></exception>
        public void OutMsgLoad(byte[] data)
        {
            // Loads a raw response payload the same way GetMsgLoad does, but leaves the function
            // ID and result code at their previous values.
            try
            {
                //防呆
                if (data == null)
                {
                    throw new Exception();
                }
                //釋放殘餘資料
                binReader.SafeDispose(null, true);
                // The previous output stream is released and replaced by a copy of data, so later
                // changes to the caller's array do not affect what is read.
                memOutput?.SafeDispose(null, true);
                memOutput = new MemoryStream(0);             //並將封包資料存入到memOutput這個memorystream中以方便讀取
                memOutput.Write(data, 0, data.Length);
                // Rewinds to the start of the payload so the first Get call reads its first byte.
                memOutput.Position = 0;
                binReader = new BinaryReader(memOutput);     //重新給定memOutput的備份
            }
            catch
            {
                //執行OutMsgLoad異常，執行異常
                throw new Exception($@"{"OutMsgLoad執行異常"}");
            }
        }

        /// <summary>
        /// 讀取回應結果代碼
        /// </summary>
        /// <value>intResultNo(int)</value>
        public int GetResultNo
        {
            get
            {
                // Set only by GetMsgLoad; it stays 0, the int default, until a message is loaded.
                return intResultNo;
            }
        }
        /// <summary>
        /// 讀取FunctionID，作為HeaderDataReceived事件流程確認
        /// </summary>
        /// <value>uintFunctionID(uint)</value>
        public uint GetFunctionID
        {
            get
            {
                // Returns the value set by whichever ran last, SetFunctionID or GetMsgLoad.
                return uintFunctionID;
            }
        }

        /// <summary>
        /// 讀取FunctionID，作為HeaderDataReceived事件流程確認
        /// </summary>
        /// <value>uintFunctionID(uint) 16進制字串</value>
        public string GetHexFunctionID
        {
            get
            {
                // Always eight uppercase hex digits with leading zeros: 0x01020AFF gives
                // "01020AFF", and 0x2A gives "0000002A".
                return String.Format("{0:X8}", uintFunctionID);
            }
        }

        /// <summary>
        /// 讀取輸出資料byte値
        /// </summary>
        /// <returns>byte(byte)</returns>
        /// <exception cref="Exception"></exception>
        public byte GetByte()
        {
            // Consumes one byte. At the end of the payload, ReadByte fails and the GetByte error
            // is raised instead.
            byte oByte = 0x00;
            try
            {
                //讀出資料
                oByte = binReader.ReadByte();
            }
            catch
            {
                //執行GetByte異常，無回應封包解析
                throw new Exception($@"{"GetByte執行異常"}");
            }
            return oByte;
        }

        /// <summary>
        /// 讀取輸出資料Int値
        /// </summary>
        /// <returns>int(int)</returns>
        /// <exception cref="Exception"></exception>
        public int GetInt()
        {
            //初始值
            int oInt = 0;
            // Consumes four bytes and reads them as big-endian on a little-endian host: 00 00 01
            // 02 gives 258.
            try
            {
                //讀出資料
                oInt = IPAddress.NetworkToHostOrder(binReader.ReadInt32());
            }
            catch
            {
                //執行GetInt異常，無回應封包解析
                throw new Exception($@"{"GetInt執行異常"}");
            }
            return oInt;
        }

        /// <summary>
        /// 讀取輸出資料uint値
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public uint GetUInt()
        {
            uint oUInt = 0;
            try
            {
                // The ReadUInt32 result is reassembled from reversed bytes, mirroring SetUInt: 12
                // 34 56 78 gives 0x12345678.
                byte[] bin = new byte[4];
                bin = BitConverter.GetBytes(binReader.ReadUInt32());
                Array.Reverse(bin);
                oUInt = BitConverter.ToUInt32(bin, 0);
            }
            catch
            {
                //執行GetUInt異常，無回應封包解析
                throw new Exception($@"{"GetUInt執行異常"}");
            }
            return oUInt;
        }

        /// <summary>
        /// Consumes four bytes, reads the first but drops its value, and returns the last three as
        /// a big-endian number from 0 to 16777215. For example, 00 01 86 A0 gives 100000.
        /// </summary>
        public int GetVol()
        {
            int oVol = 0;
            try
            {
                Convert.ToInt32(BitConverter.ToString(binReader.ReadBytes(1)).Replace("-", ""), 16);
                // BitConverter.ToString gives "01-86-A0"; with the dashes removed, base-16 parsing
                // of "0186A0" yields 100000.
                oVol = Convert.ToInt32(BitConverter.ToString(binReader.ReadBytes(3)).Replace("-", ""), 16);

            }
            catch
            {
                //執行GetVol異常，無回應封包解析
                throw new Exception($@"{"GetVol執行異常"}");
            }
            return oVol;
        }


        /// <summary>
        /// 讀取輸出資料short値
        /// </summary>
        /// <returns>short(short)</returns>
        /// <exception cref="Exception"></exception>
        public short GetShort()
        {
            //初始值
            short oShort = 0;
            // Consumes two bytes as a signed big-endian value: FF 38 gives -200 and 01 2C gives
            // 300.
            try
            {
                //讀出資料
                oShort = IPAddress.NetworkToHostOrder(binReader.ReadInt16());
            }
            catch
            {
                //執行GetShort異常，無回應封包解析
                throw new Exception($@"{"GetShort執行異常"}");
            }
            return oShort;
        }


        /// <summary>
        /// 讀取輸出資料ushort値
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public ushort GetUShort()
        {
            ushort oUShort = 0;
            try
            {
                // Mirrors SetUShort: bytes FD E8 give 65000.
                byte[] bin = new byte[2];
                bin = BitConverter.GetBytes(binReader.ReadUInt16());
                Array.Reverse(bin);
                oUShort = BitConverter.ToUInt16(bin, 0);
            }
            catch
            {
                //執行GetUShort異常，無回應封包解析
                throw new Exception($@"{"GetUShort執行異常"}");
            }
            return oUShort;
        }

        /// <summary>
        /// 讀取輸出資料long値
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public long GetLong()
        {
            //初始值
            long oLong = 0;
            // Consumes eight bytes as a signed big-endian value: seven 00 bytes followed by 01
            // give 1.
            try
            {
                //讀出資料
                oLong = IPAddress.NetworkToHostOrder(binReader.ReadInt64());
            }
            catch
            {
                //執行GetLong異常，無回應封包解析
                throw new Exception($@"{"GetLong執行異常"}");
            }
            return oLong;
        }


        /// <summary>
        /// 讀取輸出資料ulong値
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public ulong GetULong()
        {
            ulong oULong = 0;
            try
            {
                // Reverses the eight bytes read, mirroring SetULong: 01 02 … 08 gives
                // 0x0102030405060708.
                byte[] bin = new byte[8];
                bin = BitConverter.GetBytes(binReader.ReadUInt64());
                Array.Reverse(bin);
                oULong = BitConverter.ToUInt64(bin, 0);
            }
            catch
            {
                //執行GetULong異常，無回應封包解析
                throw new Exception($@"{"GetULong執行異常"}");
            }
            return oULong;
        }


        /// <summary>
        /// 組合TObberaDate
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public TObberaDate GetTObberaDate()
        {
            //初始值
            TObberaDate oTObberaDate = new TObberaDate();
            // Consumes the four bytes written by SetTObberaDate. The year passes through short for
            // the swap, keeping its bits: 07 E8 05 1F gives 2024, month 5, day 31.
            try
            {
                //(Year:值轉為BE)
                oTObberaDate.ushtYear = (ushort)IPAddress.NetworkToHostOrder((short)binReader.ReadUInt16());
                // Month and day are returned as stored, with no range check.
                oTObberaDate.bytMon = binReader.ReadByte();
                oTObberaDate.bytDay = binReader.ReadByte();
            }
            catch
            {
                //執行GetTObberaDate異常，無回應封包解析
                throw new Exception($@"{"GetTObberaDate執行異常"}");
            }

            return oTObberaDate;
        }


        /// <summary>
        /// 組合TObberaTime
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public TObberaTime GetTObberaTime()
        {
            //初始值
            TObberaTime oTObberaTime = new TObberaTime();
            // Consumes five bytes: hour, minute, second, then a big-endian millisecond value. For
            // example, 0E 1E 00 01 F4 gives 14:30:00.500.
            try
            {
                oTObberaTime.bytHour = binReader.ReadByte();
                oTObberaTime.bytMin = binReader.ReadByte();
                oTObberaTime.bytSec = binReader.ReadByte();
                oTObberaTime.ushtMSec = (ushort)IPAddress.NetworkToHostOrder((short)binReader.ReadUInt16());
            }
            catch
            {
                //執行GetTObberaTime異常，無回應封包解析
                throw new Exception($@"{"GetTObberaTime執行異常"}");
            }

            return oTObberaTime;
        }


        /// <summary>
        /// 組合TObberaDateTime
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public TObberaDateTime GetTYunataDateTime()
        {
            //初始值
            //組出TObberaDate
            TObberaDateTime oTObberaDateTime = new TObberaDateTime();
            // Consumes nine bytes in the SetTObberaDateTime order. If the payload ends partway,
            // the bytes already read stay consumed and the partly filled value is discarded.
            try
            {
                //(Year:值轉為BE)
                oTObberaDateTime.struDate.ushtYear = (ushort)IPAddress.NetworkToHostOrder((short)binReader.ReadUInt16());
                oTObberaDateTime.struDate.bytMon = binReader.ReadByte();
                oTObberaDateTime.struDate.bytDay = binReader.ReadByte();
                oTObberaDateTime.struTime.bytHour = binReader.ReadByte();
                oTObberaDateTime.struTime.bytMin = binReader.ReadByte();
                oTObberaDateTime.struTime.bytSec = binReader.ReadByte();
                oTObberaDateTime.struTime.ushtMSec = (ushort)IPAddress.NetworkToHostOrder((short)binReader.ReadUInt16());
            }
            catch
            {
                //執行GetTObberaDateTime異常，無回應封包解析
                throw new Exception($@"{"GetTObberaDateTime執行異常"}");
            }

            return oTObberaDateTime;
        }


        /// <summary>
        /// 讀取輸出資料string値
        /// </summary>
        /// <param name="dataLen"></param>
        /// <returns>string</returns>
        /// <exception cref="Exception"></exception>
        public string GetStr(int dataLen)
        {
            // Consumes dataLen bytes, or fewer if the payload ends first, and decodes them with
            // the constructor's encoding. Every NUL character is then removed, not only trailing
            // padding, so 41 42 00 00 gives "AB" and 41 00 42 also gives "AB".
            string oStr = null;
            try
            {
                //防呆
                if (dataLen <= 0)
                    throw new Exception("dataLen faild");
                //讀出資料
                oStr = StructEncoding.GetString(binReader.ReadBytes(dataLen)).Replace("\0", "");
            }
            catch
            {
                //執行GetStr異常，無回應封包解析
                throw new Exception($@"{"GetStr執行異常"}");
            }
            return oStr;
        }

        /// <summary>
        /// 讀取輸出資料byte[]，由dataLen決定讀取長度
        /// </summary>
        /// <param name="dataLen">讀取的長度</param>
        /// <returns>byte[](byte[])</returns>
        /// <exception cref="Exception"></exception>
        public byte[] GetByteArray(int dataLen)
        {
            // Returns up to dataLen bytes. Near the end of the payload, ReadBytes returns a
            // shorter array without throwing, so callers must check the length.
            byte[] oByteArray = null;
            try
            {
                //防呆
                if (dataLen <= 0)
                    throw new Exception("dataLen faild");
                //讀出資料
                oByteArray = binReader.ReadBytes(dataLen);
            }
            catch
            {
                //執行GetByteArray異常，無回應封包解析
                throw new Exception($@"{"GetByteArray執行異常"}");
            }
            return oByteArray;
        }

        /// <summary>
        /// Returns every byte from the current read position to the end of the response. With a
        /// 30-byte payload after 22 bytes read, it returns the last 8. When nothing remains, it
        /// throws.
        /// </summary>
        public byte[] GetDataReadEnd()
        {
            byte[] oByteArray = null;
            try
            {
                //防呆
                var int32Len = 0;
                // The long remainder goes through text into an int; a remainder above int.MaxValue
                // fails TryParse, leaves 0 and is then rejected like an empty one.
                int.TryParse($"{(memOutput.Length - memOutput.Position)}", out int32Len);
                if (int32Len <= 0)
                    throw new Exception("dataLen faild");
                //讀出資料
                oByteArray = binReader.ReadBytes(int32Len);
            }
            catch
            {
                //執行GetDataReadEnd異常，無回應封包解析
                throw new Exception($@"{"GetDataReadEnd執行異常"}");
            }
            return oByteArray;
        }
        /// <summary>
        /// 清除StreamInput與繫結物件，以重新準備下一次寫入
        /// </summary>
        /// <exception cref="Exception"></exception>
        public void ClearInputData()
        {
            // Empties the request buffer. binWriter stays bound to the same stream, so the next
            // Set call writes from offset 0.
            try
            {
                //清除緩衝區及資料
                memInput.SetLength(0);
                //起始位置重設
                memInput.Position = 0;
            }
            catch
            {
                //ClearInputData異常，執行異常
                throw new Exception($@"{"ClearInputData執行異常"}");
            }
        }

        /// <summary>
        /// 清除輸出資料，以重新準備下一次讀取
        /// </summary>
        /// <exception cref="Exception"></exception>
        public void ClearOutputData()
        {
            // Empties the loaded response. The reader stays bound to it, so later reads see no
            // data. Before any load, memOutput is null and this raises the ClearOutputData error.
            try
            {
                //輸出MemoryStream資料
                memOutput.SetLength(0);
                //指標歸零
                memOutput.Position = 0;
            }
            catch
            {
                //ClearOutputData異常，執行異常
                throw new Exception($@"{"ClearOutputData執行異常"}");
            }
        }
        /// <summary>
        /// 轉換memInput為byte[]
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        internal byte[] GetInputData()
        {
            // 轉換data為byte[]
            byte[] oData = null;
            try
            {
                // ToArray copies the whole stream regardless of its position, so taking the
                // request bytes does not disturb later writes.
                oData = memInput.ToArray();
            }
            catch
            {
                //轉換失敗
                throw new Exception($@"{"Getdata執行異常"}");
            }
            return oData;
        }

        #region IDisposable Support
        /// <summary>
        /// Set once by Dispose(bool), so further Dispose calls do nothing more.
        /// </summary>
        private bool disposedValue = false; // 偵測多分處置作業

        /// <summary>
        /// When disposing is true, the reader, writer and both streams are released; with false,
        /// only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Releases the writer and then the request stream, including a caller's stream
                    // passed to SetAllInputDataMemoryStream.
                    binWriter.SafeDispose(null, true);
                    memInput?.SafeDispose(null, true);
                    // The response reader and stream are null until a message has been loaded,
                    // hence the null-conditional calls.
                    binReader?.SafeDispose(null, true);
                    memOutput?.SafeDispose(null, true);
                }

                disposedValue = true;
            }
        }

        // 加入這個程式碼的目的在正確實作可處置的模式。
        public void Dispose()
        {
            // 請勿變更這個程式碼。請將清除程式放入以上的 Dispose(bool disposing) 中。
            Dispose(true);
            // Suppresses finalization, since Dispose(true) has already released everything.
            GC.SuppressFinalize(this);
        }
        #endregion
        #endregion
    }
}
