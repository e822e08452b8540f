using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SolviMex
{
    internal class ObberaShareFunction
    {
        #region Define Const
        const int LocaleSystemDefault = 0x0800; //2048
        const int LCMAP_SIMPLIFIED_CHINESE = 0x02000000;   //簡體中文
        const int LCMAP_TRADITIONAL_CHINESE = 0x04000000;  //正體中文
        #endregion

        /// <summary>
        /// Define function list
        /// </summary>
        static internal Dictionary<String, String> FuncDis = new Dictionary<string, string>()
        {
            {"40.100.0.45", "Login"},
            {"10.0.0.16", "GetRealReportMerge"},
            {"10.0.0.20", "GetRealReport"},
            {"20.101.0.18", "GetOrderTradeReport"},
            {"20.103.0.22", "GetStoreSummary"},
            {"20.103.20.13", "GetFutStoreSummary"},
            {"20.103.40.18", "GetOVFutStoreSummary"},
            {"20.104.20.20", "GetFutInterestStore"},
            {"30.100.10.31", "SendStockOrder"},
            {"30.100.20.24", "SendFutureOrder"},
            {"30.100.40.12", "SendOVFutureOrder"},
            {"50.0.0.10", "GetStkNameList"},
            {"50.0.0.16", "GetWatchListAll"},
            {"50.0.0.40", "GetKLine"},
            {"98.10.70.10", "SubscribeWatchlistAll"},
            {"200.10.10.26", "RR_RealReport"},
            {"200.10.10.27", "RR_RealReportMerge"},
            {"210.10.40.10", "SubscribeStockTick"},
            {"210.10.60.10", "SubscribeFiveTickA"},
            {"210.10.70.11", "SubscribeWatchlist"},
            {"210.10.70.15", "SubscribeMarketInformation"},
            {"210.10.70.16", "SubscribeStockInformation"},
            {"20.104.20.17", "GetFutDepositOptimum"},
            {"30.100.20.14", "SendFutureCombined"},
            {"20.105.0.91", "GetAPIPermissions"},
            { "20.103.20.12", "GetFutSprStore"},
            { "30.100.20.13", "SendFutureApart"}
        };

        /// <summary>
        /// Dll import mapping an ANSI byte string by locale
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LCMapStringA")]
        public static extern int LCMapString(
            int Locale,
            int dwMapFlags,
            byte[] lpSrcStr,
            int cchSrc,
            byte[] lpDestStr,
            int cchDest
        );


        /// <summary>
        /// Dll import mapping a string by locale
        /// </summary>
        [DllImport("kernel32", EntryPoint = "LCMapString", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int LCMapString(
            int locale, // locale identifier
            int dwMapFlags, // mapping transformation type
            string lpSrcStr, // source string to be *lpe* mapped
            int cchSrc, // number of characters to map
            [Out]
            string lpDestStr, // destination buffer
            int cchDest); // size of destination buffer

        /// <summary>
        /// Convert structure to byte array
        /// </summary>
        /// <param name="obj">Structure object</param>
        /// <returns>Result of conversion</returns>
        public byte[] StructToBinary(object obj)
        {
            byte[] abyBinary = new byte[Marshal.SizeOf(obj)];
            GCHandle gch = GCHandle.Alloc(abyBinary, GCHandleType.Pinned);
            Marshal.StructureToPtr(obj, gch.AddrOfPinnedObject(), false);
            gch.Free();
            return abyBinary;
        }

        /// <summary>
        /// Write a structure object to a memory stream
        /// </summary>
        /// <param name="memO">Target memory object</param>
        /// <param name="structObj">Struct object to save</param>
        public void StructureToMemory(ref MemoryStream memO, object structObj)
        {
            byte[] abyBinary = new byte[Marshal.SizeOf(structObj)];
            GCHandle gch = GCHandle.Alloc(abyBinary, GCHandleType.Pinned);
            Marshal.StructureToPtr(structObj, gch.AddrOfPinnedObject(), false);
            gch.Free();
            memO.Write(abyBinary, 0, abyBinary.Length);
        }

        /// <summary>
        /// Convert byte array to structure
        /// </summary>
        /// <typeparam name="T">Result struct type</typeparam>
        /// <param name="inputdata">Source byte array</param>
        /// <returns>Result of struct object</returns>
        public T BinaryToStruct<T>(byte[] inputdata)
        {
            T objReturn;
            objReturn = default(T);
            GCHandle gch = GCHandle.Alloc(inputdata, GCHandleType.Pinned);
            objReturn = (T)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), objReturn?.GetType());
            if (objReturn == null)
                objReturn = default(T);
            gch.Free();
            return objReturn;
        }

        /// <summary>
        /// Convert byte array to struct
        /// </summary>
        /// <param name="inputdata">Source byte array</param>
        /// <param name="ReturnTobj">Result of struct object</param>
        public void BinaryToStruct(byte[] inputdata, ref object ReturnTobj)
        {

            GCHandle gch = GCHandle.Alloc(inputdata, GCHandleType.Pinned);
            ReturnTobj = Marshal.PtrToStructure(gch.AddrOfPinnedObject(), ReturnTobj.GetType());
            gch.Free();
        }

        /// <summary>
        /// Read memory stream to byte array , and convert byte array to struct
        /// </summary>
        /// <typeparam name="T">Return value type</typeparam>
        /// <param name="memData">Memory object</param>
        /// <param name="struData">Return value struct</param>
        /// <param name="abyData">byte array</param>
        /// <returns>result struct object</returns>
        public T MemoryToStruct<T>(ref MemoryStream memData, object struData, byte[] abyData)
        {
            memData.Read(abyData, 0, abyData.Length);
            GCHandle gch = GCHandle.Alloc(abyData, GCHandleType.Pinned);
            Object objTemp = Marshal.PtrToStructure(gch.AddrOfPinnedObject(), struData.GetType());
            gch.Free();
            return (T)objTemp;
        }

        /// <summary>
        /// Read memory stream to byte array , and convert byte array to struct
        /// </summary>
        /// <typeparam name="T">Return value type</typeparam>
        /// <param name="memData">Memory object</param>
        /// <param name="struData">Return value struct</param>
        /// <returns>result struct object</returns>
        public T MemoryToStruct<T>(ref MemoryStream memData, object struData)
        {
            byte[] abyData = new byte[Marshal.SizeOf(struData)];
            memData.Read(abyData, 0, abyData.Length);
            GCHandle gch = GCHandle.Alloc(abyData, GCHandleType.Pinned);
            Object objTemp = Marshal.PtrToStructure(gch.AddrOfPinnedObject(), struData.GetType());
            gch.Free();
            return (T)objTemp;
        }


        /// <summary>
        /// Reading bytes from memory
        /// </summary>
        public void MemoryToByteArray(ref MemoryStream memS, ref byte[] abyData)
        {
            memS.Read(abyData, 0, abyData.Length);
        }

        /// <summary>
        /// Convert string to simplified chinese
        /// </summary>
        /// <param name="lines">source string</param>
        /// <returns>convert result</returns>
        public byte[] ConvertToSC(string lines)
        {
            //UTF將中文轉換成JB 簡體
            byte[] inputbyte = Encoding.GetEncoding("gb2312").GetBytes(lines);
            byte[] outputbyte = new byte[inputbyte.Length];
            LCMapString(0x0804, LCMAP_SIMPLIFIED_CHINESE, inputbyte, inputbyte.Length, outputbyte, inputbyte.Length);
            return outputbyte;
        }



        /// <summary>
        /// Convert string to simplified chinese
        /// </summary>
        /// <param name="source">Source string</param>
        /// <returns>Result string</returns>
        public string ToSimplified(String source)
        {
            String target = new String(' ', source.Length);
            LCMapString(LocaleSystemDefault, LCMAP_SIMPLIFIED_CHINESE, source, source.Length, target, source.Length);
            return target;
        }

        /// <summary>
        /// Convert string to Traditional Chinese
        /// </summary>
        /// <param name="source">Source string</param>
        /// <returns>Result string</returns>
        public string ToTraditional(String source)
        {
            String target = new String(' ', source.Length);
            LCMapString(LocaleSystemDefault, LCMAP_TRADITIONAL_CHINESE, source, source.Length, target, source.Length);
            return target;
        }

        #region 使用者函數
        /// <summary>
        /// 取CheckSum byte array 中所有byte的Xor值
        /// </summary>
        /// <param name="abyDate">送入要取得CheckSum值的byte array</param>
        public byte getCheckSum(byte[] abyDate)
        {
            byte byresult = Convert.ToByte(0);
            for (int i = 0; i < abyDate.Length; i++)
            {
                byresult = (byte)(Convert.ToInt32(byresult) ^ Convert.ToInt32(abyDate[i]));
            }
            return byresult;
        }

        /// <summary>
        /// 將列舉值以 . 串成IP Address字串
        /// </summary>
        /// <param name="IEnumTmp">enumuator ip address</param>
        public string funIPLoop(IEnumerator IEnumTmp)
        {
            String strIPTmp = "";
            while (IEnumTmp.MoveNext())
            {
                strIPTmp += IEnumTmp.Current.ToString() + ".";
            }
            strIPTmp = strIPTmp.Substring(0, strIPTmp.Length - 1);
            return strIPTmp;
        }

        /// <summary>
        /// Get dotted function id by transmit function ID. ex 210.10.40.10
        /// </summary>
        /// <param name="uintFunctionID">Function ID</param>
        /// <returns>Dotted function ID</returns>
        public static String GetFunctionID(UInt32 uintFunctionID)
        {
            String strTmp = "";
            try
            {
                byte[] aBitTag = BitConverter.GetBytes(uintFunctionID);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(aBitTag);
                strTmp = String.Format("{0}.{1}.{2}.{3}", aBitTag[0], aBitTag[1], aBitTag[2], aBitTag[3]);
            }
            catch
            {
            }
            return strTmp;
        }
        /// <summary>
        /// Get function name by function ID. ex 210.10.40.10
        /// </summary>
        /// <param name="uintFunctionID">Function ID</param>
        /// <returns>Function Name</returns>
        public static String GetFunctionName(UInt32 uintFunctionID)
        {
            String strTmp = "";
            try
            {
                String strKey = GetFunctionID(uintFunctionID);
                strTmp = FuncDis.ContainsKey(strKey) ? FuncDis[strKey] : strKey;
            }
            catch
            {
            }
            return strTmp;
        }
        /// <summary>
        /// Get transmit function ID from IEnumator object
        /// </summary>
        /// <param name="IEnumTmp">IEnumator object</param>
        /// <param name="functionID">Return function id</param>
        /// <param name="functionID_hex">Return transmit index</param>
        public void functionIDLoop(IEnumerator IEnumTmp, ref String functionID, ref String functionID_hex)
        {
            while (IEnumTmp.MoveNext())
            {
                functionID += IEnumTmp.Current.ToString() + ".";
                functionID_hex += String.Format("{0:X}", IEnumTmp.Current).PadLeft(2, '0');
            }
            functionID = functionID.Substring(0, functionID.Length - 1);
        }
        /// <summary>
        /// Get transmit function ID. ex 210.10.40.10
        /// </summary>
        /// <param name="functionID1">function id first segment</param>
        /// <param name="functionID2">function id second segment</param>
        /// <param name="functionID3">function id third segment</param>
        /// <param name="functionID4">function id fourth segment</param>
        /// <returns>transmit function ID</returns>
        public UInt32 SetFunctionID(byte functionID1, byte functionID2, byte functionID3, byte functionID4)
        {
            UInt32 uintFunctionID = 0;
            try
            {
                uintFunctionID = Convert.ToUInt32(String.Format("{0:X2}{1:X2}{2:X2}{3:X2}", functionID1, functionID2, functionID3, functionID4), 16);
            }
            catch
            {
            }
            return uintFunctionID;
        }
        /// <summary>
        /// To transfer NULL type to real type
        /// </summary>
        public object IsDBNull(object objInput)
        {
            Object objReturn = null;
            if (!Convert.IsDBNull(objInput))
            {
                objReturn = objInput;
            }
            else
            {
                objReturn = 0;
            }
            return objReturn;
        }

        /// <summary>
        /// Pad leading zero to string
        /// </summary>
        public string FillZero(string strData, int intLen)
        {
            if (Encoding.GetEncoding("Big5").GetByteCount(strData) < intLen)
            {
                StringBuilder strTmp = new StringBuilder(strData);
                strTmp.Insert(0, "0", intLen - Encoding.GetEncoding("Big5").GetByteCount(strData));
                return strTmp.ToString();
            }
            return strData;
        }

        /// <summary>
        /// Pad trailing spaces to string
        /// </summary>
        public string FillSpace(string strData, int intLen)
        {
            if (Encoding.GetEncoding("Big5").GetByteCount(strData) < intLen)
            {
                StringBuilder strTmp = new StringBuilder(strData);
                strTmp.Append(' ', intLen - Encoding.GetEncoding("Big5").GetByteCount(strData));
                return strTmp.ToString();
            }
            return strData;
        }
        /// <summary>
        /// Release com's objects
        /// </summary>
        public void ReleaseComObject(object o)
        {
            try
            {
                Marshal.ReleaseComObject(o);
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                o = null;
            }
        }
        /// <summary>
        /// Remove duplicate rows from string list
        /// </summary>
        public byte[] RepeatFilter(string[] abySource, int intRowLength)
        {
            byte[] abyResult = null;
            try
            {
                if (abySource.Length > 0 && Encoding.GetEncoding("Big5").GetByteCount(abySource[0]) == intRowLength)
                {
                    int intCountRow = 1;
                    int intRowTotal = abySource.Length;
                    Encoding BigEncode = Encoding.GetEncoding("Big5");
                    Array.Sort(abySource);
                    MemoryStream memTmp = new MemoryStream(Marshal.SizeOf(intCountRow.GetType()) + intRowTotal * intRowLength);
                    memTmp.Position = Marshal.SizeOf(intCountRow.GetType());
                    memTmp.Write(BigEncode.GetBytes(abySource[0]), 0, intRowLength);
                    for (int intSourceIndex = 0; intSourceIndex < intRowTotal; intSourceIndex++)
                    {
                        if (intSourceIndex + 1 < intRowTotal && abySource[intSourceIndex + 1] != abySource[intSourceIndex])
                        {
                            if (BigEncode.GetByteCount(abySource[intSourceIndex]) == intRowLength)
                            {
                                intCountRow++;
                                memTmp.Write(BigEncode.GetBytes(abySource[intSourceIndex + 1]), 0, intRowLength);
                            }
                            else
                                return null;
                        }
                    }
                    memTmp.Position = 0;
                    memTmp.Write(BitConverter.GetBytes(intCountRow), 0, Marshal.SizeOf(intCountRow.GetType()));
                    memTmp.Capacity = Marshal.SizeOf(intCountRow.GetType()) + intCountRow * intRowLength;
                    abyResult = memTmp.GetBuffer();
                    memTmp.Close();
                }
                else
                    abyResult = null;
            }
            catch
            {
                abyResult = null;
            }
            return abyResult;
        }

        public string FilterBreakChar(byte[] abyFilterData, string strEncode)
        {
            Encoding memEncoding = Encoding.GetEncoding(strEncode);
            int Len = abyFilterData.Length;
            int BreakCharIndex = Len;
            for (int i = 0; i < Len; i++)
                if (Convert.ToChar(abyFilterData.GetValue(i)) == '\0')
                {
                    BreakCharIndex = i;
                    break;
                }
            return memEncoding.GetString(abyFilterData, 0, BreakCharIndex);
        }



        public string FilterBreakChar(byte[] abyData)
        {
            GCHandle gch = GCHandle.Alloc(abyData, GCHandleType.Pinned);
            int intLen = Array.IndexOf(abyData, (byte)0);
            string strTemp = Marshal.PtrToStringAnsi(gch.AddrOfPinnedObject(), intLen < 0 ? abyData.Length : intLen);
            gch.Free();
            return strTemp;
        }

        /// <summary>
        /// Pad break char to string
        /// </summary>
        public string FillBreakChar(string strData, int intLen)
        {
            if (Encoding.GetEncoding("Big5").GetByteCount(strData) < intLen)
            {
                StringBuilder strTmp = new StringBuilder(strData);
                strTmp.Append('\0', intLen - Encoding.GetEncoding("Big5").GetByteCount(strData));
                return strTmp.ToString();
            }
            return strData;
        }

        public string FilterBreakChar(string strFilterData)
        {
            Encoding memEncoding = Encoding.UTF8;
            byte[] abyData = memEncoding.GetBytes(strFilterData);
            int Len = abyData.Length;
            int BreakCharIndex = Len;
            for (int i = 0; i < Len; i++)
                if (Convert.ToChar(abyData.GetValue(i)) == '\0')
                {
                    BreakCharIndex = i;
                    break;
                }
            return memEncoding.GetString(abyData, 0, BreakCharIndex);
        }

        /// <summary>
        /// Convert string to short
        /// </summary>
        /// <param name="sInputString">Source string</param>
        /// <returns>convert result</returns>
        public Int16 StringToShort(string sInputString)
        {
            Int16 iReturn = 0;
            if (!Int16.TryParse(sInputString, out iReturn))
                iReturn = 0;

            return iReturn;
        }
        /// <summary>
        /// Convert string to int
        /// </summary>
        /// <param name="sInputString">Source string</param>
        /// <returns>convert result</returns>
        public Int32 StringToInt(string sInputString)
        {
            Int32 iReturn = 0;
            if (!Int32.TryParse(sInputString, out iReturn))
                iReturn = 0;
            return iReturn;

        }

        /// <summary>
        /// Convert string to long
        /// </summary>
        /// <param name="sInputString">Source string</param>
        /// <returns>convert result</returns>
        public Int64 StringToLong(string sInputString)
        {
            Int64 iReturn = 0;
            if (!Int64.TryParse(sInputString, out iReturn))
                iReturn = 0;
            return iReturn;

        }

        /// <summary>
        /// Convert string to decimal
        /// </summary>
        /// <param name="sInputString">Source string</param>
        /// <returns>convert result</returns>
        public Decimal StringToDecimal(string sInputString)
        {
            Decimal dReturn;
            dReturn = 0;
            if (!Decimal.TryParse(sInputString, out dReturn))
                dReturn = 0;
            return dReturn;

        }
        #endregion
    }
}
