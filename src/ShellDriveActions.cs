/*
 * Finds, closes and ejects Windows Explorer views of a removable drive through the late-bound
 * Shell.Application COM object. Two of the methods walk the same list of open shell windows and
 * keep those whose file location lies under the drive root: one closes them and counts them, and
 * the other reports each one as a BlockerInfo tied to the process that owns its window. Eject
 * looks the drive up in a shell namespace and runs its eject verb. It then reports success only if
 * the drive root has disappeared afterwards.
 */
using System.Runtime.InteropServices;

namespace UsbAuswerfen;

internal static class ShellDriveActions
{
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

    public static int CloseExplorerWindowsForDrive(string driveLetter)
    {
        // The normalized letter plus ":\" is the root prefix, so "e" or "E:" both become "E:\" and
        // folders like "E:\Fotos\" match.
        var prefix = CommandLineOptions.NormalizeDriveLetter(driveLetter) + @":\";
        var closed = 0;
        var shellType = Type.GetTypeFromProgID("Shell.Application");
        dynamic shell = Activator.CreateInstance(shellType!)!;
        foreach (dynamic? item in shell.Windows())
        {
            try
            {
                // Windows without a file: URL, such as web or virtual folder views, are skipped
                // before any path parsing.
                var locationUrl = Convert.ToString(item?.LocationURL) ?? "";
                if (!locationUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var path = new Uri(locationUrl).LocalPath;
                // A trailing backslash is added so every path is compared in the same folder form
                // as the root prefix.
                if (!path.EndsWith(@"\"))
                {
                    path += @"\";
                }
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // The counter rises only if Quit returns; a window that throws here lands in
                    // the catch and is not counted.
                    item?.Quit();
                    closed++;
                }
            }
            catch
            {
                // Seltene Shell-Fenster ohne Dokumentpfad werden uebersprungen.
            }
        }
        return closed;
    }

    public static IReadOnlyList<BlockerInfo> GetExplorerWindowsForDrive(string driveLetter)
    {
        var prefix = CommandLineOptions.NormalizeDriveLetter(driveLetter) + @":\";
        var blockers = new List<BlockerInfo>();
        var shellType = Type.GetTypeFromProgID("Shell.Application");
        dynamic shell = Activator.CreateInstance(shellType!)!;
        foreach (dynamic? item in shell.Windows())
        {
            try
            {
                var locationUrl = Convert.ToString(item?.LocationURL) ?? "";
                if (!locationUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var path = new Uri(locationUrl).LocalPath;
                if (!path.EndsWith(@"\"))
                {
                    path += @"\";
                }
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // The window handle is mapped to the process that owns the window, usually the
                // shared explorer.exe process rather than a per-window one.
                int hwnd = Convert.ToInt32(item?.HWND);
                GetWindowThreadProcessId(new IntPtr(hwnd), out var pid);
                blockers.Add(new BlockerInfo
                {
                    ProcessId = pid,
                    Name = "explorer.exe",
                    ApplicationType = "Explorer window",
                    Restartable = true,
                    Path = path,
                    Source = "Explorer window"
                });
            }
            catch
            {
                // Seltene Shell-Fenster ohne Dokumentpfad werden uebersprungen.
            }
        }
        return blockers;
    }

    public static bool Eject(string driveLetter)
    {
        var letter = CommandLineOptions.NormalizeDriveLetter(driveLetter);
        var rootPath = letter + @":\";
        // The drive root must exist before the shell is asked, so a missing drive throws instead
        // of returning false.
        if (!Directory.Exists(rootPath))
        {
            throw new DirectoryNotFoundException($"Laufwerk {letter}: ist nicht erreichbar.");
        }

        var shellType = Type.GetTypeFromProgID("Shell.Application");
        dynamic shell = Activator.CreateInstance(shellType!)!;
        var computer = shell.NameSpace(17);
        // If the root form "E:\" is not found, the bare "E:" form is tried next; only if both are
        // null does the method throw.
        dynamic folder = computer.ParseName(rootPath) ?? computer.ParseName(letter + ":");
        if (folder is null)
        {
            throw new InvalidOperationException($"Windows-Shell findet Laufwerk {letter}: nicht.");
        }

        var ejectInvoked = false;
        try
        {
            foreach (dynamic? verb in folder.Verbs())
            {
                var name = Convert.ToString(verb?.Name) ?? "";
                // Removing '&' drops menu accelerator marks, so "&Auswerfen" compares as
                // "Auswerfen".
                var cleanName = name.Replace("&", "").Trim();
                // The Contains checks already cover the exact matches. The first verb whose name
                // contains either word is run, and the loop stops there.
                if (cleanName.Equals("Eject", StringComparison.OrdinalIgnoreCase) ||
                    cleanName.Equals("Auswerfen", StringComparison.OrdinalIgnoreCase) ||
                    cleanName.Contains("Eject", StringComparison.OrdinalIgnoreCase) ||
                    cleanName.Contains("Auswerfen", StringComparison.OrdinalIgnoreCase))
                {
                    verb?.DoIt();
                    ejectInvoked = true;
                    break;
                }
            }
        }
        catch
        {
            // Einige Shell-Erweiterungen liefern keine Verben; darum gibt es den Standardverb unten.
        }

        if (!ejectInvoked)
        {
            // This runs when no verb matched or when listing the verbs threw.
            folder.InvokeVerb("Eject");
        }

        // After a fixed three-second wait, success means only that the root path no longer exists.
        // No other sign from the shell is checked.
        Thread.Sleep(TimeSpan.FromSeconds(3));
        return !Directory.Exists(rootPath);
    }
}
