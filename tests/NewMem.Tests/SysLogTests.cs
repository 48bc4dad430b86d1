/*
 * Exercises SysLog's data access against a live database. It covers inserts from objects and JSON,
 * lookup by key, paging, updates by condition, arithmetic field updates, existence checks, scalar
 * and column-limited lists, deletes and transactions. Each test works under its own code from
 * TestData.NewCompany. ByCompany builds the condition that keeps every query to that company.
 */
using System.Linq;
using NewMem.BLL;
using NewMem.Model;
using NewMem.utility;
using Xunit;

namespace NewMem.Tests
{
    public class SysLogTests
    {
        /// <summary>
        /// Returns only the condition text, so callers can append more SQL to it, as the Scalar
        /// call below does.
        /// </summary>
        private static string ByCompany(string comCode)
        {
            var s = new SearchCondition();
            s.AddCondition("CompanyCode", comCode, OperateType.等于);
            return s.ConditionStr;
        }

        [Fact]
        public void GenericBaseDoesCrudPagingAndFieldAdd()
        {
            var comCode = TestData.NewCompany();
            var bll = new SysLog();
            for (int i = 1; i <= 3; i++)
                bll.Insert(new SysLogInfo { CompanyCode = comCode, Content = "log" + i });
            // In the JSON text the content carries an apostrophe and an escaped backslash. Once
            // decoded it holds a single backslash, which the lookup below checks.
            var id = bll.InsertRetIdentity("{\"CompanyCode\":\"" + comCode + "\",\"Content\":\"it's \\\\ here\"}");

            var found = bll.FindByPrimaryKey(id.ToString());
            Assert.Equal("it's \\ here", found.Content);
            // The JSON sets no DateAdded, so this asserts that a default close to the current time
            // is stored.
            Assert.True(found.DateAdded > System.DateTime.Now.AddMinutes(-5));

            // With four rows and a page size of 3, the second page holds one row. That row is the
            // earliest insert, log1, so the default listing puts newer rows first. List writes
            // TotalRows and TotalPages into the PageInfo it is given, and 4/3 rounded up gives 2
            // pages.
            var page = new PageInfo { PageIndex = 2, PageSize = 3 };
            var rows = bll.List(ByCompany(comCode), page);
            Assert.Equal(4, page.TotalRows);
            Assert.Equal(2, page.TotalPages);
            Assert.Equal("log1", rows.Single().Content);

            var one = new SearchCondition().AddCondition("CompanyCode", comCode).AddCondition("Content", "log2").ConditionStr;
            // Sets log2's Content to "7". UpdateFieldAddValue then adds 5 to that field, and Exist
            // confirms the row now reads "12".
            Assert.Equal(1, bll.UpdateByCondition("{\"Content\":\"7\"}", one));
            var seven = new SearchCondition().AddCondition("CompanyCode", comCode).AddCondition("Content", "7").ConditionStr;
            Assert.Equal(1, bll.UpdateFieldAddValue("{\"Content\":5}", seven));
            Assert.True(bll.Exist(new SearchCondition().AddCondition("CompanyCode", comCode).AddCondition("Content", "12").ConditionStr));
            // The appended ORDER BY is kept in the query, and Scalar returns the first row's
            // Content. Among log1 and log3, the higher Id is log3.
            Assert.Equal("log3", bll.Scalar(ByCompany(comCode) + " AND Content LIKE 'log%' ORDER BY Id DESC", "Content"));
            // The first argument limits the columns, and all four rows still come back.
            Assert.Equal(4, bll.List("Id,Content", ByCompany(comCode)).Count);

            // After the row inserted from JSON is deleted by key, three rows remain for
            // DeleteByCondition to count.
            Assert.True(bll.Delete(id.ToString()));
            Assert.Null(bll.FindByPrimaryKey(id.ToString()));
            Assert.Equal(3, bll.DeleteByCondition(ByCompany(comCode)));
        }

        [Fact]
        public void TransactionCommitsAndRollsBack()
        {
            var comCode = TestData.NewCompany();
            var bll = new SysLog();
            // The first transaction commits its insert. The second sees its own uncommitted insert
            // through the same transaction, giving two rows, then rolls it back, so only "kept"
            // survives.
            using (var tran = bll.CreateTransaction())
            {
                bll.Insert(new SysLogInfo { CompanyCode = comCode, Content = "kept" }, tran);
                tran.Commit();
            }
            using (var tran = bll.CreateTransaction())
            {
                bll.Insert(new SysLogInfo { CompanyCode = comCode, Content = "dropped" }, tran);
                Assert.Equal(2, bll.List(ByCompany(comCode), tran).Count);
                tran.Rollback();
            }
            Assert.Equal("kept", bll.List(ByCompany(comCode)).Single().Content);
        }
    }
}
