using System;
using NewMem.Model;

namespace NewMem.Cache
{
    /// <summary>
    /// H5会员登录信息缓存
    /// </summary>
    public static class RedisForH5User
    {
        public static bool SetH5UserFromRedis(string key, MemberInfo member) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
    }
}
