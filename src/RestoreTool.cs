/*
 * Restores a previous installation in two processes. Offer lets the user pick a folder below
 * BackupRoot and asks for confirmation. It then starts a copy of the running executable with the
 * backup, the installation folder and its own process id as --restore-install arguments, and
 * closes the form. Restore runs in that copy: it rechecks the path, verifies the manifest hashes,
 * waits for the old app to exit, copies the backup over the installation and launches it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using System.Text.Json.Nodes;
namespace UsbAuswerfen;

internal static class RestoreTool
{
    /// <summary>
    /// The folder on the N: drive is used when that drive exists, otherwise the same folder names
    /// under the user profile. Offer and Restore both check paths against this value, so both
    /// processes must get the same result.
    /// </summary>
    internal static string BackupRoot => Directory.Exists("N:\\") ? @"N:\installer-backups\USB-Auswerfen" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "installer-backups", "USB-Auswerfen");
    internal static void Offer(Form owner)
    {
        using var dialog = new FolderBrowserDialog { InitialDirectory = BackupRoot, Description = RuntimeSafety.T("Geprüfte vorherige Installation auswählen", "Select a verified previous installation") }; if (dialog.ShowDialog(owner) != DialogResult.OK) return;
        // The prefix test appends a separator, so it refuses BackupRoot itself and any sibling
        // folder whose name merely begins with the same text.
        string selected = Path.GetFullPath(dialog.SelectedPath); if (!selected.StartsWith(Path.GetFullPath(BackupRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { Incidents.Raise("restore", RuntimeSafety.T("Nur eine Sicherung aus dem Installer-Sicherungsordner auswählen.", "Select a backup from the installer backup folder.")); return; }
        if (MessageBox.Show(owner, RuntimeSafety.Context(RuntimeSafety.T("Die vorherige Programmversion wiederherstellen? Die App wird geschlossen. Benutzerdaten bleiben erhalten.", "Restore the previous version? The app will close. User data are preserved.")), "USB-Auswerfen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The helper is a copy of the current executable placed in Storage.Home, with the source's
        // creation and last-write times carried over.
        Storage.Ensure(1_048_576); string helper = Path.Combine(Storage.Home, "restore-helper.exe"); string source = Environment.ProcessPath!; File.Copy(source, helper, true); File.SetCreationTimeUtc(helper, File.GetCreationTimeUtc(source)); File.SetLastWriteTimeUtc(helper, File.GetLastWriteTimeUtc(source));
        Process.Start(new ProcessStartInfo(helper) { UseShellExecute = true, ArgumentList = { "--restore-install", selected, AppContext.BaseDirectory, Environment.ProcessId.ToString() } }); owner.Close();
    }
    internal static int Restore(string backup, string target, int parent)
    {
        try
        {
            backup = Path.GetFullPath(backup); if (!backup.StartsWith(Path.GetFullPath(BackupRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected backup path.");
            // The manifest must be a JSON array of objects with path and sha256. Each path must
            // resolve inside the backup folder. Convert.ToHexString yields uppercase hex and the
            // comparison is case-sensitive, so a lowercase hash in the manifest fails.
            using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(backup, "backup-manifest.json"))); foreach (var entry in manifest.RootElement.EnumerateArray()) { string source = Path.GetFullPath(Path.Combine(backup, entry.GetProperty("path").GetString()!)); if (!source.StartsWith(backup + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe backup entry."); using var stream = File.OpenRead(source); if (Convert.ToHexString(SHA256.HashData(stream)) != entry.GetProperty("sha256").GetString()) throw new IOException("Backup no longer matches its verification record."); }
            // An ArgumentException from GetProcessById means the parent has already exited, so it
            // is ignored. If the app is still running after 30 seconds, the restore stops before
            // anything is copied.
            try { using var old = Process.GetProcessById(parent); if (!old.WaitForExit(30000)) throw new IOException("App still running."); } catch (ArgumentException) { }
            // The current installation is copied to a timestamped rollback folder before the
            // backup overwrites it, and copied back when the overwrite fails partway.
            string rollback = Path.Combine(BackupRoot, "backup-before-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); VerifiedBackup.CopyTree(target, rollback); try { VerifiedBackup.CopyTree(backup, target); } catch { VerifiedBackup.CopyTree(rollback, target); throw; } Process.Start(new ProcessStartInfo(Path.Combine(target, "USB-Auswerfen.exe")) { UseShellExecute = true }); return 0;
        }
        catch (Exception ex) { RuntimeSafety.Diagnostic(ex.ToString()); MessageBox.Show(RuntimeSafety.Context(RuntimeSafety.Describe(ex)), "USB-Auswerfen"); return 1; }
    }
}

/// <summary>
/// net48's FolderBrowserDialog has no InitialDirectory; the folder it opens in is SelectedPath.
/// </summary>
internal static class FolderBrowserDialogExtensions
{
    extension(FolderBrowserDialog dialog)
    {
        // Setting this preselects the folder. After ShowDialog, the getter returns the user's
        // choice rather than the starting folder.
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }
}
