/*
 * Operators for SearchCondition. Chinese and English names that share a value select the same
 * case.
 */
namespace NewMem.utility
{
    /// <summary>
    /// 查询条件运算符(中英文名同值)
    /// </summary>
    public enum OperateType
    {
        等于 = 0, Equal = 0,
        不等于 = 1, NotEqual = 1,
        大于 = 2, GreaterThan = 2,
        /// <summary>
        /// 小于 has no English alias and GreaterOrEqualThan has no Chinese one.
        /// </summary>
        小于 = 3,
        GreaterOrEqualThan = 4,
        /// <summary>逗号分隔的值列表(IN)</summary>
        包含 = 5, 例含 = 5,
        /// <summary>逗号分隔的值列表(NOT IN)</summary>
        不包含 = 6,
        /// <summary>
        /// This operator groups its fields with OR inside one AND term, unlike OrLike.
        /// </summary>
        模糊匹配 = 7, 模糊 = 7,
        /// <summary>"开始|结束",任一端可为空</summary>
        介于 = 8, 时间区间 = 8,
        /// <summary>"字段A|字段B"任一字段模糊匹配</summary>
        OrLike = 9
    }
}
