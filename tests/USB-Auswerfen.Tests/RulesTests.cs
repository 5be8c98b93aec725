/*
 * Checks export, backup, process-ending and error-report rules against real files in a per-test
 * temporary folder and real child processes. The spreadsheet tests read the written files back
 * with LINQ to XML and ZipFile. The process tests start `sleep` and `true` and read /proc, so they
 * expect a Linux host.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace UsbAuswerfen.Tests;

public class RulesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own uniquely named folder,
    /// and Dispose removes it with all contents.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "usb-rules-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void DelimitedQuotesSeparatorsQuotesAndLineBreaksAndGuardsEveryFormulaStart()
    {
        string text = TableExport.Delimited(new[] { "A", "B" }, new[] { new[] { "x;y", "say \"hi\"" }, new[] { "+1", "-2" }, new[] { "@sum", "line\nbreak" } }, ';');
        // Fields holding the separator, a quote or a line break are wrapped in quotes with inner
        // quotes doubled. Fields starting with + - or @ get a leading apostrophe. Rows end with
        // CRLF, while a break inside a field stays a bare \n.
        Assert.Equal("A;B\r\n\"x;y\";\"say \"\"hi\"\"\"\r\n'+1;'-2\r\n'@sum;\"line\nbreak\"\r\n", text);
    }

    [Fact]
    public void SavedSpreadsheetsHoldEveryCellAndOdsStartsWithItsMimetype()
    {
        var headers = new[] { "LW", "Name" };
        var rows = new[] { new[] { "E", "=cmd" }, new[] { "F", "Stick" } };
        string xls = TableExport.Save(Path.Combine(folder, "t.xls"), headers, rows);
        XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
        // The Data elements come back in document order, headers first and then row by row, and
        // "=cmd" is stored with an apostrophe guard.
        Assert.Equal(new[] { "LW", "Name", "E", "'=cmd", "F", "Stick" }, XDocument.Load(xls).Descendants(ss + "Data").Select(d => d.Value));

        using var ods = ZipFile.OpenRead(TableExport.Save(Path.Combine(folder, "t.ods"), headers, rows));
        // The ODF packaging rule puts the mimetype entry first in the archive.
        Assert.Equal("mimetype", ods.Entries[0].FullName);
        using var content = ods.GetEntry("content.xml")!.Open();
        XNamespace text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        // Six paragraphs are expected: two headers plus four body cells.
        Assert.Equal(6, XDocument.Load(content).Descendants(text + "p").Count());
    }

    [Fact]
    public void BackupOfABackupListsEveryFileOnceAndKeepsNestedFolders()
    {
        string source = Path.Combine(folder, "a"), first = Path.Combine(folder, "b"), second = Path.Combine(folder, "c");
        Directory.CreateDirectory(Path.Combine(source, "sub", "empty"));
        File.WriteAllText(Path.Combine(source, "sub", "f.txt"), "data");
        VerifiedBackup.CopyTree(source, first);
        // The second copy's source already holds the first copy's manifest, yet the test expects a
        // manifest with a single entry for sub/f.txt.
        VerifiedBackup.CopyTree(first, second);
        using var manifest = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(second, "backup-manifest.json")));
        var entry = Assert.Single(manifest.RootElement.EnumerateArray());
        Assert.Equal(Path.Combine("sub", "f.txt"), entry.GetProperty("path").GetString());
        // The empty folder has no files, so only the folder copy itself can make this pass.
        Assert.True(Directory.Exists(Path.Combine(second, "sub", "empty")));
    }

    [Fact]
    public void TerminateEndsOnlyTheProcessSeenAtTheScan()
    {
        using var process = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        try
        {
            var started = process.StartTime.ToUniversalTime();
            // The recorded start is five seconds before the real one, so the process counts as a
            // different one that reused the ID and must be left running.
            var reused = new BlockerInfo { Name = "sleep", ProcessId = process.Id, ObservedStartUtc = started.AddSeconds(-5) };
            Assert.Equal((0, 0, 1), ProcessTerminationService.Terminate(new[] { reused }));
            Assert.Equal((0, 1), ProcessTerminationService.TaskKill(new[] { reused }));
            Assert.False(process.HasExited);

            var seen = new BlockerInfo { Name = "sleep", ProcessId = process.Id, ObservedStartUtc = started };
            // Passing the same blocker twice adds nothing to skipped, and the process is ended
            // once.
            var (closed, terminated, skipped) = ProcessTerminationService.Terminate(new[] { seen, seen });
            Assert.Equal((1, 0), (closed + terminated, skipped));
            Assert.True(process.HasExited);
        }
        finally { if (!process.HasExited) process.Kill(); }
    }

    [Fact]
    public void TaskKillCandidatesLeaveOutServicesShellWindowsPathMatchesAndEndedProcesses()
    {
        // The test host's parent serves as a live process that this test did not start.
        int running = Process.GetCurrentProcess().Parent()?.Id ?? 0;
        Assert.NotEqual(0, running);
        Assert.True(ProcessTerminationService.IsTaskKillCandidate(new BlockerInfo { Name = "editor", ProcessId = running, Source = "Restart Manager" }));
        Assert.False(ProcessTerminationService.IsTaskKillCandidate(new BlockerInfo { Name = "editor", ProcessId = running, ServiceName = "Spooler" }));
        Assert.False(ProcessTerminationService.IsTaskKillCandidate(new BlockerInfo { Name = "explorer.exe", ProcessId = running, Source = "Explorer window" }));
        Assert.False(ProcessTerminationService.IsTaskKillCandidate(new BlockerInfo { Name = "editor", ProcessId = running, Source = ProcessTerminationService.ProcessPathSource }));
        Assert.False(ProcessTerminationService.IsTaskKillCandidate(new BlockerInfo { Name = "editor", ProcessId = running, ApplicationType = "RmCritical" }));
        using var ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        ended.WaitForExit();
        // A process that has already exited is never a candidate.
        Assert.False(ProcessTerminationService.IsTaskKillCandidate(new BlockerInfo { Name = "editor", ProcessId = ended.Id }));
    }

    [Fact]
    public void ErrorReportAttachesSettingsAndDiagnosticLogButNoIdentity()
    {
        new AppSettings { Language = "en" }.Save();
        RuntimeSafety.Diagnostic("report test entry");
        string identity = Path.Combine(Storage.Home, "installation-id.txt");
        bool made = !File.Exists(identity);
        // An identity file is created only if none exists, so the zip can be checked for leaving
        // it out. The finally block deletes only a file this test made.
        if (made) File.WriteAllText(identity, Guid.NewGuid().ToString());
        var reported = new List<int>();
        string draft;
        try { draft = ErrorReports.Create("Protokoll äöü", new SyncProgress(reported.Add), folder); }
        finally { if (made) File.Delete(identity); }
        using var zip = ZipFile.OpenRead(Path.ChangeExtension(draft, ".zip"));
        // Exactly three entries are expected, so neither the identity file nor anything else may
        // be added.
        Assert.Equal(new[] { "logs/diagnose.log", "protokoll.txt", "settings.json" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
        using (var reader = new StreamReader(zip.GetEntry("protokoll.txt")!.Open(), Encoding.UTF8)) Assert.Equal("Protokoll äöü", reader.ReadToEnd());
        Assert.Contains("To: contact@mail.example", File.ReadAllText(draft));
        // The last progress value must be 100.
        Assert.Equal(100, reported.Last());
    }

    /// <summary>
    /// Calls the callback inline, unlike Progress&lt;T&gt;, which may post it later, so the list is
    /// complete once Create returns.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}

internal static class ProcessExtensions
{
    /// <summary>
    /// The parent process on Linux, read from /proc: a process that runs for the whole test.
    /// </summary>
    internal static Process? Parent(this Process process)
    {
        // The stat line reads "pid (comm) state ppid ...". The text after ')' starts with a space,
        // so splitting " S 45 ..." gives "", "S", "45", and index 2 is the parent ID, 45.
        var fields = File.ReadAllText($"/proc/{process.Id}/stat").Split(')')[1].Split(' ');
        return Process.GetProcessById(int.Parse(fields[2]));
    }
}
