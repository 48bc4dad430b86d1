using NewMem.Model;
using NewMem.DAL;
using NewMem.utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NewMem.BLL
{
    /// <summary>
    /// 系统日志
    /// </summary>
    public class SysLog : BaseBLL<SysLogInfo>
    {
    }
}
