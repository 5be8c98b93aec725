using System.Diagnostics;

namespace UsbAuswerfen;

internal static class ProcessTerminationService
{
    internal const string ProcessPathSource = "Process path";

    /// <summary>
    /// Processes that are never offered for ending: Windows' own and critical processes, and the
    /// shell.
    /// </summary>
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "system", "idle", "registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso",
        "svchost", "dwm", "fontdrvhost", "sihost", "spoolsv", "explorer", "memory compression"
    };

    /// <summary>
    /// A candidate is a running process other than this one, not protected by name, not a service,
    /// critical process or shell window, and not a mere process-path match.
    /// </summary>
    internal static bool IsTaskKillCandidate(BlockerInfo blocker)
    {
        if (blocker.ProcessId <= 4 || blocker.ProcessId == Environment.ProcessId) return false;
        var name = blocker.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? blocker.Name[..^4] : blocker.Name;
        if (Protected.Contains(name) || !string.IsNullOrWhiteSpace(blocker.ServiceName)) return false;
        if (blocker.ApplicationType is "RmService" or "RmCritical" or "RmExplorer" || blocker.Source is "Explorer window" or ProcessPathSource) return false;
        // An unknown PID is one that is no longer running.
        try { using var process = Process.GetProcessById(blocker.ProcessId); return true; }
        catch { return false; }
    }

    internal static IReadOnlyList<BlockerInfo> GetTaskKillCandidates(IEnumerable<BlockerInfo> blockers)
        => blockers.Where(IsTaskKillCandidate).GroupBy(b => b.ProcessId).Select(g => g.First()).ToList();

    /// <summary>
    /// Asks each process to close, waits a short time, then ends it. A process that is gone or has
    /// another start time than at the scan is skipped.
    /// </summary>
    internal static (int Closed, int Terminated, int Skipped) Terminate(IEnumerable<BlockerInfo> blockers)
    {
        int closed = 0, terminated = 0, skipped = 0;
        foreach (var blocker in GetTaskKillCandidates(blockers))
        {
            try
            {
                using var process = Open(blocker);
                if (process == null) { skipped++; continue; }
                bool asked = false;
                try { asked = process.CloseMainWindow(); } catch { }
                if (asked && process.WaitForExit(5000)) { closed++; continue; }
                process.Kill();
                if (process.WaitForExit(5000)) terminated++; else skipped++;
            }
            catch (Exception ex)
            {
                RuntimeSafety.Diagnostic(ex.ToString());
                skipped++;
            }
        }
        return (closed, terminated, skipped);
    }

    /// <summary>
    /// Ends each candidate with its child processes through taskkill /F /T; a process that changed
    /// since the scan, or a taskkill that fails, counts as skipped.
    /// </summary>
    internal static (int Ended, int Failed) TaskKill(IEnumerable<BlockerInfo> blockers)
    {
        int ended = 0, failed = 0;
        foreach (var blocker in GetTaskKillCandidates(blockers))
        {
            try
            {
                using (var process = Open(blocker)) if (process == null) { failed++; continue; }
                using var taskkill = Process.Start(new ProcessStartInfo("taskkill") { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { "/F", "/T", "/PID", blocker.ProcessId.ToString() } })!;
                taskkill.WaitForExit(15000);
                if (taskkill.HasExited && taskkill.ExitCode == 0) ended++; else failed++;
            }
            catch (Exception ex)
            {
                RuntimeSafety.Diagnostic(ex.ToString());
                failed++;
            }
        }
        return (ended, failed);
    }

    /// <summary>
    /// The process of the blocker, or null when it is gone or its start time differs from the one
    /// seen at the scan, so that a reused PID is never ended.
    /// </summary>
    private static Process? Open(BlockerInfo blocker)
    {
        Process process;
        try { process = Process.GetProcessById(blocker.ProcessId); }
        catch (ArgumentException) { return null; }
        if (blocker.ObservedStartUtc is { } started && process.StartTime.ToUniversalTime() == started) return process;
        process.Dispose();
        return null;
    }
}
