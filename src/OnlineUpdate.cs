/*
 * Fetches a signed release manifest from the fixed origin and checks its RSA SHA-256 signature
 * against a public key stored as an assembly resource. It then validates every field before
 * returning a Release. Callers compare versions with IsNewer, then call DownloadAndExtract. That
 * method downloads the archive, checks its length and SHA-256 against the manifest, unpacks it
 * under local application data and returns the installer path. Both network calls go through Open,
 * which tries a direct connection and then the default proxy. ConfigureLicenseOrigin writes the
 * origin into a roaming settings file only when that file is absent or points at a loopback
 * address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class OnlineUpdate
{
    public const string Origin = "https://updates.example";
    public const int InstallerRevision = 3;
    private const string Installer = "HunnyMoviraInstaller.exe";
    /// <summary>
    /// Shared by manifest and license-file parsing; JSON text longer than 32768 characters makes
    /// the serializer throw.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32768 };

    public static Release Check()
    {
        using (HttpWebResponse response = Open(Origin + "/updates/latest-signed.json"))
        using (Stream source = response.GetResponseStream())
        using (MemoryStream buffer = new MemoryStream())
        {
            // The running total is checked before each write, so reading stops as soon as the body
            // would pass 32768 bytes instead of buffering a body of any size.
            byte[] chunk = new byte[4096];
            int count;
            while ((count = source.Read(chunk, 0, chunk.Length)) > 0)
            {
                if (buffer.Length + count > 32768) throw new IOException("发布清单过大。");
                buffer.Write(chunk, 0, count);
            }
            return ReadManifest(Encoding.UTF8.GetString(buffer.ToArray()));
        }
    }

    /// <summary>
    /// The payload's fields are parsed only after the RSA check passes on the raw decoded payload
    /// bytes.
    /// </summary>
    public static Release ReadManifest(string source)
    {
        Envelope envelope = Json.Deserialize<Envelope>(source);
        if (envelope == null || string.IsNullOrEmpty(envelope.payload) || string.IsNullOrEmpty(envelope.signature))
            throw new IOException("发布清单缺少签名。");
        // Malformed Base64 throws FormatException here, which reaches the caller as is rather than
        // as an IOException.
        byte[] payload = Convert.FromBase64String(envelope.payload);
        byte[] signature = Convert.FromBase64String(envelope.signature);
        using (StreamReader key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdatePublicKey")))
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            // Keeps the imported public key from being saved in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(key.ReadToEnd());
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("发布清单签名无效。");
        }
        Release release = Json.Deserialize<Release>(Encoding.UTF8.GetString(payload));
        Uri url;
        // Example: version "1.1.078" passes, "1.1.78" fails because the last part needs exactly
        // three digits. The URL must have exactly Origin's scheme, host and port, the path
        // /downloads/ plus the signed filename, and no query, fragment or user info.
        if (release == null || release.product != "Hunny Movira" || release.platform != "windows" ||
            !Regex.IsMatch(release.version ?? "", @"^\d{1,2}\.\d{1,2}\.\d{3}$") || release.installerRevision < 1 ||
            release.bytes < 1 || release.bytes > 4294967296L || !Regex.IsMatch(release.sha256 ?? "", "^[0-9a-f]{64}$") ||
            !Regex.IsMatch(release.filename ?? "", @"^[A-Za-z0-9_.-]+\.zip$") || !Uri.TryCreate(release.url, UriKind.Absolute, out url) ||
            url.GetLeftPart(UriPartial.Authority) != Origin || url.AbsolutePath != "/downloads/" + release.filename || url.Query != "" || url.Fragment != "" || url.UserInfo != "")
            throw new IOException("发布清单与产品不匹配。");
        return release;
    }

    /// <summary>
    /// Version parses "1.1.078" as 1.1.78. An equal version counts as newer only when the manifest
    /// revision beats the built-in 3. Example: 1.1.078 revision 4 against installed 1.1.078 returns
    /// true. A malformed installedVersion throws.
    /// </summary>
    public static bool IsNewer(Release release, string installedVersion)
    {
        int comparison = new Version(release.version).CompareTo(new Version(installedVersion));
        return comparison > 0 || comparison == 0 && release.installerRevision > InstallerRevision;
    }

    private static HttpWebResponse Open(string url)
    {
        // OR-ing adds TLS 1.2 without disabling protocols the process already allows.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        try { return OpenConnection(url, null, 8000); }
        catch (WebException ex)
        {
            // The proxy retry happens only when no HTTP response arrived at all, such as a
            // connection failure or timeout. A server that answered with an error status is not
            // retried.
            if (ex.Response != null || WebRequest.DefaultWebProxy == null) throw;
            return OpenConnection(url, WebRequest.DefaultWebProxy, 10000);
        }
    }

    /// <summary>
    /// A null Proxy forces a direct connection. With redirects off, a 3xx response reaches the
    /// status check and is refused, so requests stay on the URL that was validated.
    /// </summary>
    private static HttpWebResponse OpenConnection(string url, IWebProxy proxy, int timeout)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Proxy = proxy;
        request.KeepAlive = false;
        request.AllowAutoRedirect = false;
        request.Timeout = timeout;
        request.ReadWriteTimeout = 30000;
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException("下载服务暂不可用。"); }
        return response;
    }

    /// <summary>
    /// Each call uses its own random download- folder under the updates folder. On success the
    /// folder stays because it holds the extracted installer.
    /// </summary>
    public static string DownloadAndExtract(Release release, Action<int> progress)
    {
        string updates = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HunnyMovira", "updates"));
        string work = Path.Combine(updates, "download-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        string archive = Path.Combine(work, release.filename);
        try
        {
            using (HttpWebResponse response = Open(release.url))
            using (Stream source = response.GetResponseStream())
            using (FileStream file = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // A Content-Length of -1 means unknown; then only the running count below limits
                // the size.
                if (response.ContentLength >= 0 && response.ContentLength != release.bytes) throw new IOException("安装包大小不匹配。");
                byte[] chunk = new byte[128 * 1024];
                long received = 0;
                int count, lastProgress = -1;
                while ((count = source.Read(chunk, 0, chunk.Length)) > 0)
                {
                    received += count;
                    if (received > release.bytes) throw new IOException("安装包超过清单大小。");
                    file.Write(chunk, 0, count);
                    // Integer percent in long arithmetic: 50,000,000 of 200,000,000 bytes gives
                    // 25. The callback fires only when the value changes.
                    int current = (int)(received * 100 / release.bytes);
                    if (current != lastProgress) { progress(current); lastProgress = current; }
                }
                if (received != release.bytes) throw new IOException("安装包下载不完整。");
            }
            using (SHA256 sha = SHA256.Create())
            using (FileStream file = File.OpenRead(archive))
            {
                // Same lowercase 64-hex form that ReadManifest requires of release.sha256.
                string actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                if (actual != release.sha256) throw new IOException("安装包 SHA-256 校验失败。");
            }
            string extract = Path.Combine(work, "installer");
            Directory.CreateDirectory(extract);
            ZipFile.ExtractToDirectory(archive, extract);
            string installer = Path.Combine(extract, Installer);
            // The installer and the runtime integrity file must both be present. The zip is then
            // deleted, leaving only the unpacked files.
            if (!File.Exists(installer) || !File.Exists(Path.Combine(extract, "payload", "HunnyMovira", "runtime", "integrity.dat")))
                throw new IOException("安装包文件不完整。");
            File.Delete(archive);
            return installer;
        }
        catch
        {
            // Only a folder sitting directly in updates with the download- prefix is removed.
            // Delete errors are swallowed so the original exception is the one rethrown.
            if (Path.GetDirectoryName(Path.GetFullPath(work)) == updates && Path.GetFileName(work).StartsWith("download-", StringComparison.Ordinal))
            {
                try { Directory.Delete(work, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            throw;
        }
    }

    /// <summary>
    /// Returns false without writing if the existing file fails to parse, lacks "origin" or has a
    /// non-loopback origin. This leaves a non-loopback origin untouched.
    /// </summary>
    public static bool ConfigureLicenseOrigin(string roamingDirectory)
    {
        string directory = Path.Combine(roamingDirectory, "HunnyMovira"), file = Path.Combine(directory, "online-license.json");
        if (File.Exists(file))
        {
            string content = File.ReadAllText(file, Encoding.UTF8);
            Dictionary<string, string> existing;
            try { existing = Json.Deserialize<Dictionary<string, string>>(content); }
            catch (ArgumentException) { return false; }
            string value;
            Uri url;
            if (existing == null || !existing.TryGetValue("origin", out value) || !Uri.TryCreate(value, UriKind.Absolute, out url) || !url.IsLoopback) return false;
        }
        Directory.CreateDirectory(directory);
        // Writing to a temp file and then replacing or moving it means the settings file holds
        // either old or new content. The finally block removes the temp file if a step failed.
        string temp = Path.Combine(directory, "online-license-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temp, Json.Serialize(new { origin = Origin }), new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            return true;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Lowercase property names match the JSON keys, which JavaScriptSerializer maps by name.
    /// </summary>
    private sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
    public sealed class Release
    {
        public string product { get; set; } public string platform { get; set; } public string version { get; set; }
        public int installerRevision { get; set; } public string filename { get; set; } public long bytes { get; set; }
        public string sha256 { get; set; } public string url { get; set; }
    }
}
