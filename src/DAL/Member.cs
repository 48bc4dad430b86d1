using System;
using System.Data;
using NewMem.Model;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员
    /// </summary>
    public class Member : BaseDAL<MemberInfo>
    {
        /// <summary>
        /// 会员列表,Tables[0]会员,Tables[1]会员的标签
        /// </summary>
        public DataSet MemberList(JObject jsonPara, string companyCode, ref int totalPages, ref int totalRows)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        /// <summary>
        /// 会员列表导出
        /// </summary>
        public DataSet MemberListExport(JObject jsonPara, string companyCode, ref int totalPages, ref int totalRows)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        /// <summary>
        /// 会员详情,shopId为0时不限门店
        /// </summary>
        public JObject MemberInfo(int id, int shopId)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        /// <summary>
        /// 会员首页数据,branchId为0时不限门店
        /// </summary>
        public JObject MemberIndexDataV2(string companyCode, int branchId)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        /// <summary>
        /// 会员首页图表数据
        /// </summary>
        public JObject MemberIndexChartData(string companyCode, int branchId, int type, DateTime beginDate, DateTime endDate)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        /// <summary>
        /// 店员App会员搜索
        /// </summary>
        public JArray MemberSearch4App(UserInfo userInfo, int accessControl, JObject jsonPara, ref int totalMember, ref int pageCount, ref int rowCount)
        {
            throw new NotImplementedException("Staff app, mass-message search, IM chat records and member reports");
        }

        /// <summary>
        /// 数据看板-会员概况,shopId为0时不限门店
        /// </summary>
        public JObject MemberOverview(string companyCode, int shopId)
        {
            throw new NotImplementedException("Staff app, mass-message search, IM chat records and member reports");
        }

        /// <summary>
        /// 数据看板-会员数据
        /// </summary>
        public JObject MemberDataKanban(UserInfo userInfo, int accessControl)
        {
            throw new NotImplementedException("Staff app, mass-message search, IM chat records and member reports");
        }
    }
}
