/*
 * Hashes UTF-8 text with SHA-512 or MD5 and returns lowercase hex, the two password forms the
 * tests use to encrypt archives.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Lanratra.Export.ValidationTool.Services
{
    public static class CryptUtils
    {
        public static string CreateSha512AsString(string text)
        {
            return Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(text)));
        }

        public static string Md5(string text)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
