namespace NewMem.Model
{
    /// <summary>
    /// 会员状态
    /// </summary>
    public enum MemberStatusEnum
    {
        Enable = 1
    }
}
