/*
 * A voucher definition within a rights bag, with an integer FaceValue and the category it is
 * linked to by CateId and CateName.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 权益包的优惠券
    /// </summary>
    public class MemberVouchersInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int BagId { get; set; }
        public string BagName { get; set; }
        public string Name { get; set; }
        public int FaceValue { get; set; }
        public int CateId { get; set; }
        public string CateName { get; set; }
        public string Remark { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
