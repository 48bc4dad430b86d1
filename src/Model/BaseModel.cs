namespace NewMem.Model
{
    /// <summary>
    /// 实体基类
    /// </summary>
    public class BaseModel
    {
    }
}
