/*
 * Shared temp-folder helpers and end-to-end tests of the upgrader's entry point. TempFolder gives
 * each test a fresh folder under the system temp path and deletes it on Dispose. It also offers
 * Snapshot, for comparing whole trees, and WithVariable, for scoped environment changes.
 * QuickUpgradeTests copies the 1.1.077 sample from the output folder and runs Main through
 * reflection, with command-line arguments or with none for the window. Each test then compares the
 * install tree with the sample overlaid by PatchBundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window test changes XDG_CONFIG_HOME and the download tests XDG_DATA_HOME, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for every test, so each test gets its own Temp folder.
/// </summary>
public abstract class TempFolder : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so concurrent or repeated runs never
    /// share a folder.
    /// </summary>
    protected readonly string Temp = Path.Combine(Path.GetTempPath(), "quickupgrade-tests-" + Guid.NewGuid().ToString("N"));
    protected static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

    protected TempFolder() { Directory.CreateDirectory(Temp); }

    /// <summary>
    /// Recursive delete removes everything a test or the code under test left inside Temp.
    /// </summary>
    public void Dispose() { Directory.Delete(Temp, true); }

    /// <summary>Every file under a directory, by relative path, with its bytes.</summary>
    protected static Dictionary<string, string> Snapshot(string directory)
    {
        // Keys drop the directory and its separator and use forward slashes, so trees at different
        // places compare by relative path; base64 values let dictionary equality compare contents.
        return Directory.GetFiles(directory, "*", SearchOption.AllDirectories).ToDictionary(
            file => file.Substring(directory.Length + 1).Replace('\\', '/'), file => Convert.ToBase64String(File.ReadAllBytes(file)));
    }

    /// <summary>Swaps an environment variable for the length of one action.</summary>
    protected static void WithVariable(string name, string value, Action action)
    {
        // saved is null when the variable was unset, and setting null removes it again, so absence
        // is restored too.
        string saved = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        try { action(); }
        finally { Environment.SetEnvironmentVariable(name, saved); }
    }
}

public class QuickUpgradeTests : TempFolder
{
    private static readonly string Sample = Path.Combine(Output, "sample-1.1.077"), Bundle = Path.Combine(Output, "PatchBundle");

    private string CopySample(string destination)
    {
        foreach (string file in Directory.GetFiles(Sample, "*", SearchOption.AllDirectories))
        {
            // Taking the path relative to Sample keeps the sample's subfolder layout under
            // destination.
            string target = Path.Combine(destination, file.Substring(Sample.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return destination;
    }

    private static int Run(params string[] args)
    {
        // Passes args as Main's single string[] parameter and returns its exit code, which the
        // cast requires to be an int.
        return (int)typeof(OnlineUpdate).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    /// <summary>The sample as 1.1.078 leaves it: the bundle's files over the sample's, less the plan.</summary>
    private static Dictionary<string, string> Upgraded()
    {
        var expected = Snapshot(Sample);
        // patch-plan.json describes the patch and must not end up in the install.
        foreach (var file in Snapshot(Bundle)) if (file.Key != "patch-plan.json") expected[file.Key] = file.Value;
        return expected;
    }

    [Fact]
    public void CheckUpgradesTheSampleOnceAndThenLeavesItAlone()
    {
        string install = CopySample(Path.Combine(Temp, "HunnyMovira"));
        var upgraded = Upgraded();

        Assert.Equal(0, Run("--check", install));
        Assert.Equal(upgraded, Snapshot(install));
        // targetIntegrity is the lower-case hex SHA-256 that integrity.dat must hash to;
        // BitConverter yields dashed upper-case hex, hence Replace and ToLowerInvariant.
        string target = Regex.Match(File.ReadAllText(Path.Combine(Bundle, "patch-plan.json")), "\"targetIntegrity\": \"(\\w+)\"").Groups[1].Value;
        using (SHA256 sha = SHA256.Create())
            Assert.Equal(target, BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(install, "runtime", "integrity.dat")))).Replace("-", "").ToLowerInvariant());
        // Only the install itself may remain in Temp, so no working folder is left beside it.
        Assert.Equal(new[] { install }, Directory.GetDirectories(Temp));

        // A second run on the upgraded install must still exit 0 and change nothing.
        Assert.Equal(0, Run("--check", install));
        Assert.Equal(upgraded, Snapshot(install));
    }

    [Fact]
    public void CheckRefusesInstallsItCannotUpgradeAndLeavesThemAsTheyWere()
    {
        // Each key names the install's folder, and its edit makes the install impossible to
        // upgrade.
        var breakages = new Dictionary<string, Action<string>>
        {
            { "no version manifest", install => File.Delete(Path.Combine(install, "runtime", "integrity.dat")) },
            { "another version", install => File.WriteAllText(Path.Combine(install, "runtime", "integrity.dat"), "Hunny Movira 1.1.076\n") },
            { "a changed unchanged file", install => File.AppendAllText(Path.Combine(install, "index.html"), "edited\n") },
        };
        // Console.Error is captured per breakage and always restored, even when an assertion
        // fails.
        TextWriter savedError = Console.Error;
        try
        {
            foreach (var breakage in breakages)
            {
                string install = CopySample(Path.Combine(Temp, breakage.Key));
                breakage.Value(install);
                var before = Snapshot(install);
                var error = new StringWriter();
                Console.SetError(error);

                // Exit code 2 is a refusal, which must come with a message on standard error and
                // an untouched tree.
                Assert.Equal(2, Run("--check", install));
                Assert.NotEqual("", error.ToString().Trim());
                Assert.Equal(before, Snapshot(install));
            }
        }
        finally { Console.SetError(savedError); }
        // Exactly one folder per breakage means a refused run created nothing extra.
        Assert.Equal(breakages.Count, Directory.GetDirectories(Temp).Length);
    }

    [Fact]
    public void WindowUpgradesTheUserLevelInstallWhenStartIsClicked()
    {
        string roaming = Path.Combine(Temp, "config");
        CopySample(Path.Combine(roaming, "Adobe", "CEP", "extensions", "HunnyMovira"));
        WithVariable("XDG_CONFIG_HOME", roaming, () =>
        {
            int result = -1;
            // With no arguments Main opens the window; Windows Forms needs an STA thread, and a
            // background thread cannot keep the test process alive if the window hangs.
            var thread = new Thread(() => result = Run()) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Form form = null;
            Until(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible)) != null);
            Button start = form.Controls.OfType<Button>().Single(b => b.Text == "开始升级");
            Button close = form.Controls.OfType<Button>().Single(b => b.Text == "关闭");

            // Controls are touched only through Invoke, on the form's own thread.
            form.Invoke(new Action(start.PerformClick));
            string report = null;
            // Start stays disabled while the upgrade runs; once it is enabled again, all label
            // texts are joined into one report, and null keeps Until polling.
            Until(() => (report = (string)form.Invoke(new Func<string>(() => start.Enabled ? string.Join("\n", form.Controls.OfType<Label>().Select(l => l.Text)) : null))) != null);
            Assert.Contains("用户级：已升级到 1.1.078。", report);
            Assert.Equal("{\"origin\":\"https://updates.example\"}", File.ReadAllText(Path.Combine(roaming, "HunnyMovira", "online-license.json")));

            form.Invoke(new Action(close.PerformClick));
            // Clicking close must end the window and let Main return 0 within ten seconds.
            Assert.True(thread.Join(10000));
            Assert.Equal(0, result);
        });
    }

    private static void Until(Func<bool> condition)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds, then asserts once more so a timeout
        // fails the test instead of passing silently.
        for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }
}
