/*
 * Reads and writes keys in one INI-style file through the Windows profile string functions from
 * kernel32. The file path is set at construction and can be changed through FilePath. Dispose only
 * records that it ran, since the class holds no handle to release.
 */
using System;
using System.Runtime.InteropServices;

namespace SolviMex
{
    internal class RINI : IDisposable
    {
        #region Properites

        /// <summary>
        /// Reports an empty string when the stored path is null, so the getter never returns null.
        /// </summary>
        public string FilePath
        {
            get
            {
                if (this._FilePath == null)
                {
                    return string.Empty;
                }
                else
                {
                    return this._FilePath;
                }
            }
            set
            {
                if (this._FilePath != value)
                {
                    this._FilePath = value;
                }
            }
        }
        #endregion

        #region DLL 函數
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);
        #endregion

        #region Methods
        /// <summary>  
        /// 建構式 
        /// </summary>  
        public RINI(string path)
        {
            this._FilePath = path;

        }

        /// <summary>  
        /// 實作IDisposable介面的Dispose方法
        /// </summary>  
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>  
        /// 實際的Dispose工作
        /// </summary>  
        protected virtual void Dispose(Boolean IsDisposing)
        {
            // After the first call sets the flag, later calls return at once.
            if (this.bDisposed == true)
            {
                return;
            }
            this.bDisposed = true;
        }


        public void setKeyValue(string IN_Section, string IN_Key, string IN_Value)
        {
            WritePrivateProfileString(IN_Section, IN_Key, IN_Value, this._FilePath);
        }

        public string getKeyValue(string IN_Section, string IN_Key)
        {
            // The 255-character buffer caps the value that can be read. The empty default means a
            // missing key and an empty value both return an empty string.
            System.Text.StringBuilder temp = new System.Text.StringBuilder(255);

            GetPrivateProfileString(IN_Section, IN_Key, "", temp, 255, this._FilePath);

            return temp.ToString();
        }

        public string getKeyValue(string Section, string Key, string DefaultValue)
        {
            System.Text.StringBuilder temp = null;
            try
            {
                temp = new System.Text.StringBuilder(255);
                GetPrivateProfileString(Section, Key, "", temp, 255, this._FilePath);
                // DefaultValue replaces any empty read, but an exception returns an empty string
                // instead of DefaultValue.
                return (temp.Length > 0 ? temp.ToString() : DefaultValue);
            }
            catch
            {
                return string.Empty;
            }
        }
        #endregion

        #region Variables
        private bool bDisposed = false;
        private string _FilePath = string.Empty;
        #endregion
    }//public class RINI
}//namespace
