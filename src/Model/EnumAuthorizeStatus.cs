namespace NewMem.Model
{
    /// <summary>
    /// 公众号授权状态
    /// </summary>
    public enum EnumAuthorizeStatus
    {
        Enable = 1
    }
}
