using System.IO.Compression;
using System.Text;

namespace UsbAuswerfen;

internal static class ErrorReports
{
    /// <summary>
    /// The contact address of the Info text.
    /// </summary>
    private const string Contact = "contact@mail.example";

    /// <summary>
    /// Files of Storage.Home that go into the report; installation-id.txt never does.
    /// </summary>
    private static readonly string[] Attached = { "settings.json", Path.Combine("logs", "diagnose.log") };

    /// <summary>
    /// Writes a local, unsent e-mail draft (.eml) to the contact address, with the zip beside it
    /// (protokoll.txt, settings and diagnostic log) as its attachment; nothing is sent. Returns the
    /// draft's path.
    /// </summary>
    internal static string Create(string text, IProgress<int> progress, string folder)
    {
        string name = "fehlerbericht-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string draft = Path.Combine(folder, name + ".eml"), archive = Path.ChangeExtension(draft, ".zip");
        progress.Report(10);
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("protokoll.txt").Open(), Encoding.UTF8)) writer.Write(text);
            foreach (var file in Attached.Where(f => File.Exists(Path.Combine(Storage.Home, f))))
                zip.CreateEntryFromFile(Path.Combine(Storage.Home, file), file.Replace('\\', '/'));
        }
        byte[] zipped = buffer.ToArray();
        Storage.Atomic(archive, zipped);
        progress.Report(60);
        string boundary = "----=" + Guid.NewGuid().ToString("N");
        string mail = "X-Unsent: 1\r\n"
            + $"To: {Contact}\r\n"
            + $"Subject: USB-Auswerfen {Program.Version} Fehlerbericht / error report\r\n"
            + "MIME-Version: 1.0\r\n"
            + $"Content-Type: multipart/mixed; boundary=\"{boundary}\"\r\n\r\n"
            + $"--{boundary}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n"
            + Convert.ToBase64String(Encoding.UTF8.GetBytes(text), Base64FormattingOptions.InsertLineBreaks) + "\r\n"
            + $"--{boundary}\r\nContent-Type: application/zip; name=\"{name}.zip\"\r\nContent-Transfer-Encoding: base64\r\n"
            + $"Content-Disposition: attachment; filename=\"{name}.zip\"\r\n\r\n"
            + Convert.ToBase64String(zipped, Base64FormattingOptions.InsertLineBreaks) + "\r\n"
            + $"--{boundary}--\r\n";
        Storage.Atomic(draft, Encoding.UTF8.GetBytes(mail));
        progress.Report(100);
        return draft;
    }
}
