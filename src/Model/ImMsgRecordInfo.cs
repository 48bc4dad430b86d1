/*
 * One stored IM chat message. The lower-case fields mirror the pushed message as received, while
 * CompanyCode, FromId, ToId and DateAdded are columns this system fills itself.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// IM聊天记录(也是融云推送的消息)
    /// </summary>
    public class ImMsgRecordInfo : BaseModel
    {
        public int Id { get; set; }
        /// <summary>
        /// 以下五项为融云推送的字段
        /// </summary>
        public string fromUserId { get; set; }
        public string toUserId { get; set; }
        public string objectName { get; set; }
        public string content { get; set; }
        /// <summary>
        /// 毫秒时间戳
        /// </summary>
        public long msgTimestamp { get; set; }
        public string CompanyCode { get; set; }
        /// <summary>
        /// 发送方Id(去掉前缀和公司)
        /// </summary>
        public string FromId { get; set; }
        /// <summary>
        /// Receiver Id, in the same trimmed form as FromId.
        /// </summary>
        public string ToId { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
