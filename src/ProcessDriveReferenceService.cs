using System.Diagnostics;

namespace UsbAuswerfen;

internal static class ProcessDriveReferenceService
{
    /// <summary>
    /// Lists the processes whose executable lies on the drive; processes that deny access to their
    /// path or have exited are left out.
    /// </summary>
    public static IReadOnlyList<BlockerInfo> GetReferences(string driveLetter)
    {
        var prefix = CommandLineOptions.NormalizeDriveLetter(driveLetter) + @":\";
        var references = new List<BlockerInfo>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName ?? "";
                    if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        references.Add(new BlockerInfo { ProcessId = process.Id, Name = process.ProcessName, ApplicationType = "Process", Path = path, Source = ProcessTerminationService.ProcessPathSource });
                }
                catch { }
            }
        }
        return references;
    }
}
