/*
 * Stores window layout, column layout and behaviour options as indented JSON in two places:
 * settings.json under Storage.Home and a string value in a per-user registry key. Load reads both
 * copies, and Newest keeps the one that parses and has the latest SavedAtUtc, then corrects
 * out-of-range values. Save sets the timestamp before serializing, so the file and the registry
 * copy it writes carry the same SavedAtUtc.
 */
using Microsoft.Win32;
using System.Text.Json;

namespace UsbAuswerfen;

internal sealed class AppSettings
{
    public int Width { get; set; } = 960;
    public int Height { get; set; } = 620;
    public int X { get; set; }
    public int Y { get; set; }
    public bool Maximized { get; set; }
    public int SplitterDistance { get; set; } = 300;
    public bool OnlyEjectWithoutBlockers { get; set; } = true;
    public string Language { get; set; } = DefaultLanguage();
    public bool IncludeAll { get; set; }
    public bool CloseExplorerFirst { get; set; }
    public bool[] ColumnVisible { get; set; } = Array.Empty<bool>();
    public int[] ColumnOrder { get; set; } = Array.Empty<int>();
    public int[] ColumnWidths { get; set; } = Array.Empty<int>();
    public DateTime SavedAtUtc { get; set; }

    public static string SettingsDirectory => Storage.Home;
    public static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    public static AppSettings Load()
    {
        string? diskJson = null, mirrorJson = null;
        try { if (File.Exists(SettingsPath)) diskJson = File.ReadAllText(SettingsPath); }
        catch (Exception ex) { RuntimeSafety.Diagnostic(ex.ToString()); }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\SolvoLix\USB-Auswerfen");
            mirrorJson = key?.GetValue("Settings") as string;
        }
        catch (Exception ex) { RuntimeSafety.Diagnostic(ex.GetType().Name); }
        return Newest(diskJson, mirrorJson);
    }

    internal static AppSettings Newest(string? disk, string? mirror)
    {
        var candidates = new List<AppSettings>();
        foreach (var json in new[] { disk, mirror }.Where(j => j is not null))
        {
            try
            {
                var value = JsonSerializer.Deserialize<AppSettings>(json!);
                if (value is not null) candidates.Add(value);
            }
            catch (JsonException)
            {
                RuntimeSafety.Diagnostic("Unreadable settings copy retained for repair.");
            }
        }
        // A copy without SavedAtUtc deserializes with DateTime.MinValue and loses. On a tie the
        // sort is stable, so the disk copy, which is listed first, wins. When no copy is readable,
        // the defaults are used.
        var s = candidates.OrderByDescending(s => s.SavedAtUtc).FirstOrDefault() ?? new AppSettings();
        if (s.Language is not "de" and not "en") s.Language = DefaultLanguage();
        // An explicit JSON null would override the property initializers, so null arrays are reset
        // to empty here.
        s.ColumnVisible ??= Array.Empty<bool>(); s.ColumnOrder ??= Array.Empty<int>(); s.ColumnWidths ??= Array.Empty<int>();
        // Sizes are only raised, never lowered. For example, a stored width of 500 becomes 640.
        s.Width = Math.Max(640, s.Width); s.Height = Math.Max(420, s.Height);
        return s;
    }

    public void Save()
    {
        SavedAtUtc = DateTime.UtcNow;
        if (File.Exists(SettingsPath))
        {
            try
            {
                using var validator = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            }
            catch (JsonException)
            {
                // A settings file that is not valid JSON is renamed to settings.json.unreadable-
                // followed by the local time and eight hex characters of a new GUID. This keeps
                // the damaged content instead of overwriting it.
                File.Move(SettingsPath, SettingsPath + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            }
        }
        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(this, options);
        Storage.Write("settings.json", json);
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\SolvoLix\USB-Auswerfen");
        key.SetValue("Settings", json);
    }

    /// <summary>
    /// Returns "de" when the installed UI culture is German and "en" otherwise. Newest also uses it
    /// to replace any stored language other than these two.
    /// </summary>
    private static string DefaultLanguage()
        => System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.Equals("de", StringComparison.OrdinalIgnoreCase) ? "de" : "en";
}
