using System.Text;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void HeadlessStartPrintsReadyAndServesHttp()
        {
            int port = TestEnv.FreePort();
            StringBuilder output = new StringBuilder();
            using (var p = TestEnv.StartProgram("--headless --port " + port, "TALNETIX_READY", out string ready, output))
            {
                try
                {
                    Assert.True(ready != null, output.ToString());
                    Assert.Contains("port=" + port, ready);
                    TestEnv.Http("GET", "http://127.0.0.1:" + port + "/api/public-info", null, out int status);
                    Assert.Equal(200, status);
                }
                finally { p.Kill(); }
            }
        }
    }
}
