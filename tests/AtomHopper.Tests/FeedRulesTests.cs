/*
 * Parses the sample feeds with ContentNode and checks which events each feed's getter returns, in
 * what order, and which fields it fills in. The identity, servers and nova feeds go through
 * Sample, which gives unprefixed element names plus the Atom namespace. The cms feed is built with
 * prefixed names and no namespace argument. Two tests also check LastMarkerFetched, which must
 * match the marker that PollingTests expects atomhopper to write for that feed.
 */
using System.IO;
using System.Linq;
using Dorrevio.Service.AtomHopper.IdentityXmlDoc;
using Xunit;

namespace Dorrevio.Service.AtomHopper.Tests
{
    /// <summary>
    /// Which events of the sample feeds each feed's parser keeps, and how it reads them.
    /// </summary>
    public class FeedRulesTests
    {
        /// <summary>
        /// Namespace passed as the last ContentNode argument for the three feeds read through
        /// Sample.
        /// </summary>
        private const string Atom = "http://www.w3.org/2005/Atom";

        private static ContentNode Sample(string feed)
        {
            // Reads the whole "<feed>.xml" file from the shared feeds folder, then names the
            // entry, content and id elements to read in the Atom namespace.
            return new ContentNode(File.ReadAllText(Path.Combine(AtomHopperProcess.Feeds, feed + ".xml")), "entry", "content", "id", Atom);
        }

        [Fact]
        public void IdentityKeepsDeleteSuspendAndUnsuspend()
        {
            var events = Sample("identity").GetAllIdentityEvents();

            // These sequences fix both which events are kept and their order, so reordering in the
            // getter breaks all three assertions.
            Assert.Equal(new[] { "UNSUSPEND", "DELETE", "DELETE", "DELETE", "SUSPEND" }, events.Select(e => e.EventType));
            Assert.Equal(new[] { "USER", "TOKEN", "TENANT", "USER", "USER" }, events.Select(e => e.ResourceType));
            // TOKEN and TENANT events are expected to carry a null ResourceName, not an empty
            // string.
            Assert.Equal(new[] { "frank", null, null, "erin", "dave" }, events.Select(e => e.ResourceName));
            // The token delete is the second event; its ResourceId is the same token id that the
            // paging test in PollingTests invalidates.
            Assert.Equal("5e0f2a9c41d84b7f", events[1].ResourceId);
        }

        [Fact]
        public void ServersDestroyOfASliceIsAServerMigrateOrDelete()
        {
            var feed = Sample("servers");
            var events = feed.GetAllServersEvents();

            // Each event here comes from a slice destroy; the first is expected as MIGRATE and
            // carries the next-gen id, public IP and tenant id checked below.
            Assert.Equal(new[] { "MIGRATE", "DELETE" }, events.Select(e => e.EventType));
            Assert.All(events, e => Assert.Equal("SERVER", e.ResourceType));
            Assert.Equal(new[] { "10002", "10001" }, events.Select(e => e.ResourceId));
            Assert.Equal("c41e7b52-9f03-4d6a-8e21-5b7a90d3f6c8", events[0].ResourceNextGenId);
            Assert.Equal("198.51.100.20", events[0].ResourcePublicIp);
            Assert.Equal("500300", events[0].ResourceTenantId);
            // The same value PollingTests expects in the Servers1 marker file after a run.
            Assert.Equal("urn:uuid:5c2b9e70-servers-0003", feed.LastMarkerFetched);
        }

        [Fact]
        public void NovaKeepsOnlyInstanceDeletes()
        {
            var events = Sample("nova").GetAllNovaEvents();

            // Assert.Single fails on zero or several events, so every non-delete nova event in the
            // sample must be dropped.
            var delete = Assert.Single(events);
            Assert.Equal("DELETE", delete.EventType);
            Assert.Equal("SERVER", delete.ResourceType);
            Assert.Equal("3b1f0c2e-7d4a-4e59-9a61-2f8d5c0b7e14", delete.ResourceId);
            Assert.Equal("web-01", delete.ResourceName);
        }

        [Fact]
        public void CmsKeepsClosedAndTerminatedCloudAccountsOnly()
        {
            // The cms sample is read with prefixed element names and without the namespace
            // argument that Sample supplies.
            var feed = new ContentNode(File.ReadAllText(Path.Combine(AtomHopperProcess.Feeds, "cms.xml")), "ns0:entry", "ns0:content", "atom:id");
            var events = feed.GetAllCMSEvents();

            Assert.Equal(new[] { "500200", "500100" }, events.Select(e => e.CloudAccountId));
            Assert.Equal(new[] { "Terminated", "Closed" }, events.Select(e => e.LegacyAccountStatus));
            Assert.Equal("urn:uuid:9d4c8f21-cms-0004", feed.LastMarkerFetched);
        }
    }
}
