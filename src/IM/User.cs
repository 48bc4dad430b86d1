using System;

namespace NewMem.IM.methods
{
    /// <summary>
    /// IM云用户
    /// </summary>
    public class User
    {
        public User(string appKey, string appSecret) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public TokenResult getToken(string userId, string name, string portraitUri) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
    }
}
