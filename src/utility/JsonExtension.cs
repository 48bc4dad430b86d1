/*
 * Extension methods on JObject for case-insensitive, typed reads with default fallbacks and for
 * chained property writes. The string overload forwards to the generic reader, which Commons and
 * SyncTo use on configuration and service replies.
 */
using System;
using Newtonsoft.Json.Linq;

namespace NewMem.utility
{
    /// <summary>
    /// JObject扩展方法
    /// </summary>
    public static class JsonExtension
    {
        /// <summary>
        /// 取字符串值,键不区分大小写,取不到时返回默认值
        /// </summary>
        public static string GetValueExt(this JObject jo, string key, string defaultValue = "", bool throwEx = false)
        {
            // The default and throwEx pass through unchanged.
            return jo.GetValueExt<string>(key, defaultValue, throwEx);
        }

        /// <summary>
        /// 取值并转换为T,键不区分大小写;对象为空、键不存在或值为null时返回默认值,转换失败时throwEx为true则抛出异常
        /// </summary>
        public static T GetValueExt<T>(this JObject jo, string key, T defaultValue = default(T), bool throwEx = false)
        {
            // A null jo makes token null, so the default is returned without throwing.
            JToken token = jo?.GetValue(key, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
                return defaultValue;
            try
            {
                // An object or array requested as string comes back as JSON text.
                if (typeof(T) == typeof(string) && token is JContainer)
                    return (T)(object)token.ToString();
                // The conversion is loose: the JSON string "12" read as int gives 12, while "abc"
                // fails and falls to the catch.
                return token.ToObject<T>();
            }
            catch (Exception ex)
            {
                if (throwEx)
                    throw new MyException(key + "的值格式错误:" + ex.Message);
                return defaultValue;
            }
        }

        /// <summary>
        /// 设置属性,已存在则替换
        /// </summary>
        public static JObject SetProperty<T>(this JObject jo, string key, T value)
        {
            // A null value is stored as JSON null, not removed, and other values are serialized
            // into tokens. jo is returned so calls can be chained.
            jo[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            return jo;
        }
    }
}
