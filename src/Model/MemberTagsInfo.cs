/*
 * A tag a company can attach to members, either system-defined or custom (SystemType 100). IsAuto,
 * AutoCondition and AutoValue hold the settings for automatic tagging.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员标签
    /// </summary>
    public class MemberTagsInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public int IsShowApp { get; set; }
        public int IsAuto { get; set; }
        public int AutoCondition { get; set; }
        public int AutoValue { get; set; }
        public int IsSystem { get; set; }
        /// <summary>
        /// 系统标签类型,100为自定义标签
        /// </summary>
        public int SystemType { get; set; }
        public int Weight { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
