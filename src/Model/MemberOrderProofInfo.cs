/*
 * A proof record for one member order: the order code, date, money, deposit and details, plus the
 * shop and the user who added it, tied to the member by MemberId.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员订单凭据
    /// </summary>
    public class MemberOrderProofInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int MemberId { get; set; }
        public string OrderCode { get; set; }
        public DateTime OrderDate { get; set; }
        public decimal OrderMoney { get; set; }
        public decimal DepositMoney { get; set; }
        public string Details { get; set; }
        public int ShopId { get; set; }
        public string ShopName { get; set; }
        public string UserNameAdded { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
