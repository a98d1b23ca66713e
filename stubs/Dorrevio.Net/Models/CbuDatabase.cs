// Stand-in for the maker's Dorrevio.Net library: the records of the CBU store, kept in one JSON file.
using System.Collections.Generic;

namespace Dorrevio.Net.Models
{
    public class CbuDatabase
    {
        public List<User> Users { get; set; } = new List<User>();
        public List<IdentityToken> IdentityTokens { get; set; } = new List<IdentityToken>();
        public List<AgentServer> Servers { get; set; } = new List<AgentServer>();
    }

    public class User
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public int CloudAccountId { get; set; }
        public bool IsActive { get; set; }
    }

    public class IdentityToken
    {
        public string TokenId { get; set; }
        public string UserName { get; set; }
        public bool IsValid { get; set; }
    }

    /// <summary>
    /// A server that a machine agent backs up.
    /// </summary>
    public class AgentServer
    {
        public string ServerId { get; set; }
        public string Name { get; set; }
        public bool IsDeleted { get; set; }
        public string NextGenId { get; set; }
        public string PublicIp { get; set; }
        public string TenantId { get; set; }
    }
}

namespace Dorrevio.Net.Models.Security.Authentication
{
    public class AppUserCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    public class LoginTicket
    {
        public string UserName { get; set; }
        public bool IsAuthenticated { get; set; }
    }
}
