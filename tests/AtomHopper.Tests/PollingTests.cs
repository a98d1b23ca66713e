/*
 * Starts FeedServer.dll as a child dotnet process on a free loopback port, then rewrites a copy of
 * the shipped config so its feed URLs point there. Each test then runs atomhopper against that
 * server. Results are judged by the exit code, stderr text, the store file and the per-feed marker
 * files in the data folder. The tests cover repeat runs, a failed store update, saved feed pages,
 * feeds the server lacks, and a feed longer than one page. Each test owns its server and
 * AtomHopperProcess in using blocks, so the child process is killed when the test ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Dorrevio.Service.AtomHopper.Tests
{
    /// <summary>
    /// atomhopper polling the feeds over HTTP from the stand-in feed server, run on a free loopback port.
    /// </summary>
    public class PollingTests
    {
        /// <summary>
        /// Owns the feed server child process; the constructor returns only after the server has
        /// printed its first line.
        /// </summary>
        private sealed class FeedServer : IDisposable
        {
            private readonly Process _process;
            public int Port { get; }

            public FeedServer(string feeds)
            {
                // Binding port 0 makes the OS pick a free port; the listener is stopped at once so
                // the child can bind that same port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                // Standard output must be redirected to read the readiness line, and redirection
                // requires UseShellExecute to be false.
                var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
                // Arguments are the server assembly beside the test binaries, the port, and the
                // folder whose feeds it serves.
                info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FeedServer.dll"));
                info.ArgumentList.Add(Port.ToString());
                info.ArgumentList.Add(feeds);
                _process = Process.Start(info);
                // Blocks until the server writes its first line, so atomhopper never starts before
                // the server listens; if the child exits first, ReadLine yields null and the
                // assertion fails.
                Assert.StartsWith("Serving", _process.StandardOutput.ReadLine());
            }

            /// <summary>
            /// The shipped settings, their feeds' URLs pointed at this server.
            /// </summary>
            public string Config(AtomHopperProcess atomHopper)
            {
                var config = Path.Combine(atomHopper.Home, "atomhopper.yaml");
                // string.Replace changes every occurrence of the default loopback host and port
                // 8080, so all feed URLs in the copy point at this server.
                File.WriteAllText(config, File.ReadAllText(AtomHopperProcess.Config).Replace("127.0.0.1:8080", "127.0.0.1:" + Port));
                return config;
            }

            public void Dispose()
            {
                // Waiting after Kill ensures the process has ended before its handle is released.
                _process.Kill();
                _process.WaitForExit();
                _process.Dispose();
            }
        }

        private static string Marker(AtomHopperProcess atomHopper, string file)
        {
            // Compared whole by the tests, so a marker file must hold only the entry id, with no
            // trailing newline.
            return File.ReadAllText(Path.Combine(atomHopper.DataFolder, file));
        }

        [Fact]
        public void EventsAreActedOnOnceAndMarkersAreHonoured()
        {
            using (var server = new FeedServer(AtomHopperProcess.Feeds))
            using (var atomHopper = new AtomHopperProcess())
            {
                var config = server.Config(atomHopper);
                // The empty first argument is the text fed to atomhopper's standard input; no
                // prompt is expected with --force.
                atomHopper.Run("", "-c", config, "--force", "-v");

                Assert.Equal(0, atomHopper.ExitCode);
                atomHopper.AssertSampleEventsApplied();
                // Each marker is the id of the last entry of that feed that the parser reports as
                // fetched.
                Assert.Equal("urn:uuid:0a6f1d3e-identity-0006", Marker(atomHopper, "Identity1-Marker.txt"));
                Assert.Equal("urn:uuid:5c2b9e70-servers-0003", Marker(atomHopper, "Servers1-Marker.txt"));
                Assert.Equal("urn:uuid:7e3a5d12-nova-0002", Marker(atomHopper, "Nova1-Marker.txt"));
                Assert.Equal("urn:uuid:9d4c8f21-cms-0004", Marker(atomHopper, "Cms1-Marker.txt"));

                // Snapshot of the store after the first run, used to prove that later runs change
                // nothing.
                var after = File.ReadAllText(atomHopper.Store);
                atomHopper.Run("", "-c", config, "--force", "-v");

                Assert.Equal(0, atomHopper.ExitCode);
                // Splitting on the message and subtracting one counts its occurrences: one per
                // feed for identity, servers, nova and cms, because each marker already points
                // past every event.
                Assert.Equal(4, atomHopper.Errors.Split("Received 0 relevant events").Length - 1);
                Assert.Equal(after, File.ReadAllText(atomHopper.Store));
                Assert.Equal("urn:uuid:0a6f1d3e-identity-0006", Marker(atomHopper, "Identity1-Marker.txt"));

                // The dry run still sees all five identity events, because it uses its own
                // Identitydry1 marker file and ignores the real one; the store stays unchanged.
                atomHopper.Run("", "-c", config, "--dryrun", "-v");

                Assert.Contains("Received 5 relevant events from Identity", atomHopper.Errors);
                Assert.Equal("urn:uuid:0a6f1d3e-identity-0006", Marker(atomHopper, "Identitydry1-Marker.txt"));
                Assert.Equal(after, File.ReadAllText(atomHopper.Store));
            }
        }

        [Fact]
        public void AFailedUpdateKeepsTheMarkerSoTheEventsComeAgain()
        {
            using (var server = new FeedServer(AtomHopperProcess.Feeds))
            using (var atomHopper = new AtomHopperProcess())
            {
                var config = server.Config(atomHopper);
                // Both sections are saved and then nulled in the store file so that applying
                // identity and server events fails in this run.
                var store = atomHopper.ReadStore();
                var tokens = store["IdentityTokens"];
                var servers = store["Servers"];
                store["IdentityTokens"] = null;
                store["Servers"] = null;
                File.WriteAllText(atomHopper.Store, store.ToString());
                atomHopper.Run("", "-c", config, "--force");

                Assert.Contains("Error processing Identity events", atomHopper.Errors);
                Assert.Contains("Error processing Server event", atomHopper.Errors);
                // The cms feed still succeeds and writes its marker, while the failing feeds get
                // no marker file, so their next run fetches the same events again.
                Assert.Equal("urn:uuid:9d4c8f21-cms-0004", Marker(atomHopper, "Cms1-Marker.txt"));
                Assert.False(File.Exists(Path.Combine(atomHopper.DataFolder, "Identity1-Marker.txt")));
                Assert.False(File.Exists(Path.Combine(atomHopper.DataFolder, "Servers1-Marker.txt")));

                store = atomHopper.ReadStore();
                // Restoring the saved sections lets the second run apply the refetched events just
                // as an untroubled run would.
                store["IdentityTokens"] = tokens;
                store["Servers"] = servers;
                File.WriteAllText(atomHopper.Store, store.ToString());
                atomHopper.Run("", "-c", config, "--force");

                Assert.Equal(0, atomHopper.ExitCode);
                atomHopper.AssertSampleEventsApplied();
                Assert.Equal("urn:uuid:5c2b9e70-servers-0003", Marker(atomHopper, "Servers1-Marker.txt"));
            }
        }

        [Fact]
        public void SavedFeedPagesHaveEveryResourceIdRedacted()
        {
            using (var server = new FeedServer(AtomHopperProcess.Feeds))
            using (var atomHopper = new AtomHopperProcess())
            {
                // The log4net config is copied into the home's .config/cbu folder, where the test
                // expects it to produce the atomhopper-feeds.log read below.
                var configFolder = Directory.CreateDirectory(Path.Combine(atomHopper.Home, ".config", "cbu")).FullName;
                File.Copy(Path.Combine(AtomHopperProcess.RepoRoot, "src", "atomhopper.log4net.config"), Path.Combine(configFolder, "atomhopper.log4net.config"));
                var config = server.Config(atomHopper);
                // Turning SaveFeeds on is what makes the fetched pages appear in the feed log.
                File.WriteAllText(config, File.ReadAllText(config).Replace("SaveFeeds: false", "SaveFeeds: true"));
                atomHopper.Run("", "-c", config, "--dryrun");

                var feedLog = File.ReadAllText(Path.Combine(atomHopper.DataFolder, "atomhopper-feeds.log"));
                Assert.Contains("urn:uuid:0a6f1d3e-identity-0006", feedLog);
                Assert.Contains("compute.instance.delete.start", feedLog);
                // Every resourceId in the saved pages must appear as REDACTED, 13 in all, and no
                // quoted resourceId attribute may remain.
                Assert.Equal(13, feedLog.Split("resourceId=REDACTED").Length - 1);
                Assert.DoesNotContain("resourceId=\"", feedLog);
            }
        }

        [Fact]
        public void FeedErrorsAreReportedAndTheRunGoesOn()
        {
            using (var atomHopper = new AtomHopperProcess())
            {
                // Only nova.xml is served, so the other three feeds are missing from this server.
                var feeds = Directory.CreateDirectory(Path.Combine(atomHopper.Home, "feeds")).FullName;
                File.Copy(Path.Combine(AtomHopperProcess.Feeds, "nova.xml"), Path.Combine(feeds, "nova.xml"));
                using (var server = new FeedServer(feeds))
                {
                    atomHopper.Run("", "-c", server.Config(atomHopper), "--force");
                }

                Assert.Equal(0, atomHopper.ExitCode);
                // Three missing feeds fail with a 404 message and cms reports "No feed at"
                // instead, yet the run exits 0 and still applies the nova delete, which marks the
                // fourth server as deleted.
                Assert.Equal(3, atomHopper.Errors.Split("Feed processing error: The remote server returned an error: (404) Not Found.").Length - 1);
                Assert.Contains("No feed at /cms/events", atomHopper.Errors);
                Assert.True((bool)atomHopper.ReadStore()["Servers"][3]["IsDeleted"]);
            }
        }

        [Fact]
        public void AFullPageFollowsThePreviousLink()
        {
            using (var atomHopper = new AtomHopperProcess())
            {
                var feeds = Directory.CreateDirectory(Path.Combine(atomHopper.Home, "feeds")).FullName;
                // Builds one feed of 1001 entries with ids counting down from 1001 to 1; only the
                // first entry (a token delete) and the last (a user suspend) are relevant, and the
                // 999 between are UPDATE events.
                var feed = new StringBuilder("<feed xmlns=\"http://www.w3.org/2005/Atom\">");
                for (var i = 1001; i >= 1; i--)
                {
                    var evt = i == 1001 ? "resourceId=\"5e0f2a9c41d84b7f\" type=\"DELETE\"><product resourceType=\"TOKEN\"/>"
                        : i == 1 ? "resourceId=\"20004\" resourceName=\"dave\" type=\"SUSPEND\"><product resourceType=\"USER\"/>"
                        : "resourceId=\"20007\" resourceName=\"grace\" type=\"UPDATE\"><product resourceType=\"USER\"/>";
                    feed.Append($"<entry><id>urn:uuid:entry-{i}</id><content type=\"application/xml\"><event id=\"{i}\" {evt}</event></content></entry>");
                }
                File.WriteAllText(Path.Combine(feeds, "identity.xml"), feed.Append("</feed>").ToString());
                using (var server = new FeedServer(feeds))
                {
                    atomHopper.Run("", "-c", server.Config(atomHopper), "--force", "-v");
                }

                // Finding both relevant events means the reader went past the first full page to
                // reach the last entry.
                Assert.Contains("Received 2 relevant events from Identity", atomHopper.Errors);
                var store = atomHopper.ReadStore();
                Assert.False((bool)store["Users"].Single(u => (string)u["UserName"] == "dave")["IsActive"]);
                Assert.False((bool)store["IdentityTokens"][0]["IsValid"]);
                // The marker is the id of the first entry in the document, not of the last one
                // read.
                Assert.Equal("urn:uuid:entry-1001", Marker(atomHopper, "Identity1-Marker.txt"));
            }
        }
    }
}
