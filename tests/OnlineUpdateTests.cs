/*
 * Exercises the update client's manifest reading, version comparison, download and license-origin
 * setup against the served release. Release builds the JSON text of a release manifest. Envelope
 * wraps any payload with an openssl signature made by key.pem from the test output folder, so a
 * test can sign one text and present another. The download tests point XDG_DATA_HOME at Temp
 * through WithVariable, so the updates folder lands under Temp and is deleted with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

/// <summary>Check and DownloadAndExtract talk to the update server stand-in (stubs/update-server/start).</summary>
public class OnlineUpdateTests : TempFolder
{
    /// <summary>
    /// Default download location that Release writes into the manifest; ReadManifest must hand it
    /// back unchanged for a correctly signed envelope.
    /// </summary>
    private const string Url = "https://updates.example/downloads/HunnyMovira-1.1.078.zip";

    private static string Release(string product = "Hunny Movira", string url = Url)
    {
        // The JSON is built by concatenation, so product and url must not contain quotes. The hash
        // is 64 copies of one hex character, the length of a SHA-256 hex digest.
        return "{\"product\":\"" + product + "\",\"platform\":\"windows\",\"version\":\"1.1.078\",\"installerRevision\":3,\"filename\":\"HunnyMovira-1.1.078.zip\",\"bytes\":10,\"sha256\":\""
            + new string('a', 64) + "\",\"url\":\"" + url + "\"}";
    }

    /// <summary>An envelope with payload as its payload and a signature over signed, made the way the stand-in signs.</summary>
    private static string Envelope(string payload, string signed)
    {
        // No -out is given, so openssl reads the text to sign from standard input and writes the
        // raw signature to standard output; openssl must be on PATH.
        var openssl = Process.Start(new ProcessStartInfo("openssl", "dgst -sha256 -sign \"" + Path.Combine(Output, "key.pem") + "\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        byte[] bytes = Encoding.UTF8.GetBytes(signed);
        openssl.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
        // Closing standard input marks the end of the data, and openssl signs only after that.
        openssl.StandardInput.Close();
        var signature = new MemoryStream();
        // Output is drained before WaitForExit so that a full pipe cannot leave openssl blocked
        // while the test waits on it.
        openssl.StandardOutput.BaseStream.CopyTo(signature);
        openssl.WaitForExit();
        // The payload is base64 of the UTF-8 text and the signature is base64 of the raw bytes;
        // payload and signed differ only when a test wants a mismatch.
        return "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "\",\"signature\":\"" + Convert.ToBase64String(signature.ToArray()) + "\"}";
    }

    /// <summary>
    /// Where DownloadAndExtract works when XDG_DATA_HOME is Temp, as the assertions on the
    /// installer path and the download-* folders require.
    /// </summary>
    private string Updates { get { return Path.Combine(Temp, "HunnyMovira", "updates"); } }

    [Fact]
    public void CheckReturnsTheServedReleaseAndDownloadAndExtractReturnsItsInstaller()
    {
        OnlineUpdate.Release release = OnlineUpdate.Check();
        Assert.Equal("1.1.078", release.version);
        // 1.1.078 against 1.1.077 makes the served release newer on version alone.
        Assert.True(OnlineUpdate.IsNewer(release, "1.1.077"));

        var progress = new List<int>();
        string installer = null;
        // progress.Add records every reported percentage, and the last one must be 100.
        WithVariable("XDG_DATA_HOME", Temp, () => installer = OnlineUpdate.DownloadAndExtract(release, progress.Add));
        Assert.Equal("HunnyMoviraInstaller.exe", Path.GetFileName(installer));
        Assert.True(File.Exists(installer));
        Assert.StartsWith(Updates, installer);
        Assert.Equal(100, progress[progress.Count - 1]);
    }

    [Fact]
    public void DownloadAndExtractRefusesAZipThatIsNotTheReleaseAndRemovesItsWork()
    {
        // Each key is the exact IOException message expected after its paired edit: a zeroed hash,
        // or a declared size one byte short of the served file.
        var breakages = new Dictionary<string, Action<OnlineUpdate.Release>>
        {
            { "安装包 SHA-256 校验失败。", release => release.sha256 = new string('0', 64) },
            { "安装包超过清单大小。", release => release.bytes-- },
        };
        foreach (var breakage in breakages)
        {
            // A fresh release for each breakage keeps only one edit in effect.
            OnlineUpdate.Release release = OnlineUpdate.Check();
            breakage.Value(release);
            WithVariable("XDG_DATA_HOME", Temp, () =>
                Assert.Equal(breakage.Key, Assert.Throws<IOException>(() => OnlineUpdate.DownloadAndExtract(release, p => { })).Message));
            // A leftover download-* folder would mean the failure path did not remove its work.
            Assert.Empty(Directory.GetDirectories(Updates, "download-*"));
        }
    }

    [Fact]
    public void ReadManifestRefusesBadSignaturesAndReleasesOfAnotherProductOrOrigin()
    {
        string release = Release();
        Assert.Equal(Url, OnlineUpdate.ReadManifest(Envelope(release, release)).url);
        // The payload says 1.1.079 but the signature covers the 1.1.078 text, so the signature
        // must be checked against the payload bytes actually sent.
        Assert.Equal("发布清单签名无效。", Assert.Throws<IOException>(() => OnlineUpdate.ReadManifest(Envelope(release.Replace("1.1.078", "1.1.079"), release))).Message);
        Assert.Equal("发布清单缺少签名。", Assert.Throws<IOException>(() => OnlineUpdate.ReadManifest("{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(release)) + "\"}")).Message);
        // Both manifests are validly signed, so the refusal must come from the product name or
        // from the host in the url.
        foreach (string broken in new[] { Release(product: "Other Product"), Release(url: "https://downloads.other.example/downloads/HunnyMovira-1.1.078.zip") })
            Assert.Equal("发布清单与产品不匹配。", Assert.Throws<IOException>(() => OnlineUpdate.ReadManifest(Envelope(broken, broken))).Message);
    }

    [Fact]
    public void IsNewerComparesVersionsPartByPartAndThenTheInstallerRevision()
    {
        // 1.2.000 beats 1.1.078 on the second part, whatever the revision.
        Assert.True(OnlineUpdate.IsNewer(new OnlineUpdate.Release { version = "1.2.000", installerRevision = 1 }, "1.1.078"));
        Assert.False(OnlineUpdate.IsNewer(new OnlineUpdate.Release { version = "1.1.077", installerRevision = 9 }, "1.1.078"));
        // With equal versions the release's installerRevision is compared with
        // OnlineUpdate.InstallerRevision, and only a strictly greater one counts.
        Assert.True(OnlineUpdate.IsNewer(new OnlineUpdate.Release { version = "1.1.078", installerRevision = OnlineUpdate.InstallerRevision + 1 }, "1.1.078"));
        Assert.False(OnlineUpdate.IsNewer(new OnlineUpdate.Release { version = "1.1.078", installerRevision = OnlineUpdate.InstallerRevision }, "1.1.078"));
        // Parts compare as numbers: 078 is 78, which beats 77, whereas a text comparison of "078"
        // with "77" would rank it lower.
        Assert.True(OnlineUpdate.IsNewer(new OnlineUpdate.Release { version = "1.1.078", installerRevision = 1 }, "1.1.77"));
    }

    [Fact]
    public void ConfigureLicenseOriginWritesOrReplacesOnlyALoopbackOrigin()
    {
        string file = Path.Combine(Temp, "HunnyMovira", "online-license.json"), written = "{\"origin\":\"https://updates.example\"}";
        // With no file yet, one is written and true is returned.
        Assert.True(OnlineUpdate.ConfigureLicenseOrigin(Temp));
        Assert.Equal(written, File.ReadAllText(file));

        // A loopback origin is replaced with the release origin and still returns true.
        File.WriteAllText(file, "{\"origin\":\"http://127.0.0.1:8080\"}");
        Assert.True(OnlineUpdate.ConfigureLicenseOrigin(Temp));
        Assert.Equal(written, File.ReadAllText(file));

        // Another remote origin and an unparseable file are both kept byte for byte, with false
        // returned.
        foreach (string kept in new[] { "{\"origin\":\"https://license.other.example\"}", "{\"origin\":" })
        {
            File.WriteAllText(file, kept);
            Assert.False(OnlineUpdate.ConfigureLicenseOrigin(Temp));
            Assert.Equal(kept, File.ReadAllText(file));
        }
        // A single file in the folder means the writes left no temporary or backup file behind.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)));
    }
}
