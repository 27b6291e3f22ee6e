/*
 * Holds one product's activation entry as sent by the server and turns its optional end-date
 * string into a DateTime, with an empty date meaning no end date.
 */
using System;
using System.Globalization;

namespace WebCommu
{
    /// <summary>
    /// 服务器下发的单个产品激活信息
    /// </summary>
    public class ProductActivateInfo
    {
        public int m_PID;        // 产品ID
        public int m_ActType;    // 激活类型，见ActivateType
        public string m_Code;    // 验证码
        public string m_PhoneNum; // 手机号
        public string m_Date;    // 订阅截止日期 yyyy-MM-dd

        /// <summary>
        /// 返回截止日期，永久授权无日期时返回DateTime.MinValue，格式错误直接抛exception
        /// </summary>
        /// <returns></returns>
        public DateTime ConvertToDate()
        {
            if (String.IsNullOrEmpty(m_Date))
                return DateTime.MinValue;
            // With the invariant culture, ParseExact accepts only the exact yyyy-MM-dd form and
            // throws FormatException otherwise; the resulting time is midnight.
            return DateTime.ParseExact(m_Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
