/*
 * Keeps a running MD5 over every value passed to Add, chaining each step through the previous
 * Base64 digest; Data.CheckSignedData compares HashString with its own.
 */
using System;
using System.Text;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
namespace SigObj
{
    public class Hash
    {
        /// <summary>
        /// Only the HashMD5 type changes the hash; other types and null data are ignored without
        /// error.
        /// </summary>
        [ComVisible(true)]
        public void Add(object data) {
            if (_type == HashType.HashMD5 && data != null) {
                // Order matters: after Clear, Add("a") hashes "a", and then Add("b") hashes the
                // Base64 digest of "a" followed by "b".
                string input = _hash + data.ToString();
                MD5 md5Hash = MD5.Create();
                _hash = GetMd5Hash(md5Hash, input);
            }
        }
        /// <summary>
        /// Restarts the chain; the type is kept.
        /// </summary>
        [ComVisible(true)]
        public void Clear() {
            _hash = "";
        }

        /// <summary>
        /// Returns the 16-byte digest as 24 Base64 characters, encoding the text with
        /// Encoding.Default.
        /// </summary>
        private string GetMd5Hash(MD5 md5Hash, string input)
        {
            // Convert the input string to a byte array and compute the hash.
            byte[] data = System.Text.Encoding.Default.GetBytes(input);
            byte[] hash = md5Hash.ComputeHash(data);
            return System.Convert.ToBase64String(hash);
        }
        public enum HashType
        {
            HashNone,
            HashMD5,
            HashSHA1,
            HashSHA224,
            HashSHA256,
            HashSHA384,
            HashSHA512
        }
        public HashType Type { get { return _type; } set { _type = value; } }
        public string HashString { get { return _hash; } }
        HashType _type = HashType.HashMD5;
        string _hash = "";
    }
}
