using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PPE.Security
{
    public static class Cryptography
    {
        /// <summary>One-way and repeatable: the SHA-256 of the text in hexadecimal, so stored passwords can be compared.</summary>
        public static string Encrypt(string text) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLowerInvariant();

        /// <summary>A random code of letters and digits, of a length from minLength to maxLength.</summary>
        public static string GenerateRandomCode(int minLength, int maxLength)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            int length = RandomNumberGenerator.GetInt32(minLength, maxLength + 1);
            return new string(Enumerable.Range(0, length).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
        }
    }
}
