using System;
using Newtonsoft.Json.Linq;

namespace NewMem.Tests
{
    /// <summary>
    /// Each test makes its own company code, so tests share no rows.
    /// </summary>
    public static class TestData
    {
        public static string NewCompany()
        {
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public static JObject Parse(string result)
        {
            return JObject.Parse(result);
        }

        public static int Status(string result)
        {
            return JObject.Parse(result).Value<int>("ResponseId");
        }
    }
}
