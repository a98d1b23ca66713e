/*
 * Builds a server change event from one event element's XML. The root's attributes give the id,
 * resource name and resource id, and the first child's attributes give the action, status,
 * resource type, nextGenId, public IP and customer id. The last three are copied into the base
 * class's Resource properties, and then the action and resource type are normalized.
 */
using System;
using Dorrevio.Net.Utility;
using System.Xml;

namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
    public class ServersRCE : ResourceChangeEvent
    {
        public string NextGenId { get; set; }
        public string PublicIp { get; set; }
        public string TenantId { get; set; }

        public ServersRCE(string eventTag)
        {
            XmlDocument xmlevent = new XmlDocument();

            try
            {
                xmlevent.LoadXml(eventTag);
            }
            catch (Exception ex)
            {
                DorrevioException.LogException("An invalid XML document was passed to Event constructor.", ERROR_CODE.XML_PARSING_ERROR, ERROR_SEVERITY.Error, ex);
            }

            XmlNode eventNode = xmlevent.FirstChild;

            // event attribs ...
            DorrevioXmlAttributes eventAttributes = new DorrevioXmlAttributes(eventNode);

            //load all the required attributes
            try
            {
                // event attribs
                EventId = eventAttributes["id"];
                // These reads have no ContainsKey check. An exception from any of them goes to the
                // catch and skips every later assignment, including the renames below.
                ResourceName = eventAttributes["resourceName"];
                ResourceId = eventAttributes["resourceId"];

                // content attribs
                DorrevioXmlAttributes contentAttributes = new DorrevioXmlAttributes(eventNode.FirstChild);
                EventType = contentAttributes["action"];
                EventStatus = contentAttributes["status"];
                ResourceType = contentAttributes["resourceType"];
                NextGenId = contentAttributes["nextGenId"];
                PublicIp = contentAttributes["publicIp"];
                TenantId = contentAttributes["customerId"];
                ResourceNextGenId = NextGenId;
                ResourcePublicIp = PublicIp;
                ResourceTenantId = TenantId;

                // SLICE is renamed, so both resource type names reach callers as SERVER.
                if ("SLICE" == ResourceType)
                {
                    ResourceType = "SERVER";
                }
                //a DESTROY event without a nextGenId is a plain delete
                if (("DESTROY" == EventType) && string.IsNullOrEmpty(NextGenId))
                {
                    // For example, action DESTROY with an empty nextGenId becomes DELETE, and
                    // because the next test then sees DELETE, the two renames never both apply.
                    // DESTROY with nextGenId set becomes MIGRATE.
                    EventType = "DELETE";
                }
                //a DESTROY event with a nextGenId is a migration
                if (("DESTROY" == EventType) && !string.IsNullOrEmpty(NextGenId))
                {
                    EventType = "MIGRATE";
                }
            }
            catch (Exception ex)
            {
                DorrevioException.LogException("Servers RCE : An event occurred with no id:product attribute.", "EventTag : " + eventTag, ERROR_CODE.XML_PARSING_ERROR, ERROR_SEVERITY.Error, ex);
            }
        }
    }
}
