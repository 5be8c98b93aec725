/*
 * Lists the processes that Windows Restart Manager reports as using a drive's root folder.
 * GetBlockers opens a session under a random key and registers the root as its only resource. It
 * then calls RmGetList twice, first for the size and then for the records, and turns each record
 * into a BlockerInfo sorted by name and process id. The session is ended in a finally block,
 * whichever way the method exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
namespace UsbAuswerfen;
/// <summary>
/// Restart Manager based process discovery for the target volume.
/// </summary>
internal static class RestartManagerService
{
    private enum RM_APP_TYPE
    {
        RmUnknownApp = 0,
        RmMainWindow = 1,
        RmOtherWindow = 2,
        RmService = 3,
        RmExplorer = 4,
        RmConsole = 5,
        RmCritical = 1000
    }

    private struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    /// <summary>
    /// The layout and the Unicode fixed-length strings of 256 and 64 characters must match the
    /// native record, because RmGetList writes an array of these records in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
        public RM_APP_TYPE ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);
    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);
    /// <summary>
    /// This is the Win32 ERROR_MORE_DATA reply, which RmGetList gives when the supplied array is
    /// too small for the list.
    /// </summary>
    private const int ErrorMoreData = 234;

    public static IReadOnlyList<BlockerInfo> GetBlockers(string driveLetter)
    {
        string root = CommandLineOptions.NormalizeDriveLetter(driveLetter) + ":\\";
        uint session = 0;
        // A GUID in "N" format is already 32 hex digits, so the slice keeps the whole string.
        string key = Guid.NewGuid().ToString("N")[..32];
        int result = RmStartSession(out session, 0, key);
        if (result != 0) throw new Win32Exception(result, "Restart Manager konnte nicht gestartet werden.");
        try
        {
            string[] resources = [root];
            result = RmRegisterResources(session, (uint)resources.Length, resources, 0, null, 0, null);
            if (result != 0) throw new Win32Exception(result, "Restart Manager konnte das Laufwerk nicht registrieren.");
            uint needed = 0, count = 0, reasons = 0;
            // This probe passes no array and a count of zero only to learn the size in needed. A
            // zero result here means no process uses the drive.
            result = RmGetList(session, out needed, ref count, null, ref reasons);
            if (result == 0) return [];
            if (result != ErrorMoreData) throw new Win32Exception(result, "Restart Manager konnte die Blockierer nicht ermitteln.");
            // The second call can still fail if the list grew after the probe, because any nonzero
            // result, more-data included, throws. On success, count holds the number of records
            // actually written, and the loop uses it instead of the array length.
            count = needed;
            var affected = new RM_PROCESS_INFO[count];
            result = RmGetList(session, out needed, ref count, affected, ref reasons);
            if (result != 0) throw new Win32Exception(result, "Restart Manager konnte die Blockierer nicht lesen.");
            var values = new List<BlockerInfo>();
            for (int i = 0; i < (int)count; i++)
            {
                var raw = affected[i];
                int pid = raw.Process.dwProcessId;
                string name = raw.strAppName ?? "", path = "";
                // If the process has exited or cannot be opened, the name falls back to the
                // Restart Manager app name and the path to empty. MainModule has its own catch so
                // that a readable name is kept when the module path is denied.
                try { using var process = Process.GetProcessById(pid); if (!string.IsNullOrWhiteSpace(process.ProcessName)) name = process.ProcessName; try { path = process.MainModule?.FileName ?? ""; } catch { } } catch { }
                values.Add(new BlockerInfo { ProcessId = pid, Name = name, ApplicationType = raw.ApplicationType.ToString(), Restartable = raw.bRestartable, Path = path, ServiceName = raw.strServiceShortName ?? "", Source = "Restart Manager" });
            }
            return values.OrderBy(b => b.Name).ThenBy(b => b.ProcessId).ToList();
        }
        finally { RmEndSession(session); }
    }
}
