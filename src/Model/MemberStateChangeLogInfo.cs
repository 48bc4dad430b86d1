/*
 * Logs a change of a member's state. The member Id is held as a string in ExtendedId, and the kind
 * of change, the state and the member type are integer codes.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员状态变更日志
    /// </summary>
    public class MemberStateChangeLogInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        /// <summary>
        /// 会员Id
        /// </summary>
        public string ExtendedId { get; set; }
        public int ExtendedType { get; set; }
        public int State { get; set; }
        public int MemberType { get; set; }
        public int BranchId { get; set; }
        public int UserId { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
