/*
 * Converts loosely typed values to int, string and DateTime, returning a default instead of
 * throwing when conversion fails.
 */
using System;

namespace NewMem.utility
{
    /// <summary>
    /// 数据类型转换,转换失败时返回默认值
    /// </summary>
    public static class DataConvert
    {
        public static int ToInt32(object value, int defaultValue = 0)
        {
            // Null becomes "", which fails to parse. Decimal text such as "12.5" also fails,
            // because int.TryParse accepts only whole numbers.
            return int.TryParse(Convert.ToString(value), out int result) ? result : defaultValue;
        }

        public static string ToString(object value, string defaultValue)
        {
            // Both null and DBNull return the default.
            return value == null || value == DBNull.Value ? defaultValue : value.ToString();
        }

        public static DateTime ToDateTime(object value)
        {
            // Parsing uses the current culture. Failure returns DateTime.MinValue.
            return DateTime.TryParse(Convert.ToString(value), out DateTime result) ? result : default(DateTime);
        }

        /// <summary>
        /// 时间戳转本地时间,type为0时按毫秒,否则按秒
        /// </summary>
        public static DateTime ConvertLongToDateTime(long timeStamp, int type)
        {
            // With type 1, a timestamp of 90 is 90 seconds after the Unix epoch; with type 0 it is
            // 0.09 seconds. Either way the result is shifted to the server's local time zone.
            var time = type == 0 ? DateTimeOffset.FromUnixTimeMilliseconds(timeStamp) : DateTimeOffset.FromUnixTimeSeconds(timeStamp);
            return time.LocalDateTime;
        }
    }
}
