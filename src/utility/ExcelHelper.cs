using System;
using System.Data;
using Newtonsoft.Json.Linq;

namespace NewMem.utility
{
    /// <summary>
    /// Excel导入导出
    /// </summary>
    public static class ExcelHelper
    {
        public static DataTable ReadXlsxToDataTable(string path)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        public static string Export1(JArray rows, string[,] header, string title)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        public static string Export(JArray rows, string[,] header, string title)
        {
            throw new NotImplementedException("Member rights bags, vouchers and their exchange (NewMem.BLL.MemberRights)");
        }
    }
}
