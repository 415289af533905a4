using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

public class HostTests
{
    [Fact]
    public void HostAnswersSoapCallFromSampleFarm()
    {
        var root = TestFarm.RepositoryRoot;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var host = Process.Start(new ProcessStartInfo("mono", "stubs/Host/bin/Debug/net48/Host.exe stubs/farm.xml " + port) { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            Assert.StartsWith("Listening", host.StandardOutput.ReadLine());
            var client = new WebClient();
            client.Headers["Content-Type"] = "text/xml; charset=utf-8";
            client.Headers["SOAPAction"] = "\"http://www.vendor.example/WebService/Version/1.0/GetMaximumUploadFileSize\"";
            var answer = XDocument.Parse(client.UploadString("http://127.0.0.1:" + port + "/_vti_bin/PelmetroService.asmx",
                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><GetMaximumUploadFileSize xmlns=\"http://www.vendor.example/WebService/Version/1.0\"/></soap:Body></soap:Envelope>"));
            var megabytes = (long)XDocument.Load(Path.Combine(root, "stubs/farm.xml")).Root.Element("WebApplication").Attribute("MaximumFileSize");
            Assert.Equal(megabytes * 1048576, (long)answer.Root.Descendants(XName.Get("GetMaximumUploadFileSizeResult", "http://www.vendor.example/WebService/Version/1.0")).Single());
        }
        finally
        {
            host.Kill();
        }
    }
}
