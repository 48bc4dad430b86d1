/*
 * One change to a member's profile, with the change text in UpdateContent and the user who made
 * it.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员资料修改记录
    /// </summary>
    public class MemberUpdateHistoryInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int MemberId { get; set; }
        public string UpdateContent { get; set; }
        public int UserIdAdded { get; set; }
        public string UserNameAdded { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
