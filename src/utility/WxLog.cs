/*
 * Passes WeChat interface errors to Log.Write with level ERROR, the caller's type and prefix wx.
 */
using System;

namespace NewMem.utility
{
    /// <summary>
    /// 微信接口日志,写入logs下wx开头的文件
    /// </summary>
    public static class WxLog
    {
        public static void Error(Type type, string msg)
        {
            Log.Write("ERROR", type, msg, "wx");
        }
    }
}
