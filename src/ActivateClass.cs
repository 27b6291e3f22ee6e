/*
 * Keeps per-device product activation records and moves them in and out of an encrypted JSON
 * envelope. ActivateInfoClass holds a version number V and a serialized payload D. After
 * decryption, DeserializeData turns D into either a single V1 record (V=0) or a V2 map of product
 * records (V=1). SyncActivateInfo and UpdateActivateInfo force the V2 form through
 * VerifyActDataV2, merge each ProductActivateInfo into the map, and rewrite D through RefreshData
 * when the result code is above zero, so D is current before CreateActivateString or
 * SaveActivateInfo serializes the whole object. Status queries check the device string first and
 * then compare a subscription's stored expiry ticks with the local clock.
 */
using System;
using System.Collections.Generic;
using UnityJsonInterface;
using System.IO;
using WebCommu;

namespace ActivateInfo
{
    /// <summary>
    /// Values are stored as plain ints in ProductActivationInfo.ActType, and any int that
    /// Enum.IsDefined rejects is stored as Unknown (255).
    /// </summary>
    public enum ActivateType
    {
        Perpetual = 0,  // 永久授权
        Subscription=1, // 订阅授权
        Unknown = 255   // 产品未知
    }

    /// <summary>
    /// 产品激活状态
    /// </summary>
    public enum ActivateStat
    {
        NotActivate = 0,      // 未激活
        Activate = 1,         // 已激活
        Expired = 2           // 已激活但过期了
    }
    /// <summary>
    /// 本地产品激活信息存储格式V1,为单个产品的激活信息数据，与V2中ProductActivateInfo对应
    /// </summary>
    [Serializable]
    public class ActivateDataV1Class
    {
        // 设备识别码
        public string D;  //deviceid
        // 激活类别，-1=未激活，0=明天产品，1=后面保留, 2=有手机号的明天产品
        public int A;    // act
        // 激活验证码
        public string C; //code
        // 用户标识识别码
        public string P;  //user
        /// <summary>
        /// An empty device string matches an empty currentDev, but A = -1 still marks the record as
        /// not activated.
        /// </summary>
        public ActivateDataV1Class()
        {
            D = "";
            A = -1;
            C = "";
            P = "";
        }
        public void Reset()
        {
            D = "";
            A = -1;
            C = "";
            P = "";
        }
        /// <summary>
        /// 返回激活状态，-2=不匹配设备，-1=不匹配用户，否则返回激活类别
        /// </summary>
        /// <param name="currentDev"></param>
        /// <param name="PNum"></param>
        /// <returns></returns>
        public int CheckActivation(string currentDev, string PNum)
        {
            // 先进行设备检查
            if (String.Compare(D, currentDev) != 0)
                return -2;

            // 检查用户标识替代码
            if (String.IsNullOrEmpty(PNum) || String.Compare(P, PNum) != 0)
                return -1;

            // Reached only when both device and user match, and A is returned as stored, so a
            // record that was never activated yields -1, the same code as a user mismatch.
            // Example: D="x", P="7", A=0 with inputs "x","7" returns 0.
            return A;
        }

        public int GetProductActivationStats(string currentDev, Dictionary<int, ActivateStat> product)
        {
            return 0;
        }
    }

    /// <summary>
    /// 本地产品激活信息存储格式V2，为单个产品的激活信息数据，与ProductActivateInfo完全类似
    /// </summary>
    [Serializable]
    public class ProductActivationInfo
    {
        public int ActType;// 激活类型 0=永久授权，1=订阅授权(这个授权码是从订阅开始时间至订阅截止时间),255=未知授权
        public string Code;  //验证码
        public string PhoneNum;  //手机号
        public long Datetick;  //授权到期日期 (DateTime.Ticks属性值)
        public ProductActivationInfo()
        {
            // ActType keeps the int default 0, which equals Perpetual, and Code and PhoneNum stay
            // null until assigned.
            Datetick = 0L;
        }
        /// <summary>
        /// 用激活编码携带的激活信息初始化保持信息
        /// </summary>
        /// <param name="info"></param>
        internal ProductActivationInfo(ProductActivateInfo info)
        {
            // Mapping undefined type numbers to Unknown makes the status checks report NotActivate
            // for them.
            if (Enum.IsDefined(typeof(ActivateType), info.m_ActType))
                ActType = info.m_ActType;
            else
                ActType = (int)ActivateType.Unknown;
            Code = info.m_Code;
            PhoneNum = info.m_PhoneNum;
            // Expiry is kept as raw ticks, and the checks rebuild a DateTime from it to compare
            // with DateTime.Now.
            Datetick = info.ConvertToDate().Ticks;
        }

