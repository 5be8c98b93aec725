/*
 * Checks whether the process runs with administrator rights. If it does not, it can start the same
 * executable again through the shell's "runas" verb, which asks for elevation, and pass it the
 * current process ID. Any exception turns into false rather than escaping.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace UsbAuswerfen;

internal static class AdminTools
{
    public static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    public static bool TryRestartElevated()
    {
        try
        {
            var exe = Environment.ProcessPath ?? Application.ExecutablePath;

            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                ArgumentList = { "--elevated-handoff", Environment.ProcessId.ToString() }
            });

            // True only means the elevated copy was launched. This method neither waits for that
            // copy nor ends the current process.
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Benutzer hat UAC abgebrochen.
            return false;
        }
        catch
        {
            return false;
        }
    }
}
