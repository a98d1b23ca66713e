// Stand-in for the maker's Dorrevio.Net library: a plain stand-in for the sign-in service; a user is authenticated when an active user of the CBU database has that name and password.
using System.Linq;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.Security
{
    public interface IAuthenticationManager
    {
        LoginTicket Authenticate(AppUserCredentials credentials);
    }
}

namespace Dorrevio.Net.Managers.Authentication
{
    public class AuthenticationManager : IAuthenticationManager
    {
        public LoginTicket Authenticate(AppUserCredentials credentials)
        {
            using (new ScopeLog())
            {
                var database = new UserDataAccess().Load();
                return new LoginTicket
                {
                    UserName = credentials.Username,
                    IsAuthenticated = database.Users.Any(u => u.IsActive && u.UserName == credentials.Username && u.Password == credentials.Password)
                };
            }
        }
    }
}
