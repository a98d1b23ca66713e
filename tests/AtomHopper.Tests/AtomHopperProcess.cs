/*
 * Runs the built atomhopper.dll under dotnet as a child process inside a fresh temporary home
 * folder, then inspects the JSON store it leaves behind. The constructor seeds that home with a
 * copy of the sample CBU store, and Start launches the process with HOME and the XDG variables
 * pointing into the home. Run feeds standard input and records the exit code and both outputs, and
 * AssertSampleEventsApplied reads the store back to check every sample record. Dispose deletes the
 * whole home folder, so each instance should be disposed once its checks are done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dorrevio.Service.AtomHopper.Tests
{
    /// <summary>
    /// Runs the built atomhopper as a process in a home folder of its own, holding a copy of the sample CBU store.
    /// </summary>
    public class AtomHopperProcess : IDisposable
    {
        /// <summary>
        /// Static initializers run in textual order, so RepoRoot has to stay above Feeds and
        /// Config, which are built from it.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string Feeds = Path.Combine(RepoRoot, "stubs", "feeds");
        public static readonly string Config = Path.Combine(RepoRoot, "src", "atomhopper.yaml");

        /// <summary>
        /// A new GUID for each instance gives every test its own home, store and data folder.
        /// </summary>
        public string Home { get; } = Path.Combine(Path.GetTempPath(), "atomhopper-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// On Linux, .NET resolves local application data to XDG_DATA_HOME, so with the value Start
        /// sets, this path is the cbu folder that atomhopper itself reads and writes.
        /// </summary>
        public string DataFolder => Path.Combine(Home, ".local", "share", "cbu");
        public string Store => Path.Combine(DataFolder, "cbu-db.json");

        public int ExitCode { get; private set; }
        public string Output { get; private set; }
        public string Errors { get; private set; }

        public AtomHopperProcess()
        {
            // CreateDirectory also creates Home and every folder in between, so the copy that
            // follows has somewhere to land.
            Directory.CreateDirectory(DataFolder);
            File.Copy(Path.Combine(RepoRoot, "stubs", "cbu-db.json"), Store);
        }

        public Process Start(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // The first argument is the application's dll, which is expected in the test's own
            // output folder; the caller's arguments follow it unchanged.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "atomhopper.dll"));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // These variables redirect the child's special folders, so its config and data stay
            // under Home instead of the user's real folders.
            info.Environment["HOME"] = Home;
            info.Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            info.Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
            return Process.Start(info);
        }

        /// <summary>
        /// Runs atomhopper to its end with input on its standard input.
        /// </summary>
        public AtomHopperProcess Run(string input, params string[] args)
        {
            using (var process = Start(args))
            {
                // Both pipes are read asynchronously before any input is written, so a child that
                // fills one pipe's buffer cannot stall while the test writes input or waits for
                // exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(input);
                // Closing standard input gives the child end of input, so a read or prompt there
                // returns instead of waiting.
                process.StandardInput.Close();
                // If the run does not end within 60 seconds, the assertion fails before ExitCode
                // is read, because ExitCode would throw for a process that is still running.
                Assert.True(process.WaitForExit(60000), "atomhopper did not end");
                ExitCode = process.ExitCode;
                // Result blocks until each reader reaches the end of its stream.
                Output = output.Result;
                Errors = errors.Result;
            }
            // Returning this lets a test chain Run straight into its checks.
            return this;
        }

        /// <summary>
        /// Each record of the sample store, and whether it is live after all sample events are applied.
        /// </summary>
        private static readonly Dictionary<string, bool> LiveAfterSamples = new Dictionary<string, bool>
        {
            { "atomhopper", true }, { "alice", false }, { "bob", false }, { "carol", false }, { "dave", false },
            { "erin", false }, { "frank", true }, { "grace", true }, { "heidi", true },
            { "5e0f2a9c41d84b7f", false }, { "9b7c3d1e86a24f05", true },
            { "10001", false }, { "10002", true }, { "10003", true },
            { "3b1f0c2e-7d4a-4e59-9a61-2f8d5c0b7e14", false }, { "8d2e6a41-0c3b-4f7e-b5d9-61a0e4c72f38", true }
        };

        /// <summary>
        /// Passing record.Key as the assertion message names the record whose state is wrong.
        /// </summary>
        public void AssertSampleEventsApplied()
        {
            var store = ReadStore();
            foreach (var record in LiveAfterSamples)
            {
                Assert.True(record.Value == IsLive(store, record.Key), record.Key);
            }
            // The server is picked by position, so this check depends on the order of Servers in
            // the sample store.
            var migrated = store["Servers"][1];
            Assert.Equal("c41e7b52-9f03-4d6a-8e21-5b7a90d3f6c8", (string)migrated["NextGenId"]);
            Assert.Equal("198.51.100.20", (string)migrated["PublicIp"]);
            Assert.Equal("500300", (string)migrated["TenantId"]);
        }

        public JObject ReadStore()
        {
            return JObject.Parse(File.ReadAllText(Store));
        }

        /// <summary>
        /// Whether the user, token or server in the store is active, valid or not deleted.
        /// </summary>
        private static bool IsLive(JObject store, string id)
        {
            // Users are searched before tokens and tokens before servers, so an id found in more
            // than one list is judged by the first. An id found in none throws, which fails the
            // test.
            foreach (var user in store["Users"]) if ((string)user["UserName"] == id) return (bool)user["IsActive"];
            foreach (var token in store["IdentityTokens"]) if ((string)token["TokenId"] == id) return (bool)token["IsValid"];
            foreach (var server in store["Servers"]) if ((string)server["ServerId"] == id) return !(bool)server["IsDeleted"];
            throw new ArgumentException(id);
        }

        public void Dispose()
        {
            // The delete is recursive, so it removes the copied store and everything the run wrote
            // under Home.
            Directory.Delete(Home, true);
        }

        private static string FindRepoRoot()
        {
            var folder = AppContext.BaseDirectory;
            // BaseDirectory ends with a separator, so the first GetDirectoryName only strips it:
            // for example, "/r/bin/" becomes "/r/bin", then "/r". If no folder up the chain holds
            // stubs/feeds, GetDirectoryName gives null at the root and Path.Combine then throws.
            while (!Directory.Exists(Path.Combine(folder, "stubs", "feeds")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }
    }
}
