// Stand-in for the maker's Dorrevio.Net library: its HTTP client, on HttpWebRequest.
// An error status, or a server that can't be reached, throws a WebException.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Dorrevio.Net.Utility;
using log4net;

namespace Dorrevio.Net.ExternalAPIs
{
    public enum HttpVerbs
    {
        GET
    }

    public class ServiceRequest
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ServiceRequest));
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
        /// Prepares the request, with body as its content unless it is null.
        /// </summary>
        public void CreateRequest(string body)
        {
            using (new ScopeLog())
            {
                _request = WebRequest.CreateHttp(_uri);
                _request.Method = _verb.ToString();
                _request.Headers.Add(_headers);
                if (body != null)
                {
                    using (var writer = new StreamWriter(_request.GetRequestStream()))
                    {
                        writer.Write(body);
                    }
                }
            }
        }

        /// <summary>
        /// The response's text; unless throwOnError, an error status's text is returned instead of its WebException.
        /// </summary>
        public string GetResponseBody(bool throwOnError)
        {
            using (new ScopeLog())
            {
                try
                {
                    using (var response = _request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (WebException e) when (!throwOnError && e.Response != null)
                {
                    log.Debug($"{_verb} {_uri} failed: {e.Message}");
                    using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
    }
}
