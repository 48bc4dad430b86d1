/*
 * A company's points rule for one product category. Cates widens the rule to the category's
 * children, and ReachMoney, PointsGive and PointsGiveUpperLimit hold the amounts the rule sets.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 积分规则
    /// </summary>
    public class MemberPointRuleInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int CateId { get; set; }
        public string CateName { get; set; }
        /// <summary>
        /// 分类及其子分类的Id,逗号分隔
        /// </summary>
        public string Cates { get; set; }
        public decimal ReachMoney { get; set; }
        public int PointsGive { get; set; }
        public int PointsGiveUpperLimit { get; set; }
        public string Remark { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
