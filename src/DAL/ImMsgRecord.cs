/*
 * Queries IM chat records for a company; user ids prefixed "kf_" and "wx_" mark the two sides of
 * staff–member chats. Each query builds SQL with positional parameters. It then either pages
 * through PageQuery, sharing one FROM clause between the data and count statements, or returns
 * grouped rows as a JSON array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NewMem.Model;
using NewMem.utility;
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
            string memUser = para.GetValueExt("memUser", "");
            string kfUser = para.GetValueExt("kfUser", "");
            string startDate = para.GetValueExt("startDate", "");
            string endDate = para.GetValueExt("endDate", "");
            var paras = new List<object> { companyCode, memUser, kfUser };
            // Matches messages in either direction between the two users. startDate and endDate
            // are appended only when given, each taking the next parameter number.
            string from = " FROM `ImMsgRecord` WHERE `CompanyCode`=@p0 AND ((`fromUserId`=@p1 AND `toUserId`=@p2) OR (`fromUserId`=@p2 AND `toUserId`=@p1))";
            if (!string.IsNullOrEmpty(startDate))
            {
                paras.Add(startDate);
                from += " AND `DateAdded`>=@p" + (paras.Count - 1);
            }
            if (!string.IsNullOrEmpty(endDate))
            {
                // A date-only end in yyyy-MM-dd form (10 characters) is widened to 23:59:59, so
                // that whole day is included.
                paras.Add(endDate.Length == 10 ? endDate + " 23:59:59" : endDate);
                from += " AND `DateAdded`<=@p" + (paras.Count - 1);
            }
            return PageQuery("SELECT `Id`,`fromUserId`,`toUserId`,`objectName`,`content`,`FromId`,`ToId`,`DateAdded`" + from,
                "SELECT COUNT(1)" + from, " ORDER BY `DateAdded`,`Id`", paras, para);
        }

        /// <summary>
        /// 各店员聊过天的会员数,每行KFID,MemberCount
        /// </summary>
        public JArray GetChatedMemberCount(string companyCode, int[] kfIds)
        {
            // No ids returns an empty array without querying, which also avoids an empty IN ().
            if (kfIds == null || kfIds.Length == 0)
                return new JArray();
            var paras = new List<object> { companyCode };
            paras.AddRange(kfIds.Select(id => id.ToString()));
            // The inner query orients each kf_/wx_ message so the kf_ side's id becomes KFID and
            // the other side's becomes MemberId, whoever sent it. "\\_" escapes the underscore so
            // LIKE matches it literally. The ids are bound as strings from @p1 onward.
            string sql = "SELECT `KFID`,COUNT(DISTINCT `MemberId`) AS `MemberCount` FROM ("
                + "SELECT IF(`fromUserId` LIKE 'kf\\_%',`FromId`,`ToId`) AS `KFID`,IF(`fromUserId` LIKE 'kf\\_%',`ToId`,`FromId`) AS `MemberId` FROM `ImMsgRecord`"
                + " WHERE `CompanyCode`=@p0 AND ((`fromUserId` LIKE 'kf\\_%' AND `toUserId` LIKE 'wx\\_%') OR (`fromUserId` LIKE 'wx\\_%' AND `toUserId` LIKE 'kf\\_%'))) t"
                + " WHERE `KFID` IN (" + string.Join(",", kfIds.Select((id, i) => "@p" + (i + 1))) + ") GROUP BY `KFID`";
            return ToJArray(Query(sql, paras));
        }

        /// <summary>
        /// 店员聊过天的会员(分页),含TotalRows
        /// </summary>
        public JObject GetChatedMembers(string companyCode, JObject para)
        {
            var paras = new List<object> { companyCode, para.GetValueExt("kfUser", "") };
            // Groups the staff user's chats with wx_ users by the other party, keeping the latest
            // message time. It then joins Member within the same company, so parties with no
            // Member row are left out of both data and count.
            string from = " FROM (SELECT IF(`fromUserId`=@p1,`ToId`,`FromId`) AS `MemberId`,MAX(`DateAdded`) AS `LastChatTime` FROM `ImMsgRecord`"
                + " WHERE `CompanyCode`=@p0 AND ((`fromUserId`=@p1 AND `toUserId` LIKE 'wx\\_%') OR (`toUserId`=@p1 AND `fromUserId` LIKE 'wx\\_%')) GROUP BY `MemberId`) t"
                + " JOIN `Member` m ON m.`Id`=t.`MemberId` AND m.`CompanyCode`=@p0";
            return PageQuery("SELECT m.`Id`,m.`NickName`,m.`RealName`,m.`Phone`,m.`AvatarUrl`,t.`LastChatTime`" + from,
                "SELECT COUNT(1)" + from, " ORDER BY t.`LastChatTime` DESC,m.`Id`", paras, para);
        }
    }
}
