using System;
using NewMem.Model;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// IM聊天记录
    /// </summary>
    public class ImMsgRecord : BaseDAL<ImMsgRecordInfo>
    {
        /// <summary>
        /// 会员与店员的聊天记录,para:memUser,kfUser,startDate,endDate,pageIndex,pageSize
        /// </summary>
        public JObject GetIMMsgRecord(string companyCode, JObject para)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        /// <summary>
        /// 各店员聊过天的会员数,每行KFID,MemberCount
        /// </summary>
        public JArray GetChatedMemberCount(string companyCode, int[] kfIds)
        {
            throw new NotImplementedException("Staff app, mass-message search, IM chat records and member reports");
        }

        /// <summary>
        /// 店员聊过天的会员(分页),含TotalRows
        /// </summary>
        public JObject GetChatedMembers(string companyCode, JObject para)
        {
            throw new NotImplementedException("Staff app, mass-message search, IM chat records and member reports");
        }
    }
}
