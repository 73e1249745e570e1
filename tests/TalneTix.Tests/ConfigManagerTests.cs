/*
 * Checks ConfigManager persistence in a temp directory. Generated ids, PIN and pair code survive a
 * reload. A 7070 port is moved and missing secrets are filled, and a corrupt file is kept as .bad
 * and replaced. Passwords are trimmed and need 4 characters, and device tokens are stored only as
 * hashes and can be revoked. Session tickets only validate under the secret of the config that
 * issued them, and the audit and chat lists are capped.
 */
using System;
using System.IO;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    public class ConfigManagerTests
    {
        [Fact]
        public void NewConfigKeepsItsIdsPinAndRotatedPairCode()
        {
            string dir = TestEnv.TempDir();
            ConfigManager c = new ConfigManager(dir);
            // DeskId is nine digits in three groups, with a first digit from 1 to 9.
            Assert.Matches(@"^[1-9]\d\d \d{3} \d{3}$", c.Data.DeskId);
            string old = c.ActivePairCode;
            c.RotatePairCode();
            // After rotation the previous code no longer verifies.
            Assert.False(c.VerifyPairCode(old));
            // Spaces around the code are trimmed before comparison.
            Assert.True(c.VerifyPairCode(" " + c.ActivePairCode + " "));
            ConfigManager again = new ConfigManager(dir);
            Assert.Equal(c.Data.DeskId, again.Data.DeskId);
            Assert.Equal(c.ActivePairCode, again.ActivePairCode);
            // The PIN shown in DisplayPinHint works as the password.
            Assert.True(again.VerifyPassword(c.Data.DisplayPinHint));
        }

        [Fact]
        public void LoadMovesPort7070FillsMissingSecretsAndReplacesBrokenFiles()
        {
            string dir = TestEnv.TempDir();
            string path = Path.Combine(dir, "config.json");
            File.WriteAllText(path, "{\"Port\":7070,\"DiscoveryPort\":7071,\"PairedDevices\":null}");
            ConfigManager c = new ConfigManager(dir);
            // The old 7070/7071 pair becomes 8480/8481, and "Port":8480 in the file shows the
            // change was saved.
            Assert.Equal(8481, c.Data.DiscoveryPort);
            // A missing ServerSecret is filled with 64 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{64}$", c.Data.ServerSecret);
            // A null PairedDevices list is loaded as empty.
            Assert.Empty(c.Data.PairedDevices);
            Assert.Contains("\"Port\":8480", File.ReadAllText(path));

            File.WriteAllText(path, "{ corrompido");
            ConfigManager fresh = new ConfigManager(dir);
            // An unparseable file yields a new identity, and its old text is kept byte for byte as
            // config.json.bad.
            Assert.NotEqual(c.Data.DeskId, fresh.Data.DeskId);
            Assert.True(fresh.VerifyPassword(fresh.Data.DisplayPinHint));
            Assert.Equal("{ corrompido", File.ReadAllText(path + ".bad"));
        }

        [Fact]
        public void PasswordNeedsFourCharactersAfterTrimming()
        {
            ConfigManager c = TestEnv.NewConfig();
            string pin = c.Data.DisplayPinHint;
            // "  ab  " trims to 2 characters, below the minimum of 4; the throw leaves the PIN
            // valid.
            Assert.Throws<ArgumentException>(() => c.SetPassword("  ab  ", false));
            Assert.True(c.VerifyPassword(pin));
            c.SetPassword(" s3nha ", false);
            Assert.True(c.VerifyPassword("s3nha"));
            // Comparison is case-sensitive.
            Assert.False(c.VerifyPassword("s3nhA"));
            // After a custom password is set, the hint no longer contains it.
            Assert.DoesNotContain("s3nha", c.Data.DisplayPinHint);
        }

        [Fact]
        public void PairedDeviceTokenWorksAcrossRestartsUntilRevoked()
        {
            string dir = TestEnv.TempDir();
            ConfigManager c = new ConfigManager(dir);
            // The token is "<device id>:<secret>", and the device name is stored trimmed.
            string token = c.PairDevice("  Celular da Ana  ", "10.0.0.5", out PairedDevice dev);
            // A different client IP still authenticates.
            Assert.Equal("Celular da Ana", c.AuthenticateDeviceToken(token, "10.0.0.6").Name);
            // The right id with a 48-zero secret fails.
            Assert.Null(c.AuthenticateDeviceToken(dev.Id + ":" + new string('0', 48), "10.0.0.6"));
            // Only the token's hash is stored.
            Assert.DoesNotContain(token.Substring(token.IndexOf(':') + 1), File.ReadAllText(c.ConfigPath));
            ConfigManager restarted = new ConfigManager(dir);
            Assert.NotNull(restarted.AuthenticateDeviceToken(token, "10.0.0.6"));
            restarted.RevokeDevice(dev.Id);
            Assert.Null(restarted.AuthenticateDeviceToken(token, "10.0.0.6"));
            // Revocation is saved, so a fresh load also refuses the token.
            Assert.Null(new ConfigManager(dir).AuthenticateDeviceToken(token, "10.0.0.6"));
        }

        [Fact]
        public void SessionTicketsRejectTamperingAndOtherHostsSecrets()
        {
            ConfigManager c = TestEnv.NewConfig();
            string t = c.IssueSessionTicket("dev01", "Tab|let ç", "127.0.0.1");
            Assert.True(c.ValidateSessionTicket(t, out string id, out string name));
            Assert.Equal("dev01", id);
            Assert.Equal("Tab|let ç", name);
            char[] ch = t.ToCharArray();
            // Changes one character of the ticket to a different letter.
            ch[2] = ch[2] == 'A' ? 'B' : 'A';
            Assert.False(c.ValidateSessionTicket(new string(ch), out id, out name));
            // Another config has a different ServerSecret, so the same ticket fails there.
            Assert.False(TestEnv.NewConfig().ValidateSessionTicket(t, out id, out name));
        }

        [Fact]
        public void AuditLogAndChatKeepOnlyTheNewest()
        {
            ConfigManager c = TestEnv.NewConfig();
            for (int i = 0; i < 300; i++) c.AddAudit("INFO", "a" + i);
            for (int i = 0; i < 120; i++) c.AddChat("PC", "m" + i);
            // Audit keeps the last 250 of 300 entries, so the first is a50; chat keeps 100 of 120,
            // so the first is m20.
            Assert.Equal(250, c.AuditLogs.Count);
            Assert.Equal("a50", c.AuditLogs[0].Message);
            Assert.Equal(100, c.ChatHistory.Count);
            Assert.Equal("m20", c.ChatHistory[0].Text);
        }
    }
}
