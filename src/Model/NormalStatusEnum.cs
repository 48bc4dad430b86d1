namespace NewMem.Model
{
    /// <summary>
    /// 启用状态
    /// </summary>
    public enum NormalStatusEnum
    {
        Enable = 1
    }
}
