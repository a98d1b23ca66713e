// Stand-in for the maker's Dorrevio.Net library: its HTTP client, on HttpWebRequest.
// The next issue makes it work; for now it is what AtomHopper.RequestFeed calls.
using System;
using System.Collections.Specialized;

namespace Dorrevio.Net.ExternalAPIs
{
    public enum HttpVerbs
    {
        GET
    }

    public class ServiceRequest
    {
        public ServiceRequest(Uri uri, HttpVerbs verb, NameValueCollection headers)
        {
        }

        public void CreateRequest(string body)
        {
        }

        public string GetResponseBody(bool throwOnError)
        {
            throw new NotImplementedException("Polling the feeds over HTTP comes with the next issue; use -F");
        }
    }
}
