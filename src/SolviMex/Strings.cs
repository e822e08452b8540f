/*
 * Converts between text and bytes in the Big5 code page, encodes bytes into a 32-symbol text form
 * with '0' padding and decodes it back, hashes and checksums byte buffers with MD5, and formats or
 * parses dates and numbers in the invariant culture. The static constructor sets up the shared
 * Big5 encoding, the reverse lookup table and one MD5 instance before any member runs. The Base32
 * encoder, decoder, validator and GetHash all rely on the same symbol table and padding character.
 * GetHash chains MD5 into the encoder. The string Number overload parses with GetDecimal and
 * passes a sentinel value to the decimal overload, which turns it into an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Diagnostics;
using System.Collections.Generic;


namespace SolviMex
{
    public class Strings
    {
        public const string Okay = "00000";
        public const string Guest = "GUEST";

        /// <summary>
        /// One MD5 instance is created in the static constructor and reused by GetHash and
        /// GetChecksum instead of being created on each call.
        /// </summary>
        static MD5 MD5;
        const char padding = '0';

        /// <summary>
        /// Holds 32 symbols, one for each 5-bit value: indices 0 to 25 are the letters and 26 to 31
        /// are '1','2','4','5','7','8'. The padding character '0' is not among them, so a '0' in
        /// encoded text can only mean padding.
        /// </summary>
        const string encodeTable = "ABCDEFGHIJKLMNOPQRSTUVWXYZ124578";

        /// <summary>
        /// Reverse of encodeTable, indexed by character code. Only the 32 symbol positions are set
        /// and every other entry stays 0. A character with code 128 or above falls outside the
        /// array and throws when looked up.
        /// </summary>
        static byte[] decodeTable;
        public static readonly Encoding Big5;

        static Strings()
        {
            Big5 = Encoding.GetEncoding(950);

            decodeTable = new byte[128];
            for (int i = 0; i < encodeTable.Length; ++i)
            {
                // Each symbol maps back to its position, e.g. 'A' to 0 and '8' to 31.
                decodeTable[encodeTable[i]] = (byte)i;
            }
            MD5 = MD5.Create();
        }

        public static string GetString(byte[] buffer, Encoding encoding)
        {
            if (buffer == null)
            {
                return null;
            }

            return encoding.GetString(buffer);
        }

        public static string GetString(byte[] buffer)
        {
            if (buffer == null)
            {
                return null;
            }

            return Big5.GetString(buffer);
        }

        public static string GetString(byte[] buffer, int index, int count)
        {
            if (buffer == null)
            {
                return null;
            }

            // A range that runs past the end returns null instead of letting the encoder throw;
            // e.g. a 10-byte buffer with index 6 and count 5 gives null.
            if (index + count > buffer.Length)
            {
                return null;
            }

            return Big5.GetString(buffer, index, count);
        }

        public static byte[] GetBytes(string value)
        {
            if (value == null)
            {
                return null;
            }

            return Big5.GetBytes(value);
        }

        /// <summary>
        /// Encodes count characters of value, starting at index, into buffer from position start,
        /// and returns the number of bytes written; a null string writes nothing and returns 0.
        /// </summary>
        public static int GetBytes(string value, int index, int count, byte[] buffer, int start)
        {
            if (value == null)
            {
                return 0;
            }

            return Big5.GetBytes(value, index, count, buffer, start);
        }

        public static int GetByteCount(string value)
        {
            if (value == null)
            {
                return 0;
            }

            return Big5.GetByteCount(value);
        }

        const string Alphanumerics = (
            "0123456789" +
            "ABCDEFGHIJKLMNOPQRSTUVWXYZ" +
            "abcdefghijklmnopqrstuvwxyz"
        );

        /// <summary>
        /// Writes the value in base 36 (digits, then upper-case letters) or, when caseSensitive, in
        /// base 62 (adding lower-case letters), most significant digit first. Digits are collected
        /// lowest first by repeated modulo and division, then reversed: 35 gives "Z", 36 gives
        /// "10", and with caseSensitive 61 gives "z".
        /// </summary>
        public static string GetAlphanumeric(long longValue, bool caseSensitive = false)
        {
            var baseValue = (ulong)(caseSensitive ? 62 : 36);
            // A negative input is reinterpreted as an unsigned 64-bit value, so -1 becomes 2^64-1
            // and gives a long digit string with no minus sign.
            var value = (ulong)longValue;
            var chars = new List<char>();
            // This is a do-while loop, so 0 still produces one digit, "0".
            do
            {
                chars.Add(Strings.Alphanumerics[(int)(value % baseValue)]);
                value /= baseValue;
            } while (value > 0);
            chars.Reverse();
            return new string(chars.ToArray());
        }

        /// <summary>
        /// Accepts only non-empty text with no '=' whose characters, after trailing '0' padding is
        /// trimmed, all come from encodeTable. Neither the length nor the position of the padding
        /// is checked.
        /// </summary>
        public static bool IsBase32(string base32Str)
        {
            bool result = true;//假設都是base32字串

            if (String.IsNullOrEmpty(base32Str))
            {
                result = false;
            }
            else if (base32Str.Contains("="))
            {
                result = false;
            }
            else
            {
                // Only trailing '0' characters count as padding; a '0' anywhere else is not in the
                // table and makes the result false.
                foreach (char str in base32Str.TrimEnd(padding).ToCharArray())
                {
                    if (!encodeTable.Contains(str.ToString()))//只要有一個不在Table裡, 就不是base32字串
                    {
                        result = false;
                        break;
                    }
                }
            }

            return result;
        }

        public static string Encode32(string input)
        {
            return GetBase32FromBytes(Big5.GetBytes(input)); ;
        }

        public static string Decode32(string input)
        {
            byte[] outByte = GetBytesFromBase32(input);

            return Big5.GetString(outByte); ;
        }

        /// <summary>
        /// Encodes each 5-byte block as eight symbols, taking 5 bits at a time from the most
        /// significant bit down. The output length is always a multiple of 8, and an empty array
        /// gives an empty string.
        /// </summary>
        public static string GetBase32FromBytes(byte[] input)
        {
            StringBuilder resultString = new StringBuilder();
            // count is the number of bytes left over after the full 5-byte blocks, and inputLen is
            // where those leftover bytes start.
            int count = input.Length % 5;
            int inputLen = input.Length - count;

            for (int i = 0; i < inputLen; i += 5)
            {
                int b = input[i];
                int b1 = input[i + 1];
                int b2 = input[i + 2];
                int b3 = input[i + 3];
                int b4 = input[i + 4];
                // The int shifts spill into higher bits, and masking with 0x1F keeps only the five
                // bits for the current symbol; e.g. (b << 2 | b1 >> 6) & 0x1F joins the last 3
                // bits of b with the first 2 bits of b1.
                resultString.Append(encodeTable[b >> 3 & 0x1F]);
                resultString.Append(encodeTable[(b << 2 | b1 >> 6) & 0x1F]);
                resultString.Append(encodeTable[b1 >> 1 & 0x1F]);
                resultString.Append(encodeTable[(b1 << 4 | b2 >> 4) & 0x1F]);
                resultString.Append(encodeTable[(b2 << 1 | b3 >> 7) & 0x1F]);
                resultString.Append(encodeTable[b3 >> 2 & 0x1F]);
                resultString.Append(encodeTable[(b3 << 3 | b4 >> 5) & 0x1F]);
                resultString.Append(encodeTable[b4 & 0x1F]);
            }

            // A partial last block is zero-filled on the right to the next 5-bit boundary, then
            // padded with '0' to eight symbols: 1 byte gives 2 symbols and 6 pads, 2 bytes give 4
            // and 4, 3 bytes give 5 and 3, and 4 bytes give 7 and 1. For example, the single byte
            // 0xFF gives index 31 ('8'), then (0xFF << 2) & 0x1F = 28 ('4'), so "84000000".
            switch (count)
            {
                case 1:
                    {
                        int b = input[inputLen];
                        resultString.Append(encodeTable[b >> 3 & 0x1F]);
                        resultString.Append(encodeTable[b << 2 & 0x1F]);
                        resultString.Append(padding);
                        resultString.Append(padding);
                        resultString.Append(padding);
                        resultString.Append(padding);
                        resultString.Append(padding);
                        resultString.Append(padding);
                        break;
                    }
                case 2:
                    {
                        int b = input[inputLen];
                        int b1 = input[inputLen + 1];
                        resultString.Append(encodeTable[b >> 3 & 0x1F]);
                        resultString.Append(encodeTable[(b << 2 | b1 >> 6) & 0x1F]);
                        resultString.Append(encodeTable[b1 >> 1 & 0x1F]);
                        resultString.Append(encodeTable[b1 << 4 & 0x1F]);
                        resultString.Append(padding);
                        resultString.Append(padding);
                        resultString.Append(padding);
                        resultString.Append(padding);
                        break;
                    }
                case 3:
                    {
                        int b = input[inputLen];
                        int b1 = input[inputLen + 1];
                        int b2 = input[inputLen + 2];
                        resultString.Append(encodeTable[b >> 3 & 0x1F]);
                        resultString.Append(encodeTable[(b << 2 | b1 >> 6) & 0x1F]);
                        resultString.Append(encodeTable[b1 >> 1 & 0x1F]);
                        resultString.Append(encodeTable[(b1 << 4 | b2 >> 4) & 0x1F]);
                        resultString.Append(encodeTable[b2 << 1 & 0x1F]);
                        resultString.Append(padding);
                        resultString.Append(padding);
                        resultString.Append(padding);
                        break;
                    }
                case 4:
                    {
                        int b = input[inputLen];
                        int b1 = input[inputLen + 1];
                        int b2 = input[inputLen + 2];
                        int b3 = input[inputLen + 3];
                        resultString.Append(encodeTable[b >> 3 & 0x1F]);
                        resultString.Append(encodeTable[(b << 2 | b1 >> 6) & 0x1F]);
                        resultString.Append(encodeTable[b1 >> 1 & 0x1F]);
                        resultString.Append(encodeTable[(b1 << 4 | b2 >> 4) & 0x1F]);
                        resultString.Append(encodeTable[(b2 << 1 | b3 >> 7) & 0x1F]);
                        resultString.Append(encodeTable[b3 >> 2 & 0x1F]);
                        resultString.Append(encodeTable[b3 << 3 & 0x1F]);
                        resultString.Append(padding);
                        break;
                    }
            }

            return resultString.ToString();
        }

        /// <summary>
        /// Decodes text made by GetBase32FromBytes back to bytes, turning each eight symbols into
        /// five bytes. The loop decodes every group except the last, and the last eight characters
        /// are decoded separately so that padding can shorten the output. Any exception is written
        /// to Trace and an empty array is returned. This covers null input, text shorter than eight
        /// characters (which gives a negative index) and a character code of 128 or above.
        /// </summary>
        public static byte[] GetBytesFromBase32(string input)
        {
            try
            {
                List<byte> outBuffer = new List<byte>();

                int inputLen = input.Length;
                // The loop condition stops before the last eight characters, so for 16 characters
                // it decodes only positions 0 to 7 and leaves 8 to 15 for the padding checks
                // below.
                int lenEnd40 = 0;

                //每次讀取5byte     8個字母計數 => (每個字母可表達5個bit，一個byte是8bit，轉出來是以8個字母計數為單位)
                for (lenEnd40 = 0; lenEnd40 < (inputLen - 8); lenEnd40 = lenEnd40 + 8)
                {
                    byte returnvalue = decodeTable[(int)input[lenEnd40]];
                    byte returnvalue2 = decodeTable[(int)input[lenEnd40 + 1]];
                    byte returnvalue3 = decodeTable[(int)input[lenEnd40 + 2]];
                    byte returnvalue4 = decodeTable[(int)input[lenEnd40 + 3]];
                    byte returnvalue5 = decodeTable[(int)input[lenEnd40 + 4]];
                    byte returnvalue6 = decodeTable[(int)input[lenEnd40 + 5]];
                    byte returnvalue7 = decodeTable[(int)input[lenEnd40 + 6]];
                    byte returnvalue8 = decodeTable[(int)input[lenEnd40 + 7]];

                    // Each output byte gathers 8 bits across symbol boundaries, and the cast to
                    // byte drops the high bits pushed past bit 7 by the left shifts; e.g.
                    // returnvalue2 << 6 keeps only its lowest 2 bits.
                    outBuffer.Add((byte)((returnvalue << 3) | (returnvalue2 >> 2)));
                    outBuffer.Add((byte)((returnvalue2 << 6) | (returnvalue3 << 1) | (returnvalue4 >> 4)));
                    outBuffer.Add((byte)((returnvalue4 << 4) | (returnvalue5 >> 1)));
                    outBuffer.Add((byte)((returnvalue5 << 7) | (returnvalue6 << 2) | (returnvalue7 >> 3)));
                    outBuffer.Add((byte)((returnvalue7 << 5) | returnvalue8));
                }

                //Last part, need some fit
                char returnchar = input[inputLen - 8];
                char returnchar2 = input[inputLen - 7];
                char returnchar3 = input[inputLen - 6];
                char returnchar4 = input[inputLen - 5];
                char returnchar5 = input[inputLen - 4];
                char returnchar6 = input[inputLen - 3];
                char returnchar7 = input[inputLen - 2];
                char returnchar8 = input[inputLen - 1];

                // The first padded position found sets how many bytes the last group holds,
                // matching the encoder's tail. Padding at the 3rd symbol means 1 byte, at the 5th
                // 2 bytes, at the 6th 3 bytes and at the 8th 4 bytes, and no padding means a full
                // 5 bytes. In encoder output the padding runs to the end of the group, so the
                // earliest position is tested first.
                if (returnchar3 == padding)
                {
                    byte returnvalue = decodeTable[(int)returnchar];
                    byte returnvalue2 = decodeTable[(int)returnchar2];

                    outBuffer.Add((byte)((returnvalue << 3) | (returnvalue2 >> 2)));
                }
                else if (returnchar5 == padding)
                {
                    byte returnvalue = decodeTable[(int)returnchar];
                    byte returnvalue2 = decodeTable[(int)returnchar2];
                    byte returnvalue3 = decodeTable[(int)returnchar3];
                    byte returnvalue4 = decodeTable[(int)returnchar4];

                    outBuffer.Add((byte)((returnvalue << 3) | (returnvalue2 >> 2)));
                    outBuffer.Add((byte)((returnvalue2 << 6) | (returnvalue3 << 1) | (returnvalue4 >> 4)));
                }
                else if (returnchar6 == padding)
                {
                    byte returnvalue = decodeTable[(int)returnchar];
                    byte returnvalue2 = decodeTable[(int)returnchar2];
                    byte returnvalue3 = decodeTable[(int)returnchar3];
                    byte returnvalue4 = decodeTable[(int)returnchar4];
                    byte returnvalue5 = decodeTable[(int)returnchar5];

                    outBuffer.Add((byte)((returnvalue << 3) | (returnvalue2 >> 2)));
                    outBuffer.Add((byte)((returnvalue2 << 6) | (returnvalue3 << 1) | (returnvalue4 >> 4)));
                    outBuffer.Add((byte)((returnvalue4 << 4) | (returnvalue5 >> 1)));
                }
                else if (returnchar8 == padding)
                {
                    byte returnvalue = decodeTable[(int)returnchar];
                    byte returnvalue2 = decodeTable[(int)returnchar2];
                    byte returnvalue3 = decodeTable[(int)returnchar3];
                    byte returnvalue4 = decodeTable[(int)returnchar4];
                    byte returnvalue5 = decodeTable[(int)returnchar5];
                    byte returnvalue6 = decodeTable[(int)returnchar6];
                    byte returnvalue7 = decodeTable[(int)returnchar7];

                    outBuffer.Add((byte)((returnvalue << 3) | (returnvalue2 >> 2)));
                    outBuffer.Add((byte)((returnvalue2 << 6) | (returnvalue3 << 1) | (returnvalue4 >> 4)));
                    outBuffer.Add((byte)((returnvalue4 << 4) | (returnvalue5 >> 1)));
                    outBuffer.Add((byte)((returnvalue5 << 7) | (returnvalue6 << 2) | (returnvalue7 >> 3)));
                }
                else
                {
                    byte returnvalue = decodeTable[(int)returnchar];
                    byte returnvalue2 = decodeTable[(int)returnchar2];
                    byte returnvalue3 = decodeTable[(int)returnchar3];
                    byte returnvalue4 = decodeTable[(int)returnchar4];
                    byte returnvalue5 = decodeTable[(int)returnchar5];
                    byte returnvalue6 = decodeTable[(int)returnchar6];
                    byte returnvalue7 = decodeTable[(int)returnchar7];
                    byte returnvalue8 = decodeTable[(int)returnchar8];

                    outBuffer.Add((byte)((returnvalue << 3) | (returnvalue2 >> 2)));
                    outBuffer.Add((byte)((returnvalue2 << 6) | (returnvalue3 << 1) | (returnvalue4 >> 4)));
                    outBuffer.Add((byte)((returnvalue4 << 4) | (returnvalue5 >> 1)));
                    outBuffer.Add((byte)((returnvalue5 << 7) | (returnvalue6 << 2) | (returnvalue7 >> 3)));
                    outBuffer.Add((byte)((returnvalue7 << 5) | returnvalue8));
                }

                return outBuffer.ToArray();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return new byte[0];
        }

        public static string GetHash(byte[] buffer)
        {
            if (buffer == null)
            {
                return null;
            }

            // The 16-byte MD5 digest encodes as three full groups plus one leftover byte, so the
            // result is 32 characters ending in six '0' pads.
            var data = MD5.ComputeHash(buffer);

            return GetBase32FromBytes(data);
        }

        /// <param name="windowSize">可控制回傳的byte數量</param>
        public static long GetChecksum(byte[] buffer, byte windowSize)
        {
            if (buffer == null)
            {
                return 0;
            }

            // Folds the 16-byte digest into its first windowSize bytes by XOR, clears bytes
            // windowSize to 7, and reads bytes 0 to 7 as one long in the machine's byte order, so
            // the value fits in windowSize bytes. windowSize must be at least 1 because it is used
            // as a divisor.
            var bufferMD5 = MD5.ComputeHash(buffer);

            // Every byte from windowSize onward is XORed into position i % windowSize; with
            // windowSize 4, byte 0 becomes d0^d4^d8^d12.
            for (int i = windowSize; i < bufferMD5.Length; ++i)
            {
                bufferMD5[i % windowSize] ^= bufferMD5[i];
            }

            for (int i = windowSize; i < 8; ++i)
            {
                bufferMD5[i] = 0;
            }

            long result = BitConverter.ToInt64(bufferMD5, 0);
            if (result == 0L)
            {
                // A zero result is replaced by 256^windowSize - 1, the all-ones value for the
                // window; e.g. windowSize 2 gives 65535.
                result = (int)Math.Pow(256, windowSize) - 1;
            }

            return result;
        }

        /// <summary>
        /// string.Format(CultureInfo.InvariantCulture, format, arguments)
        /// </summary>
        public static string Format(string format, params object[] arguments)
        {
            return string.Format(CultureInfo.InvariantCulture, format, arguments);
        }

        public static string ToH_M(DateTime dt)        //15:23
        {
            // Formatting through the invariant culture keeps ':' and '/' literal, because in
            // custom date formats they stand for the culture's separators.
            return Format("{0:HH:mm}", dt);
        }
        public static string ToH_M_S(DateTime dt)        //15:23:11
        {
            return Format("{0:HH:mm:ss}", dt);
        }
        public static string ToYM(DateTime dt)        //201207
        {
            // The invariant format info fixes the digits and the Gregorian calendar regardless of
            // the current culture.
            return dt.ToString("yyyyMM", DateTimeFormatInfo.InvariantInfo);
        }

        public static string ToYMD(DateTime dt)        //20120729
        {
            return dt.ToString("yyyyMMdd", DateTimeFormatInfo.InvariantInfo);
        }

        public static string ToY_M(DateTime dt)        //2012/07
        {
            return dt.ToString("yyyy/MM", DateTimeFormatInfo.InvariantInfo);
        }

        public static string ToY_M(string dt)        //2012/07
        {
            // Expects compact text of at least four characters, such as "201207", and inserts a
            // slash after the first four to give "2012/07". Shorter text makes Substring throw.
            return Format("{0}/{1}", dt.Substring(0, 4), dt.Substring(4));
        }

        public static string ToM_D(DateTime dt)        //07/30
        {
            return dt.ToString("MM/dd", DateTimeFormatInfo.InvariantInfo);
        }

        public static string ToY_M_D(DateTime dt)      //2012/07/30
        {
            return dt.ToString("yyyy/MM/dd", DateTimeFormatInfo.InvariantInfo);
        }

        public static decimal GetDecimal(string value, decimal defaultValue = 0)
        {
            if (!String.IsNullOrEmpty(value))
            {
                // NumberStyles.Number with the invariant culture accepts surrounding spaces, a
                // leading or trailing sign, ',' group separators and '.' as the decimal point, so
                // "1,234.5" parses to 1234.5. Null, empty or unparseable text returns
                // defaultValue.
                defaultValue = Decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result) ? result : defaultValue;
            }
            return defaultValue;
        }

        public static double GetDouble(string value, double defaultValue = 0)
        {
            if (!String.IsNullOrEmpty(value))
            {
                // Uses the same rules as GetDecimal, which do not include exponent notation, so
                // "1e3" returns defaultValue.
                defaultValue = Double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out double result) ? result : defaultValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// 允許數字字串的前後空白、正負符號與千分號
        /// </summary>
        public static long GetInt64(string value, Int64 defaultValue = 0)
        {
            if (!String.IsNullOrEmpty(value))
            {
                // No decimal point is allowed, so "12.0" falls back to defaultValue, while "
                // -1,234 " parses to -1234. Out-of-range values also return defaultValue.
                defaultValue = Int64.TryParse(
                    value,
                    NumberStyles.AllowLeadingWhite |
                    NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign |
                    NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture,
                    out long result
                ) ? result : defaultValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// 參考Int64
        /// </summary>
        public static int GetInt32(string value, int defaultValue = 0)
        {
            if (!String.IsNullOrEmpty(value))
            {
                defaultValue = Int32.TryParse(
                    value,
                    NumberStyles.AllowLeadingWhite |
                    NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign |
                    NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture,
                    out int result
                ) ? result : defaultValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// 參考Int64
        /// </summary>
        public static short GetInt16(string value, short defaultValue = 0)
        {
            if (!String.IsNullOrEmpty(value))
            {
                defaultValue = Int16.TryParse(
                    value,
                    NumberStyles.AllowLeadingWhite |
                    NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign |
                    NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture,
                    out short result
                ) ? result : defaultValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// 參考Int64
        /// </summary>
        public static byte GetByte(string value, byte defaultValue = 0)
        {
            if (!String.IsNullOrEmpty(value))
            {
                // Any value outside 0 to 255, such as "-1" or "256", returns defaultValue even
                // though a sign is accepted by the style.
                defaultValue = Byte.TryParse(
                    value,
                    NumberStyles.AllowLeadingWhite |
                    NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign |
                    NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture,
                    out byte result
                ) ? result : defaultValue;
            }
            return defaultValue;
        }

        #region 格式化數值
        //小數位數left, 千分位, k/m顯示, 正負顯示
        public static string Number(Double value, int left, bool comma, bool kmb, bool signToArrow)
        {
            // NaN and infinities have no decimal form, so they return an empty string before the
            // conversion.
            if (Double.IsNaN(value) || Double.IsInfinity(value))
            {
                return String.Empty;
            }

            return Number((Decimal)value, left, comma, kmb, signToArrow);
        }
        public static string Number(string value, int left, bool comma, bool kmb, bool signToArrow)
        {
            if (String.IsNullOrEmpty(value))
            {
                return String.Empty;
            }

            // A trailing '%' is removed before parsing and put back on the formatted result, so
            // "12.50%" with left 1 gives "12.5%".
            bool percent = value.EndsWith("%");
            if (percent)
            {
                value = value.Substring(0, value.Length - 1);
            }

            // Unparseable text makes GetDecimal return Decimal.MinValue, which the decimal
            // overload treats as a marker for an empty result.
            value = Number(GetDecimal(value, Decimal.MinValue), left, comma, kmb, signToArrow);
            if (percent)
            {
                value = String.Format("{0}%", value);
            }

            return value;
        }
        /// <summary>
        /// Optionally scales large values to K or M, turns the sign into an arrow, rounds to left
        /// decimals and formats with four decimals, then trims trailing zeros beyond left. A
        /// negative left rounds to four decimals and strips every trailing zero.
        /// </summary>
        public static string Number(Decimal value, int left, bool comma, bool kmb, bool signToArrow)
        {
            if (value == Decimal.MinValue)
            {
                return String.Empty;
            }

            String kstr = null;
            String sign = null;

            // Only positive values are scaled. Values above one billion are divided by a million
            // with suffix "M", values above one million by a thousand with "K", and the floor
            // drops the remainder: 1,500,000.25 becomes 1500 with "K".
            if (kmb)
            {
                if (value > 1000000000)
                {
                    kstr = "M";
                    value = Decimal.Floor(Decimal.Divide(value, 1000000));
                }
                else if (value > 1000000)
                {
                    kstr = "K";
                    value = Decimal.Floor(Decimal.Divide(value, 1000));
                }
            }

            // Positive values get "▲", negative values get "▼" and lose their minus sign, and zero
            // gets no mark.
            if (signToArrow)
            {
                if (value > 0)
                {
                    sign = "▲";
                }
                else if (value < 0)
                {
                    sign = "▼";
                    value = -value;
                }
            }

            // The format always gives exactly four decimals, so len - 4 is the index of the first
            // decimal digit.
            String result = String.Format(comma ? "{0:#,##0.0000}" : "{0:0.0000}", Math.Round(value, left >= 0 ? left : 4));
            int len = result.Length;
            // Trailing zeros are removed only past the first left decimals. "1234.5000" with left
            // 2 stops at "1234.50", and with left 0 reaches "1234.", whose point is dropped below.
            // The '.' ends the loop, so trimming never reaches the integer part.
            for (int end = (len - 4); result[len - 1] == '0' && len > (end + left); --len)
            {
            }

            // A point with no digits after it is removed, so "1234." becomes "1234".
            if (result[len - 1] == '.')
            {
                --len;
            }

            return String.Format("{0}{1}{2}", sign, result.Substring(0, len), kstr);
        }
        #endregion
    }
}
