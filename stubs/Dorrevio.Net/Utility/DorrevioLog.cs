// Stand-in for the maker's Dorrevio.Net library: sets up log4net from the log config file and on stderr.
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioLog
    {
        private static Hierarchy Repository
        {
            get { return (Hierarchy)LogManager.GetRepository(Assembly.GetEntryAssembly()); }
        }

        /// <summary>
        /// Configures log4net from logConfig when that file exists; its file names may use %property{AppDataFolder}.
        /// </summary>
        public static void InitLog(string logConfig)
        {
            GlobalContext.Properties["AppDataFolder"] = DorrevioUtil.GetAppDataFolder();
            if (File.Exists(logConfig))
            {
                XmlConfigurator.Configure(Repository, new FileInfo(logConfig));
            }
        }

        /// <summary>
        /// Sends the messages at or above level to stderr.
        /// </summary>
        public static void InitConsole(Level level)
        {
            var root = Repository.Root;
            var console = root.GetAppender("Console") as ConsoleAppender;
            if (console == null)
            {
                var layout = new PatternLayout("%-5level %message%newline");
                layout.ActivateOptions();
                console = new ConsoleAppender { Name = "Console", Target = ConsoleAppender.ConsoleError, Layout = layout };
                console.ActivateOptions();
                root.AddAppender(console);
            }
            console.Threshold = level;
            if (root.Level > level)
            {
                root.Level = level;
            }
            Repository.Configured = true;
        }

        public static void Trace(ILog log, string message)
        {
            log.Logger.Log(typeof(DorrevioLog), Level.Trace, message, null);
        }
    }
}
