using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 系统日志
    /// </summary>
    public class SysLog : BaseDAL<SysLogInfo>
    {
    }
}
