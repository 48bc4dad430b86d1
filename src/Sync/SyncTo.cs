using System;
using Newtonsoft.Json.Linq;

namespace NewMem.Sync
{
    /// <summary>
    /// 向平台(ERP)推送数据
    /// </summary>
    public static class SyncTo
    {
        public static bool PushOrderToZGJ(JObject order) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
    }
}
