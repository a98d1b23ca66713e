/*
 * Data carriers for parsed feed events. DorrevioXmlAttributes copies one XML element's attributes
 * into a name-to-value dictionary, and ResourceChangeEvent holds the fields AtomHopper reads, each
 * feed using its own subset.
 */
using System.Collections.Generic;
using System.Xml;

namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
    public class DorrevioXmlAttributes : Dictionary<string, string>
    {
        public DorrevioXmlAttributes(string xmlTextDoc)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlTextDoc);
            // Uses the document's first child, so the text must begin with the element itself; a
            // leading declaration or comment has no attributes collection, and the loop then
            // throws.
            var eventDetailsNode = xmlDoc.FirstChild;
            Create(eventDetailsNode);
        }

        public DorrevioXmlAttributes(XmlNode xmlNode)
        {
            Create(xmlNode);
        }

        private void Create(XmlNode xmlNode)
        {
            foreach (XmlAttribute attr in xmlNode.Attributes)
            {
                this.Add(attr.Name, attr.Value);
            }
        }
    }

    public class ResourceChangeEvent
    {
        public string EventId { get; set; }
        public string EventType { get; set; }
        public string EventStatus { get; set; }
        public string ResourceId { get; set; }
        public string ResourceType { get; set; }
        public string ResourceName { get; set; }
        public string EndPoint { get; set; }
        public string CloudAccountId { get; set; }
        public string LegacyAccountStatus { get; set; }
        public string AccountName { get; set; }
        public string AccountType { get; set; }

        /// <summary>
        /// These three are passed to UpdateServer for Servers events.
        /// </summary>
        public string ResourceNextGenId { get; set; }
        public string ResourcePublicIp { get; set; }
        public string ResourceTenantId { get; set; }
    }
}
