// Stand-in for the maker's Dorrevio.Net library: the CBU database is the file cbu-db.json in the application's data folder.
using System.IO;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using log4net;
using Newtonsoft.Json;

namespace Dorrevio.Net.DataAccess
{
    public interface ICbuDatabaseAccess
    {
        CbuDatabase Load();
        void Save(CbuDatabase database);
    }

    public class CbuDatabaseFile : ICbuDatabaseAccess
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CbuDatabaseFile));

        public static string FilePath
        {
            get { return Path.Combine(DorrevioUtil.GetAppDataFolder(), "cbu-db.json"); }
        }

        public CbuDatabase Load()
        {
            using (new ScopeLog())
            {
                return JsonConvert.DeserializeObject<CbuDatabase>(File.ReadAllText(FilePath));
            }
        }

        public void Save(CbuDatabase database)
        {
            using (new ScopeLog())
            {
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(database, Formatting.Indented));
                log.Debug($"Saved the CBU database to {FilePath}");
            }
        }
    }

    public interface IMachineAgentDataAccess : ICbuDatabaseAccess
    {
    }

    public class MachineAgentDataAccess : CbuDatabaseFile, IMachineAgentDataAccess
    {
    }
}

namespace Dorrevio.Net.DataAccess.Users
{
    public interface IUserDataAccess : ICbuDatabaseAccess
    {
    }

    public class UserDataAccess : CbuDatabaseFile, IUserDataAccess
    {
    }
}

namespace Dorrevio.Net.DataAccess.Security.Authorization
{
    /// <summary>
    /// Only constructed and handed on by atomhopper.
    /// </summary>
    public interface IAuthorizationDataAccess
    {
    }

    public class AuthorizationDataAccess : IAuthorizationDataAccess
    {
    }
}
