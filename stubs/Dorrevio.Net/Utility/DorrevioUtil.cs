// Stand-in for the maker's Dorrevio.Net library: the application's folders, prompt, parse errors and single-instance lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CommandLine;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioUtil
    {
        public static volatile bool _mSingletonRelease = false;

        private static string ConfigFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "cbu"); }
        }

        public static string GetAppConfig(string app)
        {
            return Path.Combine(ConfigFolder, app + ".yaml");
        }

        public static string GetLogConfig(string app)
        {
            return Path.Combine(ConfigFolder, app + ".log4net.config");
        }

        public static string GetAppDataFolder()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "cbu");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Asks the question on the console; true only for a yes answer.
        /// </summary>
        public static bool confirm(string question)
        {
            Console.Write(question + " [y/N] ");
            var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            return answer == "y" || answer == "yes";
        }

        /// <summary>
        /// Ends the process after the command line parser's errors: 0 for --help and --version, which it has printed.
        /// </summary>
        public static void ParseError(IEnumerable<Error> errors)
        {
            Environment.Exit(errors.IsHelp() || errors.IsVersion() ? 0 : 1);
        }

        /// <summary>
        /// Takes the application's lock file in the data folder, or ends the process when another instance holds it.
        /// The thread returned holds the lock until _mSingletonRelease is set.
        /// </summary>
        public static Thread ApplicationLock(string app)
        {
            FileStream lockFile = null;
            try
            {
                lockFile = new FileStream(Path.Combine(GetAppDataFolder(), app + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                Console.Error.WriteLine($"{app} is already running");
                Environment.Exit(1);
            }
            return new Thread(() =>
            {
                using (lockFile)
                {
                    while (!_mSingletonRelease)
                    {
                        Thread.Sleep(100);
                    }
                }
            });
        }
    }
}
