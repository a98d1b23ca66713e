/*
 * Command-line options bound by the CommandLine parser; Program.ParseOptions turns them into a run
 * mode and paths, and rejects more than one of dryrun, force and interactive.
 */
using CommandLine;

namespace Dorrevio.Service.AtomHopper
{
    class Options
    {
        [Option('c', "conf", Required = false, HelpText = "Configuration file path (default ~/.config/cbu/atomhopper.yaml).")]
        public string ConfigName { get; set; }

        [Option('i', "interactive", Default = false, Required = false, HelpText = "Prompt before running. This is the default.")]
        public bool Interactive { get; set; }

        [Option('n', "dryrun", Default = false, Required = false, HelpText = "Show the events that would be queued, but do not queue them.")]
        public bool DryRun { get; set; }

        /// <summary>
        /// Maps to RunMode.NOTALLOW, which runs without the confirmation prompt.
        /// </summary>
        [Option('f', "force", Default = false, Required = false, HelpText = "Don't prompt for confirmation")]
        public bool Force { get; set; }

        [Option('v', "verbose", Default = false, Required = false, HelpText = "Verbose output  (print log messages >= INFO to stderr).")]
        public bool Verbose { get; set; }

        [Option('D', "debug", Default = false, Required = false, HelpText = "Debug output (print log messages >= DEBUG to stderr).")]
        public bool Debug { get; set; }
        /// <summary>
        /// A non-empty path, which must exist, switches AtomHopper into test mode, reading one XML
        /// file per feed type from it.
        /// </summary>
        [Option('F', "from-directory", Required = false, HelpText = "Get feeds from local directory instead of querying.")]
        public string DirPathForFeeds { get; set; }


    }
}
