/*
 * Hashes a byte array with MD5 and returns it as hyphen-separated uppercase hex pairs, the form
 * that chunk Md5 fields are compared in.
 */
using System;
using System.Security.Cryptography;

namespace Sense.Socket.AOIClient
{
    public class MD5Helper
    {
        public static string GetMD5Hash(byte[] content)
        {
            var s = new MD5CryptoServiceProvider();
            byte[] hashBytes = s.ComputeHash(content);
            return BitConverter.ToString(hashBytes, 0, hashBytes.Length);
        }
    }
}
