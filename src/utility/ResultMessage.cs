/*
 * The JSON result shape produced by Commons.ShowMessage and ShowMessageData: a status code, a
 * message and optional data.
 */
namespace NewMem.utility
{
    /// <summary>
    /// 接口返回结果,ResponseId为0表示成功
    /// </summary>
    public class ResultMessage
    {
        public int ResponseId { get; set; }
        public string Message { get; set; } = "";
        public object Data { get; set; }
    }
}