        /// <summary>
        /// 用编码所携带的公司产品信息更新本地产品信息，返回是否有更新（与本地保持的值不一样则更新）。
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        internal bool Update(ProductActivateInfo info)
        {
            bool update = false;
            // The same Enum.IsDefined fallback as the constructor applies, so a stored Unknown
            // with an incoming undefined type is no change. Example: stored 255, incoming 7 gives
            // acttype 255 and update stays false.
            int acttype = (int)ActivateType.Unknown;
            // 检测激活码携带的类型信息是否有效
            if (Enum.IsDefined(typeof(ActivateType), info.m_ActType))
                acttype = info.m_ActType;
            if (ActType != acttype)
            {   // 激活码与保持类型不一样则更新
                update = true;
                ActType = acttype;
            }

            // 检测认证码
            if (String.Compare(Code, info.m_Code) != 0)
            {
                // String.Compare treats two nulls as equal, so null-to-null is no change, while
                // null against any string counts as an update.
                update = true;
                Code = info.m_Code;
            }

            // 更新手机号
            if (String.Compare(PhoneNum, info.m_PhoneNum) != 0)
            {
                update = true;
                PhoneNum = info.m_PhoneNum;
            }

            // The date is converted on every call, so a record that differs only in expiry still
            // reports an update.
            long datetick = info.ConvertToDate().Ticks;
            // 更新日期信息
            if(Datetick != datetick)
            {
                update = true;
                Datetick = datetick;
            }
            return update;
        }
    }

    /// <summary>
    /// 本地激活信息-修订2版，用产品来进行保持授权信息
    /// </summary>
    [Serializable]
    public class ActivateDataV2Class
    {
        public string D; //设备识别码
        /// <summary>
        /// Keys are product ids, filled from ProductActivateInfo.m_PID by UpdatePAL.
        /// </summary>
        public Dictionary<int, ProductActivationInfo> PAL; // 本地已保持授权的信息列表
        public ActivateDataV2Class(string currentDev)
        {
            // Every query compares this device string before it reads PAL.
            D = currentDev;
            PAL = new Dictionary<int, ProductActivationInfo>();
        }
        public void Reset(string currentDev)
        {
            D = currentDev;
            // The same dictionary instance is kept and emptied.
            PAL.Clear();
        }
        /// <summary>
        /// true=set设备和当前设备有效，false=无效
        /// </summary>
        /// <param name="currentDev"></param>
        /// <returns></returns>
        public bool CompareDev(string currentDev)
        {
            // VerifyActDataV2 uses this result to decide whether to wipe all stored products.
            return String.Compare(currentDev, D) == 0;
        }

        /// <summary>
        /// Not Implement yet
        /// </summary>
        /// <param name="PNum"></param>
        /// <returns></returns>
        public int CheckActivation(string currentDev, string PNum)
        {
            return -3;
        }

