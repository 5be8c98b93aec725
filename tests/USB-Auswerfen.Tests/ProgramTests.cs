/*
 * Calls Program.Main in this process for the self-test, the console switches, a second instance
 * and a restore that hits a locked file, and starts the restore helper as a separate process. The
 * constructor runs before every test, since xUnit makes a new instance per test, so each starts
 * from English settings. Exit codes are checked as 0 for success, 1 for a failed action and 2 for
 * wrong arguments, along with the texts on standard output and error. Restore tests build their
 * installations and backups in fresh temp folders with VerifiedBackup.CopyTree and delete what
 * they made in finally blocks.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace UsbAuswerfen.Tests;

public class ProgramTests
{
    /// <summary>
    /// The console reads its language from the saved settings.
    /// </summary>
    public ProgramTests() => new AppSettings { Language = "en" }.Save();

    [Fact]
    public void SelfTestStartRunsEveryCheckAndReportsThem()
    {
        // A fresh folder per run holds the report the self-test writes, and the whole folder is
        // deleted afterwards.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "usb-selftest-" + Guid.NewGuid().ToString("N"))).FullName;
        string report = Path.Combine(folder, "report.json");
        try
        {
            Assert.Equal(0, Program.Main(new[] { "--self-test", report }));
            using var json = JsonDocument.Parse(File.ReadAllText(report));
            Assert.Equal(0, json.RootElement.GetProperty("failed").GetInt32());
            Assert.Equal(19, json.RootElement.GetProperty("results").GetArrayLength());
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// The helper runs as a copy of the program, alone in its folder, as RestoreTool.Offer starts
    /// it: it loads the program's libraries from the installation folder and refuses a backup
    /// changed after it was made, leaving the installation as it was.
    /// </summary>
    [Fact]
    public void RestoreHelperCopyLoadsTheLibrariesAndRefusesAChangedBackup()
    {
        string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "usb-restore-" + Guid.NewGuid().ToString("N"))).FullName;
        string home = Path.Combine(work, "home"), install = Path.Combine(work, "install"), helper = Path.Combine(work, "helper", "restore-helper.exe");
        string backup = Path.Combine(home, "installer-backups", "USB-Auswerfen", "2026.11.1.1");
        // Every library plus each file whose name begins with USB-Auswerfen.exe; together they
        // form the installation the helper must leave unchanged.
        var files = Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".dll") || Path.GetFileName(f).StartsWith("USB-Auswerfen.exe")).ToList();
        Directory.CreateDirectory(install);
        foreach (var file in files) File.Copy(file, Path.Combine(install, Path.GetFileName(file)));
        Directory.CreateDirectory(Path.GetDirectoryName(helper)!);
        // The program assembly is copied alone into its own folder under another name, so it has
        // to load its libraries from the installation folder.
        File.Copy(typeof(Program).Assembly.Location, helper);
        Directory.CreateDirectory(Path.Combine(work, "earlier"));
        File.WriteAllText(Path.Combine(work, "earlier", "USB-Auswerfen.exe"), "earlier version");
        VerifiedBackup.CopyTree(Path.Combine(work, "earlier"), backup);
        // Overwriting a file after CopyTree wrote its manifest makes the backup's hash differ from
        // its record.
        File.WriteAllText(Path.Combine(backup, "USB-Auswerfen.exe"), "changed");

        bool mono = Type.GetType("Mono.Runtime") != null;
        // Under Mono the executable is started through the mono command with the helper path
        // first; the arguments are the backup, the installation and this process's id.
        var start = new ProcessStartInfo(mono ? "mono" : helper, $"{(mono ? $"\"{helper}\" " : "")}--restore-install \"{backup}\" \"{install}\" {Process.GetCurrentProcess().Id}") { UseShellExecute = false };
        // HOME points into the work folder and XDG_DATA_HOME is removed, so the diagnose.log
        // searched below is expected under home.
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        using var child = Process.Start(start)!;
        try
        {
            string log = "";
            var until = DateTime.UtcNow.AddSeconds(60);
            // Polls every 200 ms for up to 60 seconds, stopping early once the expected line
            // appears or the child exits.
            while (!log.Contains("Backup no longer matches its verification record.") && DateTime.UtcNow < until && !child.HasExited)
            {
                Thread.Sleep(200);
                log = string.Concat(Directory.Exists(home) ? Directory.GetFiles(home, "diagnose.log", SearchOption.AllDirectories).Select(File.ReadAllText) : Array.Empty<string>());
            }
            Assert.Contains("Backup no longer matches its verification record.", log);
            // The installation must hold the same file names and, on the next line, the same bytes
            // as before.
            Assert.Equal(files.Select(Path.GetFileName).OrderBy(n => n), Directory.GetFiles(install).Select(Path.GetFileName).OrderBy(n => n));
            Assert.All(files, f => Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(install, Path.GetFileName(f)))));
        }
        finally
        {
            if (!child.HasExited) child.Kill();
            child.WaitForExit();
            Directory.Delete(work, true);
        }
    }

    /// <summary>
    /// A locked file stops the copy of the backup partway; the files it had already overwritten
    /// are copied back from the rollback folder.
    /// </summary>
    [Fact]
    public void RestoreCopiesTheInstallationBackWhenTheBackupCannotBeCopiedOverIt()
    {
        string work = Path.Combine(Path.GetTempPath(), "usb-restore-" + Guid.NewGuid().ToString("N"));
        string install = Path.Combine(work, "install"), earlier = Path.Combine(work, "earlier");
        string backup = Path.Combine(RestoreTool.BackupRoot, "test-" + Guid.NewGuid().ToString("N"));
        // Backup folders present before the test are remembered, so the cleanup deletes only the
        // ones this run created, including any the restore itself adds.
        var before = Directory.Exists(RestoreTool.BackupRoot) ? Directory.GetDirectories(RestoreTool.BackupRoot) : Array.Empty<string>();
        try
        {
            foreach (var (folder, text) in new[] { (install, "current"), (earlier, "earlier") })
            {
                Directory.CreateDirectory(Path.Combine(folder, "lib"));
                File.WriteAllText(Path.Combine(folder, "USB-Auswerfen.exe"), text);
                File.WriteAllText(Path.Combine(folder, "lib", "app.dll"), text);
            }
            VerifiedBackup.CopyTree(earlier, backup);
            int code = 0;
            // Opening lib/app.dll with read sharing only makes any attempt to overwrite it fail
            // while the restore runs.
            using (new FileStream(Path.Combine(install, "lib", "app.dll"), FileMode.Open, FileAccess.Read, FileShare.Read))
                Harness.ClosingModals(() => code = Program.Main(new[] { "--restore-install", backup, install, int.MaxValue.ToString() }));
            Assert.Equal(1, code);
            // The installed executable, overwritten before the locked file stopped the copy, must
            // read as the current version again.
            Assert.Equal("current", File.ReadAllText(Path.Combine(install, "USB-Auswerfen.exe")));
        }
        finally
        {
            if (Directory.Exists(work)) Directory.Delete(work, true);
            foreach (var folder in Directory.GetDirectories(RestoreTool.BackupRoot).Except(before)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ASecondInstanceEndsWithoutAWindow()
    {
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The owner thread takes the instance guard and holds it until release is set; held
        // signals that the guard is taken before Main starts.
        var owner = new Thread(() => { using var guard = InstanceGuard.Acquire(@"Local\USB-Auswerfen", 0); held.Set(); release.Wait(); }) { IsBackground = true };
        owner.Start();
        held.Wait();
        int code = -1;
        var second = new Thread(() => code = Program.Main(Array.Empty<string>())) { IsBackground = true };
        second.Start();
        // Main on the second thread must return within 10 seconds; release is set in finally so
        // the owner thread gives up the guard even if the assertion fails.
        try { Assert.True(second.Join(10000)); }
        finally { release.Set(); }
        Assert.Equal(0, code);
        Assert.Empty(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>());
    }

    [Theory]
    [InlineData(0, "Exit codes", "--help")]
    [InlineData(1, "Could not read drive list", "--list")]
    [InlineData(1, "Could not read drive list", "--list", "--all")]
    [InlineData(1, "The list is partial", "--blockers", "--drive", "E:")]
    [InlineData(1, "Could not close Explorer windows", "--close-explorer", "e")]
    [InlineData(1, "Eject failed", "--eject", "E:")]
    public void ConsoleSwitchesRunTheirActionAndReportIt(int expectedCode, string expectedText, params string[] args)
    {
        // Output and error are captured together with the exit code, and the expected text may
        // appear on either stream.
        var (code, output, error) = Harness.Capture(() => Program.Main(args));
        Assert.Equal(expectedCode, code);
        Assert.Contains(expectedText, output + error);
    }

    [Fact]
    public void BlockersSwitchListsTheScanOnStandardOutput()
    {
        // The drive letter is given without a colon; the expected lines show it as E:.
        var (_, output, _) = Harness.Capture(() => Program.Main(new[] { "--blockers", "E" }));
        Assert.Equal(new[] { "Searching blockers for E:...", "No blockers reported.", "The list is partial: a detection source failed (diagnostic log)." },
            output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void EjectWithCloseExplorerClosesTheWindowsFirst()
    {
        var (_, output, error) = Harness.Capture(() => Program.Main(new[] { "--eject", "--close-explorer", "E:" }));
        Assert.StartsWith("Eject for E: started.", output);
        Assert.True(error.IndexOf("Could not close Explorer windows", StringComparison.Ordinal) < error.IndexOf("Eject failed", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData("Unbekannter Parameter: --unknown", "--unknown")]
    [InlineData("--drive braucht einen Laufwerksbuchstaben.", "--list", "--drive")]
    [InlineData("Please select a drive first.", "--eject")]
    [InlineData("Please select a drive first.", "--blockers", "--close-explorer")]
    public void WrongArgumentsEndWithCodeTwoAndAMessageOnStandardError(string message, params string[] args)
    {
        var (code, output, error) = Harness.Capture(() => Program.Main(args));
        Assert.Equal(2, code);
        // The message must be the whole of standard error, and standard output must stay empty.
        Assert.Equal(message, error.Trim());
        Assert.Equal("", output);
    }
}
