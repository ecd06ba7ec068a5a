/*
 * Returns the MD5 of the text's UTF-8 bytes as 32 lowercase hex digits, two per byte through "x2",
 * so byte 10 becomes 0a; null text throws.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixlelin.Framework.Util
{
    public class ZString
    {
        public static String ComputeHash(String text)
        {
            StringBuilder _Builder = new StringBuilder();

            using (MD5 _MD5 = MD5.Create())
            {
                foreach (byte _Byte in _MD5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    _Builder.Append(_Byte.ToString("x2"));
                }
            }

            return _Builder.ToString();
        }
    }
}
