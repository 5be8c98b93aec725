using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsbAuswerfen.Tests;

/// <summary>
/// Runs the program's code as a user's session would: a Windows Forms synchronization context,
/// messages pumped while work runs, and modal dialogs closed by the test.
/// </summary>
internal static class Harness
{
    internal static void Pump(Func<bool> done, int timeoutMs = 30000)
    {
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The window did not finish in time.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Runs action while a timer closes each modal dialog it opens; returns the texts of the
    /// dialogs that were closed.
    /// </summary>
    internal static List<string> ClosingModals(Action action)
    {
        var seen = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                // Mono's message box draws its text itself and keeps it in a field of its own.
                var fields = form.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form) as string);
                seen.Add(form.Text + "\n" + string.Join("\n", Texts(form).Concat(fields)));
                form.Close();
            }
        };
        timer.Start();
        action();
        return seen;
    }

    private static IEnumerable<string> Texts(Control control) => control.Controls.Cast<Control>().SelectMany(c => Texts(c).Prepend(c.Text));

    /// <summary>
    /// Standard output and error of an action, with the exit code it returns.
    /// </summary>
    internal static (int Code, string Out, string Err) Capture(Func<int> action)
    {
        TextWriter oldOut = Console.Out, oldErr = Console.Error;
        var output = new StringWriter();
        var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        try { return (action(), output.ToString(), error.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }
}
