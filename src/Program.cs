/*
 * Main picks a mode from the arguments: self-test, restore helper, console switches or the window.
 * Console mode runs listing, blocker search, Explorer closing and eject in that fixed order in one
 * process. A failing step sets exit code 1 while later steps still run. It uses the same Localizer
 * texts and the shared formatters BlockerLines and EjectDiagnosis as the window's log. Window mode
 * holds a named mutex so that only one window runs.
 */
using System.Reflection;

namespace UsbAuswerfen;

internal static class Program
{
    internal const string Version = "2026.12.1.1";
    /// <summary>
    /// The "Local\" prefix puts the mutex in the current session's namespace, so instances in other
    /// sessions do not block this one.
    /// </summary>
    private const string InstanceName = @"Local\USB-Auswerfen";

    /// <summary>
    /// The self-test and the restore helper run first; then the console switches, else the window.
    /// Exit codes: 0 done, 1 failed or the drive is still there, 2 wrong arguments.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        // Only exactly two arguments select the self-test; any other count falls through to normal
        // parsing.
        if (args.Length == 2 && args[0] == "--self-test") return SelfTests.Run(args[1]);
        if (args.Length == 4 && args[0] == "--restore-install")
        {
            // The helper is a copy of the program outside the installation folder: its libraries
            // come from that folder, read into memory so that the restore can overwrite them.
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            {
                // The resolver is asked only for assemblies the default probing cannot find; it
                // looks for the requested name plus ".dll" in args[2].
                string library = Path.Combine(args[2], new AssemblyName(e.Name).Name + ".dll");
                // Returning null lets resolution fail the normal way.
                return File.Exists(library) ? Assembly.Load(File.ReadAllBytes(library)) : null;
            };
            return RestoreTool.Restore(args[1], args[2], int.Parse(args[3]));
        }
        // The handoff needs exactly two arguments; the second is not read here.
        bool handoff = args.Length == 2 && args[0] == "--elevated-handoff";
        if (!handoff)
        {
            CommandLineOptions options;
            // Wrong arguments print their message to the attached console and exit with 2.
            try { options = CommandLineOptions.Parse(args); }
            catch (ArgumentException ex)
            {
                AttachConsole();
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
            // Any action switch selects the console; otherwise, even with --drive or --all alone,
            // the window starts.
            if (options.Help || options.List || options.Blockers || options.CloseExplorer || options.Eject)
            {
                AttachConsole();
                return RunConsole(options);
            }
        }
        return RunWindow(handoff);
    }

