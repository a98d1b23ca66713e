// Stand-in for the maker's Dorrevio.Net library: updates the machine agents' servers in the CBU database.
using System.Linq;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Utility;
using log4net;

namespace Dorrevio.Net.Managers.Agent
{
    public interface IAgentManager
    {
        void UpdateServer(string serverId, string eventType, string nextGenId, string publicIp, string tenantId);
    }

    public class AgentManager : IAgentManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AgentManager));
        private readonly IMachineAgentDataAccess _dataAccess;
        private readonly IAuthorizationManager _authorizationManager;

        public AgentManager(IMachineAgentDataAccess dataAccess, IAuthorizationManager authorizationManager)
        {
            _dataAccess = dataAccess;
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// Marks the server deleted on DELETE; on MIGRATE records its next-gen id, public IP and tenant.
        /// </summary>
        public void UpdateServer(string serverId, string eventType, string nextGenId, string publicIp, string tenantId)
        {
            using (new ScopeLog())
            {
                var database = _dataAccess.Load();
                var server = database.Servers.FirstOrDefault(s => s.ServerId == serverId);
                if (server == null)
                {
                    log.Debug($"Server {serverId} is not in the CBU database");
                    return;
                }
                if (eventType == "DELETE")
                {
                    server.IsDeleted = true;
                }
                else if (eventType == "MIGRATE")
                {
                    server.NextGenId = nextGenId;
                    server.PublicIp = publicIp;
                    server.TenantId = tenantId;
                }
                _dataAccess.Save(database);
            }
        }
    }
}

namespace Dorrevio.Net.Managers.Authorization
{
    /// <summary>
    /// Only constructed and handed on by atomhopper.
    /// </summary>
    public interface IAuthorizationManager
    {
    }

    public class AuthorizationManager : IAuthorizationManager
    {
        private readonly IAuthorizationDataAccess _dataAccess;

        public AuthorizationManager(IAuthorizationDataAccess dataAccess)
        {
            _dataAccess = dataAccess;
        }
    }
}
