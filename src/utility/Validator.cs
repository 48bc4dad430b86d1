/*
 * Tells whether a string is a mobile number: 1, a digit 3–9, then nine more digits; null or empty
 * fails.
 */
using System.Text.RegularExpressions;

namespace NewMem.utility
{
    /// <summary>
    /// 格式校验
    /// </summary>
    public static class Validator
    {
        /// <summary>
        /// 是否为11位手机号
        /// </summary>
        public static bool IsPhone(string phone)
        {
            return !string.IsNullOrEmpty(phone) && Regex.IsMatch(phone, @"^1[3-9]\d{9}$");
        }
    }
}