        /// <summary>
        /// 计算指定设备的ID下的激活状态（检查到期日期）
        /// </summary>
        /// <param name="currentDev"></param>
        /// <param name="productid"></param>
        /// <returns></returns>
        public ActivateStat GetProductActivationStat(string currentDev, int productid)
        {
            if (String.Compare(D, currentDev) != 0)
                return ActivateStat.NotActivate;
            if (!PAL.ContainsKey(productid))
                return ActivateStat.NotActivate;
            // Checks run in order: device, presence of the product, then type, and only the last
            // one reads the clock.
            DateTime now = DateTime.Now;

            ProductActivationInfo curdata = PAL[productid];
            if (curdata.ActType == (int)ActivateType.Perpetual)
                return ActivateStat.Activate;     // 永久授权有效
            if (curdata.ActType == (int)ActivateType.Unknown)
                return ActivateStat.NotActivate;     // 未知产品类型
            // 订阅授权检查与当前时间之差
            if ((new DateTime(curdata.Datetick) - now).Ticks < 0)
                return ActivateStat.Expired;

            // Reached for Subscription and any other stored type that is not Perpetual or Unknown.
            // An expiry exactly equal to now gives a zero difference and still counts as active.
            return ActivateStat.Activate;
        }
        /// <summary>
        /// 设备不匹配时返回-2，否则返回产品激活信息列表条数
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        public int GetProductActivationStats(string currentDev, Dictionary<int, ActivateStat> product)
        {
            if(String.Compare(D, currentDev) != 0)
                return -2;

            // A single timestamp is used for every entry so they are all judged against the same
            // moment.
            DateTime now = DateTime.Now;

            // Merging rule: Activate overwrites an existing key, while NotActivate and Expired are
            // added only when the caller has no entry. Example: product holds {5: Activate} and
            // PAL has an expired 5, so 5 stays Activate.
            foreach (var pair in PAL)
            {
                if (pair.Value.ActType == (int)ActivateType.Perpetual)
                {   // 永久授权有效
                    if(product.ContainsKey(pair.Key))
                        product[pair.Key] = ActivateStat.Activate;
                    else
                        product.Add(pair.Key, ActivateStat.Activate);
                }
                else if (pair.Value.ActType == (int)ActivateType.Unknown)
                {   // 未知产品类型
                    if(!product.ContainsKey(pair.Key))
                        product.Add(pair.Key, ActivateStat.NotActivate);
                }
                else
                {   // 订阅授权检查与当前时间之差
                    if ((new DateTime(pair.Value.Datetick) - now).Ticks < 0)
                    {
                        if(!product.ContainsKey(pair.Key))
                            product.Add(pair.Key, ActivateStat.Expired);
                    }
                    else
                    {
                        if(product.ContainsKey(pair.Key))
                            product[pair.Key] = ActivateStat.Activate;
                        else
                            product.Add(pair.Key, ActivateStat.Activate);
                    }
                }
            }

            // The count includes entries the caller put in before the call, not just those from
            // PAL.
            return product.Count;
        }

        /// <summary>
        /// 更新本地产品授权指定产品的数据，返回0=没更新，1=更新，2=新增，错误直接抛exception
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public int UpdatePAL(ProductActivateInfo info)
        {
            // The codes rise 0 < 1 < 2 so callers can keep the largest. A duplicate product id
            // later in a batch takes the existing-entry path.
            if (PAL.ContainsKey(info.m_PID))
            {
                if (PAL[info.m_PID].Update(info))
                    return 1;
                return 0;
            }

            PAL.Add(info.m_PID, new ProductActivationInfo(info));
            return 2;
        }

    }

    /// <summary>
    /// 本地保持的产品的激活信息，保存在本地文件中（依赖于简单的加密）
    /// </summary>
    [Serializable]
    public class ActivateInfoClass
    {
        /// <summary>
        /// -1 means no data, 0 means D holds a V1 record, and 1 means D holds a V2 map.
        /// </summary>
        public int V; //版本V
        public string D; //具体信息Data
        /// <summary>
        /// These cached objects are private and rebuilt from D. Only V and D are public fields.
        /// </summary>
        ActivateDataV1Class m_V1;
        ActivateDataV2Class m_V2;

        public ActivateInfoClass()
        {
            D = "";
            V = -1;
            m_V1 = null;
            m_V2 = null;
        }
        /// <summary>
        /// 从本地文件中读取指定信息
        /// </summary>
        /// <param name="data"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        public bool LoadInfo(string data, JsonInterface json)
        {
            // Decryption sits outside the try, so its exceptions reach the caller, while JSON
            // failures are caught and clear all state.
            string uncryptstr = new CryptClass().DecryptStr2(data);
            try
            {
                // The envelope is parsed into a temporary object, and only its V and D are copied
                // before DeserializeData parses the inner payload.
                ActivateInfoClass clasinfo = json.DeserializeObject<ActivateInfoClass>(uncryptstr);
                V = clasinfo.V;
                D = clasinfo.D;
                return DeserializeData(json);
            }
            catch
            {
                // 清理数据
                D = "";
                V = -1;
                m_V1 = null;
                m_V2 = null;
                return false;
            }
        }

