using System;

namespace NewMem.IM.methods
{
    /// <summary>
    /// IM云取token的结果
    /// </summary>
    public class TokenResult
    {
        public string getToken() { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
    }
}
