/*
 * Assigns one tag to one member. The tag's name and colour are stored on the row beside TagId.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员的标签
    /// </summary>
    public class MemberUserTagsInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int MemberId { get; set; }
        public int TagId { get; set; }
        public string TagName { get; set; }
        public string TagColor { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
