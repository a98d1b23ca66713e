/*
 * Serializable shapes of a Nova notification: an event type, a message id and a payload holding an
 * instance id and host name.
 */
using System;

namespace Dorrevio.Service.AtomHopper.NovaXmlDoc
{
    [Serializable]
    public class Payload
    {
        public string instance_id { get; set; }

        public string hostname { get; set; }
    }

    [Serializable]
    public class NovaContent
    {
        public string event_type { get; set; }

        public Payload payload { get; set; }

        public string message_id { get; set; }
    }

}
