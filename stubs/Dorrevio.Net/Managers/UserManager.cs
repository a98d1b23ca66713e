// Stand-in for the maker's Dorrevio.Net library: updates users and identity tokens in the CBU database.
using System.Linq;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.Utility;
using log4net;

namespace Dorrevio.Net.Managers.Users
{
    public interface IUserManager
    {
        void UpdateCloudAccountStatus(int cloudAccountId, bool active);
        void UpdateUser(string userName, string eventType, string authToken);
        void UpdateToken(string tokenId, string eventType);
    }

    public class UserManager : IUserManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(UserManager));
        private readonly IUserDataAccess _dataAccess;

        public UserManager(IUserDataAccess dataAccess)
        {
            _dataAccess = dataAccess;
        }

        /// <summary>
        /// Sets the cloud account's users active or not.
        /// </summary>
        public void UpdateCloudAccountStatus(int cloudAccountId, bool active)
        {
            using (new ScopeLog())
            {
                var database = _dataAccess.Load();
                foreach (var user in database.Users.Where(u => u.CloudAccountId == cloudAccountId))
                {
                    user.IsActive = active;
                }
                _dataAccess.Save(database);
            }
        }

        /// <summary>
        /// Deactivates the user on a DELETE or SUSPEND event, reactivates it on UNSUSPEND.
        /// </summary>
        public void UpdateUser(string userName, string eventType, string authToken)
        {
            using (new ScopeLog())
            {
                var database = _dataAccess.Load();
                var user = database.Users.FirstOrDefault(u => u.UserName == userName);
                if (user == null)
                {
                    log.Debug($"User {userName} is not in the CBU database");
                    return;
                }
                if (eventType == "DELETE" || eventType == "SUSPEND")
                {
                    user.IsActive = false;
                }
                else if (eventType == "UNSUSPEND")
                {
                    user.IsActive = true;
                }
                _dataAccess.Save(database);
            }
        }

        /// <summary>
        /// Marks the identity token invalid.
        /// </summary>
        public void UpdateToken(string tokenId, string eventType)
        {
            using (new ScopeLog())
            {
                var database = _dataAccess.Load();
                foreach (var token in database.IdentityTokens.Where(t => t.TokenId == tokenId))
                {
                    token.IsValid = false;
                }
                _dataAccess.Save(database);
            }
        }
    }
}
