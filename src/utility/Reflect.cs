/*
 * Creates instances by namespace and class name from the assemblies already loaded, and can keep
 * one shared instance per full name.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace NewMem.utility
{
    /// <summary>
    /// 反射创建对象
    /// </summary>
    public class Reflect<T> where T : class
    {
        /// <summary>
        /// The cache is static per closed generic type, so Reflect&lt;A&gt; and Reflect&lt;B&gt;
        /// keep separate caches.
        /// </summary>
        private static readonly ConcurrentDictionary<string, T> objCache = new ConcurrentDictionary<string, T>();

        /// <summary>
        /// 按命名空间和类名在已加载的程序集中创建对象，isCache为true时同名对象只创建一次
        /// </summary>
        public static T Create(string name, string nameSpace, bool isCache = false)
        {
            string fullName = nameSpace + "." + name;
            // If two first calls run at once, each may create an instance; the one stored last is
            // what later calls get.
            if (isCache && objCache.TryGetValue(fullName, out T obj))
                return obj;
            // Only assemblies already loaded are searched, and the first one containing the name
            // wins.
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
            if (type == null)
                throw new MyException("找不到类型:" + fullName);
            // The type needs a public parameterless constructor, and the cast throws if it is not
            // a T.
            obj = (T)Activator.CreateInstance(type);
            if (isCache)
                objCache[fullName] = obj;
            return obj;
        }
    }
}
