/*
 * Pushes an order to the platform by calling SyncFrom.Call with "orders" and reports whether the
 * reply signals success.
 */
using NewMem.utility;
using Newtonsoft.Json.Linq;

namespace NewMem.Sync
{
    /// <summary>
    /// 向平台(ERP)推送数据
    /// </summary>
    public static class SyncTo
    {
        /// <summary>
        /// 推送订单到中台
        /// </summary>
        public static bool PushOrderToZGJ(JObject order)
        {
            // A missing or unreadable ResponseId falls back to 1, so only an explicit 0 in the
            // reply counts as success.
            return SyncFrom.Call("orders", order).GetValueExt<int>("ResponseId", 1) == 0;
        }
    }
}
