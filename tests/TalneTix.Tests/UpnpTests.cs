/*
 * Checks UPnP port mapping against a helper router process that answers SSDP on a loopback
 * endpoint and prints each mapping it grants. StartRouter launches that process and waits for its
 * ready line. The tests then call UpnpNatMapper.TryMapDirectEndpoint and look in the router's
 * captured output for a MAPPED line.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    public class UpnpTests
    {
        /// <summary>Runs the router stand-in on the SSDP endpoint of TALNETIX_SSDP_ENDPOINT.</summary>
        private static Process StartRouter(string externalIp, StringBuilder output)
        {
            // An unset variable becomes an empty string, so the loopback check below fails the
            // test instead of passing null on.
            string ssdp = Environment.GetEnvironmentVariable("TALNETIX_SSDP_ENDPOINT") ?? "";
            Assert.StartsWith("127.0.0.1:", ssdp);
            // Blocks for up to 15000 ms until the ROUTER_READY line appears. Later output keeps
            // going into output, which the tests poll.
            Process p = TestEnv.StartProgram(ssdp + " " + externalIp, "ROUTER_READY", out string ready, output, 15000, "Router");
            Assert.NotNull(ready);
            return p;
        }

        [Fact]
        public void TryMapDirectEndpoint_MapsThePortOnTheRouter()
        {
            int port = TestEnv.FreePort();
            // Before the router starts, no router answers, so the mapper returns null.
            Assert.Null(UpnpNatMapper.TryMapDirectEndpoint(port, "127.0.0.1")); // no router answers

            var output = new StringBuilder();
            using (Process router = StartRouter("203.0.113.7", output))
            {
                try
                {
                    Assert.Equal("http://203.0.113.7:" + port, UpnpNatMapper.TryMapDirectEndpoint(port, "127.0.0.1"));
                    string line = "MAPPED TCP 203.0.113.7:" + port + " -> 127.0.0.1:" + port;
                    // The router may print its line after the call returns, so this polls up to 50
                    // times at 100 ms, about five seconds.
                    for (int i = 0; i < 50 && !output.ToString().Contains(line); i++) Thread.Sleep(100);
                    Assert.Contains(line, output.ToString());
                }
                finally { router.Kill(); }
            }
        }

        [Fact]
        public void TryMapDirectEndpoint_SkipsACarrierGradeNatRouter()
        {
            var output = new StringBuilder();
            using (Process router = StartRouter("100.64.1.1", output))
            {
                try
                {
                    Assert.Null(UpnpNatMapper.TryMapDirectEndpoint(TestEnv.FreePort(), "127.0.0.1"));
                    Assert.DoesNotContain("MAPPED", output.ToString());
                }
                finally { router.Kill(); }
            }
        }
    }
}
