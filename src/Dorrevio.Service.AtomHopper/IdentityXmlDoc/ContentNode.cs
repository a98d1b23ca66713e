/*
 * Walks the entries of a parsed Atom feed document and turns them into filtered lists of change
 * events. The constructor parses the text and strips the XML declaration. GetFirstEventTag then
 * finds the first entry under the root and returns its content child, and GetNextEventTag steps to
 * the next sibling, using currentEntry as the cursor they share. Each GetAll method runs that loop
 * once, builds the feed's event type from every content node and keeps only the event types it
 * wants. TotalEntriesTraversed counts the entries seen across calls.
 */
using log4net;
namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
    using Dorrevio.Net.Utility;
    using System;
    using System.Xml;
    using System.Collections.Generic;

    /// <summary>
    /// This class represents simple xml structure that will contain content node and keep track of 
    /// last event tag read.
    /// </summary>
    public class ContentNode
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ContentNode));

        // <feed xmlns="http://www.w3.org/2005/Atom" xmlns:os="http://a9.com/-/spec/opensearch/1.1/">
        public string XmlDocText { get; private set; }

        public XmlDocument xmlDoc;

        private XmlNode currentEntry;
        private string entry;
        private string content;
        private string ns;
        private string id;

        /// <summary>
        /// Holds the id text of the first entry, set by GetFirstEventTag through SetLastMarker.
        /// GetNextEventTag does not update it, and it keeps its old value when the entry has no id
        /// child.
        /// </summary>
        public string LastMarkerFetched { get; private set; }
        /// <summary>
        /// Incremented in every GetAll loop and never reset here, so a second GetAll call on the
        /// same object keeps counting from the first call's total.
        /// </summary>
        public Int64 TotalEntriesTraversed { get; set; }

        public ContentNode(string xmlDoc_, string entry_, string content_, string id_, string namespace_ = "")
        {
            xmlDoc = new XmlDocument();
            XmlDocText = xmlDoc_;
            entry = entry_;
            content = content_;
            ns = namespace_;
            id = id_;
            // Malformed text makes LoadXml throw, and the exception leaves the constructor.
            xmlDoc.LoadXml(XmlDocText);
            //Removing the xml declaration node to make this object reusable
            foreach (XmlNode node in xmlDoc)
            {
                // Removing the declaration makes the root element xmlDoc.FirstChild, which
                // GetFirstEventTag indexes for entries; with the declaration in place, FirstChild
                // would be the declaration node.
                if (node.NodeType == XmlNodeType.XmlDeclaration)
                {
                    xmlDoc.RemoveChild(node);
                }
            }
        }

        /// <summary>
        /// Resets the cursor to the first entry, so each GetAll call restarts at the top of the
        /// document.
        /// </summary>
        public XmlNode GetFirstEventTag()
        {
            if (string.IsNullOrEmpty(ns))
            {
                // The element indexer gives the first child element with this name, or null when
                // there is none, and a null here makes this method return null.
                currentEntry = xmlDoc.FirstChild[entry];
            }
            else
            {
                currentEntry = xmlDoc.FirstChild[entry, ns];
            }

            XmlNode node = null;
            if ((currentEntry != null) && (string.IsNullOrEmpty(ns)))
            {
                node = currentEntry[content];
            }
            else if (currentEntry != null)
            {
                node = currentEntry[content, ns];
            }
            SetLastMarker();
            return node;
        }

        public void SetLastMarker()
        {
            XmlNode node = null;
            if ((currentEntry != null) && (string.IsNullOrEmpty(ns)))
            {
                node = currentEntry[id];
            }
            else if (currentEntry != null)
            {
                node = currentEntry[id, ns];
            }
            if (node != null)
            {
                LastMarkerFetched = node.InnerText;
            }
        }

        /// <summary>
        /// This function will return the next XmlNode of tag name you set in the constructor, and keep
        /// track of the current postion in doc.
        /// 
        /// If there are no more events in the populated feed it will return null.
        /// </summary>
        /// <returns></returns>
        public XmlNode GetNextEventTag()
        {
            // Must follow GetFirstEventTag, because with currentEntry still null the NextSibling
            // access throws. A sibling without a content child returns null, which ends the GetAll
            // loops even if later entries exist.
            using (new ScopeLog())
            {
                // move to next entry
                currentEntry = currentEntry.NextSibling;

                XmlNode node = null;

                if ((currentEntry != null) && (string.IsNullOrEmpty(ns)))
                {
                    node = currentEntry[content];
                }
                else if (currentEntry != null)
                {
                    node = currentEntry[content, ns];
                }
                return node;
            }
        }

        public List<ResourceChangeEvent> GetAllCMSEvents()
        {
            using (new ScopeLog())
            {
                List<ResourceChangeEvent> rceList = new List<ResourceChangeEvent>();
                for (XmlNode eventNode = this.GetFirstEventTag(); eventNode != null; eventNode = this.GetNextEventTag())
                {
                    DorrevioLog.Trace(log, $"Traversing {++TotalEntriesTraversed} entry from CMS feed");

                    // CmsACE leaves LegacyAccountStatus null unless the resource is a cloud
                    // account, so the status test below rejects every other resource. For example,
                    // status "Closed" is kept and "Active" is not.
                    CmsACE ace = new CmsACE(eventNode.OuterXml);

                    //Keep CMS events for closed, terminated or denied accounts only
                    if (("Closed" == ace.LegacyAccountStatus)
                        || ("Terminated" == ace.LegacyAccountStatus)
                        || ("Approval Denied" == ace.LegacyAccountStatus))
                    {
                        // Filter out all the managed accounts from CMS feed
                        if (ace.AccountType == "CLOUD")
                        {
                            log.Debug($"Including event for account {ace.CloudAccountId} ({ace.AccountName}) "
                                      + "with status '" + ace.LegacyAccountStatus + "'");
                            rceList.Add(ace);
                        }
                    }
                }
                return rceList;
            }
        }

        public List<ResourceChangeEvent> GetAllIdentityEvents()
        {
            using (new ScopeLog())
            {
                List<ResourceChangeEvent> rceList = new List<ResourceChangeEvent>();
                for (XmlNode eventNode = this.GetFirstEventTag(); eventNode != null; eventNode = this.GetNextEventTag())
                {
                    DorrevioLog.Trace(log, $"Traversing {++TotalEntriesTraversed} entry from identity feed");
                    // Content nodes without an event child are skipped, and the loop goes on to
                    // the next entry.
                    if (eventNode["event"] != null && eventNode["event"].OuterXml != null)
                    {
                        // Only DELETE, SUSPEND and UNSUSPEND pass the test below. IdentityRCE
                        // takes the type straight from the type attribute, so the match is exact
                        // and case-sensitive.
                        ResourceChangeEvent rce = new IdentityRCE(eventNode["event"].OuterXml);
                        //Filter out all the events other than DELETE, SUSPEND and UNSUSPEND
                        if (("DELETE" == rce.EventType) || ("SUSPEND" == rce.EventType) || "UNSUSPEND" == rce.EventType)
                        {
                            DorrevioLog.Trace(log, "Including " + rce.EventType + " event. Content: " + eventNode["event"].OuterXml);
                            rceList.Add(rce);
                        }
                    }
                }
                return rceList;
            }
        }

        public List<ResourceChangeEvent> GetAllServersEvents()
        {
            using (new ScopeLog())
            {
                List<ResourceChangeEvent> rceList = new List<ResourceChangeEvent>();
                for (XmlNode eventNode = this.GetFirstEventTag(); eventNode != null; eventNode = this.GetNextEventTag())
                {
                    DorrevioLog.Trace(log, $"Traversing {++TotalEntriesTraversed} entry from server feed");
                    if (eventNode["event"] != null)
                    {
                        ResourceChangeEvent rce = new ServersRCE(eventNode["event"].OuterXml);
                        // These are the two types ServersRCE makes from a DESTROY action,
                        // depending on whether nextGenId is present. Other actions keep their raw
                        // name and are dropped.
                        if (rce.EventType == "DELETE" || rce.EventType == "MIGRATE")
                        {
                            rceList.Add(rce);
                        }
                    }
                }
                return rceList;
            }
        }

        public List<ResourceChangeEvent> GetAllNovaEvents()
        {
            using (new ScopeLog())
            {
                List<ResourceChangeEvent> rceList = new List<ResourceChangeEvent>();
                for (XmlNode eventNode = this.GetFirstEventTag(); eventNode != null; eventNode = this.GetNextEventTag())
                {
                    DorrevioLog.Trace(log, $"Traversing {++TotalEntriesTraversed} entry from nova feed");
                    // The content text is the JSON message that NovaRCE deserializes, and empty
                    // content is skipped rather than parsed.
                    if (!string.IsNullOrEmpty(eventNode.InnerText))
                    {
                        // NovaRCE renames compute.instance.delete.start to DELETE, so only that
                        // event type reaches the list.
                        ResourceChangeEvent rce = new NovaRCE(eventNode.InnerText);
                        //Filter out all the events other than server DELETE
                        if ("DELETE" == rce.EventType)
                        {
                            DorrevioLog.Trace(log, "Including " + rce.EventType + " event. Content: " + eventNode.InnerText);
                            rceList.Add(rce);
                        }
                    }
                }
                return rceList;
            }
        }
    }
}
