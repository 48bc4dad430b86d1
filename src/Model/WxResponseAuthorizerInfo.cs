/*
 * An official account authorized by a company, identified by AppId, with an integer Status and the
 * time it was added.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 公司授权的公众号
    /// </summary>
    public class WxResponseAuthorizerInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string AppId { get; set; }
        public int Status { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
