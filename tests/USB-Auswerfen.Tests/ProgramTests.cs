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

    [Fact]
    public void RestoreHelperRefusesABackupChangedAfterItWasMadeAndLeavesTheTarget()
    {
        string work = Path.Combine(Path.GetTempPath(), "usb-restore-" + Guid.NewGuid().ToString("N"));
        string source = Path.Combine(work, "install"), target = Path.Combine(work, "target");
        string backup = Path.Combine(RestoreTool.BackupRoot, "test-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.Combine(source, "lib"));
            File.WriteAllText(Path.Combine(source, "lib", "app.dll"), "version 1");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "current.txt"), "version 2");
            VerifiedBackup.CopyTree(source, backup);
            File.WriteAllText(Path.Combine(backup, "lib", "app.dll"), "tampered");

            int code = 0;
            var dialogs = Harness.ClosingModals(() => code = Program.Main(new[] { "--restore-install", backup, target, System.Diagnostics.Process.GetCurrentProcess().Id.ToString() }));

            Assert.Equal(1, code);
            Assert.Single(dialogs);
            Assert.Equal(new[] { "current.txt" }, Directory.GetFileSystemEntries(target).Select(Path.GetFileName));
            Assert.Equal("version 2", File.ReadAllText(Path.Combine(target, "current.txt")));
        }
        finally
        {
            if (Directory.Exists(work)) Directory.Delete(work, true);
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
        }
    }

    [Fact]
    public void ASecondInstanceEndsWithoutAWindow()
    {
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var owner = new Thread(() => { using var guard = InstanceGuard.Acquire(@"Local\USB-Auswerfen", 0); held.Set(); release.Wait(); }) { IsBackground = true };
        owner.Start();
        held.Wait();
        int code = -1;
        var second = new Thread(() => code = Program.Main(Array.Empty<string>())) { IsBackground = true };
        second.Start();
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
        var (code, output, error) = Harness.Capture(() => Program.Main(args));
        Assert.Equal(expectedCode, code);
        Assert.Contains(expectedText, output + error);
    }

    [Fact]
    public void BlockersSwitchListsTheScanOnStandardOutput()
    {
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
        Assert.Equal(message, error.Trim());
        Assert.Equal("", output);
    }
}
