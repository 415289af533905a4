using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Xunit;

// The farm and the request context are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestFarm
{
    public const string Service = "http://www.vendor.example/WebService/Version/1.0";

    public static string RepositoryRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs/farm.xml")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    // Loads farms/<name>.xml and makes a request to the service under webUrl the current one, as the host does.
    public static PelmetroService Open(string name, string webUrl = "/")
    {
        SPFarm.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "farms", name + ".xml"));
        HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost" + webUrl.TrimEnd('/') + "/_vti_bin/PelmetroService.asmx", ""), new HttpResponse(TextWriter.Null));
        return new PelmetroService();
    }

    // Starts the host on the sample farm as the README does, runs test with its base URL, then stops it.
    public static void WithHost(Action<string> test)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var host = Process.Start(new ProcessStartInfo("mono", "stubs/Host/bin/Debug/net48/Host.exe stubs/farm.xml " + port) { WorkingDirectory = RepositoryRoot, UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            Assert.StartsWith("Listening", host.StandardOutput.ReadLine());
            test("http://127.0.0.1:" + port);
        }
        finally
        {
            host.Kill();
        }
    }

    public static XElement Soap(string url, string method, params XElement[] parameters)
    {
        var client = new WebClient();
        client.Headers["Content-Type"] = "text/xml; charset=utf-8";
        client.Headers["SOAPAction"] = "\"" + Service + "/" + method + "\"";
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        var answer = client.UploadString(url, new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(XName.Get(method, Service), parameters))).ToString());
        return XDocument.Parse(answer).Descendants(XName.Get(method + "Result", Service)).Single();
    }
}
