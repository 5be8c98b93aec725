/*
 * Gives the process a console, reusing the parent's console where possible and otherwise creating
 * a new one. It then points Console output and error at that console as auto-flushing UTF-8
 * without a byte-order mark. Failures while rebinding the streams are ignored.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace UsbAuswerfen;

internal static class ConsoleTools
{
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AllocConsole();

    public static void AttachOrCreateConsole()
    {
        if (!AttachConsole(AttachParentProcess))
            AllocConsole();

        try
        {
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            var error = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(output);
            Console.SetError(error);
            Console.OutputEncoding = Encoding.UTF8;
        }
        catch { }
    }
}
