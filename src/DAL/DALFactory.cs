using NewMem.utility;

namespace NewMem.DAL
{
    /// <summary>
    /// DAL 工厂类
    /// </summary>
    public class DALFactory<T> where T : class
    {
        /// <summary>
        /// 创建DAL实体对象
        /// </summary>
        public static T Instance => Reflect<T>.Create(typeof(T).Name, typeof(T).Namespace, true);
    }
}
