/*
 * Checks how SearchCondition turns a field, a value and an operator into a condition string that
 * SysLog.List and Scalar accept. Each test instance seeds five rows under a fresh company code.
 * Four rows share one fixed past DateAdded, and the "now" row leaves DateAdded unset. Find always
 * puts a company filter ahead of the tested condition, so rows from other tests never match. It
 * also sorts the Content values, so the assertions don't depend on row order.
 */
using System;
using System.Linq;
using NewMem.BLL;
using NewMem.Model;
using NewMem.utility;
using Xunit;

namespace NewMem.Tests
{
    public class SearchConditionTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test seeds and queries its own
        /// company.
        /// </summary>
        private readonly SysLog bll = new SysLog();
        private readonly string comCode = TestData.NewCompany();

        public SearchConditionTests()
        {
            // The last content holds a quote and a backslash, so the equality and LIKE cases also
            // exercise how values are escaped in the built condition.
            foreach (var content in new[] { "10", "20", "30", "a'b\\c" })
                bll.Insert(new SysLogInfo { CompanyCode = comCode, Content = content, DateAdded = new DateTime(2024, 5, 1) });
            bll.Insert(new SysLogInfo { CompanyCode = comCode, Content = "now" });
        }

        /// <summary>
        /// Returns the Content values of the company's rows that match the one tested condition,
        /// sorted.
        /// </summary>
        private string[] Find(string field, string value, OperateType op)
        {
            var s = new SearchCondition();
            s.AddCondition("CompanyCode", comCode, OperateType.等于);
            s.AddCondition(field, value, op);
            return bll.List(s.ConditionStr).Select(l => l.Content).OrderBy(c => c).ToArray();
        }

        [Fact]
        public void OperatorsFilterRows()
        {
            Assert.Equal(new[] { "20" }, Find("Content", "20", OperateType.Equal));
            Assert.Equal(new[] { "10", "30", "a'b\\c", "now" }, Find("Content", "20", OperateType.不等于));
            // The CAST makes the comparison numeric. Without it, as in the 小于 case below, the
            // comparison is textual: "10" sorts below "20" and the letter rows sort above it.
            Assert.Equal(new[] { "30" }, Find("CAST(Content AS SIGNED)", "20", OperateType.大于));
            Assert.Equal(new[] { "10" }, Find("Content", "20", OperateType.小于));
            Assert.Equal(new[] { "20", "30" }, Find("CAST(Content AS SIGNED)", "20", OperateType.GreaterOrEqualThan));
            // The value is a comma list. 包含 and 例含 each match any listed item, and 不包含 returns
            // every other row.
            Assert.Equal(new[] { "10", "30" }, Find("Content", "10,30", OperateType.包含));
            Assert.Equal(new[] { "10", "30" }, Find("Content", "10,30", OperateType.例含));
            Assert.Equal(new[] { "20", "a'b\\c", "now" }, Find("Content", "10,30", OperateType.不包含));
            // The pattern itself holds the quote and the backslash, and only the row containing
            // them matches.
            Assert.Equal(new[] { "a'b\\c" }, Find("Content", "'b\\", OperateType.模糊匹配));
            // A pipe joins several column names, and the value is matched against any of them.
            // Only the "now" row's Content holds "no".
            Assert.Equal(new[] { "now" }, Find("CompanyCode|Content", "no", OperateType.模糊));
        }

        [Fact]
        public void RangesTolerateAnEmptySideAndIncludeTheEndDay()
        {
            // The end day is included: all four rows seeded on that day fall in a range that
            // starts and ends on it.
            Assert.Equal(4, Find("DateAdded", "2024-05-01|2024-05-01", OperateType.介于).Length);
            // An empty right side leaves the range open, so only the row added at run time lies
            // after the seeded day.
            Assert.Equal(new[] { "now" }, Find("DateAdded", "2024-05-02|", OperateType.时间区间));
            // An empty left side works the same way, leaving the range open at the start.
            Assert.Equal(4, Find("DateAdded", "|2024-05-01", OperateType.介于).Length);
        }

        [Fact]
        public void OrLikeConditionsFormOneOrGroup()
        {
            // The two OrLike conditions on the same columns join into one OR group, still ANDed
            // with the company filter, so rows matching either value come back.
            var s = new SearchCondition();
            s.AddCondition("CompanyCode", comCode);
            s.AddCondition("Content|CompanyCode", "10", OperateType.OrLike);
            s.AddCondition("Content|CompanyCode", "30", OperateType.OrLike);
            Assert.Equal(new[] { "10", "30" }, bll.List(s.ConditionStr).Select(l => l.Content).OrderBy(c => c));
        }

        [Fact]
        public void TSqlExpressionsReachMariaDb()
        {
            // The condition is written in T-SQL style (DATEDIFF(HOUR, …), GETDATE()), yet it must
            // run on MariaDB. The four past rows are at least six hours old, and the "now" row is
            // not.
            Assert.Equal(new[] { "10", "20", "30", "a'b\\c" }, Find("DATEDIFF(HOUR,DateAdded,GETDATE())", "6", OperateType.GreaterOrEqualThan));
            var s = new SearchCondition().AddCondition("CompanyCode", comCode).ConditionStr;
            // IsNull is T-SQL style as well. The largest numeric Content among the seeded rows is
            // 30.
            Assert.Equal(30, Convert.ToInt32(bll.Scalar(s, "MAX(IsNull(CAST(Content AS SIGNED),0))")));
        }
    }
}
