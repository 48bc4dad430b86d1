/*
 * A row of the member voucher view. It joins the member's voucher fields with the voucher
 * definition's FaceValue and category, so callers get value and category without a second lookup.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员的优惠券(含券定义)
    /// </summary>
    public class VMemberUserVouchersInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int MemberId { get; set; }
        public int BagId { get; set; }
        public string BagUid { get; set; }
        public string SourceOrder { get; set; }
        public int VoucherId { get; set; }
        public string VoucherName { get; set; }
        public string VoucherNum { get; set; }
        public int FaceValue { get; set; }
        public int CateId { get; set; }
        public string CateName { get; set; }
        public int Status { get; set; }
        public DateTime UseDate { get; set; }
        public string UseOrder { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
