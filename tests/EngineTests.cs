/*
 * Runs the engine in-process against a freshly started release server that publishes Tunewise
 * 1.2.0, with LORVITOR_SERVER pointing at it so FetchApps reaches it. The tests check that a
 * signed row is accepted and that an altered or absent row is refused. They also check that
 * versions compare numerically and that a download with the wrong checksum leaves no file behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace EldeFen.Tests
{
    /// <summary>Die Regeln, auf denen die Aufgaben ruhen: signierte Freigaben, Versionsvergleich, Prüfsumme.</summary>
    public class EngineTests : Sandbox
    {
        readonly ReleaseServer server = new ReleaseServer();

        public EngineTests()
        {
            server.AddApp(Apps.Tunewise, "1.2.0");
            Environment.SetEnvironmentVariable("LORVITOR_SERVER", server.Url);
        }

        public override void Dispose()
        {
            // Removing the variable makes later lookups fall back to Updater's default address
            // instead of this stopped server.
            Environment.SetEnvironmentVariable("LORVITOR_SERVER", null);
            server.Dispose();
            base.Dispose();
        }

        Dictionary<string, object> Fetch()
        {
            string err;
            Dictionary<string, object> apps = Engine.FetchApps(out err);
            // A successful fetch reports an empty string, not null, as its error.
            Assert.Equal("", err);
            return apps;
        }

        [Fact]
        public void ValidRelease_AcceptsRowSignedWithTheServersKey()
        {
            string err;
            Release r = Engine.ValidRelease(Fetch(), "tunewise", out err);

            Assert.Equal("", err);
            Assert.Equal("1.2.0", r.Version);
            Assert.Equal(server.Url + "/dl/tunewise/1.2.0/Tunewise.zip", r.Url);
        }

        [Theory]
        [InlineData("sig", null, "Freigabe nicht korrekt signiert – gesperrt")]
        [InlineData("url", "/dl/tunewise/1.2.0/Other.zip", "Freigabe nicht korrekt signiert – gesperrt")]
        [InlineData("version", "1.2", "Freigabe nicht korrekt signiert – gesperrt")]
        [InlineData(null, null, "noch nicht verfügbar")]
        public void ValidRelease_RejectsChangedOrMissingRow(string field, string value, string expected)
        {
            var apps = Fetch();
            var rows = (Dictionary<string, object>)apps["apps"];
            var row = (Dictionary<string, object>)rows["tunewise"];
            // Each case changes one signed field or drops the row; only the dropped row yields the
            // not-available message, while every changed field fails the signature check.
            if (field == null) rows.Remove("tunewise");
            else if (field == "sig")   // erstes Zeichen sicher ändern
            {
                string sig = (string)row["sig"];
                // Replacing the first character with '0', or with '1' when it already is '0',
                // always yields a different hex string of the same length.
                row["sig"] = (sig[0] == '0' ? "1" : "0") + sig.Substring(1);
            }
            else if (field == "url") row["url"] = server.Url + value;
            else row[field] = value;

            string err;
            Assert.Null(Engine.ValidRelease(apps, "tunewise", out err));
            Assert.Equal(expected, err);
        }

        [Fact]
        public void Compare_ReadsVersionPartsAsNumbers()
        {
            // Compared as text, "1.10.0" would sort before "1.9.0"; read as numbers, it comes
            // after.
            Assert.True(Engine.Compare("1.10.0", "1.9.0") > 0);
            Assert.True(Engine.Compare("1.9.0", "1.10.0") < 0);
            Assert.Equal(0, Engine.Compare("1.2.0", "1.2.0"));
        }

        [Fact]
        public void Download_DiscardsFileWhoseChecksumDiffersFromTheRow()
        {
            string err;
            Release r = Engine.ValidRelease(Fetch(), "tunewise", out err);
            r.Sha = new string('0', 64);
            string target = Path.Combine(Root, "Tunewise.zip");

            var e = Assert.Throws<IOException>(() => Engine.Download(r, target, new Report(), "Tunewise"));

            Assert.Contains("verworfen", e.Message);
            // Neither the target nor its ".download" temporary may remain after the rejected
            // download.
            Assert.False(File.Exists(target));
            Assert.False(File.Exists(target + ".download"));
        }
    }
}
