using System.Security.Cryptography;
using System.Text.Json;

namespace UsbAuswerfen;

internal static class VerifiedBackup
{
    internal const string ManifestName = "backup-manifest.json";

    /// <summary>
    /// Copies every file and folder, checks each copy against its source by SHA-256, writes the
    /// manifest of relative paths and uppercase hashes, and keeps the last-write times. A manifest
    /// in the source root is not copied or listed; a target inside the source is refused.
    /// </summary>
    internal static void CopyTree(string source, string target)
    {
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase) || target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Backup target lies inside its source.");
        var entries = new List<Dictionary<string, string>>();
        var folders = Directory.GetDirectories(source, "*", SearchOption.AllDirectories).Prepend(source).ToList();
        foreach (var folder in folders) Directory.CreateDirectory(target + folder[source.Length..]);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string relative = file[(source.Length + 1)..];
            if (relative.Equals(ManifestName, StringComparison.OrdinalIgnoreCase)) continue;
            string copy = Path.Combine(target, relative);
            File.Copy(file, copy, true);
            string hash = Hash(file);
            if (Hash(copy) != hash) throw new IOException("Copy does not match its source: " + relative);
            File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(file));
            entries.Add(new() { ["path"] = relative, ["sha256"] = hash });
        }
        Storage.Atomic(Path.Combine(target, ManifestName), JsonSerializer.SerializeToUtf8Bytes(entries, new JsonSerializerOptions { WriteIndented = true }));
        // Deepest folders first, since writing into a folder moves its own time.
        foreach (var folder in folders.OrderByDescending(f => f.Length))
            Directory.SetLastWriteTimeUtc(target + folder[source.Length..], Directory.GetLastWriteTimeUtc(folder));
    }

    private static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
