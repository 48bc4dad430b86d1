/*
 * Exception used by the helpers for business and input errors, carrying only a message.
 */
using System;

namespace NewMem.utility
{
    /// <summary>
    /// 业务异常
    /// </summary>
    public class MyException : Exception
    {
        public MyException(string message) : base(message) { }
    }
}
