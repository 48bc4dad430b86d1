/*
 * Keeps SMS verification codes in Redis per phone number. Sending writes a 60-second lock key plus
 * the code with a five-minute expiry. IsAllowSend is false while the lock exists, so callers check
 * it before sending.
 */
using System;

namespace NewMem.Cache
{
    /// <summary>
    /// 短信验证码缓存:验证码保留5分钟,同一手机号60秒内只能发送一次
    /// </summary>
    public static class RedisForVerifyCode
    {
        private static string CodeKey(string phone) => "VerifyCode:" + phone;
        private static string LockKey(string phone) => "VerifyCode:Lock:" + phone;

        public static bool IsAllowSend(string phone)
        {
            return !RedisHelper.Db.KeyExists(LockKey(phone));
        }

        public static bool SetVerifyCode(string phone, string code)
        {
            // The lock is written separately from the code, so RemoveVerifyCode leaves the resend
            // wait in place.
            RedisHelper.Db.StringSet(LockKey(phone), "1", TimeSpan.FromSeconds(60));
            return RedisHelper.Db.StringSet(CodeKey(phone), code, TimeSpan.FromMinutes(5));
        }

        public static string GetVerifyCode(string phone)
        {
            return RedisHelper.Db.StringGet(CodeKey(phone));
        }

        public static bool RemoveVerifyCode(string phone)
        {
            return RedisHelper.Db.KeyDelete(CodeKey(phone));
        }
    }
}
