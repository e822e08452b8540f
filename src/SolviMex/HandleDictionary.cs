/*
 * Keeps a map from a key to a list of distinct handle objects, so one key can carry several
 * handles and one handle can sit under several keys. Adding creates or extends a key's list,
 * removing shrinks or drops it, and the lookups read lists or search across them. Every method
 * takes a lock on the instance itself, so calls from different threads run one at a time. The
 * Length and Data properties read without that lock.
 */
using System.Collections.Generic;

namespace SolviMex
{
    internal class HandleDictionary //將SKOBJECTCARRYHANDLE  清單的名稱及階層各自傳遞  
    {
        /// <summary>
        /// 取得現在已對應物件的數量
        /// </summary>
        public int Length { get { return this.qOutputData.Count; } }

        /// <summary>
        /// Returns the internal dictionary itself, not a copy, and reads through it skip the lock.
        /// Values written by Add are List&lt;object&gt; instances, and the other methods cast them
        /// back to that type.
        /// </summary>
        public Dictionary<object, object> Data { get { return this.qOutputData; } }

        /// <summary>
        /// 增加物件
        /// </summary>
        /// <param name="oKey">字串鍵值</param>
        /// <param name="oHandle">SKOBJECTCARRYHANDLE 物件</param>
        public void Add(object oKey, object oHandle)
        {
            // An existing key keeps its list and gains the handle only when the handle is not
            // already in it. A new key gets a one-element list. Example: Add("k", h1), Add("k",
            // h1), Add("k", h2) leaves "k" mapped to [h1, h2].
            lock (this)
            {
                if (qOutputData.ContainsKey(oKey) == true)
                {
                    object oTemp = null;
                    qOutputData.TryGetValue(oKey, out oTemp);
                    qOutputData.Remove(oKey);

                    List<object> oHandleList = (List<object>)oTemp;
                    if (oHandleList.Contains(oHandle) == false)
                    {
                        oHandleList.Add(oHandle);
                    }

                    qOutputData.Add(oKey, oHandleList);
                }
                else
                {
                    List<object> oHandleList = new List<object>();
                    oHandleList.Add(oHandle);
                    qOutputData.Add(oKey, oHandleList);
                }
            }
        }

        /// <summary>
        /// 抓取指定字串鍵值所對應的物件
        /// </summary>
        /// <param name="oKey">字串鍵值</param>
        /// <returns>SKOBJECTCARRYHANDLE 物件</returns>
        public object Get(object oKey)
        {
            object oReturn = null;
            lock (this)
            {
                // Yields the key's whole handle list, or null when the key is absent.
                qOutputData.TryGetValue(oKey, out oReturn);
                return oReturn;
            }
        }

        /// <summary>
        /// 刪除指定字串鍵值所對應的物件
        /// </summary>
        /// <param name="oKey">字串鍵值</param>
        /// <returns></returns>
        public bool Remove(object oKey, object oHandle)
        {
            object oReturn = null;
            lock (this)
            {
                // Removing the last handle also drops the key, so Length shrinks and
                // GetHandleCount falls back to 0. The result is true whenever the key existed,
                // even if the handle was not in its list.
                if (qOutputData.TryGetValue(oKey, out oReturn) == true && oReturn != null)
                {
                    List<object> lstOHandle = (List<object>)oReturn;

                    if (lstOHandle.Contains(oHandle))
                    {
                        lstOHandle.Remove(oHandle);
                    }

                    if (lstOHandle.Count == 0)
                    {
                        qOutputData.Remove(oKey);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 刪除指定字串鍵值所對應的物件
        /// </summary>
        /// <param name="oKey">字串鍵值</param>
        /// <returns></returns>
        public bool Remove(object oKey)
        {
            object oReturn = null;
            lock (this)
            {
                // Drops the key together with its entire handle list. The result is false only
                // when the key is absent or maps to null.
                if (qOutputData.TryGetValue(oKey, out oReturn) == true && oReturn != null)
                {
                    qOutputData.Remove(oKey);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 取得指定key的handle數量
        /// </summary>
        /// <param name="oKey"></param>
        /// <returns></returns>
        public int GetHandleCount(object oKey)
        {
            int count = 0;
            object oReturn = null;
            lock (this)
            {
                // A missing key or null value yields 0 instead of an error.
                if (qOutputData.TryGetValue(oKey, out oReturn) == true && oReturn != null)
                {
                    List<object> lstOHandle = (List<object>)oReturn;
                    count = lstOHandle.Count;
                }
            }
            return count;
        }

        /// <summary>
        /// 確認指定key是否存在指定handle
        /// </summary>
        /// <param name="oKey"></param>
        /// <param name="oHandle"></param>
        /// <returns></returns>
        public bool HasHandle(object oKey, object oHandle)
        {
            object oReturn = null;
            lock (this)
            {
                if (qOutputData.TryGetValue(oKey, out oReturn) == true && oReturn != null)
                {
                    List<object> lstOHandle = (List<object>)oReturn;

                    if (lstOHandle.Contains(oHandle))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 取得含此handle的所有key
        /// </summary>
        /// <param name="oHandle"></param>
        /// <returns></returns>
        public List<object> GetKeysByHandle(object oHandle)
        {
            List<object> listKeys = new List<object>();
            lock (this)
            {
                if (qOutputData.Count > 0)
                {
                    // Walks every key's list, so the cost grows with the total number of stored
                    // handles. When no key holds the handle, the result is a new, empty list.
                    foreach (KeyValuePair<object, object> kv in qOutputData)
                    {
                        List<object> lstOHandle = (List<object>)kv.Value;

                        if (lstOHandle.Contains(oHandle))
                        {
                            listKeys.Add(kv.Key);
                        }
                    }
                }
            }
            return listKeys;
        }

        /// <summary>
        /// 依照 FunctionID 找出所有對應的 SKOBJECTCARRYHANDLE
        /// </summary>
        /// <param name="uintFunctionID"></param>
        /// <returns></returns>
        public List<object> GetHandlesByFunctionID(uint uintFunctionID)
        {
            List<object> listKeys = new List<object>();
            lock (this)
            {
                if (qOutputData.Count > 0)
                {
                    foreach (KeyValuePair<object, object> kv in qOutputData)
                    {
                        // Keys are cast to string and matched by substring on the ID's decimal
                        // text, so ID 12 selects any key whose text contains "12". Each result
                        // element is that key's whole handle list. The nested Get re-enters a lock
                        // this thread already holds, which C# allows.
                        if (((string)kv.Key).IndexOf(uintFunctionID.ToString()) >= 0)
                        {
                            listKeys.Add(Get(kv.Key));
                        }
                    }
                }
            }
            return listKeys;
        }

        /// <summary>
        /// 刪除所有物件
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                // Removes every key and its list at once under the lock.
                qOutputData.Clear();
            }
        }
        private Dictionary<object, object> qOutputData = new Dictionary<object, object>();
    }
}
