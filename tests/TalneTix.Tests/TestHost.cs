using System;
using System.Collections.Generic;
using TorleZa;

namespace TalneTix.Tests
{
    /// <summary>
    /// The host's services joined as Program joins them, in this process, on a free port. The
    /// licence gate is in its self-test mode unless gateSelfTest is false.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public readonly ConfigManager Config;
        public readonly LicenseGateService Gate;
        public readonly VideoStreamEngine Streamer = new VideoStreamEngine();
        public readonly UiInteractionService Interaction = new UiInteractionService();
        public readonly SystemServices Sys;
        public readonly WebServer Server;
        public readonly string BaseUrl;

        public TestHost(bool gateSelfTest = true, bool listen = true)
        {
            TestEnv.EnsurePlugin();
            ResourceLoader.EnsureRuntimeDirectory();
            Config = TestEnv.NewConfig(TestEnv.FreePort());
            Gate = LicenseGateService.Initialize(Config, TestEnv.ExePath, gateSelfTest);
            Sys = new SystemServices(Config);
            Server = new WebServer(Config, Streamer, Interaction, Sys);
            if (listen) Server.Start(); else Server.StartPipeOnly();
            BaseUrl = "http://127.0.0.1:" + Config.Data.Port;
        }

        /// <summary>A session ticket for a device, as a login would issue it.</summary>
        public string Ticket(string deviceName = "Teste")
        {
            return Config.IssueSessionTicket("dev01", deviceName, "127.0.0.1");
        }

        public Dictionary<string, string> Auth(string ticket)
        {
            return new Dictionary<string, string> { { "X-Session-Ticket", ticket } };
        }

        public void Dispose()
        {
            Server.Dispose();
            Sys.Dispose();
            Interaction.Dispose();
            Streamer.Dispose();
            Gate.Dispose();
        }
    }
}
