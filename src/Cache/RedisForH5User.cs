/*
 * Stores a logged-in H5 member in Redis as JSON under the caller's key, expiring a day after each
 * write, and reads it back by deserializing.
 */
using System;
using NewMem.Model;
using Newtonsoft.Json;

namespace NewMem.Cache
{
    /// <summary>
    /// H5会员登录信息缓存
    /// </summary>
    public static class RedisForH5User
    {
        /// <summary>
        /// 写入(刷新)登录会员,保留一天
        /// </summary>
        public static bool SetH5UserFromRedis(string key, MemberInfo member)
        {
            return RedisHelper.Db.StringSet(key, JsonConvert.SerializeObject(member), TimeSpan.FromDays(1));
        }

        /// <summary>
        /// 读出登录会员,没有时为null
        /// </summary>
        public static MemberInfo GetH5UserFromRedis(string key)
        {
            string json = RedisHelper.Db.StringGet(key);
            // An absent key reads as empty, so null is returned without parsing.
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<MemberInfo>(json);
        }
    }
}
