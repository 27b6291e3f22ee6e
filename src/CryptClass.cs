/*
 * Turns text into bytes that carry their own key. The first four bytes hold the 32-bit key, least
 * significant byte first. Each following UTF-8 byte is XORed with the top byte of a linear
 * congruential sequence seeded by that key. Because XOR with the same sequence undoes itself,
 * Decrypt reads the key back from the header and runs the same Xor, so no key is passed in. The
 * string methods wrap the bytes in Base64, while the stream methods write or read them raw.
 */
using System;
using System.IO;
using System.Text;

namespace ActivateInfo
{
    /// <summary>
    /// 激活信息的简单加密：前4字节为密钥，其后为UTF-8数据与密钥生成的线性同余序列异或
    /// </summary>
    public class CryptClass
    {
        public string EncryptStr2(string text, uint key)
        {
            return Convert.ToBase64String(Encrypt(text, key));
        }

        /// <summary>
        /// 解密Base64字符串，数据无效时返回""
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string DecryptStr2(string data)
        {
            try
            {
                // FromBase64String throws FormatException on malformed input such as "%%%", which
                // is turned into "" below; bytes that are not valid UTF-8 do not throw and decode
                // with replacement characters.
                return Decrypt(Convert.FromBase64String(data));
            }
            catch (FormatException)
            {
                return "";
            }
        }

        /// <summary>
        /// 加密写入流，返回写入的字节数
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="text"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public int EncryptStream2(Stream stream, string text, uint key)
        {
            byte[] bytes = Encrypt(text, key);
            stream.Write(bytes, 0, bytes.Length);
            // The count includes the four key bytes, so it is the text's UTF-8 length plus 4.
            return bytes.Length;
        }

        /// <summary>
        /// 读取流至结尾并解密，数据不足时返回""
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public string DecryptStream2(Stream stream)
        {
            MemoryStream buffer = new MemoryStream();
            // CopyTo reads from the stream's current position, so a stream that was just written
            // must be rewound first.
            stream.CopyTo(buffer);
            return Decrypt(buffer.ToArray());
        }

        private static byte[] Encrypt(string text, uint key)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            byte[] bytes = new byte[4 + plain.Length];
            // Example: key 0x40020801 gives header bytes 01 08 02 40, which stay unmasked because
            // Xor starts at index 4.
            for (int i = 0; i < 4; i++)
                bytes[i] = (byte)(key >> (8 * i));
            Array.Copy(plain, 0, bytes, 4, plain.Length);
            Xor(bytes, key);
            return bytes;
        }

        private static string Decrypt(byte[] bytes)
        {
            // Fewer than four bytes cannot hold the key header, so empty input yields "" instead
            // of an index error.
            if (bytes.Length < 4)
                return "";
            uint key = 0;
            // Rebuilds the key from byte 3 down to byte 0, reversing the layout written in
            // Encrypt.
            for (int i = 3; i >= 0; i--)
                key = key << 8 | bytes[i];
            // Decrypts in place, so the caller's array is changed.
            Xor(bytes, key);
            return Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4);
        }

        // 从第4字节起与密钥生成的线性同余序列异或
        private static void Xor(byte[] bytes, uint key)
        {
            uint state = key;
            for (int i = 4; i < bytes.Length; i++)
            {
                // uint arithmetic wraps modulo 2^32 in C#'s default unchecked context; the state
                // is stepped before the first byte, so the raw key is never used as a mask.
                state = state * 1664525 + 1013904223;
                // Only the top 8 bits of the new state form the mask byte.
                bytes[i] ^= (byte)(state >> 24);
            }
        }
    }
}
