// Stands in for IIS and SharePoint's web front end: serves the service's .asmx over HTTP on 127.0.0.1 through
// Mono's ASP.NET. "<web url>/_vti_bin/<name>.asmx" runs the site's "<name>.asmx"; Request.Path and RawUrl keep the URL.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

public static class Program
{
    // Host.exe <farm file> <port>
    public static void Main(string[] args)
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "003_WebService/site")))
            dir = dir.Parent;
        Environment.SetEnvironmentVariable("SHAREPOINT_FARM_FILE", Path.GetFullPath(args[0]));
        // A build that copies into the site's bin would otherwise unload the application and stop the host.
        Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "disabled");
        var server = (Server)ApplicationHost.CreateApplicationHost(typeof(Server), "/", Path.Combine(dir.FullName, "003_WebService/site"));
        server.Run(int.Parse(args[1]));
    }
}

public class Server : MarshalByRefObject
{
    public override object InitializeLifetimeService() { return null; }

    public void Run(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Listening on http://127.0.0.1:" + port + "/");
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => HttpRuntime.ProcessRequest(new WorkerRequest(context)));
        }
    }
}

public class WorkerRequest : SimpleWorkerRequest
{
    private readonly HttpListenerContext _context;
    private readonly byte[] _body;

    public WorkerRequest(HttpListenerContext context)
        : base(context.Request.Url.AbsolutePath.Split('/').Last(), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
    {
        _context = context;
        using (var stream = new MemoryStream())
        {
            context.Request.InputStream.CopyTo(stream);
            _body = stream.ToArray();
        }
    }

    public override string GetHttpVerbName() { return _context.Request.HttpMethod; }
    public override string GetRawUrl() { return _context.Request.RawUrl; }
    public override string GetUriPath() { return _context.Request.Url.AbsolutePath; }
    public override int GetLocalPort() { return _context.Request.LocalEndPoint.Port; }
    public override string GetKnownRequestHeader(int index) { return _context.Request.Headers[GetKnownRequestHeaderName(index)]; }
    public override string[][] GetUnknownRequestHeaders()
    {
        return _context.Request.Headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0).Select(k => new[] { k, _context.Request.Headers[k] }).ToArray();
    }
    public override byte[] GetPreloadedEntityBody() { return _body; }
    public override bool IsEntireEntityBodyIsPreloaded() { return true; }
    public override void SendStatus(int statusCode, string statusDescription) { _context.Response.StatusCode = statusCode; }
    public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
    public override void SendUnknownResponseHeader(string name, string value)
    {
        if (name == "Content-Length") _context.Response.ContentLength64 = long.Parse(value);
        else if (name == "Content-Type") _context.Response.ContentType = value;
        else if (name != "Transfer-Encoding" && name != "Connection" && name != "Keep-Alive") _context.Response.AddHeader(name, value);
    }
    public override void SendResponseFromMemory(byte[] data, int length) { _context.Response.OutputStream.Write(data, 0, length); }
    public override void FlushResponse(bool finalFlush) { _context.Response.OutputStream.Flush(); }
    public override void EndOfRequest() { _context.Response.Close(); }
}
