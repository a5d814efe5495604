/*
 * Checks how Config loads, saves and sets up rules across two sibling directories, "stable" and
 * "legacy", under a fresh temporary root for each test. Each case writes its input files with
 * owner-only permissions and calls Config or PrivateStorage. It then asserts either the file text
 * left behind or the snake-case message of the InvalidOperationException. Load is expected to copy
 * a legacy file into the stable directory and ConfigureRules to retire the legacy file. Save is
 * expected to refuse changing or dropping the binding it first stored, and to leave the file as it
 * was.
 */
using System;
using System.IO;
using Xunit;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Left without its closing brace so cases can append more members; Good closes it into a
        /// file the tests accept, with token "t".
        /// </summary>
        private const string Base = "{\"token\":\"t\",\"api_url\":\"http://127.0.0.1:1\",\"outbox_dir\":\"o\"";
        private const string Good = Base + "}";

        // PrivateStorage reads only files that only their owner may read and write.
        private static void WritePrivate(string directory, string text)
        {
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, Config.FileName);
            File.WriteAllText(file, text);
            // File.SetUnixFileMode is unsupported on Windows, so these tests need a Unix-like
            // system; the mode is set after the write, replacing whatever the process umask gave
            // the new file.
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        private static void InRoot(Action<string, string> test)
        {
            // Neither child directory is created here: each case makes the ones it needs, so a
            // missing directory is part of what Load sees. The recursive delete in finally clears
            // everything even after a failed assertion.
            string root = Directory.CreateTempSubdirectory("zl-config").FullName;
            try { test(Path.Combine(root, "stable"), Path.Combine(root, "legacy")); }
            finally { Directory.Delete(root, true); }
        }

        /// <summary>
        /// With only a legacy file, it is copied. Two identical files load, and no files at all
        /// make Load return null. A legacy file that adds card_pattern conflicts with the stable
        /// one. A blank token is invalid, and an unparsable legacy file is refused even though a
        /// good stable file exists.
        /// </summary>
        [Theory]
        [InlineData(null, Good, null)]
        [InlineData(Good, Good, null)]
        [InlineData(null, null, null)]
        [InlineData(Good, Base + ",\"card_pattern\":\"x\"}", "configuration_conflict")]
        [InlineData(null, "{\"token\":\" \"}", "configuration_invalid")]
        [InlineData(Good, "not json", "configuration_invalid")]
        public void LoadCopiesTheLegacyFileOrRefusesAConflict(string stable, string legacy, string refusal)
        {
            InRoot((stableDir, legacyDir) =>
            {
                if (stable != null) WritePrivate(stableDir, stable);
                if (legacy != null) WritePrivate(legacyDir, legacy);
                if (refusal != null)
                {
                    Assert.Equal(refusal, Assert.Throws<InvalidOperationException>(() => Config.Load(stableDir, legacyDir)).Message);
                    return;
                }
                var config = Config.Load(stableDir, legacyDir);
                // The stable file must hold exactly the stable text if there was one, else the
                // copied legacy text; in the no-file case both sides are null because config is
                // null.
                Assert.Equal(stable ?? legacy, config == null ? null : File.ReadAllText(Path.Combine(stableDir, Config.FileName)));
                // Every successful case with a legacy file has token "t"; only the no-file case
                // expects no config at all.
                Assert.Equal(legacy == null ? null : "t", config?.Token);
            });
        }

        /// <summary>
        /// Each case first saves Good, then tries next. Extra members such as card_pattern pass. A
        /// different token or a dropped api_url is a binding conflict, a dropped outbox_dir an
        /// outbox conflict, and a dropped token plainly invalid.
        /// </summary>
        [Theory]
        [InlineData(Good, null)]
        [InlineData(Base + ",\"card_pattern\":\"x\",\"extra\":1}", null)]
        [InlineData("{\"token\":\"u\",\"api_url\":\"http://127.0.0.1:1\",\"outbox_dir\":\"o\"}", "configuration_binding_conflict")]
        [InlineData("{\"token\":\"t\",\"outbox_dir\":\"o\"}", "configuration_binding_conflict")]
        [InlineData("{\"token\":\"t\",\"api_url\":\"http://127.0.0.1:1\"}", "configuration_outbox_conflict")]
        [InlineData("{\"api_url\":\"http://127.0.0.1:1\",\"outbox_dir\":\"o\"}", "configuration_invalid")]
        public void SaveKeepsTheBinding(string next, string refusal)
        {
            InRoot((stableDir, legacyDir) =>
            {
                Config.Save(stableDir, Good);
                string file = Path.Combine(stableDir, Config.FileName);
                if (refusal == null)
                {
                    Config.Save(stableDir, next);
                    Assert.Equal(next, File.ReadAllText(file));
                    return;
                }
                Assert.Equal(refusal, Assert.Throws<InvalidOperationException>(() => Config.Save(stableDir, next)).Message);
                // A refused save leaves the earlier Good text in place byte for byte.
                Assert.Equal(Good, File.ReadAllText(file));
            });
        }

        [Fact]
        public void ConfigureRulesRetiresTheLegacyCopyAndKeepsUnknownKeys()
        {
            InRoot((stableDir, legacyDir) =>
            {
                var discount = Guid.NewGuid();
                // Only the legacy directory has a file, with rules checkout off and an unknown
                // member, so ConfigureRules has to start from that file.
                WritePrivate(legacyDir, Base + ",\"rules_checkout_enabled\":false,\"extra\":\"kept\"}");
                Config.ConfigureRules(stableDir, legacyDir, discount);
                Assert.False(File.Exists(Path.Combine(legacyDir, Config.FileName)));
                // Loading afterwards finds the stable copy with rules checkout on and the discount
                // type id in hyphenated "D" form. The unknown member is still present in the raw
                // text.
                var config = Config.Load(stableDir, legacyDir);
                Assert.True(config.RulesCheckoutEnabled);
                Assert.Equal(discount.ToString("D"), config.RulesDiscountTypeId);
                Assert.Contains("\"extra\":\"kept\"", File.ReadAllText(Path.Combine(stableDir, Config.FileName)));
            });
        }

        // A replacing write makes the file when there is none yet, then replaces it.
        [Fact]
        public void ReplacingWriteCreatesThenReplaces()
        {
            InRoot((stableDir, legacyDir) =>
            {
                string file = Path.Combine(stableDir, Config.FileName);
                // The stable directory does not exist yet, so this test expects the first write to
                // create it for the read below to succeed.
                PrivateStorage.AtomicWrite(file, new byte[] { 1 }, true);
                PrivateStorage.AtomicWrite(file, new byte[] { 2 }, true);
                Assert.Equal(new byte[] { 2 }, PrivateStorage.Read(file));
            });
        }
    }
}
