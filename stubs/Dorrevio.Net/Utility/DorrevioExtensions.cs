// Stand-in for the maker's Dorrevio.Net library: the extension methods that atomhopper calls.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioExtensions
    {
        /// <summary>
        /// The exception that an aggregate or invocation wrapper carries.
        /// </summary>
        public static Exception Unwrapped(this Exception e)
        {
            while ((e is AggregateException || e is TargetInvocationException) && e.InnerException != null)
            {
                e = e.InnerException;
            }
            return e;
        }

        /// <summary>
        /// The status and the response text of a failed request.
        /// </summary>
        public static string Summary(this WebException e)
        {
            var response = e.Response as HttpWebResponse;
            if (response == null)
            {
                return e.Status.ToString();
            }
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return $"{(int)response.StatusCode} {response.StatusDescription}: {reader.ReadToEnd()}";
            }
        }

        public static string Pretty(this XmlDocument doc, XmlWriterSettings settings)
        {
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, settings))
            {
                doc.Save(writer);
            }
            return text.ToString();
        }
    }
}
