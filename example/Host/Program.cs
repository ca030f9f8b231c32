/*
 * Runs the example site (the folder above this program's bin) in-process through ASP.NET, in place
 * of a web server: each argument is a request path with an optional query, and for each the status,
 * the Location header and the body are printed.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace ValroVel.VPP.DropBox.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var site = Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            foreach (var request in args)
                Console.WriteLine(site.Run(request));
        }

        public static Site Start(string siteFolder)
        {
            return (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", Path.GetFullPath(siteFolder));
        }
    }

    public class Site : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string Run(string pathAndQuery)
        {
            var parts = pathAndQuery.Split(new[] { '?' }, 2);
            var body = new StringWriter();
            var request = new Request(parts[0], parts.Length > 1 ? parts[1] : "", body);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            return pathAndQuery + "\nStatus: " + request.Status
                + (request.Location == null ? "" : "\nLocation: " + request.Location) + "\n" + body;
        }
    }

    // Keeps the whole path as the file path, so no part of it is taken for path info.
    class Request : SimpleWorkerRequest
    {
        private readonly string _path;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public int Status = 200;
        public string Location;

        public Request(string path, string query, TextWriter output)
            : base(path.TrimStart('/'), query, output)
        {
            _path = path;
        }

        public override string GetUriPath()
        {
            return _path;
        }

        public override string GetFilePath()
        {
            return _path;
        }

        public override string GetPathInfo()
        {
            return "";
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Status = statusCode;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            if (index == HeaderLocation)
                Location = value;
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (name == "Location")
                Location = value;
        }

        // A site that failed to start sends its error page with a final flush but no end of request.
        public override void FlushResponse(bool finalFlush)
        {
            base.FlushResponse(finalFlush);
            if (finalFlush)
                Done.Set();
        }

        public override void EndOfRequest()
        {
            Done.Set();
        }
    }
}
