// Stand-in for the maker's Dorrevio.Net library: its HTTP client, on HttpWebRequest.
// An error status, or a server that can't be reached, throws a WebException.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ExternalAPIs
{
    public enum HttpVerbs
    {
        GET
    }

    public class ServiceRequest
    {
        private readonly Uri _uri;
        private readonly HttpVerbs _verb;
        private readonly NameValueCollection _headers;
        private HttpWebRequest _request;

        public ServiceRequest(Uri uri, HttpVerbs verb, NameValueCollection headers)
        {
            _uri = uri;
            _verb = verb;
            _headers = headers;
        }

        /// <summary>
        /// Prepares the request; atomhopper sends no body (null).
        /// </summary>
        public void CreateRequest(string body)
        {
            using (new ScopeLog())
            {
                _request = WebRequest.CreateHttp(_uri);
                _request.Method = _verb.ToString();
                _request.Headers.Add(_headers);
            }
        }

        /// <summary>
        /// The response's text; atomhopper asks for an error status to throw (true), which it always does here.
        /// </summary>
        public string GetResponseBody(bool throwOnError)
        {
            using (new ScopeLog())
            using (var response = _request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
