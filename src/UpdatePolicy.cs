using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace UsbAuswerfen;

/// <summary>
/// The first day a newer version than this one was seen; null until then.
/// </summary>
internal sealed class UpdateState
{
    public DateTime? FirstDetectedDay { get; set; }
}

/// <summary>
/// Installation identity, its signed token for update requests, and the update deadline.
/// </summary>
internal static class UpdatePolicy
{
    private const string IdFile = "installation-id.txt";
    private const string IdValue = "InstallationId";
    private const int DeadlineDays = 90;
    private static readonly byte[] FirstKey = Encoding.UTF8.GetBytes("USB-Auswerfen/installation/1");
    private static readonly byte[] SecondKey = Encoding.UTF8.GetBytes("USB-Auswerfen/installation/2");

    /// <summary>
    /// The registry copy wins and repairs a deleted or changed file; an id found only in the file is
    /// taken over into the registry; with neither, a new v4 GUID is written to both.
    /// </summary>
    internal static Guid Identity(string root, string registryKey)
    {
        string file = Path.Combine(root, IdFile);
        using var key = Registry.CurrentUser.CreateSubKey(registryKey);
        Guid.TryParse(key.GetValue(IdValue) as string, out var stored);
        Guid onDisk = Guid.Empty;
        if (File.Exists(file)) Guid.TryParse(File.ReadAllText(file).Trim(), out onDisk);
        var id = stored != Guid.Empty ? stored : onDisk != Guid.Empty ? onDisk : Guid.NewGuid();
        if (stored != id) key.SetValue(IdValue, id.ToString());
        if (onDisk != id) Storage.Atomic(file, Encoding.UTF8.GetBytes(id.ToString()));
        return id;
    }

    internal static bool IsV4(Guid id)
    {
        var text = id.ToString("D");
        return text[14] == '4' && "89ab".Contains(text[19]);
    }

    /// <summary>
    /// "1.{id}.{tag}.{tag}": two HMAC-SHA256 tags over the same payload, each under its own key.
    /// </summary>
    internal static string Token(Guid id)
    {
        string payload = "1." + id.ToString("D");
        return payload + "." + Tag(FirstKey, payload) + "." + Tag(SecondKey, payload);
    }

    internal static bool ValidToken(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 4 || parts[0] != "1" || !Guid.TryParse(parts[1], out _)) return false;
        string payload = parts[0] + "." + parts[1];
        return parts[2] == Tag(FirstKey, payload) && parts[3] == Tag(SecondKey, payload);
    }

    private static string Tag(byte[] key, string payload)
    {
        using var hmac = new HMACSHA256(key);
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    /// <summary>
    /// Sets installation_id once, dropping any earlier value; other query parts and the fragment
    /// stay.
    /// </summary>
    internal static Uri WithIdentity(Uri uri, string token)
    {
        var query = uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith("installation_id=", StringComparison.OrdinalIgnoreCase))
            .Append("installation_id=" + Uri.EscapeDataString(token));
        return new Uri(uri.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", query) + uri.Fragment);
    }

    /// <summary>
    /// Only a version newer than Program.Version starts the deadline, and only the first one.
    /// </summary>
    internal static void Observe(UpdateState state, string version, DateTime day)
    {
        if (state.FirstDetectedDay == null && Version.Parse(version) > Version.Parse(Program.Version))
            state.FirstDetectedDay = day.Date;
    }

    /// <summary>
    /// Days left of the 90 from the first detection, never below 0; null before any detection.
    /// </summary>
    internal static int? DaysLeft(UpdateState state, DateTime day)
        => state.FirstDetectedDay is { } first ? Math.Max(0, DeadlineDays - (day.Date - first).Days) : null;
}
