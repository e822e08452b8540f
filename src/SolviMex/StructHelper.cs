/*
 * Converts between text and the fixed-layout, network-byte-order structs carried in message
 * bodies, and turns such structs back into readable text. Outbound, the Format methods and
 * SetValue overloads parse a string and byte-swap multi-byte integers to network order, while
 * getBytesByStruct pads or cuts text into fixed-length byte fields. Inbound, the GetValue
 * overloads swap the integers back and decode text with the same encoding. The static helpers read
 * a language flag and a channel number from a message header, and GetLangType maps them to an
 * encoding. An instance keeps the encoding and language flag given to its constructor, so text
 * written and read through different instances only round-trips when those settings match.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Net;
using System.Globalization;

namespace SolviMex
{
    /// <summary>
    /// Instance methods share StructEncoding and StructLangFlag; the static header readers at the
    /// top need no instance.
    /// </summary>
    internal class StructHelper : ObberaShareFunction
    {
        /// <summary>
        /// Separator put between values by StructFormatString; three inputs give two '|'
        /// characters.
        /// </summary>
        private const char SplitChar = '|';
        private string StructComName = "";
        /// <summary>
        /// Starts as Big5, but the only constructor always overwrites it, so this initial value is
        /// never used by any method.
        /// </summary>
        private Encoding StructEncoding = Encoding.GetEncoding("BIG5");
        /// <summary>
        /// Language flag. A value of 2 switches StructEncoding to code page 936 in the constructor,
        /// and it makes SetValue(ref byte[]) take its bytes from ConvertToSC instead of the
        /// encoding.
        /// </summary>
        private int StructLangFlag;

        /// <summary>
        /// Copies all three settings as given, with one exception: flag 2 replaces the caller's
        /// encoding, so any encoding passed with that flag is ignored.
        /// </summary>
        internal StructHelper(string _StructComName, Encoding _StructEncoding, int _StructLangFlag)
        {
            StructComName = _StructComName;
            StructEncoding = _StructEncoding;
            StructLangFlag = _StructLangFlag;
            if (StructLangFlag == 2)
                StructEncoding = Encoding.GetEncoding(936);
        }

        /// <summary>
        /// Reads the language flag from header offset 107. A null header or one shorter than 108
        /// bytes gives 0, which GetLangType treats the same as any flag other than 2.
        /// </summary>
        internal static void GetLangFlag(byte[] bytearyHeader, ref int LangFlag)
        {
            LangFlag = bytearyHeader != null && bytearyHeader.Length >= 108 ? bytearyHeader[107] : 0;
        }

        /// <summary>
        /// The channel is the decimal text of the byte at offset 59, so byte 8 gives "8", which
        /// GetLangType pads to "08". The header must be longer than 60 bytes; otherwise the result
        /// stays an empty string.
        /// </summary>
        internal static void GetChannel(byte[] bytearyHeader, ref string Channel)
        {
            Channel = "";
            if (bytearyHeader != null && bytearyHeader.Length > 60) Channel = Convert.ToString(bytearyHeader[59]);
        }

        /// <summary>
        /// Picks the text encoding for a message. Language flag 2 wins over any channel and gives
        /// code page 936 with enumLangType.SC. Otherwise five channels get UTF-8, and every other
        /// channel gets Big5 with NORMAL. strChannel must not be null because Trim is called on it.
        /// </summary>
        internal static void GetLangType(string strChannel, int LangFlag, ref Encoding enc, ref enumLangType lng)
        {
            // Padding lets a one-digit channel from GetChannel match the two-digit codes below:
            // "8" becomes "08", "62" stays as it is, and an empty string becomes "00", which falls
            // through to Big5.
            strChannel = strChannel.Trim().PadLeft(2, '0');
            if (LangFlag == 2)
            {
                enc = Encoding.GetEncoding(936);
                lng = enumLangType.SC;
                return;
            }

            if (strChannel == "08" || strChannel == "62" || strChannel == "67" || strChannel == "73" ||
                strChannel == "74")
            {
                enc = Encoding.UTF8;
                lng = enumLangType.UTF8;
                return;
            }

            enc = Encoding.GetEncoding("Big5");
            lng = enumLangType.NORMAL;
        }

        /// <summary>
        /// Joins the values in order with '|' and no leading or trailing separator. ("A", 12, "B")
        /// gives "A|12|B", a single value gives just that value, and an empty list gives "". Null
        /// entries become empty slots between separators.
        /// </summary>
        internal string StructFormatString(params object[] InputList)
        {
            var strResult = new StringBuilder();

            for (var intY = 0; intY < InputList.Length; intY++)
                if (intY != 0)
                    strResult.Append(string.Format("{0}{1}", SplitChar.ToString(), InputList[intY]));
                else
                    strResult.Append(InputList[0]);

            return strResult.ToString();
        }

        /// <summary>
        /// Returns a new boxed struct of the same type as struData, read from a zero-filled buffer
        /// of Marshal.SizeOf bytes. The new stream has capacity but no content, so Read copies
        /// nothing and every field is marshalled from zero bytes. The buffer is pinned so its
        /// address stays fixed while Marshal.PtrToStructure copies from it, and it is freed only
        /// after that copy.
        /// </summary>
        internal object StructInitial(object struData)
        {
            var objectStream = new MemoryStream(Marshal.SizeOf(struData));
            var buffer = new byte[Marshal.SizeOf(struData)];
            objectStream.Read(buffer, 0, buffer.Length);
            var structHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            object obj = Marshal.PtrToStructure(structHandle.AddrOfPinnedObject(), struData.GetType());
            structHandle.Free();
            return obj;
        }

        /// <summary>
        /// Parses decimal text in the range 0..255. Anything else, including null, an empty string
        /// or "256", throws with the rejected input in the message.
        /// </summary>
        internal byte FormatByte(string input_data)
        {
            byte outputValue = 0;
            if (!byte.TryParse(input_data, out outputValue))
                throw new Exception(string.Format("FormatByte資料異常，input_data:{0}", input_data));

            return outputValue;
        }

        /// <summary>
        /// Returns the parsed value in network (big-endian) byte order. On a little-endian host "1"
        /// yields 16777216 (0x01000000); the stored number only reads correctly after GetValue
        /// swaps it back.
        /// </summary>
        internal int FormatInt32(string input_data)
        {
            var iTmpValue = 0;
            if (!int.TryParse(input_data, out iTmpValue))
                throw new Exception(string.Format("FormatInt32資料異常，input_data:{0}", input_data));

            return IPAddress.HostToNetworkOrder(iTmpValue);
        }

        /// <summary>
        /// Unlike the signed versions, this reverses the four bytes through BitConverter instead of
        /// asking IPAddress, so the swap happens on any host. "1" gives 16777216, and "4294967295"
        /// stays 4294967295 because all its bytes are equal.
        /// </summary>
        internal uint FormatUInt32(string input_data)
        {
            uint outputValue = 0;
            uint iTmpValue = 0;
            if (!uint.TryParse(input_data, out iTmpValue))
                throw new Exception(string.Format("FormatUInt32資料異常，input_data:{0}", input_data));

            try
            {
                var bte = BitConverter.GetBytes(iTmpValue);
                Array.Reverse(bte);
                outputValue = BitConverter.ToUInt32(bte, 0);
            }
            catch
            {
                throw new Exception(string.Format("FormatUInt32    Reverse資料異常，input_data:{0}", input_data));
            }

            return outputValue;
        }

        /// <summary>
        /// Two-byte form of FormatInt32: "1" becomes 256 on a little-endian host, and text outside
        /// -32768..32767 throws.
        /// </summary>
        internal short FormatInt16(string input_data)
        {
            short iTmpValue = 0;
            if (!short.TryParse(input_data, out iTmpValue))
                throw new Exception(string.Format("FormatInt16資料異常，input_data:{0}", input_data));

            return IPAddress.HostToNetworkOrder(iTmpValue);
        }

        /// <summary>
        /// IPAddress has no unsigned overload, so the value is reinterpreted as short, swapped and
        /// cast back. "1" gives 256, and "65535" stays 65535 because the casts keep the 16-bit
        /// pattern.
        /// </summary>
        internal ushort FormatUInt16(string input_data)
        {
            ushort iTmpValue = 0;
            if (!ushort.TryParse(input_data, out iTmpValue))
                throw new Exception(string.Format("FormatUInt16資料異常，input_data:{0}", input_data));

            return (ushort)IPAddress.HostToNetworkOrder((short)iTmpValue);
        }

        /// <summary>
        /// Eight-byte network-order form: on a little-endian host "1" becomes 72057594037927936
        /// (0x0100000000000000).
        /// </summary>
        internal long FormatInt64(string input_data)
        {
            long iTmpValue = 0;
            if (!long.TryParse(input_data, out iTmpValue))
                throw new Exception(string.Format("FormatInt64資料異常，input_data:{0}", input_data));

            return IPAddress.HostToNetworkOrder(iTmpValue);
        }

        /// <summary>
        /// Same cast, swap and cast-back sequence as FormatUInt16, applied to 64 bits.
        /// </summary>
        internal ulong FormatUInt64(string input_data)
        {
            ulong iTmpValue = 0;
            if (!ulong.TryParse(input_data, out iTmpValue))
                throw new Exception(string.Format("FormatUInt64資料異常，input_data:{0}", input_data));

            return (ulong)IPAddress.HostToNetworkOrder((long)iTmpValue);
        }

        /// <summary>
        /// DateTime.TryParse reads the text under the current culture, so the same string can parse
        /// differently under other regional settings. The result is not byte-swapped.
        /// </summary>
        internal DateTime FormatDateTime(string input_data)
        {
            var outputValue = new DateTime();
            if (!DateTime.TryParse(input_data, out outputValue))
                throw new Exception(string.Format("FormatDateTime資料異常，input_data:{0}", input_data));

            return outputValue;
        }

        /// <summary>
        /// Builds the wire date from any text FormatDateTime accepts. The year goes through
        /// FormatUInt16 and is stored byte-swapped, while month and day are single bytes stored as
        /// they are. For example, "2024/01/05" read as year/month/day gives ushtYear 0xE807 (59399
        /// as stored), bytMon 1 and bytDay 5. Any failure is rethrown with the input and the inner
        /// message.
        /// </summary>
        internal TObberaDate FormatTObberaDate(string input_data)
        {
            var objStruct = new TObberaDate();
            var objDateTime = new DateTime();

            try
            {
                objDateTime = FormatDateTime(input_data);
                objStruct.ushtYear = FormatUInt16(objDateTime.Year.ToString());
                objStruct.bytMon = FormatByte(objDateTime.Month.ToString());
                objStruct.bytDay = FormatByte(objDateTime.Day.ToString());
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("FormatTObberaDate Error，input_data:{0}，Msg:{1}", input_data,
                    ex.Message));
            }

            return objStruct;
        }

        /// <summary>
        /// Hour, minute and second are stored as plain bytes, and the millisecond goes through
        /// FormatUInt16 byte-swapped. "13:05:09.250" gives 13, 5 and 9, with ushtMSec 0xFA00 (64000
        /// as stored); any date part of the parse is ignored.
        /// </summary>
        internal TObberaTime FormatTObberaTime(string input_data)
        {
            TObberaTime objStruct = new();
            var objDateTime = new DateTime();

            try
            {
                objDateTime = FormatDateTime(input_data);
                objStruct.bytHour = FormatByte(objDateTime.Hour.ToString());
                objStruct.bytMin = FormatByte(objDateTime.Minute.ToString());
                objStruct.bytSec = FormatByte(objDateTime.Second.ToString());
                objStruct.ushtMSec = FormatUInt16(objDateTime.Millisecond.ToString());
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("FormatTObberaTime Error，input_data:{0}，Msg:{1}", input_data,
                    ex.Message));
            }

            return objStruct;
        }

        /// <summary>
        /// Fills both halves from a single parse with the same rules as FormatTObberaDate and
        /// FormatTObberaTime, so year and millisecond are the only swapped fields.
        /// </summary>
        internal TObberaDateTime FormatTObberaDateTime(string input_data)
        {
            TObberaDateTime objStruct = new();
            var objDateTime = new DateTime();
            try
            {
                objDateTime = FormatDateTime(input_data);
                objStruct.struDate.ushtYear = FormatUInt16(objDateTime.Year.ToString());
                objStruct.struDate.bytMon = FormatByte(objDateTime.Month.ToString());
                objStruct.struDate.bytDay = FormatByte(objDateTime.Day.ToString());
                objStruct.struTime.bytHour = FormatByte(objDateTime.Hour.ToString());
                objStruct.struTime.bytMin = FormatByte(objDateTime.Minute.ToString());
                objStruct.struTime.bytSec = FormatByte(objDateTime.Second.ToString());
                objStruct.struTime.ushtMSec = FormatUInt16(objDateTime.Millisecond.ToString());
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("FormatTObberaDateTime Error，input_data:{0}，Msg:{1}", input_data,
                    ex.Message));
            }

            return objStruct;
        }

        /// <summary>
        /// Builds a fixed-size, zero-padded byte field. The buffer has structObjLength bytes (1 if
        /// that is zero or negative); the text is encoded and copied from the front, and longer
        /// text is cut at the buffer end. With length 4, "AB" gives 41 42 00 00 and "ABCDEF" gives
        /// 41 42 43 44, while null text gives all zeros. Any exception is logged and null is
        /// returned instead of being thrown.
        /// </summary>
        private byte[] getBytesByStruct(string strSource, int structObjLength, int intLanguageType, Encoding enc)
        {
            byte[] BYTandChar;
            try
            {
                var nBytesSize = structObjLength;
                int fixSize;
                if (nBytesSize > 0)
                    fixSize = nBytesSize;
                else
                    fixSize = 1;

                BYTandChar = new byte[fixSize];
                if (strSource == null) strSource = "";

                byte[] sString;
                // Language type 2 takes its bytes from ConvertToSC and ignores enc entirely.
                if (intLanguageType == 2)
                    sString = ConvertToSC(strSource);
                else
                    sString = enc.GetBytes(strSource);

                int convertSize;
                if (fixSize >= sString.Length)
                    convertSize = sString.Length;
                else
                    convertSize = fixSize;

                for (var i = 0; i < convertSize; i++) BYTandChar[i] = sString[i];
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System, string.Format("getBytesByStruct Error，Msg:{0}", ex.Message),
                    "", "getBytesByStruct");
                BYTandChar = null;
            }

            return BYTandChar;
        }

        /// <summary>
        /// Follows the same padding and truncation rules, but the field size is Marshal.SizeOf of
        /// the supplied object. If the marshaller cannot size it, the catch logs the error and null
        /// is returned.
        /// </summary>
        private byte[] getBytesByStruct(string strSource, object structObj, int intLanguageType, Encoding enc)
        {
            byte[] BYTandChar;

            try
            {
                var nBytesSize = Marshal.SizeOf(structObj);
                int fixSize;
                if (nBytesSize > 0)
                    fixSize = nBytesSize;
                else
                    fixSize = 1;

                BYTandChar = new byte[fixSize];
                if (strSource == null) strSource = "";

                byte[] sString;
                if (intLanguageType == 2)
                    sString = ConvertToSC(strSource);
                else
                    sString = enc.GetBytes(strSource);

                int convertSize;
                if (fixSize >= sString.Length)
                    convertSize = sString.Length;
                else
                    convertSize = fixSize;

                for (var i = 0; i < convertSize; i++) BYTandChar[i] = sString[i];
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System, string.Format("getBytesByStruct Error，Msg:{0}", ex.Message),
                    "", "getBytesByStruct");
                BYTandChar = null;
            }

            return BYTandChar;
        }

        /// <summary>
        /// Splits a fixed-width stock account string by its total length. Twelve characters give
        /// type (1), unit (4) and account number (7); fifteen add a 3-character sub-account, and
        /// twenty-two also add a 7-character reserve. Any other length returns the struct as new()
        /// made it.
        /// </summary>
        private TObberaStkAccount FormatTObberaStkAccount(string input_data, Encoding enc)
        {
            TObberaStkAccount objStruct = new();
            try
            {
                switch (input_data.Length)
                {
                    // Each slice is trimmed and then written into a zero-padded field of its
                    // width, so a unit of " 12 " is stored as "12" plus two zero bytes. Language
                    // type 0 is passed, so enc is always used, even when the instance flag is 2.
                    case 12:
                        objStruct.abyType.abyByte =
                            getBytesByStruct(input_data.Substring(0, 1).Trim(), 1, 0, enc);
                        objStruct.abyUnit.abyByte =
                            getBytesByStruct(input_data.Substring(1, 4).Trim(), 4, 0, enc);
                        objStruct.abyAcno.abyByte =
                            getBytesByStruct(input_data.Substring(5, 7).Trim(), 7, 0, enc);
                        break;
                    case 15:
                        objStruct.abyType.abyByte =
                            getBytesByStruct(input_data.Substring(0, 1).Trim(), 1, 0, enc);
                        objStruct.abyUnit.abyByte =
                            getBytesByStruct(input_data.Substring(1, 4).Trim(), 4, 0, enc);
                        objStruct.abyAcno.abyByte =
                            getBytesByStruct(input_data.Substring(5, 7).Trim(), 7, 0, enc);
                        objStruct.abySubAcno.abyByte =
                            getBytesByStruct(input_data.Substring(12, 3).Trim(), 3, 0, enc);
                        break;
                    case 22:
                        objStruct.abyType.abyByte =
                            getBytesByStruct(input_data.Substring(0, 1).Trim(), 1, 0, enc);
                        objStruct.abyUnit.abyByte =
                            getBytesByStruct(input_data.Substring(1, 4).Trim(), 4, 0, enc);
                        objStruct.abyAcno.abyByte =
                            getBytesByStruct(input_data.Substring(5, 7).Trim(), 7, 0, enc);
                        objStruct.abySubAcno.abyByte =
                            getBytesByStruct(input_data.Substring(12, 3).Trim(), 3, 0, enc);
                        objStruct.abyReserve.abyByte =
                            getBytesByStruct(input_data.Substring(15, 7).Trim(), 7, 0, enc);
                        break;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("FormatTObberaStkAccount Error，input_data:'{0}'，Msg:{1}",
                    input_data, ex.Message));
            }

            return objStruct;
        }

        /// <summary>
        /// Futures layout: 18 characters give type (1), broker (7), IB code (3) and account (7).
        /// Twenty-one characters add a 3-character sub-account, and twenty-two add a 1-character
        /// reserve after it. Slicing, trimming and padding work as in FormatTObberaStkAccount, and
        /// other lengths leave the struct unset.
        /// </summary>
        private TObberaFutAccount FormatTObberaFutAccount(string input_data, Encoding enc)
        {
            TObberaFutAccount objStruct = new();
            try
            {
                switch (input_data.Length)
                {
                    case 18:
                        objStruct.abyType.abyByte =
                            getBytesByStruct(input_data.Substring(0, 1).Trim(), 1, 0, enc);
                        objStruct.abyBroker.abyByte =
                            getBytesByStruct(input_data.Substring(1, 7).Trim(), 7, 0, enc);
                        objStruct.abyIBCode.abyByte =
                            getBytesByStruct(input_data.Substring(8, 3).Trim(), 3, 0, enc);
                        objStruct.abyAcno.abyByte =
                            getBytesByStruct(input_data.Substring(11, 7).Trim(), 7, 0, enc);
                        break;
                    case 21:
                        objStruct.abyType.abyByte =
                            getBytesByStruct(input_data.Substring(0, 1).Trim(), 1, 0, enc);
                        objStruct.abyBroker.abyByte =
                            getBytesByStruct(input_data.Substring(1, 7).Trim(), 7, 0, enc);
                        objStruct.abyIBCode.abyByte =
                            getBytesByStruct(input_data.Substring(8, 3).Trim(), 3, 0, enc);
                        objStruct.abyAcno.abyByte =
                            getBytesByStruct(input_data.Substring(11, 7).Trim(), 7, 0, enc);
                        objStruct.abySubAcno.abyByte =
                            getBytesByStruct(input_data.Substring(18, 3).Trim(), 3, 0, enc);
                        break;
                    case 22:
                        objStruct.abyType.abyByte =
                            getBytesByStruct(input_data.Substring(0, 1).Trim(), 1, 0, enc);
                        objStruct.abyBroker.abyByte =
                            getBytesByStruct(input_data.Substring(1, 7).Trim(), 7, 0, enc);
                        objStruct.abyIBCode.abyByte =
                            getBytesByStruct(input_data.Substring(8, 3).Trim(), 3, 0, enc);
                        objStruct.abyAcno.abyByte =
                            getBytesByStruct(input_data.Substring(11, 7).Trim(), 7, 0, enc);
                        objStruct.abySubAcno.abyByte =
                            getBytesByStruct(input_data.Substring(18, 3).Trim(), 3, 0, enc);
                        objStruct.abyReserve.abyByte =
                            getBytesByStruct(input_data.Substring(21, 1).Trim(), 1, 0, enc);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                    string.Format("FormatTObberaFutAccount Error，input_data:'{0}'，Msg:{1}", input_data, ex.Message), "",
                    "FormatTObberaFutAccount");
            }

            return objStruct;
        }

        /// <summary>
        /// ID layout: 15 characters give type (1) and a 14-character ID code, and 22 characters add
        /// a 7-character reserve. Other lengths return the struct untouched, and errors are logged
        /// rather than thrown.
        /// </summary>
        private TObberaIDAccount FormatTObberaIDAccount(string input_data, Encoding enc)
        {
            TObberaIDAccount objStruct = new();
            try
            {
                switch (input_data.Length)
                {
                    case 15:
                        objStruct.abyType.abyByte =
                            getBytesByStruct(input_data.Substring(0, 1).Trim(), 1, 0, enc);
                        objStruct.abyIDCode.abyByte =
                            getBytesByStruct(input_data.Substring(1, 14).Trim(), 14, 0, enc);
                        break;
                    case 22:
                        objStruct.abyType.abyByte =
                            getBytesByStruct(input_data.Substring(0, 1).Trim(), 1, 0, enc);
                        objStruct.abyIDCode.abyByte =
                            getBytesByStruct(input_data.Substring(1, 14).Trim(), 14, 0, enc);
                        objStruct.abyReserve.abyByte =
                            getBytesByStruct(input_data.Substring(15, 7).Trim(), 7, 0, enc);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                    string.Format("FormatTObberaIDAccount Error，input_data:'{0}'，Msg:{1}", input_data, ex.Message), "",
                    "FormatTObberaIDAccount");
            }

            return objStruct;
        }

        /// <summary>
        /// The single-string SetValue overloads store the value in the byte order of the matching
        /// Format method and throw on bad text. Because the throw happens before assignment, a
        /// failed call leaves value unchanged.
        /// </summary>
        internal void SetValue(ref byte value, string data)
        {
            value = FormatByte(data);
        }

        /// <summary>
        /// Stored in network order; GetValue(int) or the ref GetValue overload reads it back.
        /// </summary>
        internal void SetValue(ref int value, string data)
        {
            value = FormatInt32(data);
        }

        internal void SetValue(ref uint value, string data)
        {
            value = FormatUInt32(data);
        }

        internal void SetValue(ref short value, string data)
        {
            value = FormatInt16(data);
        }

        internal void SetValue(ref ushort value, string data)
        {
            value = FormatUInt16(data);
        }

        internal void SetValue(ref long value, string data)
        {
            value = FormatInt64(data);
        }

        internal void SetValue(ref ulong value, string data)
        {
            value = FormatUInt64(data);
        }

        /// <summary>
        /// Date, time and date-time from one string follow the Format rules, including
        /// culture-dependent parsing and rethrown errors.
        /// </summary>
        internal void SetValue(ref TObberaDate value, string data)
        {
            value = FormatTObberaDate(data);
        }

        internal void SetValue(ref TObberaTime value, string data)
        {
            value = FormatTObberaTime(data);
        }

        internal void SetValue(ref TObberaDateTime value, string data)
        {
            value = FormatTObberaDateTime(data);
        }

        /// <summary>
        /// Builds a date from separate parts without going through DateTime, so no calendar check
        /// is made. Month "13" or day "31" for February is stored as given, as long as each part
        /// fits in a byte; only the year is byte-swapped.
        /// </summary>
        internal void SetValue(ref TObberaDate value, string year, string month, string day)
        {
            value.ushtYear = FormatUInt16(year);
            value.bytMon = FormatByte(month);
            value.bytDay = FormatByte(day);
        }

        /// <summary>
        /// Hour "25" is accepted just as freely, and only the millisecond is swapped. Fields are
        /// written through the ref one by one, so if a later part fails, the earlier ones are
        /// already changed.
        /// </summary>
        internal void SetValue(ref TObberaTime value, string hour, string min, string sec, string msec)
        {
            value.bytHour = FormatByte(hour);
            value.bytMin = FormatByte(min);
            value.bytSec = FormatByte(sec);
            value.ushtMSec = FormatUInt16(msec);
        }

        /// <summary>
        /// The date is written before the time, so a bad time part leaves the date half already
        /// updated.
        /// </summary>
        internal void SetValue(ref TObberaDateTime value, string year, string month, string day, string hour, string min,
            string sec, string msec)
        {
            SetValue(ref value.struDate, year, month, day);
            SetValue(ref value.struTime, hour, min, sec, msec);
        }

        /// <summary>
        /// Re-encodes the text into a new array the same length as the current one, so value must
        /// already be allocated to the field width; a null value throws. The instance encoding and
        /// language flag are used. If building the field fails, getBytesByStruct returns null and
        /// value becomes null.
        /// </summary>
        internal void SetValue(ref byte[] value, string data)
        {
            value = getBytesByStruct(data, value.Length, StructLangFlag, StructEncoding);
        }

        /// <summary>
        /// Returns the decimal text of the byte. On error it logs and returns "", as the int
        /// overload does.
        /// </summary>
        internal string GetValue(byte value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = Convert.ToString(value);
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System, string.Format("GetValue 型別：byte資料異常，ErrMsg：{0}", ex.Message), "",
                    "GetValue");
            }

            return tmpValue;
        }

        /// <summary>
        /// Reverses FormatInt32, so a stored 16777216 prints as "1" on a little-endian host. This
        /// overload logs and returns "" on error, while the other numeric overloads log and then
        /// throw an Exception with no message.
        /// </summary>
        internal string GetValue(int value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = IPAddress.NetworkToHostOrder(value).ToString();
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System, string.Format("GetValue 型別：int資料異常，ErrMsg：{0}", ex.Message), "",
                    "GetValue");
            }

            return tmpValue;
        }

        internal string GetValue(short value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = IPAddress.NetworkToHostOrder(value).ToString();
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System, string.Format("GetValue 型別：short資料異常，ErrMsg：{0}", ex.Message), "",
                    "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        internal string GetValue(long value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = IPAddress.NetworkToHostOrder(value).ToString();
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System, string.Format("GetValue 型別：long資料異常，ErrMsg：{0}", ex.Message), "",
                    "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        /// <summary>
        /// Reverses the bytes on any host, matching FormatUInt32.
        /// </summary>
        internal string GetValue(uint value)
        {
            var tmpValue = "";
            byte[] bte = null;
            try
            {
                bte = BitConverter.GetBytes(value);
                Array.Reverse(bte);
                tmpValue = string.Format("{0}", BitConverter.ToUInt32(bte, 0));
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System, string.Format("GetValue 型別：uint資料異常，ErrMsg：{0}", ex.Message), "",
                    "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        /// <summary>
        /// Undoes FormatUInt16 through the same short casts, so a stored 256 prints as "1".
        /// </summary>
        internal string GetValue(ushort value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = ((ushort)IPAddress.NetworkToHostOrder((short)value)).ToString();
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System, string.Format("GetValue 型別：ushort資料異常，ErrMsg：{0}", ex.Message), "",
                    "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        internal string GetValue(ulong value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = ((ulong)IPAddress.NetworkToHostOrder((long)value)).ToString();
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System, string.Format("GetValue 型別：ulong資料異常，ErrMsg：{0}", ex.Message), "",
                    "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        /// <summary>
        /// Decodes with the instance encoding and removes every NUL character, not only trailing
        /// padding, so "AB\0\0" and "A\0B" both read as "AB".
        /// </summary>
        internal string GetValue(byte[] value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = StructEncoding.GetString(value).Replace("\0", "");
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System, string.Format("GetValue 型別：byte[]資料異常，ErrMsg：{0}", ex.Message), "",
                    "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        /// <summary>
        /// Prints the five parts in field order, joined with '-'. A null array prints as empty, and
        /// NUL padding becomes spaces so each part keeps its width. With null sub-account and
        /// reserve arrays, an account of type "S", unit "0012" and number "ABC1234" prints as
        /// "S-0012-ABC1234--".
        /// </summary>
        internal string GetValue(TObberaStkAccount value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}-{3}-{4}",
                    value.abyType.abyByte == null ? "" : StructEncoding.GetString(value.abyType.abyByte).Replace("\0", " "),
                    value.abyUnit.abyByte == null ? "" : StructEncoding.GetString(value.abyUnit.abyByte).Replace("\0", " "),
                    value.abyAcno.abyByte == null ? "" : StructEncoding.GetString(value.abyAcno.abyByte).Replace("\0", " "),
                    value.abySubAcno.abyByte == null ? "" : StructEncoding.GetString(value.abySubAcno.abyByte)
                        .Replace("\0", " "),
                    value.abyReserve.abyByte == null ? "" : StructEncoding.GetString(value.abyReserve.abyByte)
                        .Replace("\0", " "));
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                    string.Format("GetValue 型別：TObberaStkAccount資料異常，ErrMsg：{0}", ex.Message), "", "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        /// <summary>
        /// Prints six parts in the order type, broker, IB code, account, sub-account and reserve,
        /// with the same null and padding handling as the stock account.
        /// </summary>
        internal string GetValue(TObberaFutAccount value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}-{3}-{4}-{5}",
                    value.abyType.abyByte == null ? "" : StructEncoding.GetString(value.abyType.abyByte).Replace("\0", " "),
                    value.abyBroker.abyByte == null ? "" : StructEncoding.GetString(value.abyBroker.abyByte)
                        .Replace("\0", " "),
                    value.abyIBCode.abyByte == null ? "" : StructEncoding.GetString(value.abyIBCode.abyByte)
                        .Replace("\0", " "),
                    value.abyAcno.abyByte == null ? "" : StructEncoding.GetString(value.abyAcno.abyByte).Replace("\0", " "),
                    value.abySubAcno.abyByte == null ? "" : StructEncoding.GetString(value.abySubAcno.abyByte)
                        .Replace("\0", " "),
                    value.abyReserve.abyByte == null ? "" : StructEncoding.GetString(value.abyReserve.abyByte)
                        .Replace("\0", " "));
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                    string.Format("GetValue 型別：TObberaFutAccount資料異常，ErrMsg：{0}", ex.Message), "", "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        /// <summary>
        /// Prints three parts: type, ID code and reserve.
        /// </summary>
        internal string GetValue(TObberaIDAccount value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}",
                    value.abyType.abyByte == null ? "" : StructEncoding.GetString(value.abyType.abyByte).Replace("\0", " "),
                    value.abyIDCode.abyByte == null ? "" : StructEncoding.GetString(value.abyIDCode.abyByte).Replace("\0", " "),
                    value.abyReserve.abyByte == null ? "" : StructEncoding.GetString(value.abyReserve.abyByte)
                        .Replace("\0", " "));
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                    string.Format("GetValue 型別：TObberaIDAccount資料異常，ErrMsg：{0}", ex.Message), "", "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        /// <summary>
        /// Swaps the year back and prints without zero padding, so the date stored by
        /// FormatTObberaDate("2024/01/05") prints as "2024/1/5".
        /// </summary>
        internal string GetValue(TObberaDate value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}",
                    IPAddress.NetworkToHostOrder((short)value.ushtYear), value.bytMon, value.bytDay);
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                    string.Format("GetValue 型別：TObberaDate資料異常，ErrMsg：{0}", ex.Message), "", "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        /// <summary>
        /// Prints hour:minute:second.millisecond with no padding. 13:05:09.250 comes out as
        /// "13:5:9.250", and 50 ms shows as ".50".
        /// </summary>
        internal string GetValue(TObberaTime value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}.{3}", value.bytHour, value.bytMin,
                    value.bytSec, IPAddress.NetworkToHostOrder((short)value.ushtMSec));
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                    string.Format("GetValue 型別：TObberaTime資料異常，ErrMsg：{0}", ex.Message), "", "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        /// <summary>
        /// Joins the date and time forms with a space, for example "2024/1/5 13:5:9.250".
        /// </summary>
        internal string GetValue(TObberaDateTime value)
        {
            var tmpValue = "";
            try
            {
                tmpValue = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2} {3}:{4}:{5}.{6}",
                    IPAddress.NetworkToHostOrder((short)value.struDate.ushtYear), value.struDate.bytMon,
                    value.struDate.bytDay,
                    value.struTime.bytHour, value.struTime.bytMin, value.struTime.bytSec,
                    IPAddress.NetworkToHostOrder((short)value.struTime.ushtMSec));
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System,
                    string.Format("GetValue 型別：TObberaDateTime資料異常，ErrMsg：{0}", ex.Message), "", "GetValue");
                throw new Exception();
            }

            return tmpValue;
        }

        /// <summary>
        /// Dispatches on the runtime type name of the boxed value to the matching overload, then
        /// converts the resulting text to T with Convert.ChangeType. GetValue&lt;int&gt; on
        /// 16777216 gives 1 on a little-endian host, and GetValue&lt;string&gt; returns the text
        /// itself. Unknown types such as the date or account structs, a null value, and any
        /// overload or conversion failure all yield default(T), with nothing logged.
        /// </summary>
        internal T GetValue<T>(object value)
        {
            var outputValue = default(T);

            try
            {
                // Names are compared upper-cased, so a byte array's type name "Byte[]" matches the
                // "BYTE[]" case.
                switch (value.GetType().Name.ToUpper())
                {
                    case "INT32":
                        outputValue = (T)Convert.ChangeType(GetValue((int)value), typeof(T));
                        break;
                    case "UINT32":
                        outputValue = (T)Convert.ChangeType(GetValue((uint)value), typeof(T));
                        break;
                    case "INT16":
                        outputValue = (T)Convert.ChangeType(GetValue((short)value), typeof(T));
                        break;
                    case "UINT16":
                        outputValue = (T)Convert.ChangeType(GetValue((ushort)value), typeof(T));
                        break;
                    case "INT64":
                        outputValue = (T)Convert.ChangeType(GetValue((long)value), typeof(T));
                        break;
                    case "UINT64":
                        outputValue = (T)Convert.ChangeType(GetValue((ulong)value), typeof(T));
                        break;
                    case "BYTE":
                        outputValue = (T)Convert.ChangeType(GetValue((byte)value), typeof(T));
                        break;
                    case "BYTE[]":
                        outputValue = (T)Convert.ChangeType(GetValue((byte[])value), typeof(T));
                        break;
                }
            }
            catch (Exception ex)
            {
            }

            return outputValue;
        }

        /// <summary>
        /// The ref overloads swap a raw field back to host order into outputvalue instead of
        /// returning text. Any exception is swallowed, leaving outputvalue with its previous value.
        /// </summary>
        internal void GetValue(int inputvalue, ref int outputvalue)
        {
            try
            {
                outputvalue = IPAddress.NetworkToHostOrder(inputvalue);
            }
            catch (Exception ex)
            {
            }
        }

        internal void GetValue(short inputvalue, ref short outputvalue)
        {
            try
            {
                outputvalue = IPAddress.NetworkToHostOrder(inputvalue);
            }
            catch (Exception ex)
            {
            }
        }
        
        internal void GetValue(long inputvalue, ref long outputvalue)
        {
            try
            {
                outputvalue = IPAddress.NetworkToHostOrder(inputvalue);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Reverses the bytes on any host, matching FormatUInt32; the ushort and ulong overloads
        /// below do the same.
        /// </summary>
        internal void GetValue(uint inputvalue, ref uint outputvalue)
        {
            byte[] bte = null;
            try
            {
                bte = BitConverter.GetBytes(inputvalue);
                Array.Reverse(bte);
                outputvalue = BitConverter.ToUInt32(bte, 0);
            }
            catch (Exception ex)
            {
            }
        }

        internal void GetValue(ushort inputvalue, ref ushort outputvalue)
        {
            byte[] bte = null;
            try
            {
                bte = BitConverter.GetBytes(inputvalue);
                Array.Reverse(bte);
                outputvalue = BitConverter.ToUInt16(bte, 0);
            }
            catch (Exception ex)
            {
            }
        }

        internal void GetValue(ulong inputvalue, ref ulong outputvalue)
        {
            byte[] bte = null;
            try
            {
                bte = BitConverter.GetBytes(inputvalue);
                Array.Reverse(bte);
                outputvalue = BitConverter.ToUInt64(bte, 0);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Writes only the year. Month and day are not copied from inputvalue, so outputvalue must
        /// already hold them, for example by passing a copy of the input.
        /// </summary>
        internal void GetValue(TObberaDate inputvalue, ref TObberaDate outputvalue)
        {
            try
            {
                outputvalue.ushtYear = (ushort)IPAddress.NetworkToHostOrder((short)inputvalue.ushtYear);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Writes only ushtMSec; hour, minute and second in outputvalue stay as they were.
        /// </summary>
        internal void GetValue(TObberaTime inputvalue, ref TObberaTime outputvalue)
        {
            try
            {
                outputvalue.ushtMSec = (ushort)IPAddress.NetworkToHostOrder((short)inputvalue.ushtMSec);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Writes only the year and the millisecond, the two swapped fields; every other field of
        /// outputvalue is left as it was.
        /// </summary>
        internal void GetValue(TObberaDateTime inputvalue, ref TObberaDateTime outputvalue)
        {
            try
            {
                outputvalue.struDate.ushtYear =
                    (ushort)IPAddress.NetworkToHostOrder((short)inputvalue.struDate.ushtYear);
                outputvalue.struTime.ushtMSec =
                    (ushort)IPAddress.NetworkToHostOrder((short)inputvalue.struTime.ushtMSec);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns the getTmpStringFromStruct dump with Windows line ends. The three replacements
        /// also collapse the extra newline left after a nested TByte dump. "a\nb" becomes "a\r\nb"
        /// in the second step, while "a\n\nb" becomes "a\r\nb" in the first step, "a\r\r\nb" in the
        /// second and "a\r\nb" again in the third.
        /// </summary>
        internal string getStringFromStruct(object obj, Encoding enc)
        {
            var formatString = getTmpStringFromStruct(obj, enc);

            var newString = formatString.Replace("\n\n", "\r\n")
                .Replace("\n", "\r\n")
                .Replace("\r\r", "\r");

            return newString;
        }

        /// <summary>
        /// Walks the public fields of obj by reflection and writes one line per field: the name
        /// padded to 25 characters, a tab, '=', a tab, the value and "\n". Multi-byte integers are
        /// swapped back from network order. Known wire structs become date, time or dash-joined
        /// account text decoded with enc, and field types whose names contain "TBYTE" are dumped
        /// recursively.
        /// </summary>
        internal string getTmpStringFromStruct(object obj, Encoding enc)
        {
            var strBld = new StringBuilder();
            FieldInfo[] fldInfos = obj.GetType().GetFields();
            for (var i = 0; i < fldInfos.Length; i++)
            {
                try
                {
                    var fldInfo = fldInfos[i];
                    var strFlagName = fldInfo.Name;
                    string strFlagValue;
                    if (fldInfo.FieldType.IsPrimitive)
                    {
                        // Primitive values are printed with ToString and parsed back into their
                        // declared type before swapping, so a stored int 16777216 prints as 1 on a
                        // little-endian host.
                        var strValue = fldInfo.GetValue(obj).ToString();

                        var strTypeName = fldInfo.FieldType.Name.ToUpper().Trim();
                        switch (strTypeName)
                        {
                            case "INT32":
                                var intValue = IPAddress.NetworkToHostOrder(Convert.ToInt32(strValue));
                                strFlagValue = intValue.ToString();
                                break;
                            case "INT16":
                                strFlagValue = IPAddress.NetworkToHostOrder(Convert.ToInt16(strValue)).ToString();
                                break;
                            case "INT64":
                                strFlagValue = IPAddress.NetworkToHostOrder(Convert.ToInt64(strValue)).ToString();
                                break;
                            // Unsigned fields are byte-reversed on any host, matching how
                            // FormatUInt32 and its unsigned siblings stored them.
                            case "UINT32":
                                byte[] abyUInt32 = null;
                                abyUInt32 = BitConverter.GetBytes(Convert.ToUInt32(strValue));
                                Array.Reverse(abyUInt32);
                                strFlagValue = string.Format("{0}", BitConverter.ToUInt32(abyUInt32, 0));
                                break;
                            case "UINT16":
                                byte[] abyUInt16 = null;
                                abyUInt16 = BitConverter.GetBytes(Convert.ToUInt16(strValue));
                                Array.Reverse(abyUInt16);
                                strFlagValue = string.Format("{0}", BitConverter.ToUInt16(abyUInt16, 0));
                                break;
                            case "UINT64":
                                byte[] abyUInt64 = null;
                                abyUInt64 = BitConverter.GetBytes(Convert.ToUInt64(strValue));
                                Array.Reverse(abyUInt64);
                                strFlagValue = string.Format("{0}", BitConverter.ToUInt64(abyUInt64, 0));
                                break;
                            case "BYTE":
                                strFlagValue = Convert.ToString(strValue);
                                break;
                            // Other primitives, such as bool, char or double, print an empty value
                            // after their label.
                            default:
                                strFlagValue = "";
                                break;
                        }
                    }
                    else
                    {
                        var objValue = fldInfo.GetValue(obj);
                        // The nested dump ends with its own "\n" and the loop below adds another,
                        // which getStringFromStruct later collapses.
                        if (fldInfo.FieldType.Name.ToUpper().Contains("TBYTE"))
                        {
                            strFlagValue = getTmpStringFromStruct(objValue, enc);
                        }
                        else
                        {
                            switch (fldInfo.FieldType.Name)
                            {
                                // Each wire struct is passed through StructToBinary and then
                                // BinaryToStruct<T> to get a typed copy before its parts are read.
                                // Unlike GetValue, the parts get no null check, so a null array
                                // throws and is caught below.
                                case "TObberaStkAccount":
                                    var byteStkAccount = StructToBinary(objValue);
                                    var objStruStkAccount = BinaryToStruct<TObberaStkAccount>(byteStkAccount);
                                    strFlagValue = string.Format("{0}-{1}-{2}-{3}-{4}",
                                        enc.GetString(objStruStkAccount.abyType.abyByte).Replace("\0", " "),
                                        enc.GetString(objStruStkAccount.abyUnit.abyByte).Replace("\0", " "),
                                        enc.GetString(objStruStkAccount.abyAcno.abyByte).Replace("\0", " "),
                                        enc.GetString(objStruStkAccount.abySubAcno.abyByte).Replace("\0", " "),
                                        enc.GetString(objStruStkAccount.abyReserve.abyByte).Replace("\0", " "));
                                    break;
                                case "TObberaFutAccount":
                                    var byteFutAccount = StructToBinary(objValue);
                                    var objStruFutAccount = BinaryToStruct<TObberaFutAccount>(byteFutAccount);
                                    strFlagValue = string.Format("{0}-{1}-{2}-{3}-{4}-{5}",
                                        enc.GetString(objStruFutAccount.abyType.abyByte).Replace("\0", " "),
                                        enc.GetString(objStruFutAccount.abyBroker.abyByte).Replace("\0", " "),
                                        enc.GetString(objStruFutAccount.abyIBCode.abyByte).Replace("\0", " "),
                                        enc.GetString(objStruFutAccount.abyAcno.abyByte).Replace("\0", " "),
                                        enc.GetString(objStruFutAccount.abySubAcno.abyByte).Replace("\0", " "),
                                        enc.GetString(objStruFutAccount.abyReserve.abyByte).Replace("\0", " "));
                                    break;
                                case "TObberaDate":
                                    var byteDate = StructToBinary(objValue);
                                    var objStruDate = BinaryToStruct<TObberaDate>(byteDate);
                                    strFlagValue = string.Format("{0}/{1}/{2}",
                                        IPAddress.NetworkToHostOrder((short)objStruDate.ushtYear),
                                        objStruDate.bytMon, objStruDate.bytDay);
                                    break;
                                case "TObberaTime":
                                    var byteTime = StructToBinary(objValue);
                                    var objStruTime = BinaryToStruct<TObberaTime>(byteTime);
                                    strFlagValue = string.Format("{0}:{1}:{2}.{3}", objStruTime.bytHour,
                                        objStruTime.bytMin, objStruTime.bytSec,
                                        IPAddress.NetworkToHostOrder((short)objStruTime.ushtMSec));
                                    break;
                                // Raw byte arrays drop every NUL character, as in
                                // GetValue(byte[]).
                                case "Byte[]":
                                    var abyReserve = (byte[])objValue;
                                    strFlagValue = enc.GetString(abyReserve).Replace("\0", "");
                                    break;
                                case "TObberaIDAccount":
                                    var byteIDAccount = StructToBinary(objValue);
                                    var objStruIDAccount = BinaryToStruct<TObberaIDAccount>(byteIDAccount);
                                    strFlagValue = string.Format("{0}-{1}-{2}",
                                        enc.GetString(objStruIDAccount.abyType.abyByte).Replace("\0", " "),
                                        enc.GetString(objStruIDAccount.abyIDCode.abyByte).Replace("\0", " "),
                                        enc.GetString(objStruIDAccount.abyReserve.abyByte).Replace("\0", " "));
                                    break;
                                case "TObberaDateTime":
                                    var byteDateTime = StructToBinary(objValue);
                                    var objStruDateTime = BinaryToStruct<TObberaDateTime>(byteDateTime);
                                    strFlagValue = string.Format("{0}/{1}/{2} {3}:{4}:{5}.{6}",
                                        IPAddress.NetworkToHostOrder((short)objStruDateTime.struDate.ushtYear),
                                        objStruDateTime.struDate.bytMon, objStruDateTime.struDate.bytDay,
                                        objStruDateTime.struTime.bytHour, objStruDateTime.struTime.bytMin,
                                        objStruDateTime.struTime.bytSec,
                                        IPAddress.NetworkToHostOrder((short)objStruDateTime.struTime.ushtMSec));
                                    break;
                                default:
                                    strFlagValue = "";
                                    break;
                            }
                        }
                    }

                    // Fields named abyByte or abyType get no label, so a nested byte wrapper
                    // contributes only its text. The label is added only after the value is
                    // computed, so a field that throws adds nothing before its newline.
                    if (strFlagName != "abyByte" && strFlagName != "abyType")
                        strBld.Append(strFlagName.PadRight(25, ' ') + "	" + "=" + "	");

                    strBld.Append(strFlagValue);
                }
                catch (Exception ex)
                {
                }

                strBld.Append("\n");
            }

            return strBld.ToString();
        }
    }
}
