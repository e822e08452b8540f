/*
 * Carries one received message to event handlers: the constructor stores every value once, and
 * read-only properties hand them back unchanged.
 */
using System;

namespace SolviMex
{
    internal class MessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Each field is assigned only in the constructor, and no member changes it afterwards.
        /// </summary>
        private uint uintHandle;
        private uint uintEventType;

        private byte[] abyAccount;
        private byte[] abyPass;

        private uint uintFunctionID;
        private uint uintScreenID;

        private byte[] abyData;
        private int intReturnCode;

        /// <summary>
        /// 建構函式
        /// </summary>
        /// <param name="uintHandle"></param>
        /// <param name="uintEventType"></param>
        /// <param name="abyAccount"></param>
        /// <param name="abyPass"></param>
        /// <param name="uintFunctionID"></param>
        /// <param name="uintScreenID"></param>
        /// <param name="abyData"></param>
        /// <param name="intReturnCode"></param>
        public MessageReceivedEventArgs(uint uintHandle, uint uintEventType, byte[] abyAccount, byte[] abyPass, uint uintFunctionID, uint uintScreenID, byte[] abyData, int intReturnCode)
        {
            // The byte arrays are stored as given, not copied, so the getters return the very
            // arrays the caller passed in, and later changes to those arrays show through.
            this.uintHandle = uintHandle;
            this.uintEventType = uintEventType;
            this.abyAccount = abyAccount;
            this.abyPass = abyPass;
            this.uintFunctionID = uintFunctionID;
            this.uintScreenID = uintScreenID;
            this.abyData = abyData;
            this.intReturnCode = intReturnCode;
        }

        /// <summary>
        /// 取得要通知的資料
        /// </summary>
        public byte[] GetData
        {
            // Returns the payload reference itself, so a null passed in comes back as null.
            get { return this.abyData; }
        }
        /// <summary>
        /// 取得通知的功能編號
        /// </summary>
        public uint GetFunctionID
        {
            get { return this.uintFunctionID; }
        }
        /// <summary>
        /// 取得通知的畫面編號
        /// </summary>
        public uint GetScreenID
        {
            get { return this.uintScreenID; }
        }

        /// <summary>
        /// 取得通知的事件類型回報碼
        /// </summary>
        public uint GetEventType
        {
            get { return this.uintEventType; }
        }

        /// <summary>
        /// 取得通知的回報代碼
        /// </summary>
        public uint GetHandle
        {
            // Returns the handle given as the first constructor argument. The return code is
            // exposed separately by GetReturnCode.
            get { return this.uintHandle; }
        }

        /// <summary>
        /// 取得通知的帳號
        /// </summary>
        public byte[] GetAccount
        {
            get
            {
                return abyAccount;
            }
        }

        /// <summary>
        /// 取得通知的密碼
        /// </summary>
        public byte[] GetPass
        {
            get
            {
                return abyPass;
            }
        }

        /// <summary>
        /// 取得通知的回報代碼
        /// </summary>
        public int GetReturnCode
        {
            get { return this.intReturnCode; }
        }

    }
}
