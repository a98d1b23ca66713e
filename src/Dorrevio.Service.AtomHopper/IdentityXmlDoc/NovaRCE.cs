/*
 * Builds a server change event from a Nova JSON message, mapping the message id, event type,
 * instance id and hostname, with the resource type fixed to SERVER.
 */
using System;
using Dorrevio.Net.Utility;
using Dorrevio.Service.AtomHopper.NovaXmlDoc;

namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
    public class NovaRCE : ResourceChangeEvent
    {
        public NovaRCE(string eventDoc)
        {
            // Deserialization runs outside the try, so malformed JSON raises out of the
            // constructor.
            NovaContent eventContent = Newtonsoft.Json.JsonConvert.DeserializeObject<NovaContent>(eventDoc);

            //load all the required attributes
            try
            {
                EventId = eventContent.message_id;
                EventType = eventContent.event_type;
                ResourceId = eventContent.payload.instance_id;
                ResourceName = eventContent.payload.hostname;
                ResourceType = "SERVER";

                // Only this event type is renamed; every other type keeps its raw name.
                if ("compute.instance.delete.start" == EventType)
                {
                    EventType = "DELETE";
                }
            }
            catch (Exception ex)
            {
                DorrevioException.LogException("Nova RCE : An event occurred with no id:product attribute.", "Event Doc : " + eventDoc, ERROR_CODE.XML_PARSING_ERROR, ERROR_SEVERITY.Error, ex);
            }
        }
    }
}
