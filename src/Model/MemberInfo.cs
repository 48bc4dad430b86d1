/*
 * The member row. The member report reads its card number, names, phone, level, shop, clerk,
 * points and DateAdded (as JoinDate), filters on CompanyCode, and matches search keys against
 * RealName, Phone and VipCardNum.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员
    /// </summary>
    public class MemberInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string OpenId { get; set; }
        /// <summary>
        /// 企业微信外部联系人
        /// </summary>
        public string corp_user_id { get; set; }
        public string NickName { get; set; }
        public string AvatarUrl { get; set; }
        public string RealName { get; set; }
        public string Phone { get; set; }
        public string VipCardNum { get; set; }
        public int Gender { get; set; }
        /// <summary>
        /// 生日,yyyy-MM-dd
        /// </summary>
        public string BirthDay { get; set; }
        public int Age { get; set; }
        public int LevelId { get; set; }
        /// <summary>
        /// The level name is stored on the member row itself, and the report shows it from there
        /// without joining the level table.
        /// </summary>
        public string LevelName { get; set; }
        /// <summary>
        /// 积分
        /// </summary>
        public decimal Points { get; set; }
        /// <summary>
        /// 服务积分
        /// </summary>
        public int ServicePoints { get; set; }
        /// <summary>
        /// Running totals kept on the member row. The member report does not read them; it
        /// recomputes count and money from consumption history for the chosen dates.
        /// </summary>
        public decimal TotalOrderMoney { get; set; }
        public int TotalOrderCount { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// 来源 1零售开单 2微信粉丝 3手工录入 4导入
        /// </summary>
        public int Source { get; set; }
        public int ShopId { get; set; }
        public string ShopName { get; set; }
        /// <summary>
        /// 专属客服(店员)
        /// </summary>
        public int KFId { get; set; }
        public string KFName { get; set; }
        public string Remark { get; set; }
        public int UserIdAdded { get; set; }
        public string UserNameAdded { get; set; }
        /// <summary>
        /// Exported by the member report under the name JoinDate.
        /// </summary>
        public DateTime DateAdded { get; set; }
    }
}
