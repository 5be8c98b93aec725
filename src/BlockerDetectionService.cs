/*
 * Gathers the processes likely to hold a drive open from three sources: Restart Manager, Explorer
 * windows showing the drive, and process drive references. It merges them, drops duplicates, sorts
 * them and records each process's start time at scan time. The Complete flag of the result is
 * false when any source threw, so the list may be partial.
 */
using System.Diagnostics;

namespace UsbAuswerfen;

internal static class BlockerDetectionService
{
    public static IReadOnlyList<BlockerInfo> GetLikelyBlockers(string driveLetter)
    {
        var blockers = new List<BlockerInfo>();

        // Sources are independent. A failure in one source must not hide
        // blockers reported by the others; instead it makes this snapshot
        // partial.
        bool complete = TryAdd(blockers, () => RestartManagerService.GetBlockers(driveLetter))
                      & TryAdd(blockers, () => ShellDriveActions.GetExplorerWindowsForDrive(driveLetter))
                      & TryAdd(blockers, () => ProcessDriveReferenceService.GetReferences(driveLetter));

        // Duplikate entfernen.
        var unique = blockers
            .GroupBy(b => $"{b.ProcessId}|{b.Name}|{b.ApplicationType}|{b.Path}", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(b => b.Name)
            .ThenBy(b => b.ProcessId)
            .ThenBy(b => b.ApplicationType)
            .ToList();

        // The non-short-circuiting & above runs all three sources even after one fails. Complete
        // is therefore true only when every source returned without an exception.
        var result = new BlockerCollection { Complete = complete };
        foreach (var blocker in unique)
        {
            // Freeze process identity at the blocker scan.
            DateTime? started = null;
            // If the process has exited or its start time cannot be read, the exception is
            // swallowed and ObservedStartUtc stays null.
            try { using var process = Process.GetProcessById(blocker.ProcessId); started = process.StartTime.ToUniversalTime(); }
            catch { }
            // A new BlockerInfo is built because the properties are init-only and cannot be set on
            // the existing entry.
            result.Add(new BlockerInfo
            {
                ProcessId = blocker.ProcessId,
                Name = blocker.Name,
                ApplicationType = blocker.ApplicationType,
                Restartable = blocker.Restartable,
                Path = blocker.Path,
                ServiceName = blocker.ServiceName,
                Source = blocker.Source,
                ObservedStartUtc = started
            });
        }
        return result;
    }

    private static bool TryAdd(List<BlockerInfo> target, Func<IReadOnlyList<BlockerInfo>> sourceFactory)
    {
        try
        {
            // Items that a source yielded before throwing midway stay in target. Only the return
            // value records the failure.
            foreach (var item in sourceFactory()) target.Add(item);
            return true;
        }
        catch (Exception ex)
        {
            RuntimeSafety.Diagnostic(ex.ToString());
            return false;
        }
    }
}

/// <summary>
/// A list of blockers, plus a flag that is true only when every detection source answered.
/// </summary>
internal sealed class BlockerCollection : List<BlockerInfo>
{
    internal bool Complete { get; init; }
}

internal sealed class BlockerInfo
{
    public string Name { get; init; } = "";
    public int ProcessId { get; init; }
    public string ApplicationType { get; init; } = "";
    public bool Restartable { get; init; }
    public string Path { get; init; } = "";
    public string ServiceName { get; init; } = "";
    public string Source { get; init; } = "";
    /// <summary>
    /// The process start time in UTC as seen during the scan, or null when it could not be read.
    /// </summary>
    public DateTime? ObservedStartUtc { get; init; }
}
