using System;
using System.IO;
using System.Web;
using Microsoft.SharePoint.Administration;
using Xunit;

// The farm and the request context are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestFarm
{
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
}
