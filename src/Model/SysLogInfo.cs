/*
 * One system log line of a company: its text and the time it was added.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 系统日志
    /// </summary>
    public class SysLogInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string Content { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
