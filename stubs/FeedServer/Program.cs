// Stand-in for the Atom Hopper feed servers: `FeedServer <port> <feeds folder>` answers GET /<name>/...
// on 127.0.0.1 with the entries of <feeds folder>/<name>.xml (listed newest first), paged as Atom Hopper pages
// them with marker and limit, until it is stopped.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace Dorrevio.Service.AtomHopper.FeedServer
{
    class Program
    {
        private const string Atom = "http://www.w3.org/2005/Atom";

        static void Main(string[] args)
        {
            var prefix = $"http://127.0.0.1:{int.Parse(args[0])}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"Serving the feeds of {args[1]} on {prefix}");
            while (true)
            {
                var context = listener.GetContext();
                Answer(context, args[1]);
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url} {context.Response.StatusCode}");
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerContext context, string folder)
        {
            var request = context.Request;
            var file = Path.Combine(folder, request.Url.Segments.ElementAtOrDefault(1)?.TrimEnd('/') + ".xml");
            if (string.IsNullOrEmpty(request.Headers["X-Auth-Token"]))
            {
                Write(context.Response, 401, "text/plain", "No X-Auth-Token");
            }
            else if (!File.Exists(file))
            {
                Write(context.Response, 404, "text/plain", "No feed at " + request.Url.AbsolutePath);
            }
            else
            {
                var limit = int.Parse(request.QueryString["limit"] ?? "25");
                Write(context.Response, 200, "application/atom+xml", Page(file, request.QueryString["marker"], limit, request.Url));
            }
        }

        /// <summary>
        /// The (at most limit) entries just newer than the entry marker, or the oldest ones without a marker,
        /// newest first, with a link to the next newer page when newer entries remain.
        /// </summary>
        static string Page(string file, string marker, int limit, Uri url)
        {
            var feed = new XmlDocument();
            feed.Load(file);
            var atom = new XmlNamespaceManager(feed.NameTable);
            atom.AddNamespace("atom", Atom);
            var root = feed.DocumentElement;
            var oldestFirst = root.SelectNodes("atom:entry", atom).Cast<XmlNode>().Reverse().ToList();
            var after = oldestFirst.FindIndex(e => e.SelectSingleNode("atom:id", atom)?.InnerText == marker) + 1;
            var page = oldestFirst.Skip(after).Take(limit).ToList();
            oldestFirst.ForEach(e => root.RemoveChild(e));
            if (after + limit < oldestFirst.Count)
            {
                var previous = feed.CreateElement(root.Prefix, "link", Atom);
                previous.SetAttribute("rel", "previous");
                var newest = page.Last().SelectSingleNode("atom:id", atom).InnerText;
                previous.SetAttribute("href", $"{url.GetLeftPart(UriPartial.Path)}?direction=forward&limit={limit}&marker={Uri.EscapeDataString(newest)}");
                root.AppendChild(previous);
            }
            page.Reverse();
            page.ForEach(e => root.AppendChild(e));
            return feed.OuterXml;
        }

        static void Write(HttpListenerResponse response, int status, string contentType, string text)
        {
            var body = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
