using System.IO;
using System.Xml.Linq;
using Xunit;

public class HostTests
{
    [Fact]
    public void HostAnswersSoapCallFromSampleFarm()
    {
        TestFarm.WithHost(url =>
        {
            // The sample farm gives the limit in megabytes; the service answers in bytes,
            // 1,048,576 per megabyte.
            var megabytes = (long)XDocument.Load(Path.Combine(TestFarm.RepositoryRoot, "stubs/farm.xml")).Root.Element("WebApplication").Attribute("MaximumFileSize");
            Assert.Equal(megabytes * 1048576, (long)TestFarm.Soap(url + "/_vti_bin/PelmetroService.asmx", "GetMaximumUploadFileSize"));
        });
    }
}
