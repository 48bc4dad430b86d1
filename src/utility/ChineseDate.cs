/*
 * Formats a date as a Chinese lunisolar year-month-day string and marks a leap month with 闰.
 */
using System;
using System.Globalization;

namespace NewMem.utility
{
    /// <summary>
    /// 农历日期
    /// </summary>
    public static class ChineseDate
    {
        /// <summary>
        /// A single calendar instance is shared by every call.
        /// </summary>
        private static readonly ChineseLunisolarCalendar calendar = new ChineseLunisolarCalendar();

        /// <summary>
        /// 取农历年月日,闰月记为"闰"
        /// </summary>
        public static string GetChineseDateTime(DateTime date)
        {
            // Dates outside the calendar's supported range return an empty string, so the Get*
            // calls below never see them.
            if (date < calendar.MinSupportedDateTime || date > calendar.MaxSupportedDateTime)
                return "";
            int year = calendar.GetYear(date);
            int month = calendar.GetMonth(date);
            int leapMonth = calendar.GetLeapMonth(year);
            // In a leap year GetMonth counts 13 months, and the leap month sits at index leapMonth
            // right after its ordinary month. With leapMonth 5, month 5 prints "闰4", month 6
            // prints "5", and months 1 to 4 print unchanged.
            string monthStr = leapMonth > 0 && month == leapMonth ? "闰" + (month - 1) : (leapMonth > 0 && month > leapMonth ? month - 1 : month).ToString();
            return year + "年" + monthStr + "月" + calendar.GetDayOfMonth(date) + "日";
        }
    }
}