    /// <summary>
    /// Mono has no Win32 console API, and its standard streams already are the terminal's.
    /// </summary>
    private static void AttachConsole()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) ConsoleTools.AttachOrCreateConsole();
    }

    /// <summary>
    /// One instance at a time: a handoff from an elevating instance waits for it to end. Without
    /// administrator rights the user may restart elevated first.
    /// </summary>
    private static int RunWindow(bool handoff)
    {
        // A handoff waits up to 15 seconds for the elevating instance to let go; a normal start
        // does not wait, and exits with 0 when another window runs.
        using var guard = InstanceGuard.Acquire(InstanceName, handoff ? 15000 : 0);
        if (guard == null) return 0;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var settings = AppSettings.Load();
        var localizer = new Localizer(settings.Language);
        // The question is asked only on a normal start without administrator rights; a declined or
        // failed restart continues unelevated.
        if (!handoff && !AdminTools.IsAdministrator()
            && MessageBox.Show(localizer.T("AdminStartQuestion"), localizer.T("AdminStartTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
            && AdminTools.TryRestartElevated())
            return 0;
        // The form is disposed when Run returns, and the guard after it, in reverse order of
        // declaration.
        using var window = new MainForm(settings, localizer);
        Application.Run(window);
        return 0;
    }

    private static int RunConsole(CommandLineOptions options)
    {
        var l = new Localizer(AppSettings.Load().Language);
        if (options.Help)
        {
            Console.WriteLine(RuntimeSafety.T(
                "USB-Auswerfen [--list [--all]] [--blockers] [--close-explorer] [--eject] [--drive E:]\r\n  --list            Laufwerke anzeigen (--all: auch interne)\r\n  --blockers        Programme anzeigen, die das Laufwerk blockieren\r\n  --close-explorer  Explorer-Fenster auf dem Laufwerk schließen\r\n  --eject           Laufwerk auswerfen\r\n  --drive E:, E:    Laufwerk\r\nExit-Codes: 0 erledigt, 1 fehlgeschlagen oder Laufwerk noch da, 2 falsche Parameter\r\nOhne Schalter startet das Fenster.",
                "USB-Auswerfen [--list [--all]] [--blockers] [--close-explorer] [--eject] [--drive E:]\r\n  --list            list drives (--all: internal ones too)\r\n  --blockers        show programs that block the drive\r\n  --close-explorer  close Explorer windows on the drive\r\n  --eject           eject the drive\r\n  --drive E:, E:    the drive\r\nExit codes: 0 done, 1 failed or drive still present, 2 wrong arguments\r\nWithout switches the window starts."));
            return 0;
        }
        // Later steps still run after a failure, which only sets the result to 1.
        int result = 0;
        if (options.List)
        {
            try
            {
                var volumes = DriveService.GetVolumes(options.IncludeAll);
                // Tab-separated, with the same headers and cells as the grid; the blockers cell
                // stays empty.
                Console.WriteLine(string.Join("\t", MainForm.Columns.Select(l.T)));
                foreach (var volume in volumes) Console.WriteLine(string.Join("\t", MainForm.Cells(volume, l, "")));
                Console.WriteLine(l.F("DriveListUpdated", volumes.Count));
            }
            catch (Exception ex) { result = Fail(l, "DriveListFailed", ex); }
        }
        // With only --list, no drive is needed.
        if (!(options.Blockers || options.CloseExplorer || options.Eject)) return result;
        // A missing drive gives 2, even after a successful list.
        if (options.DriveLetter.Length == 0)
        {
            Console.Error.WriteLine(l.T("SelectDrive"));
            return 2;
        }
        string drive = options.DriveLetter;
        if (options.Blockers)
        {
            Console.WriteLine(l.F("SearchingBlockers", drive));
            try
            {
                var lines = BlockerLines(l, BlockerDetectionService.GetLikelyBlockers(drive), "NoBlockers", out bool complete);
                foreach (var line in lines) Console.WriteLine(line);
                // A partial blocker list also exits with 1.
                if (!complete) result = 1;
            }
            catch (Exception ex) { result = Fail(l, "BlockersFailed", ex); }
        }
        // Printed before Explorer closing, so the output keeps the window's order; no blocker
        // check precedes the console eject.
        if (options.Eject) Console.WriteLine(l.F("EjectStarted", drive));
        if (options.CloseExplorer)
        {
            try { Console.WriteLine(l.F("ExplorerClosed", ShellDriveActions.CloseExplorerWindowsForDrive(drive), drive)); }
            catch (Exception ex) { result = Fail(l, "ExplorerCloseFailed", ex); }
        }
        if (options.Eject)
        {
            try
            {
                if (ShellDriveActions.Eject(drive)) Console.WriteLine(l.F("Ejected", drive));
                else
                {
                    Console.WriteLine(l.F("EjectRejected", drive));
                    foreach (var line in EjectDiagnosis(l, BlockerDetectionService.GetLikelyBlockers(drive), DeviceEjectService.TryRequestDeviceEject(drive))) Console.WriteLine(line);
                    // A drive still present exits with 1.
                    result = 1;
                }
            }
            catch (Exception ex) { result = Fail(l, "EjectFailed", ex); }
        }
        return result;
    }

    private static int Fail(Localizer l, string key, Exception ex)
    {
        RuntimeSafety.Diagnostic(ex.ToString());
        Console.Error.WriteLine(l.F(key, ex.Message));
        return 1;
    }

    /// <summary>
    /// One line a blocker, or the none text; a partial scan adds a line saying so.
    /// </summary>
    internal static List<string> BlockerLines(Localizer l, IReadOnlyList<BlockerInfo> blockers, string noneKey, out bool complete)
    {
        // One line a blocker, e.g. "name | PID 1234 | type | source | path".
        var lines = blockers.Select(b => $"{b.Name} | PID {b.ProcessId} | {b.ApplicationType} | {b.Source} | {b.Path}").ToList();
        if (lines.Count == 0) lines.Add(l.T(noneKey));
        // Only a BlockerCollection with Complete false counts as partial; every other list counts
        // as complete.
        complete = blockers is not BlockerCollection { Complete: false };
        if (!complete) lines.Add(RuntimeSafety.T("Die Liste ist unvollständig: eine Suchquelle ist fehlgeschlagen (Diagnoseprotokoll).", "The list is partial: a detection source failed (diagnostic log)."));
        return lines;
    }

    /// <summary>
    /// Why a drive is still there: its file blockers, then Windows' device-level answer.
    /// </summary>
    internal static List<string> EjectDiagnosis(Localizer l, IReadOnlyList<BlockerInfo> blockers, DeviceEjectResult device)
    {
        // Here the none text says that no file blockers were found although the eject was
        // rejected.
        var lines = BlockerLines(l, blockers, "NoFileBlockersButEjectRejected", out _);
        lines.Add(l.F("DeviceEjectDiagnosis", l.T(device.MessageKey)));
        // Device details follow only when a device eject was attempted, and the veto line only
        // when Windows named one.
        if (device.Attempted)
        {
            lines.Add(l.F("DeviceEjectDevice", device.DeviceId));
            if (device.HasVeto) lines.Add(l.F("DeviceEjectVeto", device.VetoType, device.VetoName));
            lines.Add(l.F("DeviceEjectConfigReturn", device.ConfigReturn));
        }
        return lines;
    }
}
