using NewMem.utility;
namespace NewMem.BLL
{
    /// <summary>
    /// BLL 工厂类
    /// </summary>
    public class BLLFactory<T> where T : class
    {
        /// <summary>
        /// 创建BLL实体对象
        /// </summary>
        public static T Instance => Reflect<T>.Create(typeof(T).Name, typeof(T).Namespace, true);
    }
}