        /// <summary>
        /// 测试用函数，用未加密的数据来读取
        /// </summary>
        /// <param name="uncryptstring"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        internal bool LoadInfoTest(string uncryptstring, JsonInterface json)
        {
            // Matches LoadInfo except that the input is taken as already-decrypted JSON.
            try
            {
                ActivateInfoClass clasinfo = json.DeserializeObject<ActivateInfoClass>(uncryptstring);
                V = clasinfo.V;
                D = clasinfo.D;
                return DeserializeData(json);
            }
            catch
            {
                // 清理数据
                D = "";
                V = -1;
                m_V1 = null;
                m_V2 = null;
                return false;
            }
        }

        /// <summary>
        /// 从流中读取激活信息
        /// </summary>
        /// <param name="fstream"></param>
        /// <returns></returns>
        public bool LoadInfo(Stream fstream, JsonInterface json)
        {
            // Same flow as the string overload, with the ciphertext read from the stream.
            string uncryptstr = new CryptClass().DecryptStream2(fstream);
            try
            {
                ActivateInfoClass clasinfo = json.DeserializeObject<ActivateInfoClass>(uncryptstr);
                V = clasinfo.V;
                D = clasinfo.D;
                return DeserializeData(json);
            }
            catch
            {
                // 清理数据
                D = "";
                V = -1;
                m_V1 = null;
                m_V2 = null;
                return false;
            }
        }
        /// <summary>
        /// 从当前的版本类型和编码反序列化成最新版本
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        private bool DeserializeData(JsonInterface json)
        {
            // Both caches are cleared first so an object from an earlier load never survives a new
            // one.
            m_V1 = null;
            m_V2 = null;
            // 根据版本信息，反序列化成对应类
            if (V == 0)
            {
                m_V1 = json.DeserializeObject<ActivateDataV1Class>(D);
            }
            else if (1 == V)
            {
                m_V2 = json.DeserializeObject<ActivateDataV2Class>(D);
            }

            // Versions other than 0 or 1, or a deserializer returning null, land here. Exceptions
            // thrown by the deserializer go to the caller's catch.
            if (m_V1 == null && m_V2 == null)
            {   // 反序列化失败则重置
                V = -1;
                D = "";
                return false;
            }

            return true;
        }

        /// <summary>
        /// D is serialized immediately so the envelope stays consistent with the new V1 record.
        /// </summary>
        public void SetActivateData(ActivateDataV1Class data, JsonInterface json)
        {
            V = 0;
            m_V2 = null;
            m_V1 = data;
            D = json.SerializeObject(m_V1);
        }
        /// <summary>
        /// 确保使用v2激活数据，比较dev，不同则重置所有信息
        /// </summary>
        /// <param name="currentDev"></param>
        /// <returns>0=ok,3=create,4=reset</returns>
        private int VerifyActDataV2(string currentDev)
        {
            int result = 0;
            // The switch to V2 is unconditional and any V1 record is dropped. If V was 0, m_V2 is
            // null, so the code 3 triggers a RefreshData that replaces the old V1 JSON.
            V = 1;
            m_V1 = null;
            if (m_V2 == null)
            {
                result = 3;
                m_V2 = new ActivateDataV2Class(currentDev);
            }

            // A map created just above always matches, so creation keeps code 3, and only an
            // existing map from another device is reset (4).
            if (!m_V2.CompareDev(currentDev))
            {   // 当设备不匹配时
                result = 4;
                m_V2.Reset(currentDev);
            }

            return result;
        }

        /// <summary>
        /// For versions above 1, D is left as it is. Callers run this only after a change.
        /// </summary>
        private void RefreshData(JsonInterface json)
        {
            // 如果保存要刷新信息
            if (0 > V)
                D = "";
            else if (V == 0)
                D = json.SerializeObject(m_V1);
            else if (1 == V)
                D = json.SerializeObject(m_V2);
        }

