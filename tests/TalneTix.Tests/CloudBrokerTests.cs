/*
 * Runs CloudBrokerService against a local database process started once for the class by
 * CloudDbFixture. The tests read and write the database's JSON paths directly over HTTP to play
 * the remote side. CloudHost bundles a TestHost with its TunnelService and broker; Start opens the
 * tunnel and waits for its public URL before starting the broker. The tests cover register, login
 * and logout, presence under directory/<id>, requests placed under inbox/<id> with answers read
 * from sessions/<reqId>, host-to-host session requests, and the gate's refusal reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    /// <summary>The cloud database stand-in, on the loopback port of TALNETIX_CLOUD_URL.</summary>
    public sealed class CloudDbFixture : IDisposable
    {
        /// <summary>
        /// The child database process; Dispose kills it.
        /// </summary>
        private readonly Process _db;

        public CloudDbFixture()
        {
            Uri url = new Uri(CloudBrokerService.DbBaseUrl);
            if (url.Host != "127.0.0.1") throw new InvalidOperationException("TALNETIX_CLOUD_URL must point at 127.0.0.1 (set by the test command)");
            var output = new StringBuilder();
            // StartProgram waits up to 15 s for CLOUDDB_READY; ready stays null if that line never
            // appears, and the collected output goes into the exception.
            _db = TestEnv.StartProgram(url.Port.ToString(), "CLOUDDB_READY", out string ready, output, 15000, "CloudDb");
            // The throw leaves no fixture object to dispose later, so the process is killed here
            // first.
            if (ready == null) { Dispose(); throw new InvalidOperationException("CloudDb did not start: " + output); }
        }

        public void Dispose()
        {
            // Kill throws if the process already exited; that is ignored.
            try { _db.Kill(); } catch { }
            _db.Dispose();
        }
    }

    public class CloudBrokerTests : IClassFixture<CloudDbFixture>
    {
        /// <summary>A host joined as Program joins it: server, tunnel and cloud broker.</summary>
        private sealed class CloudHost : IDisposable
        {
            public readonly TestHost Host;
            public readonly TunnelService Tunnel;
            public readonly CloudBrokerService Broker;
            /// <summary>
            /// gateSelfTest is passed to TestHost; NormalHost_RefusesWithTheGatesReason passes
            /// false to get a gate that refuses connections.
            /// </summary>
            public CloudHost(bool gateSelfTest = true)
            {
                Host = new TestHost(gateSelfTest);
                Tunnel = new TunnelService(Host.Config);
                Broker = new CloudBrokerService(Host.Config, Tunnel, Host.Sys);
            }
            /// <summary>Starts the tunnel and the broker as Program does, once the tunnel's URL is known.</summary>
            public void Start()
            {
                Tunnel.StartTunnel();
                // Until treats null as not ready, so an empty PublicUrl is mapped to null. The
                // result is ignored, so after 10 s Broker.Start runs regardless.
                Until(() => Tunnel.PublicUrl == "" ? null : Tunnel.PublicUrl, 10000);
                Broker.Start();
            }
            public string DeskId { get { return Host.Config.Data.DeskId; } }
            /// <summary>
            /// Database keys use the NormalizeDeskId form of the spaced DeskId.
            /// </summary>
            public string NormId { get { return CloudBrokerService.NormalizeDeskId(DeskId); } }
            public void Dispose() { Broker.Dispose(); Tunnel.Dispose(); Host.Dispose(); }
        }

        private static string Db(string method, string path, object body = null)
        {
            // A path maps to <DbBaseUrl>/<path>.json, and a body is sent as JSON. Any status other
            // than 200 fails the test.
            byte[] res = TestEnv.Http(method, CloudBrokerService.DbBaseUrl + "/" + path + ".json", body == null ? null : TestEnv.JsonBody(body), out int status);
            Assert.Equal(200, status);
            return Encoding.UTF8.GetString(res);
        }

        private static Dictionary<string, object> DbGet(string path)
        {
            string json = Db("GET", path);
            // The database answers the literal null for a missing path; it becomes a C# null so
            // that Until keeps waiting.
            return json == "null" ? null : TestEnv.Json.Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>
        /// Calls f every 100 ms until it returns non-null or ms milliseconds pass. Returns the last
        /// value, which is null on timeout.
        /// </summary>
        private static T Until<T>(Func<T> f, int ms = 15000) where T : class
        {
            Stopwatch sw = Stopwatch.StartNew();
            T v;
            while ((v = f()) == null && sw.ElapsedMilliseconds < ms) Thread.Sleep(100);
            return v;
        }

        /// <summary>Puts a connect request in the host's inbox, as a remote caller does; returns its id.</summary>
        private static string Ask(CloudHost h, string authType, string proof, string fromName = "Celular", long ageMs = 0)
        {
            // reqId is the key under inbox/<normId> and later under sessions/, where Answer looks
            // for the reply.
            string reqId = ConfigManager.RandomHex(12);
            // createdAtMs is backdated by ageMs, so with ageMs 60000 the request looks a minute
            // old.
            Db("PUT", "inbox/" + h.NormId + "/" + reqId, new Dictionary<string, object> {
                { "reqId", reqId }, { "fromName", fromName }, { "fromDeskId", "111 222 333" }, { "authType", authType },
                { "proof", proof }, { "createdAtMs", CloudBrokerService.NowMs() - ageMs } });
            return reqId;
        }

        private static Dictionary<string, object> Answer(string reqId, int ms = 15000)
        {
            return Until(() => DbGet("sessions/" + reqId), ms);
        }

        private static int StatsWithTicket(CloudHost h, string ticket)
        {
            // 200 from the stats endpoint means the ticket was accepted; the status is returned
            // for the caller to assert.
            TestEnv.Http("GET", h.Host.BaseUrl + "/api/system/stats", null, out int status, h.Host.Auth(ticket));
            return status;
        }

        [Fact]
        public void Accounts_RegisterLoginLogoutAndDeviceList()
        {
            string email = "conta" + ConfigManager.RandomHex(4) + "@exemplo.com";
            using (var a = new CloudHost())
            using (var b = new CloudHost())
            {
                string err;
                // An address without "@" and a 5-character password are rejected, each with its
                // own message.
                Assert.False(a.Broker.RegisterAccount("sem-arroba", "segredo1", out err));
                Assert.Equal("Informe um e-mail válido.", err);
                Assert.False(a.Broker.RegisterAccount(email, "12345", out err));
                Assert.Equal("A senha da conta deve ter pelo menos 6 caracteres.", err);
                Assert.True(a.Broker.RegisterAccount(email, "segredo1", out err), err);
                string vault = a.Host.Config.Data.AccountVaultId, proof = a.Host.Config.Data.AccountProof;
                // A leading space and uppercase still match the registered address, so the email
                // is compared in normalized form.
                Assert.False(b.Broker.RegisterAccount(" " + email.ToUpperInvariant(), "outra123", out err));
                Assert.StartsWith("Este e-mail já possui conta", err);

                // Registration also lists this host as the account's single device, online, with a
                // LAN URL ending in its port.
                CloudDeviceItem me = a.Broker.FetchMyAccountDevices().Single();
                Assert.Equal(a.NormId, me.NormId);
                Assert.True(me.IsOnline);
                Assert.EndsWith(":" + a.Host.Config.Data.Port, me.LanUrl);

                a.Broker.LogoutAccount();
                Assert.False(a.Broker.IsLoggedIn);
                // Logout removes the whole devices node, so it reads back as null.
                Assert.Equal("null", Db("GET", "accounts/" + vault + "/devices"));

                Assert.False(b.Broker.LoginAccount("ninguem" + ConfigManager.RandomHex(4) + "@exemplo.com", "segredo1", out err));
                Assert.StartsWith("Conta não encontrada.", err);
                // A wrong password fails and leaves b logged out.
                Assert.False(b.Broker.LoginAccount(email, "segredo2", out err));
                Assert.Equal("Senha incorreta.", err);
                Assert.False(b.Broker.IsLoggedIn);
                Assert.True(b.Broker.LoginAccount(" " + email.ToUpperInvariant(), "segredo1", out err), err);
                // Login copies the email, vault id and proof into b's config, the same values a
                // got at registration.
                Assert.Equal(new[] { email, vault, proof }, new[] { b.Host.Config.Data.AccountEmail, b.Host.Config.Data.AccountVaultId, b.Host.Config.Data.AccountProof });
                Assert.Equal(b.NormId, b.Broker.FetchMyAccountDevices().Single().NormId);
                b.Broker.PublishPresenceNow(false);
                // PublishPresenceNow(false) turns the device entry offline.
                Assert.False(b.Broker.FetchMyAccountDevices().Single().IsOnline);
            }
        }

        [Fact]
        public void Heartbeat_PublishesTheDirectoryEntry_StopTakesItOffline()
        {
            using (var h = new CloudHost())
            {
                // Set before Start so the first heartbeat already carries requiresPassword true.
                h.Host.Config.Data.RequireCustomPassword = true;
                h.Start();
                var dir = Until(() => DbGet("directory/" + h.NormId), 5000);
                Assert.Equal(h.DeskId, dir["deskId"]);
                Assert.Equal(true, dir["requiresPassword"]);
                // lastSeenMs must be within 10 s of now.
                Assert.InRange(CloudBrokerService.NowMs() - Convert.ToInt64(dir["lastSeenMs"]), 0, 10000);
                h.Broker.Stop();
                // Stop keeps the directory entry but writes lastSeenMs 0.
                Assert.Equal(0L, Convert.ToInt64(DbGet("directory/" + h.NormId)["lastSeenMs"]));
                // Program disposes the tunnel after the broker: its status change keeps it offline.
                h.Tunnel.StopTunnel();
                // Gives any publish set off by the tunnel stopping a second to happen before
                // checking that the value stayed 0.
                Thread.Sleep(1000);
                Assert.Equal(0L, Convert.ToInt64(DbGet("directory/" + h.NormId)["lastSeenMs"]));
            }
        }

        [Fact]
        public void Inbox_AnswersEachKindOfRequest()
        {
            using (var h = new CloudHost())
            {
                // An account is needed so that "account" requests have a proof to compare against.
                Assert.True(h.Broker.RegisterAccount("inbox" + ConfigManager.RandomHex(4) + "@exemplo.com", "segredo1", out string err), err);
                var asked = new List<string>();
                // The callback decides "ask" requests: it accepts only when fromName is "Sim", and
                // records each call.
                h.Broker.OnRemoteCodeRequest = (name, desk) => { lock (asked) asked.Add(name + "|" + desk); return name == "Sim"; };
                string pin = h.Host.Config.Data.DisplayPinHint, refused = "Solicitação recusada pelo usuário.";
                h.Start();

                // reqId -> expected rejection reason ("" = accepted)
                var expect = new Dictionary<string, string> {
                    // The account proof itself never travels, so one read from an inbox opens nothing.
                    { Ask(h, "account", h.Host.Config.Data.AccountProof), refused }, { Ask(h, "account", "00ff"), refused },
                    { Ask(h, "link", h.Host.Config.ActivePairCode), "" }, { Ask(h, "link", "errado"), refused },
                    { Ask(h, "pin", pin), "" }, { Ask(h, "pin", "0000"), "PIN incorreto." },
                    { Ask(h, "ask", "", "Sim"), "" }, { Ask(h, "ask", "", "Nao"), refused } };
                // A correct PIN request backdated 60 s, which must get no session at all.
                string stale = Ask(h, "pin", pin, "Antigo", 60000);
                // Waits until the inbox node reads null, i.e. every request has been taken out.
                Assert.NotNull(Until(() => Db("GET", "inbox/" + h.NormId) == "null" ? "" : null));
                foreach (var kv in expect)
                {
                    var s = Answer(kv.Key);
                    // Rejected answers carry the reason; accepted ones carry the host's DeskId and
                    // a ticket the server accepts.
                    Assert.Equal(kv.Value == "" ? "accepted" : "rejected", s["status"]);
                    if (kv.Value != "") { Assert.Equal(kv.Value, s["reason"]); continue; }
                    Assert.Equal(h.DeskId, s["deskId"]);
                    Assert.Equal(200, StatsWithTicket(h, (string)s["ticket"]));
                }
                // Only the two "ask" requests reach the callback; sorting makes the handling order
                // irrelevant.
                Assert.Equal(new[] { "Nao|111 222 333", "Sim|111 222 333" }, asked.OrderBy(x => x));

                // A required password is checked whatever the kind, and the user is not asked.
                h.Host.Config.Data.RequireCustomPassword = true;
                // With a password required, an "ask" whose proof is the PIN is accepted, an empty
                // one is refused, and the callback count stays at 2.
                string pwd = Ask(h, "ask", pin, "Sim"), none = Ask(h, "ask", "", "Sim");
                Assert.Equal("accepted", Answer(pwd)["status"]);
                Assert.Equal(refused, Answer(none)["reason"]);
                Assert.Equal(2, asked.Count);
                Assert.Equal("null", Db("GET", "sessions/" + stale)); // too old: dropped unanswered
            }
        }

        [Fact]
        public void RequestRemoteSession_BetweenTwoHosts()
        {
            using (var host = new CloudHost())
            using (var caller = new CloudHost())
            {
                host.Start();
                Until(() => DbGet("directory/" + host.NormId), 5000);
                string pin = host.Host.Config.Data.DisplayPinHint;

                // Each case has its own message: a malformed code, an unknown desk, and a wrong
                // PIN.
                Assert.StartsWith("Digite um código TalneTix válido", caller.Broker.RequestRemoteSession("12", false, null).Error);
                Assert.Equal("Computador não encontrado ou nunca conectado.", caller.Broker.RequestRemoteSession("000 000 000", false, null).Error);
                Assert.Equal("PIN incorreto.", caller.Broker.RequestRemoteSession(host.DeskId, false, "0000").Error);

                OutgoingConnectResult ok = caller.Broker.RequestRemoteSession(host.DeskId, false, pin);
                Assert.True(ok.Ok, ok.Error);
                Assert.Equal(host.DeskId, ok.DeskId);
                // The best URL is expected to be the first local IPv4 address with the host's
                // port.
                Assert.Equal("http://" + ConfigManager.GetLocalIpv4Addresses()[0] + ":" + host.Host.Config.Data.Port, ok.BestBaseUrl);
                Assert.Equal(200, StatsWithTicket(host, ok.Ticket));

                // Same account: let in without a PIN.
                string email = "mesma" + ConfigManager.RandomHex(4) + "@exemplo.com";
                Assert.True(host.Broker.RegisterAccount(email, "segredo1", out string err), err);
                Assert.True(caller.Broker.LoginAccount(email, "segredo1", out err), err);
                // true asks for the same-account route, and no PIN is sent.
                OutgoingConnectResult mine = caller.Broker.RequestRemoteSession(host.DeskId, true, null);
                Assert.True(mine.Ok, mine.Error);
                Assert.Equal(200, StatsWithTicket(host, mine.Ticket));

                host.Host.Config.Data.RequireCustomPassword = true;
                // Republishing puts requiresPassword in the directory, so the caller gets
                // NeedsPassword instead of an error.
                host.Broker.PublishPresenceNow(true);
                OutgoingConnectResult needs = caller.Broker.RequestRemoteSession(host.DeskId, false, null);
                Assert.True(needs.NeedsPassword);
                Assert.Equal(host.DeskId, needs.DeskId);

                host.Broker.Stop();
                // After Stop the directory shows lastSeenMs 0, which the caller reports as
                // offline.
                Assert.Equal("Este computador está offline no momento.", caller.Broker.RequestRemoteSession(host.DeskId, false, pin).Error);
            }
        }

        [Fact]
        public void NormalHost_RefusesWithTheGatesReason()
        {
            using (var h = new CloudHost(gateSelfTest: false))
            {
                // The gate's reason is read first; it must appear unchanged both in the inbox
                // answer and in the caller's error.
                Assert.False(h.Host.Gate.AllowConnections(out string reason));
                h.Start();
                var s = Answer(Ask(h, "pin", h.Host.Config.Data.DisplayPinHint));
                Assert.Equal("rejected", s["status"]);
                Assert.Equal(reason, s["reason"]);
                Assert.Equal(reason, h.Broker.RequestRemoteSession(h.DeskId, false, h.Host.Config.Data.DisplayPinHint).Error);
            }
        }
    }
}
