/*
 * Runs one pass over four Atom feeds (CMS, Identity, cloud servers and Nova) and applies each
 * relevant event through the user and agent managers. RunService first authenticates the API user
 * and fetches an admin token, because RequestFeed sends that token with every request. It then
 * asks for confirmation when interactive and processes the feeds in a fixed order. Each Process
 * method pages through its endpoints with PollFeeds, which resumes from a marker saved in a
 * per-feed file; it then acts on or logs each event, and only after that writes the new markers.
 * In dry-run mode events are only logged, and markers go to separate files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using log4net;
using Dorrevio.Net.ExternalAPIs;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.Managers.Users;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using Dorrevio.Service.AtomHopper.Configuration;
using Dorrevio.Service.AtomHopper.IdentityXmlDoc;

using WEBSITE_SETTING = Dorrevio.Net.Settings.WEBSITE_SETTING;

namespace Dorrevio.Service.AtomHopper
{
    public class AtomHopper
    {
        /// <summary>
        /// Feed documents are written to a separate logger, named with a .Feedlog suffix, so they
        /// can be routed apart from the service's own log.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(AtomHopper));
        private static readonly ILog feedlog = LogManager.GetLogger($"{typeof(AtomHopper)}.Feedlog");

        private IAgentManager _agentManager;
        private IAuthenticationManager _authenticationManager;
        private IUserManager _userManager;
        private readonly ConfigurationManager _config = new ConfigurationManager();
        /// <summary>
        /// Per-feed maps from a configured endpoint to the URL to request next. Each is built on
        /// its first Process call with every endpoint mapped to itself, and PollFeeds moves the
        /// value to the 'previous' link as it pages. Dictionary.Add throws if the configuration
        /// lists an endpoint twice.
        /// </summary>
        private Dictionary<string, string> identityFeedMarkers;
        private Dictionary<string, string> serverFeedMarkers;
        private Dictionary<string, string> novaFeedMarkers;
        private Dictionary<string, string> cmsFeedMarkers;
        // markers of the pages polled last, saved only once their events are applied
        private readonly List<Tuple<string, string, int>> _fetchedMarkers = new List<Tuple<string, string, int>>();
        /// <summary>
        /// Admin token set by Authenticate; it is sent as X-Auth-Token on every feed request and
        /// passed to UpdateUser for Identity user events.
        /// </summary>
        private string _feederAuthToken = "";
        /// <summary>
        /// These three are static, so every instance shares them and the most recent constructor
        /// call decides their values.
        /// </summary>
        private static string _mDirPathForFeeds;
        private static string _mAppDataPath;
        private static RunMode _mMode = RunMode.INTERACTIVE;
        /// <summary>
        /// True when a feed directory was given; PollFeeds then reads one local file per feed type
        /// instead of calling the endpoints.
        /// </summary>
        private bool _mIsTestMode;
        /// <summary>
        /// Atom namespace URI, used to parse the non-CMS feeds and to find the paging link in
        /// GetNextPage.
        /// </summary>
        private string _ns = "http://www.w3.org/2005/Atom";

        /// <summary>
        /// Only stores dependencies and options; nothing is contacted until RunService.
        /// </summary>
        public AtomHopper(IAgentManager agentManager, IAuthenticationManager authenticationManager,
            IUserManager userManager, string dirPathForFeeds = "", string appDataPath = "", RunMode mode = RunMode.INTERACTIVE)
        {
            _agentManager = agentManager;
            _authenticationManager = authenticationManager;
            _userManager = userManager;
            _mMode = mode;
            _mDirPathForFeeds = dirPathForFeeds;
            // A non-empty directory path is the only way into test mode.
            if (!string.IsNullOrEmpty(_mDirPathForFeeds))
            {
                _mIsTestMode = true;
            }

            _mAppDataPath = appDataPath;
        }


        public void RunService()
        {
            // Authentication comes before the prompt and before any polling: RequestFeed needs
            // _feederAuthToken, and a failed login exits the process before anything is asked or
            // changed.
            Authenticate();
            CheckPrompt();
            if (_mIsTestMode)
            {
                log.Info("Running in Test Mode, feeds will be fetched from local directory !!");
            }

            // ProcessCmsFeeds rethrows its errors, so a CMS failure stops the run before the other
            // feeds; the other three log their errors and let the next feed proceed.
            ProcessCmsFeeds();
            ProcessFeedsIdentity();
            ProcessFeedsServers();
            ProcessFeedsNova();
            log.Info("Feed processing finished");
        }

        private void CheckPrompt()
        {
            // Only INTERACTIVE mode prompts; DRYRUN and NOTALLOW (the --force mode) run straight
            // on. Declining exits with code 1 before any feed is fetched.
            if (_mMode == RunMode.INTERACTIVE)
            {
                if (DorrevioUtil.confirm("All feeds will be fetched to update CBU DB. Continue ?"))
                {
                    log.Debug("Continuing per user confirmation");
                }
                else
                {
                    var error = "User didn't confirm; aborting";
                    log.Info(error);
                    Console.Error.WriteLine(error);
                    Environment.Exit(1);
                }
            }
        }

        /**
         * Authenticate and request admin auth token.
         */
        private void Authenticate()
        {
            log.Debug("Authenticating Atom Hopper user...");
            using (new ScopeLog())
            {
                //authenticating the user calling resource api

                try
                {
                    var cred = new AppUserCredentials
                    {
                        Username = AppSetting.Settings[WEBSITE_SETTING.API_USER_NAME.ToString()],
                        Password = AppSetting.Settings[WEBSITE_SETTING.API_USER_PASS.ToString()]
                    };
                    // A null ticket, or one that is not authenticated, ends the process with exit
                    // code 1; exceptions are logged and rethrown to the caller.
                    var loginticket = _authenticationManager.Authenticate(cred);

                    if (loginticket != null && loginticket.IsAuthenticated)
                    {
                        log.Debug($"Successfully authenticated as user {cred.Username}");
                    }
                    else
                    {
                        log.Error($"Failed to authenticate as user {cred.Username}");
                        Environment.Exit(1);
                    }
                }
                catch (Exception e)
                {
                    DorrevioException.LogException("AtomHopperNSA | Authentication Error",
                        ERROR_CODE.ERROR_INTERNAL_SERVER_CONTCT_DORREVIO_SUPPORT, ERROR_SEVERITY.High, e);
                    throw;
                }

                //Request admin auth token
                try
                {
                    // Any failure here is also logged and rethrown, so RunService stops before
                    // polling without a token.
                    _feederAuthToken = PrivateCloudAuth_v2_0.GetAdminAuthToken(false);
                    log.Debug("Admin auth token received");
                }
                catch (Exception e)
                {
                    DorrevioException.LogException("AtomHopperNSA Service | Admin Authentication Error",
                        ERROR_CODE.ERROR_INTERNAL_SERVER_CONTCT_DORREVIO_SUPPORT, ERROR_SEVERITY.High, e);
                    throw;
                }
            }
        }

        private void ProcessCmsFeeds()
        {   
            using (new ScopeLog())
            {
                try
                {
                    var feedEndpoints = _config.AtomHopperFeedsCMS;
                    if (cmsFeedMarkers == null)
                    {
                        cmsFeedMarkers = new Dictionary<string, string>();
                        foreach (var feed in feedEndpoints)
                            cmsFeedMarkers.Add(feed, feed);
                    }

                    log.Info("Checking CMS feeds");
                    // PollFeeds fills _fetchedMarkers with one entry per page read; those entries
                    // are written only by SaveFetchedMarkers after the loop below.
                    var cmsEvents = PollFeeds(AtomHopperFeedType.Cms, feedEndpoints, cmsFeedMarkers);

                    log.Info($"Received {cmsEvents.Count} relevant events from CMS");

                    var i = 0;
                    foreach (var evt in cmsEvents)
                    {
                        try
                        {
                            i++;
                            var counter = $"({i}/{cmsEvents.Count})";
                            var accountId = evt.CloudAccountId;
                            var accountName = evt.AccountName;
                            var accountStatus = evt.LegacyAccountStatus;
                            var isUnexpectedResourceType = true;
                            string message;
                            // ResourceType is matched case-insensitively, but the status strings
                            // must match exactly; every other account or resource falls through to
                            // the warning below. A null ResourceType throws here and is caught per
                            // event.
                            if (evt.ResourceType.ToUpperInvariant() == "ACCOUNT" &&
                                ("Closed" == evt.LegacyAccountStatus ||
                                 "Terminated" == evt.LegacyAccountStatus ||
                                 "Approval Denied" == evt.LegacyAccountStatus))
                            {
                                
                                // CloudAccountId must parse as an int; a FormatException lands in
                                // the per-event catch.
                                var cloudAcctId = int.Parse(evt.CloudAccountId);
                                message =
                                    $"Deactivating user for cloud account {cloudAcctId} ({accountName}). Reason: {accountStatus}";
                                if (_mMode == RunMode.DRYRUN)
                                {
                                    log.Info($"{counter} (not) {message} (dry run)");
                                }
                                else
                                {
                                    log.Info($"{counter} {message}");
                                    _userManager.UpdateCloudAccountStatus(cloudAcctId, false);
                                }

                                isUnexpectedResourceType = false;
                            }

                            // The message is built for every event but logged only when no branch
                            // handled it.
                            message = $"Unexpected status for account {accountId} ({accountStatus}), skipping";
                            if (_mMode == RunMode.DRYRUN && isUnexpectedResourceType)
                            {
                                log.Warn($"{counter} (not) {message} (dry run)");
                            }
                            else if (isUnexpectedResourceType)
                            {
                                log.Warn($"{counter} {message}");
                            }
                        }
                        catch (Exception e)
                        {
                            DorrevioException.LogException("Process CMS Event error ",
                                $"CMS Event CloudAccountId: {evt.CloudAccountId}",
                                ERROR_CODE.ERROR_INTERNAL_SERVER_CONTCT_DORREVIO_SUPPORT, ERROR_SEVERITY.High, e);
                            // Clearing the recorded markers means SaveFetchedMarkers writes
                            // nothing for this feed. The next run therefore starts again from the
                            // old marker and re-reads the same pages, including events already
                            // applied. The remaining events are still processed.
                            _fetchedMarkers.Clear();
                        }
                    }
                    // Markers are saved only after every event has been tried, so a crash midway
                    // leaves the old marker in place.
                    SaveFetchedMarkers();
                }
                catch (Exception e)
                {
                    DorrevioException.LogException("Process CMS feed error ",
                        ERROR_CODE.ERROR_INTERNAL_SERVER_CONTCT_DORREVIO_SUPPORT, ERROR_SEVERITY.High, e);
                    // Rethrowing ends RunService, so Identity, Servers and Nova are not processed
                    // in this run.
                    throw;
                }
            }
        }

        public void ProcessFeedsIdentity()
        {
            using (new ScopeLog())
            {
                try
                {
                    var feedEndpoints = _config.AtomHopperFeedsIdentity;
                    if (identityFeedMarkers == null)
                    {
                        identityFeedMarkers = new Dictionary<string, string>();
                        foreach (var feed in feedEndpoints)
                            identityFeedMarkers.Add(feed, feed);
                    }

                    log.Info("Checking Identity feeds");
                    // IdentityFeedQueryParam is appended directly after the limit or marker
                    // parameter, so a non-empty value needs its own leading '&'.
                    var identityEvents = PollFeeds(AtomHopperFeedType.Identity, feedEndpoints, identityFeedMarkers,
                        _config.IdentityFeedQueryParam);

                    log.Info($"Received {identityEvents.Count} relevant events from Identity");

                    var i = 0;
                    // Unlike CMS and Servers, there is no per-event try here. One failing event
                    // jumps to the outer catch, which skips the remaining events and
                    // SaveFetchedMarkers, so the whole batch is fetched again next run.
                    foreach (var evt in identityEvents)
                    {
                        i++;
                        var counter = $"({i}/{identityEvents.Count})";
                        var message = "";

                        var eventId = evt.EventId;
                        var domainName = evt.ResourceName;
                        var resourceId = evt.ResourceId;
                        var eventTypeName = evt.EventType;
                        var isUnexpectedResourceType = true;

                        // The null-conditional sends a null ResourceType to the skip warning
                        // instead of throwing; TOKEN and USER are the only handled types.
                        switch (evt.ResourceType?.ToUpperInvariant())
                        {
                            case "TOKEN":
                                message = $"Invalidating identity token for {eventTypeName} event {eventId}";
                                if (_mMode == RunMode.DRYRUN)
                                {
                                    log.Info($"{counter} (not) {message} (dry run)");
                                }
                                else
                                {
                                    log.Info($"{counter} {message}");
                                    // The token case passes ResourceId; the user case below passes
                                    // ResourceName plus the admin token.
                                    _userManager.UpdateToken(resourceId, eventTypeName);
                                }

                                isUnexpectedResourceType = false;
                                break;
                            case "USER":
                                message = $"Deactivating identity user/cloud account {domainName}, resource id: {resourceId}";
                                if (_mMode == RunMode.DRYRUN)
                                {
                                    log.Info($"{counter} (not) {message} (dry run)");
                                }
                                else
                                {
                                    log.Info($"{counter} {message}");
                                    
                                    _userManager.UpdateUser(domainName, eventTypeName, _feederAuthToken);
                                }

                                isUnexpectedResourceType = false;
                                break;
                        }

                        message = $"Unexpected resource for cloud account, resource type: {evt.ResourceType}, skipping";
                        if (_mMode == RunMode.DRYRUN && isUnexpectedResourceType)
                        {
                            log.Warn($"{counter} (not) {message} (dry run)");
                        }
                        else if (isUnexpectedResourceType)
                        {
                            log.Warn($"{counter} {message}");
                        }
                    }
                    SaveFetchedMarkers();
                }
                catch (Exception e)
                {
                    // The error is logged but not rethrown, so RunService goes on to the Servers
                    // feed.
                    DorrevioException.LogException("AtomHopperNSA | Error processing Identity events",
                        ERROR_CODE.ERROR_SQL, ERROR_SEVERITY.High, e);
                }
            }
        }

        public void ProcessFeedsServers()
        {
            using (new ScopeLog())
            {
                try
                {
                    var feedEndpoints = _config.AtomHopperFeedsServers;


                    if (serverFeedMarkers == null)
                    {
                        serverFeedMarkers = new Dictionary<string, string>();
                        foreach (var feed in _config.AtomHopperFeedsServers)
                            serverFeedMarkers.Add(feed, feed);
                    }

                    log.Info("Checking Servers feeds");
                    var serverEvents = PollFeeds(AtomHopperFeedType.Servers, feedEndpoints, serverFeedMarkers);

                    log.Info($"Received {serverEvents.Count} relevant events from Cloud Servers");

                    var i = 0;
                    foreach (var evt in serverEvents)
                    {
                        i++;
                        var counter = $"({i}/{serverEvents.Count})";
                        string message;
                        var displayName = evt.ResourceName;
                        var resourceId = evt.ResourceId;
                        var eventName = evt.EventType;
                        var isUnexpectedResourceType = true;

                        // Only SERVER events are handled. The per-event try covers just this
                        // branch, so a null ResourceType throws outside it and reaches the outer
                        // catch, which skips the rest of the events and the marker save.
                        if (evt.ResourceType.ToUpperInvariant() == "SERVER")
                        {
                            try
                            {
                                message = $"Migrating server {resourceId} ({displayName}) for event ({eventName})";
                                if (_mMode == RunMode.DRYRUN)
                                {
                                    log.Info($"{counter} (not) {message} (dry run)");
                                }
                                else
                                {
                                    log.Info($"{counter} {message}");
                                    // Servers events carry the next-gen id, public IP and tenant
                                    // id, which UpdateServer receives alongside the resource id
                                    // and event type.
                                    _agentManager.UpdateServer(
                                        evt.ResourceId,
                                        evt.EventType,
                                        evt.ResourceNextGenId,
                                        evt.ResourcePublicIp,
                                        evt.ResourceTenantId);
                                }

                                isUnexpectedResourceType = false;
                            }
                            catch(Exception e)
                            {                              
                                DorrevioException.LogException(
                                    $"AtomHopperNSA | Error processing Server event: { evt.EventId}",
                                    ERROR_CODE.ERROR_SQL, ERROR_SEVERITY.High,e);
                                // As in the CMS loop, clearing the markers makes the next run
                                // re-read these pages.
                                _fetchedMarkers.Clear();
                            }
                            
                        }

                        message = $"Unexpected resource {evt.ResourceType} for cloud account, skipping";
                        if (_mMode == RunMode.DRYRUN && isUnexpectedResourceType)
                        {
                            log.Warn($"{counter} (not) {message} (dry run)");
                        }
                        else if (isUnexpectedResourceType)
                        {
                            log.Warn($"{counter} {message}");
                        }
                    }
                    SaveFetchedMarkers();
                }
                catch (Exception e)
                {
                    DorrevioException.LogException("AtomHopperNSA | Error processing Servers events",
                        ERROR_CODE.ERROR_SQL, ERROR_SEVERITY.High, e);
                }
            }
        }

        public void ProcessFeedsNova()
        {
            using (new ScopeLog())
            {
                try
                {
                    var feedEndpoints = _config.AtomHopperFeedsNova;

                    if (novaFeedMarkers == null)
                    {
                        novaFeedMarkers = new Dictionary<string, string>();
                        foreach (var feed in feedEndpoints)
                            novaFeedMarkers.Add(feed, feed);
                    }

                    log.Info("Checking Nova feeds");
                    var novaEvents = PollFeeds(AtomHopperFeedType.Nova, feedEndpoints, novaFeedMarkers);

                    log.Info($"Received {novaEvents.Count} relevant events from Nova");

                    var i = 0;
                    // There is no per-event try: the first failure skips the remaining events and
                    // the marker save via the outer catch.
                    foreach (var evt in novaEvents)
                    {
                        i++;
                        var counter = $"({i}/{novaEvents.Count})";
                        var displayName = evt.ResourceName;
                        var resourceId = evt.ResourceId;
                        var eventName = evt.EventType;
                        // Nova events that are not SERVER are dropped without a warning.
                        if (evt.ResourceType.ToUpperInvariant() == "SERVER")
                        {
                            var message = $"Deactivating server {resourceId} ({displayName}) for event ({eventName})";
                            if (_mMode == RunMode.DRYRUN)
                            {
                                log.Info($"{counter} (not) {message} (dry run)");
                            }
                            else
                            {
                                log.Info($"{counter} {message}");
                                // Nova events supply no next-gen id, IP or tenant, so empty
                                // strings are passed for those three.
                                _agentManager.UpdateServer(resourceId, eventName, "", "", "");
                            }
                        }
                    }
                    SaveFetchedMarkers();
                }
                catch (Exception e)
                {
                    DorrevioException.LogException("AtomHopperNSA | Error processing Nova events",
                        ERROR_CODE.ERROR_SQL, ERROR_SEVERITY.High, e);
                }
            }
        }

        /// <summary>
        /// Reads every page of each endpoint for one feed type and returns the parsed events in
        /// fetch order. It also records, per page, the marker to resume from; the caller saves
        /// these after applying the events.
        /// </summary>
        private List<ResourceChangeEvent> PollFeeds(AtomHopperFeedType feedType, List<string> feedEndpoints,
            Dictionary<string, string> markers, string searchQueryParam = null)
        {
            using (new ScopeLog())
            {
                // Starting from an empty list keeps markers from a previous feed type out of this
                // caller's SaveFetchedMarkers.
                _fetchedMarkers.Clear();
                var events = new List<ResourceChangeEvent>();

                if (_mIsTestMode)
                {
                    // Test mode reads one file per feed type, so a single endpoint is enough.
                    feedEndpoints = feedEndpoints.Take(1).ToList();
                }

                var feedPointCounter = 0;
                foreach (var feedEndpoint in feedEndpoints)
                {
                    // The 1-based feedPointCounter names the marker file. Reordering endpoints in
                    // the configuration therefore makes each one resume from another endpoint's
                    // marker.
                    var feedEndpointUri = markers[feedEndpoint];
                    feedPointCounter++;
                    var limit = 1000;
                    var queryParams = $"?direction=forward&limit={limit}";
                    // ReadLastAtomEntrySaved returns null when no file exists, and then no marker
                    // parameter is sent. The file text is appended without escaping.
                    var lastMarker = ReadLastAtomEntrySaved(feedType.ToString(), feedPointCounter);
                    if (!string.IsNullOrEmpty(lastMarker))
                        queryParams += "&marker=" + lastMarker;
                    // A null searchQueryParam appends nothing, since C# string concatenation
                    // treats null as empty.
                    queryParams += searchQueryParam;
                    feedEndpointUri += queryParams;
                    long totalTraversedEntries = 0;
                    while (true)
                    {
                        try
                        {
                            var responseBody = string.Empty;
                            if (_mIsTestMode)
                            {
                                var fileName = Path.Combine(_mDirPathForFeeds, feedType.ToString().ToLower() + ".xml");
                                if (File.Exists(fileName))
                                {
                                    log.Debug($"Polling {feedType} feed from file {fileName}");
                                    responseBody = File.ReadAllText(fileName);
                                }
                                else
                                {
                                    log.Info($"{feedType} feed file not found: {fileName}");
                                    // A missing file ends the whole poll and returns what was
                                    // gathered; in test mode there is only one endpoint anyway.
                                    return events;
                                }
                            }
                            else
                            {
                                log.Debug($"Polling {feedType} feed from URL {feedPointCounter} : {feedEndpointUri}");
                                responseBody = RequestFeed(feedEndpointUri);
                            }

                            DorrevioLog.Trace(log, $"Response from feed: {responseBody}");

                            ContentNode feedContentNode;
                            if (feedType == AtomHopperFeedType.Cms)
                            {
                                // CMS documents are parsed with prefixed element names and no
                                // namespace URI; the other feeds use unprefixed names in the Atom
                                // namespace.
                                feedContentNode = new ContentNode(responseBody, "ns0:entry", "ns0:content", "atom:id", "");
                            }
                            else
                            {
                                feedContentNode = new ContentNode(responseBody, "entry", "content", "id", _ns);
                            }
                           

                            switch (feedType)
                            {
                                case AtomHopperFeedType.Identity:
                                    events.AddRange(feedContentNode.GetAllIdentityEvents());
                                    break;
                                case AtomHopperFeedType.Servers:
                                    events.AddRange(feedContentNode.GetAllServersEvents());
                                    break;
                                case AtomHopperFeedType.Nova:
                                    events.AddRange(feedContentNode.GetAllNovaEvents());
                                    break;
                                case AtomHopperFeedType.Cms:
                                    events.AddRange(feedContentNode.GetAllCMSEvents());
                                    break;
                            }

                            //For testing just parse one content and return
                            if (_mIsTestMode)
                            {
                                // Test mode stops after one document and records no marker, so
                                // local runs never write marker files.
                                break;
                            }

                            // One tuple is recorded per page. SaveFetchedMarkers writes them in
                            // order and each write replaces the file, so the last non-empty marker
                            // of each endpoint is what persists.
                            _fetchedMarkers.Add(Tuple.Create(feedContentNode.LastMarkerFetched, feedType.ToString(),
                                feedPointCounter));
                            LogFeed(feedContentNode, feedType);
                            totalTraversedEntries += feedContentNode.TotalEntriesTraversed;
                            log.Debug(
                                $"Traversed {feedContentNode.TotalEntriesTraversed} feeds totaling {totalTraversedEntries} atom entries for {feedType} feeds");

                            var previousPageUri = GetNextPage(feedContentNode.XmlDocText);
                            // Stop on a short page (fewer than 1000 entries), once more than 10000
                            // entries have been traversed, or when there is no previous link. With
                            // full pages of 1000, the total is 10000 after ten pages, which is not
                            // over the cap; an eleventh page is read and the loop ends at 11000.
                            if (feedContentNode.TotalEntriesTraversed < limit || totalTraversedEntries > 10000 ||
                                string.IsNullOrEmpty(previousPageUri))
                            {
                                break;
                            }

                            // Storing the link keeps the instance's map pointing at the last page
                            // reached.
                            markers[feedEndpoint] = previousPageUri;
                            feedEndpointUri = previousPageUri;
                        }
                        catch (Exception e) when (e.Unwrapped() is WebException we)
                        {
                            var responseText = we.Summary();

                            log.Error($"Feed processing error: {e.Message} ({responseText})");

                            break;
                        }
                        catch (Exception e)
                        {
                            log.Debug(e.Message, e);
                            log.Error($"Exception during feed processing: {e.Message}");
                            break;
                        }
                    }

                    log.Debug($"Fetched {events.Count} events out of {totalTraversedEntries} traversed entries for feed type : {feedType}, feed point {feedEndpoint}");
                }

                return events;
            }
        }

        private string RequestFeed(string feedEndpoint)
        {
            using (new ScopeLog())
            {
                // A malformed URL throws here, and PollFeeds' general catch then ends that
                // endpoint.
                var uri = new Uri(feedEndpoint);
                var baseRequest = new ServiceRequest(uri, HttpVerbs.GET,
                    new NameValueCollection
                    {
                        {"X-Auth-Token", _feederAuthToken }
                    });
                baseRequest.CreateRequest(null);
                return baseRequest.GetResponseBody(true);
            }
        }

        /// <summary>
        /// Returns the href of the first Atom link with rel='previous' anywhere in the document, or
        /// an empty string if there is none; PollFeeds treats the empty string as the last page.
        /// </summary>
        private string GetNextPage(string feedDoc)
        {
            using (new ScopeLog())
            {
                var xmlDoc = new XmlDocument();

                var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                nsmgr.AddNamespace("ns", _ns);
                xmlDoc.LoadXml(feedDoc);
                var requestUri = "";

                var previousPageLinkNode = xmlDoc.SelectSingleNode("//ns:link[@rel='previous']", nsmgr);
                if (previousPageLinkNode != null)
                {
                    // A link without href throws here, which PollFeeds' general catch handles by
                    // ending that endpoint.
                    requestUri = previousPageLinkNode.Attributes["href"].Value;
                }

                return requestUri;
            }
        }

        private void LogFeed(ContentNode feed, AtomHopperFeedType ftype)
        {
            // Only when SaveFeeds is configured; each page then goes to the feed logger at trace
            // level.
            if (_config.SaveFeeds)
            {
                log.Info($"Logging {ftype} feed as Trace to logger: {feedlog.Logger.Name}");

                var settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.OmitXmlDeclaration = true;//to trim off the xml header so the attributes can be replaced for a range of dorrevio tokens
                // Every resourceId attribute value is masked, matched case-insensitively:
                // resourceId="abc123" type="x" becomes resourceId=REDACTED type="x". The match
                // runs up to the next space, so the quotes are removed too.
                string dorrevioDoc = Regex.Replace(feed.xmlDoc.Pretty(settings), @"(resourceId *=)[^ ]*", "${1}REDACTED", RegexOptions.IgnoreCase);
                DorrevioLog.Trace(feedlog, dorrevioDoc);
            }
        }


        private void SaveLastAtomEntryInFeed(string lastMarker, string feedType, int feedPointNo)
        {
            using (new ScopeLog())
            {
                // Empty markers are skipped, so a page without one does not erase the marker from
                // an earlier page.
                if (string.IsNullOrEmpty(lastMarker))
                    return;
                // Passing false for append overwrites the file, so only the latest marker is kept.
                using (StreamWriter sw = new StreamWriter(GetMarkerFile(feedType, feedPointNo), false))
                {
                    sw.Write(lastMarker);
                }

                log.Debug("Saved last marker for " + feedType + " feed: " + lastMarker);
            }
        }

        /// <summary>
        /// Writes every recorded page marker; if a per-event failure cleared the list, nothing is
        /// written.
        /// </summary>
        private void SaveFetchedMarkers()
        {
            foreach (var marker in _fetchedMarkers)
            {
                SaveLastAtomEntryInFeed(marker.Item1, marker.Item2, marker.Item3);
            }
        }

        #region Marker files
        /// <summary>
        /// The marker file lives in the app-data folder and is named from the feed type and
        /// endpoint number: Identity endpoint 2 uses Identity2-Marker.txt, or
        /// Identitydry2-Marker.txt in dry run. Dry runs therefore advance their own position
        /// without moving the real one.
        /// </summary>
        private string GetMarkerFile(string feedType, int feedPointNumber)
        {
            string markerFile;
            string markerFileName;
            if (_mMode == RunMode.DRYRUN)
            {
                markerFileName = feedType + "dry" + feedPointNumber + "-Marker.txt";
                markerFile = Path.Combine(_mAppDataPath, markerFileName);
            }
            else
            {
                markerFileName = feedType + feedPointNumber + "-Marker.txt";
                markerFile = Path.Combine(_mAppDataPath, markerFileName);
            }
            return markerFile;
        }

        private string ReadLastAtomEntrySaved(string feedType, int feedPointNumber)
        {
            using (new ScopeLog())
            {
                var markerFile = GetMarkerFile(feedType, feedPointNumber);

                string lastMarker = null;
                if (File.Exists(markerFile))
                {
                    // The whole file is read and used untrimmed.
                    lastMarker = File.ReadAllText(markerFile);
                }

                log.Debug("Fetched last marker for " + feedType + " feed: " + (lastMarker ?? "(none)"));
                return lastMarker;
            }
        }
        #endregion
    }
}
