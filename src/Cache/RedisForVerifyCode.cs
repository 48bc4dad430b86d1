using System;

namespace NewMem.Cache
{
    /// <summary>
    /// 短信验证码缓存
    /// </summary>
    public static class RedisForVerifyCode
    {
        public static bool IsAllowSend(string phone) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static bool SetVerifyCode(string phone, string code) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static string GetVerifyCode(string phone) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static bool RemoveVerifyCode(string phone) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
    }
}