        /// <summary>
        /// 创建需要保存的激活信息
        /// </summary>
        /// <returns></returns>
        public string CreateActivateString(JsonInterface json)
        {
            // 加密激活信息
            CryptClass crypt = new CryptClass();
            // The key comes from the current time: dividing by 10 and masking to 31 bits keep the
            // value non-negative and below 2^31, so the conversion cannot overflow. The decrypt
            // calls take no key argument.
            uint key = Convert.ToUInt32((DateTime.Now.ToFileTime() / 10) & 0x7FFFFFFF | 0x40020801);
            // The whole envelope is serialized, so D must already reflect m_V2 or m_V1.
            string activateinfo = json.SerializeObject(this);
            return crypt.EncryptStr2(activateinfo, key);
        }

        /// <summary>
        /// 激活-保存激活信息至文件
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        public int SaveActivateInfo(Stream stream, JsonInterface json)
        {
            CryptClass crypt = new CryptClass();
            // Same key scheme as CreateActivateString but without the division by 10, and the
            // result is whatever EncryptStream2 returns.
            uint key = Convert.ToUInt32(DateTime.Now.ToFileTime() & 0x7FFFFFFF | 0x40020801);
            string activateinfo = json.SerializeObject(this);
            return crypt.EncryptStream2(stream, activateinfo, key);
        }

        public void Reset()
        {
            D = "";
            V = -1;
            m_V1 = null;
            m_V2 = null;
        }
        /// <summary>
        /// 检查激活状态，仅对V1数据有效，否则返回-3
        /// </summary>
        /// <param name="currentDev"></param>
        /// <param name="PNum"></param>
        /// <returns></returns>
        public int CheckActivation(string currentDev, string PNum)
        {
            // V reaches 0 only through DeserializeData or SetActivateData, which are the paths
            // that set m_V1.
            if (V != 0)
                return -3;
            return m_V1.CheckActivation(currentDev, PNum);
        }

        /// <summary>
        /// 返回激活状态mapping列表
        /// </summary>
        /// <param name="currentDev"></param>
        /// <param name="product"></param>
        /// <returns></returns>
        public int GetProductActivationStats(string currentDev, Dictionary<int, ActivateStat> product)
        {
            // -3 reports a wrong version, kept apart from V2's -2 for a device mismatch.
            if (V != 1)
                return -3;
            return m_V2.GetProductActivationStats(currentDev, product);
        }
        /// <summary>
        /// 返回指定产品ID的激活状态
        /// </summary>
        /// <param name="currentDev"></param>
        /// <param name="productid"></param>
        /// <returns></returns>
        public ActivateStat GetProductActivationStat(string currentDev, int productid)
        {
            // Any data that is not V2 reports NotActivate for every product.
            if (V != 1)
                return ActivateStat.NotActivate;
            return m_V2.GetProductActivationStat(currentDev, productid);
        }

        /// <summary>
        /// 同步一堆激活信息，返回0=没改动，1=有更新，2=有新增，3=新建，4=重置
        /// </summary>
        /// <param name="currentDev"></param>
        /// <param name="palist"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        public int SyncActivateInfo(string currentDev, List<ProductActivateInfo> palist, JsonInterface json)
        {
            // The result starts from the verification code (0, 3 or 4), and the loop keeps the
            // largest code. Example: verification 0 with updates 1, 2, 0 gives 2, while a reset
            // (4) stays 4 because updates top out at 2.
            int result = VerifyActDataV2(currentDev);
            // 执行同步操作，直接增量更新
            int tempcode = 0;
            for (int i = 0; i < palist.Count; i++)
            {
                tempcode = m_V2.UpdatePAL(palist[i]);
                result = tempcode > result ? tempcode : result;
            }
            // An empty list still refreshes D when verification created or reset the map.
            if (result > 0)
                RefreshData(json);
            return result;
        }

        /// <summary>
        /// 更新指定产品的激活信息，返回0=没改动，1=有更新，2=有新增，3=新建，4=重置
        /// </summary>
        /// <param name="currentDev"></param>
        /// <param name="actinfo"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        public int UpdateActivateInfo(string currentDev, ProductActivateInfo actinfo, JsonInterface json)
        {
            // Single-item form of SyncActivateInfo with the same code combination and refresh
            // rule.
            int result = VerifyActDataV2(currentDev);
            // 执行同步操作，直接增量更新
            int tempcode = m_V2.UpdatePAL(actinfo);
            result = tempcode > result ? tempcode : result;
            if (result > 0)
                RefreshData(json);
            return result;
        }
    }


}
