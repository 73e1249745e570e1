/*
 * Tests the licence gate on a fresh config with no licence server reachable, so each outcome comes
 * from local checks. These are self-test mode, the account fields, key shape, cached lease
 * signature and version comparison. Gate builds each service with optional account fields and a
 * cached lease paired with ZeroSig.
 */
using System;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    /// <summary>The licence server can't be reached here: every live check refuses.</summary>
    public class LicenseGateTests
    {
        /// <summary>
        /// The plugin is loaded first, as the program does at start. account fills both the email
        /// and the vault id, and selfTest goes to Initialize unchanged.
        /// </summary>
        private static LicenseGateService Gate(out ConfigManager config, bool account, bool selfTest = false, string cachedLease = "")
        {
            TestEnv.EnsurePlugin();
            config = TestEnv.NewConfig();
            if (account)
            {
                config.Data.AccountEmail = "ana@test.example";
                config.Data.AccountVaultId = "vault01";
            }
            config.Data.CachedLeasePayload = cachedLease;
            config.Data.CachedLeaseSig = ZeroSig;
            return LicenseGateService.Initialize(config, TestEnv.ExePath, selfTest);
        }

        private static readonly string ZeroSig = Convert.ToBase64String(new byte[256]);
        private const string Lease = "v1|ACTIVE_PRO|1|pro|ana@test.example||n|2.4.0|2.4.1||1|4102444800";

        [Fact]
        public void GateRefusesWithoutAccountOrVerifiedLease()
        {
            string reason;
            // In self-test mode connections are allowed with no account. Without it the gate
            // refuses with the free-account message, and key activation asks for sign-in before
            // anything else.
            using (var gate = Gate(out _, false, true)) Assert.True(gate.AllowConnections(out reason));
            using (var gate = Gate(out _, false))
            {
                Assert.False(gate.AllowConnections(out reason));
                Assert.Contains("Conta gratuita obrigatória", reason);
                Assert.False(gate.ActivateLicenseKey("DXO-AAAA-BBBB-CCCC-DDDD", out reason));
                Assert.Contains("Entre na sua conta", reason);
            }
            // A cached lease whose signature does not verify is ignored.
            using (var gate = Gate(out _, true, false, Lease))
            {
                // With an account but a cached lease that fails verification, the gate stays in
                // CHECKING and refuses with the validating message instead of granting from the
                // cache.
                Assert.Equal("CHECKING", gate.CurrentStatus);
                Assert.False(gate.AllowConnections(out reason));
                Assert.Contains("Validando conta", reason);
            }
        }

        [Fact]
        public void KeyActivationRefusesShortKeysAndWithoutServer()
        {
            using (var gate = Gate(out ConfigManager config, true))
            {
                // Even with the spaces and lowercase, a key this short is refused as invalid
                // before any server call. A well-formed key then fails only for lack of
                // connection, and the stored LicenseKey stays empty.
                Assert.False(gate.ActivateLicenseKey(" dxo-12 ", out string msg));
                Assert.Contains("Digite uma chave válida", msg);
                Assert.False(gate.ActivateLicenseKey("DXO-AAAA-BBBB-CCCC-DDDD", out msg));
                Assert.Contains("Sem conexão", msg);
                Assert.Equal("", config.Data.LicenseKey);
            }
        }

        [Fact]
        public void LeaseValidationRejectsEmptyMalformedAndForgedSignatures()
        {
            using (var gate = Gate(out _, true))
            {
                // Empty input, a signature that isn't Base64, and Base64 that doesn't verify all
                // return false, and lease is left null.
                Assert.False(gate.TryValidateLease("", "", null, out ParsedAuthorityLease lease));
                Assert.False(gate.TryValidateLease(Lease, "não é base64", null, out lease));
                Assert.False(gate.TryValidateLease(Lease, ZeroSig, null, out lease));
                Assert.Null(lease);
            }
        }

        [Fact]
        public void VersionCompareIsNumericAndIgnoresPrefixAndSuffix()
        {
            // Parts compare as numbers, so 4 < 10 makes 2.4.1 lower than 2.10.0. A leading v,
            // spaces and a -beta suffix are dropped. 2.4.1 is not lower than text with no version
            // in it, and null counts as lower than 0.0.1.
            Assert.True(LicenseGateService.IsVersionLower("2.4.1", "2.10.0"));
            Assert.False(LicenseGateService.IsVersionLower("2.4.1", "2.4.1"));
            Assert.True(LicenseGateService.IsVersionLower(" v2.4.1-beta ", "2.4.2"));
            Assert.False(LicenseGateService.IsVersionLower("2.4.1", "versão"));
            Assert.True(LicenseGateService.IsVersionLower(null, "0.0.1"));
        }
    }
}
