/*
 * Runs atomhopper as a process, the way a user would, on the sample feeds read from a folder with
 * -F and the shipped config. Each test checks the exit code, stderr messages, the stdout prompt,
 * and whether the store file changed. The tests cover dry runs, forced runs, malformed entries
 * mixed into the feeds, the interactive confirmation, command-line errors and help, a wrong API
 * password, and the refusal of a second instance.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Dorrevio.Service.AtomHopper.Tests
{
    /// <summary>
    /// The jobs of atomhopper on the sample feeds read from a folder (-F), run as a user runs it.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Base arguments shared by most tests; With appends extra options after them.
        /// </summary>
        private static readonly string[] FromSamples = { "-c", AtomHopperProcess.Config, "-F", AtomHopperProcess.Feeds };

        private static string[] With(params string[] args)
        {
            var all = new List<string>(FromSamples);
            all.AddRange(args);
            return all.ToArray();
        }

        [Fact]
        public void DryRunReportsEveryRelevantEventAndLeavesTheStore()
        {
            using (var atomHopper = new AtomHopperProcess())
            {
                var before = File.ReadAllText(atomHopper.Store);
                // The first argument to Run is the standard input text, empty here because
                // --dryrun does not prompt.
                atomHopper.Run("", With("--dryrun", "-v"));

                Assert.Equal(0, atomHopper.ExitCode);
                Assert.Contains("(not) Deactivating user for cloud account 500100 (Alice and Bob Inc). Reason: Closed (dry run)", atomHopper.Errors);
                Assert.Contains("(not) Deactivating user for cloud account 500200", atomHopper.Errors);
                Assert.Contains("(not) Deactivating identity user/cloud account dave", atomHopper.Errors);
                Assert.Contains("(not) Invalidating identity token for DELETE event", atomHopper.Errors);
                // "(3/5)" is the position of the TENANT event among the five identity events, the
                // same order FeedRulesTests asserts.
                Assert.Contains("WARN  (3/5) (not) Unexpected resource for cloud account, resource type: TENANT, skipping (dry run)", atomHopper.Errors);
                Assert.Contains("(not) Migrating server 10002 (legacy-web) for event (MIGRATE) (dry run)", atomHopper.Errors);
                Assert.Contains("(not) Migrating server 10001 (legacy-db) for event (DELETE) (dry run)", atomHopper.Errors);
                Assert.Contains("(not) Deactivating server 3b1f0c2e-7d4a-4e59-9a61-2f8d5c0b7e14 (web-01)", atomHopper.Errors);
                // A dry run must leave the store file byte for byte unchanged.
                Assert.Equal(before, File.ReadAllText(atomHopper.Store));
            }
        }

        [Fact]
        public void ForceAppliesEveryRelevantEventToTheStore()
        {
            using (var atomHopper = new AtomHopperProcess())
            {
                atomHopper.Run("", With("--force"));

                Assert.Equal(0, atomHopper.ExitCode);
                atomHopper.AssertSampleEventsApplied();
            }
        }

        [Fact]
        public void IncompleteEntriesAreReportedAndTheRestApplied()
        {
            using (var atomHopper = new AtomHopperProcess())
            {
                var feeds = Directory.CreateDirectory(Path.Combine(atomHopper.Home, "feeds")).FullName;
                // Extra entries to place before the first entry of each feed: an identity event
                // with no product element, a servers entry with text content, and a slice destroy
                // with an empty nextGenId.
                var entries = new Dictionary<string, string>
                {
                    { "identity", "<entry><id>urn:uuid:no-product</id><content type=\"application/xml\"><event id=\"no-product\" resourceId=\"1\" type=\"DELETE\"/></content></entry>" },
                    { "servers", "<entry><id>urn:uuid:notice</id><content type=\"text\">maintenance notice</content></entry>"
                        + "<entry><id>urn:uuid:no-ip</id><content type=\"application/xml\"><event id=\"no-ip\" resourceId=\"10003\" resourceName=\"legacy-mail\">"
                        + "<product action=\"DESTROY\" resourceType=\"SLICE\" nextGenId=\"\" customerId=\"500300\"/></event></content></entry>" },
                };
                foreach (var feed in entries)
                {
                    var sample = File.ReadAllText(Path.Combine(AtomHopperProcess.Feeds, feed.Key + ".xml"));
                    // Inserts the extra entries just before the first "<entry>" of the sample,
                    // leaving the real entries unchanged after them.
                    File.WriteAllText(Path.Combine(feeds, feed.Key + ".xml"), sample.Insert(sample.IndexOf("<entry>"), feed.Value));
                }
                // Nova and cms are copied unchanged so that the folder holds all four feeds.
                File.Copy(Path.Combine(AtomHopperProcess.Feeds, "nova.xml"), Path.Combine(feeds, "nova.xml"));
                File.Copy(Path.Combine(AtomHopperProcess.Feeds, "cms.xml"), Path.Combine(feeds, "cms.xml"));
                atomHopper.Run("", "-c", AtomHopperProcess.Config, "-F", feeds, "--force");

                Assert.Equal(0, atomHopper.ExitCode);
                // Only the servers entry is checked by message; AssertSampleEventsApplied then
                // shows that the malformed entries did not stop the valid ones.
                Assert.Contains("Servers RCE : An event occurred with no id:product attribute.", atomHopper.Errors);
                atomHopper.AssertSampleEventsApplied();
            }
        }

        [Fact]
        public void InteractiveRunsOnlyWhenTheUserSaysYes()
        {
            using (var atomHopper = new AtomHopperProcess())
            {
                var before = File.ReadAllText(atomHopper.Store);
                // Answering "n" to the prompt aborts the run with exit code 1 before the store is
                // touched.
                atomHopper.Run("n\n", FromSamples);

                Assert.Equal(1, atomHopper.ExitCode);
                Assert.Contains("Continue ?", atomHopper.Output);
                Assert.Contains("User didn't confirm; aborting", atomHopper.Errors);
                Assert.Equal(before, File.ReadAllText(atomHopper.Store));

                // The same arguments with "y" run the full update.
                atomHopper.Run("y\n", FromSamples);

                Assert.Equal(0, atomHopper.ExitCode);
                atomHopper.AssertSampleEventsApplied();
            }
        }

        /// <summary>
        /// Each row gives the expected exit code, text expected on stderr, and the arguments; help
        /// exits 0 and is expected to mention --dryrun.
        /// </summary>
        [Theory]
        [InlineData(1, "Conflicting options", "-n", "-f")]
        [InlineData(1, "Config file not found: missing.yaml", "-c", "missing.yaml")]
        [InlineData(1, "Feeds Directory not found: missing-folder", "-F", "missing-folder")]
        [InlineData(0, "--dryrun", "--help")]
        public void CommandLineErrorsAndHelp(int exitCode, string message, params string[] args)
        {
            using (var atomHopper = new AtomHopperProcess())
            {
                atomHopper.Run("", args);

                Assert.Equal(exitCode, atomHopper.ExitCode);
                Assert.Contains(message, atomHopper.Errors);
            }
        }

        [Fact]
        public void WrongApiPasswordFailsToAuthenticate()
        {
            using (var atomHopper = new AtomHopperProcess())
            {
                var config = Path.Combine(atomHopper.Home, "wrong-password.yaml");
                // Replaces the API_USER_PASS value in a copy of the config with a wrong one.
                File.WriteAllText(config, File.ReadAllText(AtomHopperProcess.Config).Replace("API_USER_PASS: hopper-secret", "API_USER_PASS: wrong"));
                var before = File.ReadAllText(atomHopper.Store);
                atomHopper.Run("", "-c", config, "-F", AtomHopperProcess.Feeds, "--force");

                // Authentication failure ends the run with exit code 1 before any event reaches
                // the store.
                Assert.Equal(1, atomHopper.ExitCode);
                Assert.Contains("Failed to authenticate as user atomhopper", atomHopper.Errors);
                Assert.Equal(before, File.ReadAllText(atomHopper.Store));
            }
        }

        [Fact]
        public void SecondInstanceIsRefusedWhileTheFirstRuns()
        {
            using (var atomHopper = new AtomHopperProcess())
            using (var first = atomHopper.Start(FromSamples))
            {
                var prompt = new char[10];
                // Reading exactly ten characters blocks until the first instance has begun its
                // prompt, so it is known to be running when the second one starts.
                first.StandardOutput.ReadBlock(prompt, 0, prompt.Length);
                Assert.Equal("All feeds ", new string(prompt));

                atomHopper.Run("", With("--force"));

                Assert.Equal(1, atomHopper.ExitCode);
                Assert.Contains("atomhopper is already running", atomHopper.Errors);
                // Closing standard input ends the first instance's wait for an answer; WaitForExit
                // gives it up to 60 seconds to exit.
                first.StandardInput.Close();
                Assert.True(first.WaitForExit(60000));
            }
        }
    }
}
