/*
 * Runs one activation record through sync, save and reload. Three product entries are synced into
 * an ActivateInfoClass for one device ID, and the record is written to a temp file. A fresh
 * instance then reads the file back and is queried for each product's state. The NewtonsoftJson
 * adapter is passed to every call that reads or writes the record, and the same device string
 * links the sync to the queries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ActivateInfo;
using Newtonsoft.Json;
using UnityJsonInterface;
using WebCommu;

namespace Example
{
    // 调用方传入的JSON实现
    class NewtonsoftJson : JsonInterface
    {
        public string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public T DeserializeObject<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }
    }

    class Program
    {
        static void Main()
        {
            const string dev = "example-device";
            NewtonsoftJson json = new NewtonsoftJson();
            // Dates use the invariant culture in exactly the yyyy-MM-dd form that
            // ProductActivateInfo.ConvertToDate parses, so one year ahead and one year back give
            // entries the tests treat as active and expired.
            string future = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string past = DateTime.Now.AddYears(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // 模拟服务器下发的激活信息：永久授权、未到期订阅、已过期订阅
            List<ProductActivateInfo> answer = new List<ProductActivateInfo>
            {
                new ProductActivateInfo { m_PID = 1, m_ActType = (int)ActivateType.Perpetual, m_Code = "A1", m_PhoneNum = "13800000000", m_Date = "" },
                new ProductActivateInfo { m_PID = 2, m_ActType = (int)ActivateType.Subscription, m_Code = "B2", m_PhoneNum = "13800000000", m_Date = future },
                new ProductActivateInfo { m_PID = 3, m_ActType = (int)ActivateType.Subscription, m_Code = "C3", m_PhoneNum = "13800000000", m_Date = past }
            };
            ActivateInfoClass info = new ActivateInfoClass();
            // The same dev string must be passed to the later stat queries, since results are tied
            // to the device the record was synced for.
            info.SyncActivateInfo(dev, answer, json);

            // 保存至文件后读回
            string path = Path.Combine(Path.GetTempPath(), "activate.dat");
            // File.Create truncates any earlier file at this path, and the using block closes the
            // stream before the file is reopened for reading.
            using (FileStream stream = File.Create(path))
                info.SaveActivateInfo(stream, json);
            // A new instance shows that the states come from the file rather than from the object
            // that saved it.
            ActivateInfoClass loaded = new ActivateInfoClass();
            using (FileStream stream = File.OpenRead(path))
                loaded.LoadInfo(stream, json);

            Dictionary<int, ActivateStat> stats = new Dictionary<int, ActivateStat>();
            // Fills the caller's dictionary keyed by product ID and returns a count or a negative
            // code, which is ignored here.
            loaded.GetProductActivationStats(dev, stats);
            foreach (var pair in stats)
                Console.WriteLine("product " + pair.Key + ": " + pair.Value);
            // In the tests, a device that differs from the synced one yields NotActivate.
            Console.WriteLine("product 1 on other-device: " + loaded.GetProductActivationStat("other-device", 1));
        }
    }
}
