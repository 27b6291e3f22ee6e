/*
 * Checks ActivateInfoClass and CryptClass from the outside with xUnit. Product builds entries
 * whose end date is offset in days from today. Record syncs four fixed entries so that
 * AssertStates can check the same states after an in-memory sync, a string round trip and a stream
 * round trip. The tests pin the return codes of sync, update, stats and CheckActivation, including
 * the negative codes for a wrong device, a wrong record kind and a wrong phone, and check that
 * failed loads reset V and D.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ActivateInfo;
using Newtonsoft.Json;
using UnityJsonInterface;
using WebCommu;
using Xunit;

namespace Security.Tests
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

    public class ActivateInfoTests
    {
        const string Dev = "device-1";
        static readonly NewtonsoftJson Json = new NewtonsoftJson();

        /// <summary>
        /// Perpetual entries get an empty date, which ConvertToDate maps to DateTime.MinValue;
        /// other types get today plus days, so a negative value gives a past date.
        /// </summary>
        static ProductActivateInfo Product(int pid, ActivateType type, int days)
        {
            return new ProductActivateInfo
            {
                m_PID = pid,
                m_ActType = (int)type,
                m_Code = "code" + pid,
                m_PhoneNum = "13800000000",
                m_Date = type == ActivateType.Perpetual ? "" : DateTime.Now.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
        }

        // 永久、未到期订阅、已过期订阅、未知类型
        static ActivateInfoClass Record()
        {
            ActivateInfoClass info = new ActivateInfoClass();
            ProductActivateInfo unknown = Product(4, ActivateType.Subscription, 30);
            // 7 matches neither type used here, so product 4 is expected to read as NotActivate
            // despite its future date.
            unknown.m_ActType = 7;
            info.SyncActivateInfo(Dev, new List<ProductActivateInfo>
            {
                Product(1, ActivateType.Perpetual, 0),
                Product(2, ActivateType.Subscription, 30),
                Product(3, ActivateType.Subscription, -30),
                unknown
            }, Json);
            return info;
        }

        /// <summary>
        /// Shared by the direct, string and stream tests, so every reload must reproduce exactly
        /// these four states.
        /// </summary>
        static void AssertStates(ActivateInfoClass info)
        {
            Assert.Equal(ActivateStat.Activate, info.GetProductActivationStat(Dev, 1));
            Assert.Equal(ActivateStat.Activate, info.GetProductActivationStat(Dev, 2));
            Assert.Equal(ActivateStat.Expired, info.GetProductActivationStat(Dev, 3));
            Assert.Equal(ActivateStat.NotActivate, info.GetProductActivationStat(Dev, 4));
        }

        [Fact]
        public void SyncAndUpdateReturnWhatChanged()
        {
            ActivateInfoClass info = new ActivateInfoClass();
            List<ProductActivateInfo> list = new List<ProductActivateInfo> { Product(1, ActivateType.Perpetual, 0) };
            // The first sync reports 3 and an identical repeat reports 0, so the value reflects
            // change rather than the number of products.
            Assert.Equal(3, info.SyncActivateInfo(Dev, list, Json));
            Assert.Equal(0, info.SyncActivateInfo(Dev, list, Json));

            ProductActivateInfo changed = Product(1, ActivateType.Subscription, 30);
            Assert.Equal(1, info.UpdateActivateInfo(Dev, changed, Json));
            Assert.Equal(0, info.UpdateActivateInfo(Dev, changed, Json));
            // Adding a product not yet in the record returns 2, while changing an existing one
            // returns 1.
            Assert.Equal(2, info.UpdateActivateInfo(Dev, Product(2, ActivateType.Perpetual, 0), Json));

            // 其他设备的记录被重置，原产品丢弃
            Assert.Equal(4, info.SyncActivateInfo("device-2", new List<ProductActivateInfo>(), Json));
            Dictionary<int, ActivateStat> stats = new Dictionary<int, ActivateStat>();
            Assert.Equal(0, info.GetProductActivationStats("device-2", stats));
        }

        [Fact]
        public void ProductStatesFollowTypeDateAndDevice()
        {
            ActivateInfoClass info = Record();
            AssertStates(info);
            Assert.Equal(ActivateStat.NotActivate, info.GetProductActivationStat(Dev, 99));
            Assert.Equal(ActivateStat.NotActivate, info.GetProductActivationStat("device-2", 1));

            Dictionary<int, ActivateStat> stats = new Dictionary<int, ActivateStat>();
            Assert.Equal(4, info.GetProductActivationStats(Dev, stats));
            Assert.Equal(ActivateStat.Activate, stats[1]);
            Assert.Equal(ActivateStat.Activate, stats[2]);
            Assert.Equal(ActivateStat.Expired, stats[3]);
            Assert.Equal(ActivateStat.NotActivate, stats[4]);
            // -2 marks a record that belongs to a different device, unlike the 0 a matching device
            // with no products gives above.
            Assert.Equal(-2, info.GetProductActivationStats("device-2", new Dictionary<int, ActivateStat>()));

            ActivateInfoClass v1 = new ActivateInfoClass();
            v1.SetActivateData(new ActivateDataV1Class { D = Dev, A = 0, P = "13800000000" }, Json);
            // A record set from V1 data has no product list, and stats on it return -3.
            Assert.Equal(-3, v1.GetProductActivationStats(Dev, new Dictionary<int, ActivateStat>()));
        }

        [Fact]
        public void SavedRecordLoadsBackAndDamagedRecordIsRefused()
        {
            ActivateInfoClass info = Record();
            string saved = info.CreateActivateString(Json);
            ActivateInfoClass fromString = new ActivateInfoClass();
            Assert.True(fromString.LoadInfo(saved, Json));
            AssertStates(fromString);

            MemoryStream stream = new MemoryStream();
            int written = info.SaveActivateInfo(stream, Json);
            // The returned count equals the stream length, so it covers every byte written.
            Assert.Equal(stream.Length, written);
            // Rewinding is needed because reading starts at the current position, which is at the
            // end after saving.
            stream.Position = 0;
            ActivateInfoClass fromStream = new ActivateInfoClass();
            Assert.True(fromStream.LoadInfo(stream, Json));
            AssertStates(fromStream);

            // One input is not Base64 and the other is the saved string cut short by 8 characters;
            // both must fail and leave V at -1 and D empty.
            foreach (string damaged in new[] { "not base64!", saved.Substring(0, saved.Length - 8) })
            {
                ActivateInfoClass bad = new ActivateInfoClass();
                Assert.False(bad.LoadInfo(damaged, Json));
                Assert.Equal(-1, bad.V);
                Assert.Equal("", bad.D);
            }
            ActivateInfoClass empty = Record();
            // A failed load also wipes a record that already held data, so no earlier state
            // survives bad input.
            Assert.False(empty.LoadInfo(new MemoryStream(), Json));
            Assert.Equal(-1, empty.V);
            Assert.Equal("", empty.D);
        }

        [Fact]
        public void V1RecordChecksDeviceAndPhone()
        {
            ActivateInfoClass info = new ActivateInfoClass();
            info.SetActivateData(new ActivateDataV1Class { D = Dev, A = 2, C = "c", P = "13800000000" }, Json);
            // CheckActivation returns A when device and phone match, -1 for any other phone
            // including empty, and -2 when the device differs.
            Assert.Equal(2, info.CheckActivation(Dev, "13800000000"));
            Assert.Equal(-1, info.CheckActivation(Dev, "13900000000"));
            Assert.Equal(-1, info.CheckActivation(Dev, ""));
            Assert.Equal(-2, info.CheckActivation("device-2", "13800000000"));

            ActivateInfoClass loaded = new ActivateInfoClass();
            Assert.True(loaded.LoadInfo(info.CreateActivateString(Json), Json));
            Assert.Equal(2, loaded.CheckActivation(Dev, "13800000000"));

            // A record built from a product list returns -3, mirroring the -3 that stats give for
            // a V1 record.
            Assert.Equal(-3, Record().CheckActivation(Dev, "13800000000"));
        }

        [Fact]
        public void CryptHidesTextAndCarriesItsKey()
        {
            CryptClass crypt = new CryptClass();
            string text = "{\"V\":1,\"D\":\"device-1\"}";
            // Since the key is stored in the output, the same text under two keys gives different
            // strings, yet both decrypt with no key supplied.
            string first = crypt.EncryptStr2(text, 0x40020801);
            string second = crypt.EncryptStr2(text, 0x7A5B3C2D);
            Assert.NotEqual(first, second);
            Assert.Equal(text, crypt.DecryptStr2(first));
            Assert.Equal(text, crypt.DecryptStr2(second));
            // The device ID must appear neither in the Base64 text nor in its decoded bytes.
            Assert.DoesNotContain("device-1", first);
            Assert.DoesNotContain("device-1", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(first)));
            // Text that is not Base64 yields "" rather than an exception.
            Assert.Equal("", crypt.DecryptStr2("%%%"));
        }
    }
}
