/*
 * Entry point for a single run. It parses the command line into a run mode, a config path and an
 * optional feed directory, then sets up logging and starts the application lock thread. Next it
 * loads the YAML configuration, builds an AtomHopper with concrete data-access-backed managers and
 * calls RunService once. An exception that reaches Main is logged as fatal and ends the process
 * with code 1, and the finally block signals the lock thread and waits for it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CommandLine;
using log4net;
using log4net.Core;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Users;
using Dorrevio.Net.Utility;

namespace Dorrevio.Service.AtomHopper
{
    class Program
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));
        private static string _mConfigName = null;
        private static bool _mVerbose = false;
        private static bool _mDebug = false;
        private static RunMode _mMode = RunMode.INTERACTIVE;
        private static Options _mOptions;
        private static string _mDirPathForFeeds = null;

        public static Thread singleton;

        /// <summary>
        /// Validates paths before anything runs: a config file or feed directory that was named but
        /// does not exist exits with code 1.
        /// </summary>
        static void ParseOptions(Options _opts)
        {
            _mOptions = _opts;
            _mConfigName = _opts.ConfigName;
            if (!String.IsNullOrEmpty(_mConfigName) && !File.Exists(_mConfigName))
            {
                log.Fatal("Config file not found: " + _mConfigName);
                Environment.Exit(1);
            }
            _mDirPathForFeeds = _opts.DirPathForFeeds;
            if (!String.IsNullOrEmpty(_mDirPathForFeeds) && !Directory.Exists(_mDirPathForFeeds))
            {
                log.Fatal("Feeds Directory not found: " + _mDirPathForFeeds);
                Environment.Exit(1);
            }
            _mVerbose = _opts.Verbose;
            _mDebug = _opts.Debug;
            // At most one mode flag may be set: --dryrun --force counts two and exits with code 1.
            // No flag, or --interactive, gives INTERACTIVE; --force gives NOTALLOW, which skips
            // the prompt.
            if (new[] { _opts.DryRun, _opts.Force, _opts.Interactive }
                    .Count(o => o) > 1)
            {
                var error = "Conflicting options. Specify only one of --dryrun, --force, or --interactive. --interactive is the default.";
                Console.Error.WriteLine(error);
                Environment.Exit(1);
            }
            else if (_opts.DryRun)
            {                
                _mMode = RunMode.DRYRUN;                
            } else if (_opts.Interactive)
            { 
                _mMode = RunMode.INTERACTIVE;
            }
            else if (_opts.Force)
            {               
                _mMode = RunMode.NOTALLOW;               
            }
            else {                
                _mMode = RunMode.INTERACTIVE;
            }
            if (_mDebug)
            {
                Console.WriteLine($"Feed files directory: {_mDirPathForFeeds} Config Name: {_mConfigName} Verbose: {_mVerbose} Debug: {_mDebug} Mode: {_mMode}");
            }
        }

        static void ParseError(System.Collections.Generic.IEnumerable<Error> _errs)
        {
            DorrevioUtil.ParseError(_errs);
        }


        static void ParseArguments(string[] _args)
        {
            // ParseOptions runs only when parsing succeeds; otherwise ParseError receives the
            // errors.
            Parser.Default.ParseArguments<Options>(_args)
                  .WithParsed(ParseOptions)
                  .WithNotParsed(ParseError);
        }

        static void Main(string[] _args)
        {
            try
            {
                const string application = "atomhopper";
                DorrevioLog.InitConsole(Level.Warn); // so that ParseOptions' messages reach stderr
                ParseArguments(_args);

                DorrevioLog.InitLog(DorrevioUtil.GetLogConfig(application));
                // Logging is re-initialised from the application's log config, then the console
                // level follows the flags: debug wins over verbose, and the default is Warn.
                DorrevioLog.InitConsole(_mDebug ? Level.Debug : _mVerbose ? Level.Info : Level.Warn);

                (singleton = DorrevioUtil.ApplicationLock(application)).Start();

                // An explicit --conf path wins; otherwise the application's default config path is
                // used.
                YamlConfManager.LoadYamlConfiguration(_mConfigName ?? DorrevioUtil.GetAppConfig(application));
                // Stored as a log4net global property so log layouts can include the environment.
                GlobalContext.Properties["_Environment"] = YamlConfManager.GetScalarValue("appSetting", "ApplicationEnv");

                // The app-data folder holds the feed marker files.
                string appDataPath = DorrevioUtil.GetAppDataFolder();
                var atomHopper = new AtomHopper(new AgentManager(
                    new MachineAgentDataAccess(),
                    new AuthorizationManager(new AuthorizationDataAccess())
                ), new AuthenticationManager(),
                    new UserManager(new UserDataAccess()), _mDirPathForFeeds, appDataPath, _mMode);
                atomHopper.RunService();
            }
            catch (Exception e)
            {
                log.Fatal("Unhandled exception: ", e);
                Environment.Exit(1);
            }
            finally //cleanup
            {
                // Sets the release flag, then waits for the lock thread to finish, so Main does
                // not return while it is still running.
                DorrevioUtil._mSingletonRelease = true;
                if (singleton != null)
                {
                    singleton.Join();
                }
            }
        }
    }
}
