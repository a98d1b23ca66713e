/*
 * Builds an identity change event from one event element's XML. It reads the id, type and resource
 * id from the root's attributes and the resource type from its first child's attributes. The
 * resource name is kept only for a USER resource and cleared for any other.
 */
using System;
using Dorrevio.Net.Utility;
using System.Xml;

namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
    public class IdentityRCE : ResourceChangeEvent
    {
        public IdentityRCE(string eventTag)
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
                // These reads have no ContainsKey check. Any exception from them goes to the catch
                // below, and the properties read before it stay set.
                EventType = eventAttributes["type"];
                ResourceId = eventAttributes["resourceId"];

                // content attribs
                DorrevioXmlAttributes contentAttributes = new DorrevioXmlAttributes(eventNode.FirstChild);
                ResourceType = contentAttributes["resourceType"];

                // For example, a USER event keeps resourceName when it is present, and any other
                // resource type ends with ResourceName null.
                if ("USER" == ResourceType)
                {
                    // event attribs
                    if (eventAttributes.ContainsKey("resourceName")) ResourceName = eventAttributes["resourceName"];
                }
                else
                {
                    ResourceName = null;
                }
            }
            catch (Exception ex)
            {
                DorrevioException.LogException(" Identity RCE : An event occurred with no id:product attribute.", "EventTag : " + eventTag, ERROR_CODE.XML_PARSING_ERROR, ERROR_SEVERITY.Error, ex);
            }
        }
    }
}
