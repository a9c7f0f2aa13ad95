/*
 * Patches an existing install in place from a zip embedded as the PatchBundle resource. With
 * "--check <dir>", Main runs Apply on that one folder, returning 0, or 2 with the message on
 * stderr. Otherwise it shows a dialog whose button runs UpgradeInstalled on a worker thread.
 * UpgradeInstalled tries the per-user and shared extension folders and, after any success, sets
 * the license origin. Apply matches the install's integrity file to the plan, verifies unchanged
 * files, stages new files and backups beside the install, swaps them in and rolls back on failure.
 * Child and CheckPath confine paths to a root and refuse reparse points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class QuickUpgrade
{
    /// <summary>
    /// Its hash identifies the installed build. It is committed last, so it reaches the target hash
    /// only after every changed file is in place.
    /// </summary>
    private const string Manifest = "runtime/integrity.dat";

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--check")
        {
            try { Apply(args[1]); return 0; }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 2; }
        }
        Application.EnableVisualStyles();
        using (var form = new Form { Text = "Hunny Movira 快速升级", StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, ClientSize = new Size(455, 244),
            Font = new Font("Microsoft YaHei UI", 9F), BackColor = Color.FromArgb(31, 24, 43), ForeColor = Color.White })
        {
            var title = new Label { Text = "升级到 1.1.078", Location = new Point(20, 16), Size = new Size(410, 32), Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold) };
            var details = new Label { Location = new Point(20, 58), Size = new Size(412, 124), Text = "适用于已安装 1.1.077 的电脑。升级会保留可复用的模型、组件和个人设置。请先保存工程并关闭 After Effects。" };
            var start = new Button { Text = "开始升级", Location = new Point(242, 194), Size = new Size(88, 31), BackColor = Color.FromArgb(174, 142, 221), ForeColor = Color.FromArgb(28, 19, 40), UseVisualStyleBackColor = false };
            var close = new Button { Text = "关闭", Location = new Point(344, 194), Size = new Size(88, 31), BackColor = Color.FromArgb(57, 43, 74), ForeColor = Color.White, UseVisualStyleBackColor = false };
            // The handlers capture busy; closing is cancelled while an upgrade runs.
            bool busy = false;
            close.Click += (s, e) => form.Close();
            form.FormClosing += (s, e) => { if (busy) e.Cancel = true; };
            start.Click += async delegate
            {
                // Only the count matters, so the process objects are disposed at once.
                Process[] afterEffects = Process.GetProcessesByName("AfterFX"); bool open = afterEffects.Length > 0;
                foreach (Process p in afterEffects) p.Dispose();
                if (open) { details.Text = "请保存工程、关闭 After Effects，然后再点「开始升级」。"; return; }
                busy = true; start.Enabled = false; close.Enabled = false;
                details.Text = "正在核对安装版本和可复用组件…";
                // The work runs on the thread pool, and the await resumes on the UI thread so
                // details can be set. UpgradeInstalled catches per-folder errors itself.
                try { details.Text = await System.Threading.Tasks.Task.Run(() => UpgradeInstalled()); }
                catch (Exception ex) { details.Text = "升级未完成。" + ex.Message; }
                finally { busy = false; start.Enabled = true; close.Enabled = true; }
            };
            form.Controls.AddRange(new Control[] { title, details, start, close });
            Application.Run(form);
        }
        return 0;
    }

    private static string UpgradeInstalled()
    {
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var roots = new[] {
            new KeyValuePair<string, string>("用户级", Path.Combine(roaming, @"Adobe\CEP\extensions\HunnyMovira")),
            new KeyValuePair<string, string>("系统级", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), @"Adobe\CEP\extensions\HunnyMovira")),
        };
        var output = new StringBuilder();
        // success means at least one folder applied or was already current. The license origin is
        // set only then, and a failure there is reported without undoing the upgrade.
        bool found = false, success = false;
        foreach (var root in roots)
        {
            if (!Directory.Exists(root.Value)) continue;
            found = true;
            // A failure in one folder is recorded and the loop still tries the other.
            try { output.AppendLine(root.Key + "：" + Apply(root.Value)); success = true; }
            catch (Exception ex) { output.AppendLine(root.Key + "：" + ex.Message); }
        }
        if (!found) return "没有找到已安装的 Hunny Movira。请下载完整版安装。";
        if (success)
        {
            try { if (OnlineUpdate.ConfigureLicenseOrigin(roaming)) output.AppendLine("已配置 HUNY 在线授权。"); }
            catch (Exception ex) { output.AppendLine("授权地址未保存。" + ex.Message); }
            output.AppendLine("可以重新打开 After Effects。");
        }
        return output.ToString();
    }

    private static string Apply(string directory)
    {
        // The trailing separator is trimmed so Child's prefix test on root plus separator works.
        string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        CheckPath(root);
        string oldIntegrity = Child(root, Manifest);
        using (var package = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("PatchBundle"), ZipArchiveMode.Read))
        {
            // Required limits the plan entry to 16 MiB.
            var planEntry = Required(package, "patch-plan.json");
            Plan plan;
            using (var reader = new StreamReader(planEntry.Open(), Encoding.UTF8))
                plan = new JavaScriptSerializer().Deserialize<Plan>(reader.ReadToEnd());
            if (!File.Exists(oldIntegrity)) throw new IOException("这个安装缺少版本清单，请使用完整版。");
            string integrity = Hash(oldIntegrity);
            // A folder already at the target returns before any check, so running again changes
            // nothing. Any hash other than base or target is refused.
            if (integrity == plan.targetIntegrity) return "已经是 1.1.078。";
            if (integrity != plan.baseIntegrity) throw new IOException("此小包只支持 1.1.077，请使用完整版。");
            // Matching ignores case, as Windows paths do. Each listed file that is not in changed
            // must already exist with its expected hash.
            var changed = new HashSet<string>(plan.changed, StringComparer.OrdinalIgnoreCase);
            foreach (Entry f in plan.files)
            {
                string target = Child(root, f.path);
                if (!changed.Contains(f.path) && (!File.Exists(target) || Hash(target) != f.sha256)) throw new IOException("已有组件校验失败，请使用完整版。");
            }
            string parent = Path.GetDirectoryName(root);
            // Staging goes in the install's parent under a random name. It holds new/ for
            // extracted files and backup/ for replaced originals.
            string staging = Path.Combine(parent, ".HunnyMovira-upgrade-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            var committed = new List<Change>();
            // Set to false when any rollback step fails. The staging folder is then kept, because
            // its backups may be the only copies of replaced files.
            bool cleanup = true;
            try
            {
                // All extraction and hashing finishes before the first commit, so a bad bundle
                // entry fails without touching the install.
                foreach (Entry f in plan.files) if (changed.Contains(f.path)) Extract(package, f.path, staging, f.sha256);
                Extract(package, Manifest, staging, plan.targetIntegrity);
                foreach (string relative in plan.changed) Commit(root, staging, relative, committed);
                Commit(root, staging, Manifest, committed);
                return "已升级到 1.1.078。";
            }
            catch
            {
                // Undoes commits newest first. A replaced file is restored from its backup and a
                // newly added file is deleted.
                for (int i = committed.Count - 1; i >= 0; i--)
                {
                    Change change = committed[i];
                    try { if (change.Backup == null) File.Delete(change.Target); else File.Replace(change.Backup, change.Target, null); }
                    catch (IOException) { cleanup = false; }
                    catch (UnauthorizedAccessException) { cleanup = false; }
                }
                if (!cleanup) throw new IOException("写入未完成。部分文件无法恢复，回退文件保存在 " + staging + "。");
                throw;
            }
            finally
            {
                // Only a folder directly in the parent with the upgrade prefix is deleted.
                if (cleanup && Path.GetDirectoryName(Path.GetFullPath(staging)) == parent && Path.GetFileName(staging).StartsWith(".HunnyMovira-upgrade-", StringComparison.Ordinal))
                {
                    try { Directory.Delete(staging, true); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
    }

    /// <summary>
    /// An existing target is swapped with File.Replace and its old copy goes to backup/; a new file
    /// is moved in. Each commit is recorded only after its file operation succeeds.
    /// </summary>
    private static void Commit(string root, string staging, string relative, List<Change> committed)
    {
        string target = Child(root, relative), source = Child(staging, "new/" + relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        if (File.Exists(target))
        {
            string backup = Child(staging, "backup/" + relative);
            Directory.CreateDirectory(Path.GetDirectoryName(backup));
            File.Replace(source, target, backup);
            committed.Add(new Change { Target = target, Backup = backup });
        }
        else { File.Move(source, target); committed.Add(new Change { Target = target }); }
    }

    /// <summary>
    /// CreateNew fails if the staged file already exists, for example a path listed twice in
    /// plan.files.
    /// </summary>
    private static void Extract(ZipArchive archive, string relative, string staging, string expected)
    {
        string destination = Child(staging, "new/" + relative);
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        using (Stream input = Required(archive, relative).Open())
        using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            input.CopyTo(output);
        if (Hash(destination) != expected) throw new IOException("升级包文件校验失败。");
    }

    /// <summary>
    /// Rejects rooted paths and resolves "..". Example: root C:\X with "a/../../y" gives C:\y,
    /// which fails the prefix test; the root itself fails it too. The walk then checks every
    /// existing component from the result up to root for reparse points, so a junction inside the
    /// tree cannot redirect a write.
    /// </summary>
    private static string Child(string root, string relative)
    {
        if (Path.IsPathRooted(relative)) throw new IOException("无效的升级文件路径。");
        string full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("无效的升级文件路径。");
        for (string cursor = full; cursor.Length >= root.Length; cursor = Path.GetDirectoryName(cursor))
        {
            CheckPath(cursor);
            if (cursor.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
        }
        return full;
    }

    private static void CheckPath(string path)
    {
        // A path that does not exist yet passes.
        if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("安装目录含重解析点，请使用完整版。");
    }

    private static ZipArchiveEntry Required(ZipArchive archive, string name)
    {
        ZipArchiveEntry entry = archive.GetEntry(name);
        // Rejects a missing entry or one whose uncompressed length is over 16 MiB.
        if (entry == null || entry.Length > 16777216) throw new IOException("升级包不完整。");
        return entry;
    }

    /// <summary>
    /// Lowercase hex, the same form as the plan's hashes.
    /// </summary>
    private static string Hash(string location)
    {
        using (FileStream stream = File.OpenRead(location)) using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private sealed class Entry { public string path { get; set; } public string sha256 { get; set; } }
    private sealed class Plan { public string baseIntegrity { get; set; } public string targetIntegrity { get; set; } public Entry[] files { get; set; } public string[] changed { get; set; } }
    /// <summary>
    /// A null Backup marks a newly added file, which rollback deletes.
    /// </summary>
    private sealed class Change { public string Target, Backup; }
}
