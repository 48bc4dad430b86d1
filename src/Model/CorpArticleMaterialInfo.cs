/*
 * Stores a company's article material: its text, author, cover picture and the number of times it
 * was forwarded, keyed by CompanyCode.
 */
namespace NewMem.Model
{
    /// <summary>
    /// 企业图文素材
    /// </summary>
    public class CorpArticleMaterialInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string title { get; set; }
        public string author { get; set; }
        public string cover_pic { get; set; }
        public string content { get; set; }
        public int forward_times { get; set; }
    }
}
