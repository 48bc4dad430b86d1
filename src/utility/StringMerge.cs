using System;
using Newtonsoft.Json.Linq;

namespace NewMem.utility
{
    /// <summary>
    /// 模板合并
    /// </summary>
    public static class StringMerge
    {
        public static string BuildStr(string template, JObject headValues, JArray loopRows)
        {
            throw new NotImplementedException("Member rights bags, vouchers and their exchange (NewMem.BLL.MemberRights)");
        }
    }
}
