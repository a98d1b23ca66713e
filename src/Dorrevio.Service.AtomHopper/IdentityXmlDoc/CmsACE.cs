/*
 * Builds a CMS account change event from one entry's XML. The text is parsed, the attributes of
 * the root's inner XML give the event id, type and resource id, and the attributes of its first
 * child's inner XML give the resource and account type. Account name, account id and legacy status
 * are filled only for a cloud account resource, and the status is cleared for anything else.
 * GetAllCMSEvents keeps only the Closed, Terminated or Approval Denied statuses, so it drops every
 * other event.
 */
using Dorrevio.Net.Utility;
using System;
using System.Xml;

namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
    public class CmsACE : ResourceChangeEvent
    {
        public CmsACE(string eventTag)
        {
            using (new ScopeLog())
            {
                XmlDocument xmlevent = new XmlDocument();

                try
                {
                    xmlevent.LoadXml(eventTag);
                }
                catch (Exception ex)
                {
                    // A parse failure is passed to LogException, and construction goes on with the
                    // empty document.
                    DorrevioException.LogException("An invalid XML document was passed to Event constructor.", ERROR_CODE.XML_PARSING_ERROR, ERROR_SEVERITY.Error, ex);
                }

                XmlNode eventNode = xmlevent.FirstChild;

                // root attribs ...
                DorrevioXmlAttributes eventAttributes = new DorrevioXmlAttributes(eventNode.InnerXml);

                //load all the attributes
                try
                {
                    if (eventAttributes.ContainsKey("id")) EventId = eventAttributes["id"];
                    if (eventAttributes.ContainsKey("type")) EventType = eventAttributes["type"];
                    if (eventAttributes.ContainsKey("resourceId")) ResourceId = eventAttributes["resourceId"];

                    // content xml block
                    DorrevioXmlAttributes contentAttributes = new DorrevioXmlAttributes(eventNode.FirstChild.InnerXml);

                    if (contentAttributes.ContainsKey("resourceType")) ResourceType = contentAttributes["resourceType"];
                    if (contentAttributes.ContainsKey("accountType")) AccountType = contentAttributes["accountType"];

                    // Both values are compared exactly, so a lowercase value or a missing
                    // accountType takes the else branch. The four reads below use the indexer with
                    // no ContainsKey check, and any exception they raise goes to the catch,
                    // leaving the fields that were already set.
                    if (ResourceType == "ACCOUNT" && AccountType == "CLOUD")
                    {
                        AccountName = contentAttributes["accountName"];
                        CloudAccountId = contentAttributes["accountId"];
                        LegacyAccountStatus = contentAttributes["legacyAccountStatus"];
                        AccountType = contentAttributes["accountType"];
                    }
                    else
                    {
                        //reset attribue since DELETE event don't come with legacyAccountStatus.
                        LegacyAccountStatus = null;
                    }
                }
                catch (Exception ex)
                {
                    DorrevioException.LogException("CMS ACE : An event occurred with no id:product attribute.", "EventTag : " + eventTag, ERROR_CODE.XML_PARSING_ERROR, ERROR_SEVERITY.Error, ex);
                }

            }
        }
    }
}
