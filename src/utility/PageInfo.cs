/*
 * Carries paging input, a 1-based page index and a page size of 15 by default, plus the totals
 * computed from a row count.
 */
namespace NewMem.utility
{
    /// <summary>
    /// 分页信息
    /// </summary>
    public class PageInfo
    {
        public int PageIndex { get; set; } = 1;
        public int PageSize { get; set; } = 15;
        public int TotalPages { get; set; }
        public int TotalRows { get; set; }

        /// <summary>
        /// 按总行数计算总页数
        /// </summary>
        public void SetTotalRows(int totalRows)
        {
            TotalRows = totalRows;
            // This is ceiling division: 31 rows at size 15 gives (31+14)/15 = 3 pages. A page size
            // of zero or less gives 0 pages.
            TotalPages = PageSize > 0 ? (totalRows + PageSize - 1) / PageSize : 0;
        }
    }
}
