/*
 * Builds the main window from the key arrays, wires every button to an async action and keeps the
 * drive grid, the blocker list and the log in one split layout. Settings come in at construction:
 * window geometry, check box states and column layout. They go back into the same settings object
 * on closing. Each action runs through Run, which disables the whole button panel until the task
 * ends and routes any exception into the log, so two actions never overlap. Drive work runs on
 * Task.Run, and the grid, list and log are updated back on the UI thread; Eject and both kill
 * actions reuse Scan, CloseExplorer and RefreshDrives.
 */
using System.Diagnostics;

namespace UsbAuswerfen;

/// <summary>
/// The main window: the drive grid, the blockers of the last scan, the log and the actions. Long
/// work runs off the UI thread while the action buttons wait for it.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// The grid's columns as Localizer keys; column 0 holds the drive letter, the last the
    /// blockers.
    /// </summary>
    internal static readonly string[] Columns = { "ColDrive", "ColName", "ColType", "ColFileSystem", "ColSize", "ColFree", "ColDisk", "ColBus", "ColModel", "ColBlockers" };
    /// <summary>
    /// Each key is at once the control's Name, its Localizer text key and, with the "Tip" prefix,
    /// its tooltip key.
    /// </summary>
    private static readonly string[] CheckKeys = { "IncludeAll", "CloseExplorerFirst", "OnlyEjectWithoutBlockers" };
    private static readonly string[] ButtonKeys = { "Refresh", "Blockers", "BlockersAll", "TerminateBlockers", "TaskKillEject", "CopyLog", "ErrorReport", "CloseExplorer", "Eject", "RestartAdmin", "DiskMgmt", "HardDiskSentinel" };

    /// <summary>
    /// The same instance is read at construction and in OnLoad and written back in SetLanguage and
    /// OnFormClosing; it is only saved on closing.
    /// </summary>
    private readonly AppSettings settings;
    private readonly Localizer l;
    /// <summary>
    /// Read once per window, so the status line and the hint keep this value until the program
    /// restarts.
    /// </summary>
    private readonly bool admin = AdminTools.IsAdministrator();
    /// <summary>
    /// Holds both the check boxes and the buttons under their keys; Check casts, so it may only be
    /// given a CheckKeys entry.
    /// </summary>
    private readonly Dictionary<string, ButtonBase> inputs = new();
    private readonly FlowLayoutPanel buttons = new() { Dock = DockStyle.Top, AutoSize = true };
    private readonly DriveGrid grid = new() { Name = "Drives" };
    /// <summary>
    /// With Panel1 fixed, a resize changes only the log area, not the grid height.
    /// </summary>
    private readonly SplitContainer split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.Panel1 };
    private readonly ListView blockerList = new() { Name = "BlockerList", View = View.Details, FullRowSelect = true, Dock = DockStyle.Left, Width = 460 };
    private readonly TextBox log = new() { Name = "Log", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
    private readonly WorkProgress progress = new() { Dock = DockStyle.Bottom, Height = 24, Visible = false };
    private readonly ToolStripStatusLabel status = new();
    private readonly ToolTip tips = new();
    private readonly MenuStrip menu = new();
    private readonly ToolStripMenuItem help = new() { Name = "MenuHelp" }, openHelp = new() { Name = "MenuOpenHelp" }, info = new() { Name = "MenuInfo" }, restore = new() { Name = "Restore" },
        language = new() { Name = "MenuLanguage" }, german = new() { Name = "LanguageGerman" }, english = new() { Name = "LanguageEnglish" }, export = new() { Name = "Export" };
    /// <summary>
    /// Runs RuntimeSafety.CheckTemp once a minute (60,000 ms); it is started in OnLoad and stopped
    /// in OnFormClosing.
    /// </summary>
    private readonly System.Windows.Forms.Timer tempCheck = new() { Interval = 60_000 };

    internal MainForm(AppSettings settings, Localizer localizer)
    {
        this.settings = settings;
        l = localizer;
        foreach (var key in CheckKeys) inputs[key] = new CheckBox { Name = key, AutoSize = true };
        foreach (var key in ButtonKeys) inputs[key] = new Button { Name = key, AutoSize = true };
        buttons.Controls.AddRange(inputs.Values.ToArray<Control>());
        // The saved states are set before the CheckedChanged handler is attached, so restoring
        // IncludeAll here starts no refresh.
        Check("IncludeAll").Checked = settings.IncludeAll;
        Check("CloseExplorerFirst").Checked = settings.CloseExplorerFirst;
        Check("OnlyEjectWithoutBlockers").Checked = settings.OnlyEjectWithoutBlockers;
        // Toggling IncludeAll reloads the drive list at once, through Run like any button.
        Check("IncludeAll").CheckedChanged += (_, _) => Run(RefreshDrives);
        On("Refresh", RefreshDrives);
        // Without a selected row, SelectedDrive has already logged a hint, and nothing runs.
        On("Blockers", async () => { if (SelectedDrive() is { } drive) await Scan(drive, true); });
        On("BlockersAll", ScanAll);
        On("TerminateBlockers", TerminateBlockers);
        On("TaskKillEject", TaskKillEject);
        On("CopyLog", () => { Clipboard.SetText(log.Text); Log(l.T("LogCopied")); return Task.CompletedTask; });
        On("ErrorReport", ErrorReport);
        On("CloseExplorer", async () => { if (SelectedDrive() is { } drive) await CloseExplorer(drive); });
        On("Eject", async () => { if (SelectedDrive() is { } drive) await Eject(drive, true); });
        // Closing ends Application.Run in Program.RunWindow, after which that method releases the
        // instance mutex.
        On("RestartAdmin", () => { if (AdminTools.TryRestartElevated()) Close(); else Log(l.F("RestartAdminFailed", RuntimeSafety.T("abgebrochen oder nicht möglich", "cancelled or not possible"))); return Task.CompletedTask; });
        On("DiskMgmt", () => Start(new ProcessStartInfo("diskmgmt.msc") { UseShellExecute = true }));
        // The path is fixed under the 32-bit Program Files folder; when the file is missing,
        // Process.Start throws, and Run logs the exception.
        On("HardDiskSentinel", () => Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Hard Disk Sentinel", "HDSentinel.exe"))));

        // ApplyColumns needs the columns that Configure creates, so it must come after it.
        grid.Configure(Columns.Select(l.T).ToArray());
        ApplyColumns();
        var gridPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        gridPanel.Controls.Add(grid);
        // Refits the grid's surface whenever the scrolling panel changes size.
        gridPanel.Resize += (_, _) => grid.FitSurface();
        split.Panel1.Controls.Add(gridPanel);
        split.Panel2.Controls.Add(log);
        // The log is added before the list, so the list takes its left strip and the log fills the
        // rest.
        split.Panel2.Controls.Add(blockerList);
        // Six columns, matching the six headers of ApplyTexts and the six cells that Scan adds;
        // their texts stay empty until ApplyTexts.
        for (int i = 0; i < 6; i++) blockerList.Columns.Add("", 120);
        var sorter = new ColumnSorter();
        blockerList.ListViewItemSorter = sorter;
        // A header click hands its column index to the sorter and sorts again.
        blockerList.ColumnClick += (_, e) => { sorter.SetColumn(e.Column); blockerList.Sort(); };

        openHelp.Click += (_, _) => Guard(OpenHelp);
        // Menu items go through Guard and run synchronously; they do not disable the button panel.
        info.Click += (_, _) => Guard(() => MessageBox.Show(this, l.F("InfoBody", "USB-Auswerfen", Program.Version), l.T("MenuInfo")));
        restore.Click += (_, _) => Guard(() => RestoreTool.Offer(this));
        german.Click += (_, _) => SetLanguage("de");
        english.Click += (_, _) => SetLanguage("en");
        export.Click += (_, _) => Guard(Export);
        help.DropDownItems.AddRange(new ToolStripItem[] { openHelp, info, restore });
        language.DropDownItems.AddRange(new ToolStripItem[] { german, english });
        // The View menu sits at index 2, which ApplyTexts relies on when it replaces it.
        menu.Items.AddRange(new ToolStripItem[] { help, language, grid.ViewMenu(), export });
        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(status);

        // Docking works from the last control added: the status strip and progress bar take the
        // bottom, the menu the top, the buttons the space under it, and the split fills the rest.
        Controls.Add(split);
        Controls.Add(buttons);
        Controls.Add(menu);
        Controls.Add(progress);
        Controls.Add(statusStrip);
        MainMenuStrip = menu;
        Size = new Size(settings.Width, settings.Height);
        // A default SavedAtUtc means no settings were saved yet, so the window keeps the default
        // start position.
        if (settings.SavedAtUtc != default)
        {
            StartPosition = FormStartPosition.Manual;
            Location = new Point(settings.X, settings.Y);
        }
        if (settings.Maximized) WindowState = FormWindowState.Maximized;
        tempCheck.Tick += (_, _) => RuntimeSafety.CheckTemp();
        ApplyTexts();
    }

    /// <summary>
    /// A button key fails the cast and an unknown key throws KeyNotFoundException.
    /// </summary>
    private CheckBox Check(string key) => (CheckBox)inputs[key];

    /// <summary>
    /// Each click starts its own Run; the disabled panel blocks further clicks until it ends.
    /// </summary>
    private void On(string key, Func<Task> action) => inputs[key].Click += (_, _) => Run(action);

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Hands Storage the synchronization context of the UI thread, which WinForms has installed
        // by the time the form loads.
        Storage.UiContext = SynchronizationContext.Current;
        // Clamps the saved distance into the split's current height. Example: height 600,
        // Panel2MinSize 25, splitter width 4 and saved 700 give min(700, 571) = 571, then max with
        // Panel1MinSize.
        split.SplitterDistance = Math.Max(split.Panel1MinSize, Math.Min(settings.SplitterDistance, split.Height - split.Panel2MinSize - split.SplitterWidth));
        if (!admin) Log(l.T("NotAdminHint"));
        RuntimeSafety.CheckTemp();
        tempCheck.Start();
        // Loads the drive list at startup.
        Run(RefreshDrives);
    }

    /// <summary>
    /// Puts the window, the check boxes, the language and the grid columns into the settings and
    /// saves them.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        tempCheck.Stop();
        // RestoreBounds is taken when maximized or minimized, so the saved size is the normal one;
        // maximized state is stored on its own.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        settings.Width = bounds.Width;
        settings.Height = bounds.Height;
        settings.X = bounds.X;
        settings.Y = bounds.Y;
        settings.Maximized = WindowState == FormWindowState.Maximized;
        settings.SplitterDistance = split.SplitterDistance;
        settings.IncludeAll = Check("IncludeAll").Checked;
        settings.CloseExplorerFirst = Check("CloseExplorerFirst").Checked;
        settings.OnlyEjectWithoutBlockers = Check("OnlyEjectWithoutBlockers").Checked;
        settings.Language = l.Language;
        // Per-column arrays indexed by column Index, read back in that order by ApplyColumns.
        var columns = grid.Columns.Cast<DataGridViewColumn>().ToList();
        settings.ColumnVisible = columns.Select(c => c.Visible).ToArray();
        settings.ColumnOrder = columns.Select(c => c.DisplayIndex).ToArray();
        settings.ColumnWidths = columns.Select(c => c.Width).ToArray();
        // A failed save goes only to the diagnostic log; closing goes on.
        try { settings.Save(); }
        catch (Exception ex) { RuntimeSafety.Diagnostic(ex.ToString()); }
    }

    /// <summary>
    /// Saved column states apply only when they were saved for the same number of columns.
    /// </summary>
    private void ApplyColumns()
    {
        var columns = grid.Columns.Cast<DataGridViewColumn>().ToList();
        // Width never drops below MinimumWidth: saved 10 with a minimum of 20 gives 20.
        if (settings.ColumnWidths.Length == columns.Count) foreach (var c in columns) c.Width = Math.Max(c.MinimumWidth, settings.ColumnWidths[c.Index]);
        if (settings.ColumnVisible.Length == columns.Count) foreach (var c in columns) c.Visible = settings.ColumnVisible[c.Index];
        // Setting a DisplayIndex shifts the others, so the columns are placed in ascending target
        // order. Example: saved order [2, 0, 1] sets column 1 to 0, then column 2 to 1, then
        // column 0 to 2.
        if (settings.ColumnOrder.Length == columns.Count) foreach (var c in columns.OrderBy(c => settings.ColumnOrder[c.Index])) c.DisplayIndex = settings.ColumnOrder[c.Index];
    }

    /// <summary>
    /// The language goes into the settings at once, but they are only saved when the window closes.
    /// </summary>
    private void SetLanguage(string value)
    {
        l.SetLanguage(value);
        settings.Language = l.Language;
        ApplyTexts();
    }

    /// <summary>
    /// Every text, tooltip, menu and header in the current language.
    /// </summary>
    private void ApplyTexts()
    {
        Text = "USB-Auswerfen - " + l.T("Title");
        // Tooltips use "Tip" plus the key, e.g. "TipRefresh".
        foreach (var pair in inputs)
        {
            pair.Value.Text = l.T(pair.Key);
            tips.SetToolTip(pair.Value, l.T("Tip" + pair.Key));
        }
        help.Text = l.T("MenuHelp");
        openHelp.Text = l.T("MenuOpenHelp");
        openHelp.ToolTipText = l.T("HelpTooltip");
        info.Text = l.T("MenuInfo");
        restore.Text = RuntimeSafety.T("Vorherige Installation wiederherstellen...", "Restore previous installation...");
        language.Text = l.T("MenuLanguage");
        german.Text = l.T("LanguageGerman");
        english.Text = l.T("LanguageEnglish");
        german.Checked = l.IsGerman;
        english.Checked = !l.IsGerman;
        export.Text = RuntimeSafety.T("Exportieren...", "Export...");
        for (int i = 0; i < Columns.Length; i++) grid.SetHeader(i, l.T(Columns[i]));
        grid.Invalidate();
        // The grid builds a fresh View menu in the new language, put back at index 2, where the
        // constructor placed it.
        menu.Items.RemoveAt(2);
        menu.Items.Insert(2, grid.ViewMenu());
        string[] listHeaders = { l.T("ColDrive"), l.T("ColName"), "PID", l.T("ColType"), RuntimeSafety.T("Quelle", "Source"), RuntimeSafety.T("Pfad", "Path") };
        for (int i = 0; i < listHeaders.Length; i++) blockerList.Columns[i].Text = listHeaders[i];
        status.Text = l.F("StatusAdmin", l.T(admin ? "Yes" : "No"));
    }

    /// <summary>
    /// The value order must match Columns, since the grid and the console list both use this. A
    /// blank label shows the NoName text, and the last cell carries the blockers text.
    /// </summary>
    internal static object?[] Cells(VolumeInfo v, Localizer l, string blockers)
        => new object?[] { v.DriveLetter, string.IsNullOrWhiteSpace(v.Label) ? l.T("NoName") : v.Label, v.DriveTypeText, v.FileSystem, v.SizeGb, v.FreeGb, v.DiskIndex, v.InterfaceType, v.DiskModel, blockers };

    /// <summary>
    /// Every log line is prefixed with the local time as HH:mm:ss.
    /// </summary>
    private void Log(string line) => log.AppendText($"{DateTime.Now:HH:mm:ss} {line}\r\n");

    /// <summary>
    /// Logs a failure with the exception's message, under the action's own text where it has one.
    /// </summary>
    private void Fail(string? key, Exception ex)
    {
        // The full exception goes to the diagnostic log; the window log gets only the message,
        // under the key's text or the exception's description.
        RuntimeSafety.Diagnostic(ex.ToString());
        Log(key == null ? RuntimeSafety.Describe(ex) + " " + ex.Message : l.F(key, ex.Message));
    }

    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) { Fail(null, ex); }
    }

    /// <summary>
    /// async void because it serves event handlers; every exception is caught inside, so none
    /// escapes. Disabling the panel disables all its buttons and check boxes until the action ends.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        buttons.Enabled = false;
        try { await action(); }
        catch (Exception ex) { Fail(null, ex); }
        finally { buttons.Enabled = true; }
    }

    private static Task Start(ProcessStartInfo start)
    {
        // The process handle is not kept; the completed task lets this fit On's Func<Task>.
        Process.Start(start)?.Dispose();
        return Task.CompletedTask;
    }

    private string? SelectedDrive()
    {
        // Column 0 holds the drive letter; no current row or a non-string value logs SelectDrive
        // and gives null.
        if (grid.CurrentRow?.Cells[0].Value is string drive) return drive;
        Log(l.T("SelectDrive"));
        return null;
    }

    private async Task WithProgress(string text, Func<Action<int>, Task> work)
    {
        progress.Text = text;
        progress.Percent = 0;
        progress.Elapsed.Restart();
        progress.Visible = true;
        // The callback touches the control, so it must be called on the UI thread. ScanAll calls
        // it between awaits there, and ErrorReport wraps it in a Progress<int>.
        try { await work(percent => { progress.Percent = percent; progress.Invalidate(); }); }
        finally { progress.Visible = false; }
    }

    private async Task RefreshDrives()
    {
        // The check box is read here on the UI thread, before the background task starts.
        bool all = Check("IncludeAll").Checked;
        try
        {
            var volumes = await Task.Run(() => DriveService.GetVolumes(all));
            // The rows are cleared only after GetVolumes succeeded, so a failed load keeps the
            // previous list.
            grid.Rows.Clear();
            // The blockers column starts empty, so earlier scan results leave the grid.
            foreach (var volume in volumes) grid.Rows.Add(Cells(volume, l, ""));
            Log(l.F("DriveListUpdated", volumes.Count));
        }
        catch (Exception ex) { Fail("DriveListFailed", ex); }
    }

    /// <summary>
    /// Scans one drive, shows its blockers in the list and its row, and logs them; null when the
    /// scan failed.
    /// </summary>
    private async Task<IReadOnlyList<BlockerInfo>?> Scan(string drive, bool clear)
    {
        Log(l.F("SearchingBlockers", drive));
        try
        {
            // The scan runs off the UI thread; the list, grid and log are updated after the await.
            var found = await Task.Run(() => BlockerDetectionService.GetLikelyBlockers(drive));
            // ScanAll passes false, so all drives collect in one list.
            if (clear) blockerList.Items.Clear();
            foreach (var b in found) blockerList.Items.Add(new ListViewItem(new[] { drive, b.Name, b.ProcessId.ToString(), b.ApplicationType, b.Source, b.Path }));
            foreach (DataGridViewRow row in grid.Rows)
                if (row.Cells[0].Value as string == drive) row.Cells[Columns.Length - 1].Value = found.Count == 0 ? l.T("NoBlockersShort") : Names(found);
            // The complete flag is not used here; a partial scan still logs its note line.
            foreach (var line in Program.BlockerLines(l, found, "NoBlockers", out _)) Log(line);
            return found;
        }
        catch (Exception ex)
        {
            Fail("BlockersFailed", ex);
            return null;
        }
    }

    /// <summary>
    /// Distinct names only: blockers named a, a, b give "a, b".
    /// </summary>
    private static string Names(IEnumerable<BlockerInfo> blockers) => string.Join(", ", blockers.Select(b => b.Name).Distinct());

    private async Task ScanAll()
    {
        Log(l.T("SearchingAllBlockers"));
        // Drive letters come from the grid rows; a row without a string in column 0 is skipped.
        var drives = grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value as string).OfType<string>().ToList();
        blockerList.Items.Clear();
        await WithProgress(l.T("SearchingAllBlockers"), async report =>
        {
            for (int i = 0; i < drives.Count; i++)
            {
                // The percent before each drive: four drives report 0, 25, 50 and 75, then 100.
                // With no drives the loop never divides and only 100 is reported.
                report(i * 100 / drives.Count);
                // Scan catches its own errors, so one failing drive does not stop the others.
                await Scan(drives[i], false);
            }
            report(100);
        });
    }

    private async Task TerminateBlockers()
    {
        // Needs a selected drive and a successful fresh scan; a null result means the scan failed.
        if (SelectedDrive() is not { } drive || await Scan(drive, true) is not { } found) return;
        var terminable = ProcessTerminationService.GetTaskKillCandidates(found);
        if (terminable.Count == 0) { Log(l.T("NoTerminableBlockers")); return; }
        if (MessageBox.Show(this, l.F("TerminateConfirm", drive, Processes(terminable)), l.T("TerminateConfirmTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Runs off the UI thread, since each process may be waited on for up to five seconds.
        var (closed, terminated, skipped) = await Task.Run(() => ProcessTerminationService.Terminate(terminable));
        Log(l.F("TerminateSummary", closed, terminated, skipped));
        // Ejects only after a successful re-scan that finds nothing; Eject then checks blockers
        // again if its box is set.
        if (await Scan(drive, true) is { Count: 0 })
        {
            Log(l.T("AutoEjectAfterTerminate"));
            await Eject(drive, true);
        }
    }

    private async Task TaskKillEject()
    {
        if (SelectedDrive() is not { } drive || await Scan(drive, true) is not { } found) return;
        var candidates = ProcessTerminationService.GetTaskKillCandidates(found);
        if (candidates.Count == 0) { Log(l.T("NoTaskKillCandidates")); return; }
        // Button2 makes No the default answer of this stronger action.
        if (MessageBox.Show(this, l.F("TaskKillConfirm", drive, Processes(candidates)), l.T("TaskKillConfirmTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        var (ended, failed) = await Task.Run(() => ProcessTerminationService.TaskKill(candidates));
        Log(l.F("TaskKillSummary", ended, failed));
        Log(l.T("ImmediateEjectAfterTaskKill"));
        // Ejects whatever taskkill reported, and without a blocker check.
        await Eject(drive, false);
    }

    private static string Processes(IEnumerable<BlockerInfo> blockers) => string.Join("\r\n", blockers.Select(b => $"{b.Name} (PID {b.ProcessId})"));

    private async Task CloseExplorer(string drive)
    {
        // The count returned by CloseExplorerWindowsForDrive goes into the message with the drive.
        try { Log(l.F("ExplorerClosed", await Task.Run(() => ShellDriveActions.CloseExplorerWindowsForDrive(drive)), drive)); }
        catch (Exception ex) { Fail("ExplorerCloseFailed", ex); }
    }

    /// <summary>
    /// Closes Explorer windows first and refuses while blockers are reported, as the check boxes
    /// say; a drive still there gets its blockers and the device-level diagnosis in the log.
    /// </summary>
    private async Task Eject(string drive, bool checkBlockers)
    {
        Log(l.F("EjectStarted", drive));
        try
        {
            // CloseExplorer catches its own errors, so a failure there does not stop the eject.
            if (Check("CloseExplorerFirst").Checked) await CloseExplorer(drive);
            if (checkBlockers && Check("OnlyEjectWithoutBlockers").Checked)
            {
                // A failed scan stops the eject, and returning here also skips the closing
                // refresh.
                if (await Scan(drive, true) is not { } found) return;
                if (found.Count > 0) { Log(l.F("EjectPreventedBlockers", drive, Names(found))); return; }
            }
            if (await Task.Run(() => ShellDriveActions.Eject(drive)))
            {
                Log(l.F("Ejected", drive));
                Log(l.F("EjectSucceededDetailed", drive, RuntimeSafety.Stamp));
            }
            else
            {
                Log(l.F("EjectRejected", drive));
                Log(l.F("EjectStillPresentDetailed", drive, RuntimeSafety.Stamp));
                // Both diagnoses run in one background task and come back as a tuple.
                var (blockers, device) = await Task.Run(() => (BlockerDetectionService.GetLikelyBlockers(drive), DeviceEjectService.TryRequestDeviceEject(drive)));
                foreach (var line in Program.EjectDiagnosis(l, blockers, device)) Log(line);
            }
        }
        catch (Exception ex) { Fail("EjectFailed", ex); }
        // Refreshes after success, rejection or a caught exception, but not after the early
        // returns above.
        await RefreshDrives();
    }

    private async Task ErrorReport()
    {
        // The log text is copied on the UI thread before the background work starts.
        string text = log.Text, folder = Path.Combine(Storage.Home, "reports");
        await WithProgress(l.T("ErrorReport"), async report =>
        {
            // Created on the UI thread, this Progress<int> posts each report back there from the
            // worker task.
            var reporter = new Progress<int>(report);
            Log(l.F("ErrorReportReady", await Task.Run(() => ErrorReports.Create(text, reporter, folder))));
        });
    }

    private void OpenHelp()
    {
        string readme = Path.Combine(AppContext.BaseDirectory, "README.md");
        // Opens the README beside the executable through the shell.
        if (File.Exists(readme)) Start(new ProcessStartInfo(readme) { UseShellExecute = true });
        else Log(l.T("ReadmeMissing"));
    }

    private void Export()
    {
        // The default name picks CSV; the dialog's filter offers the other formats.
        using var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv|Text (*.txt)|*.txt|JSON (*.json)|*.json|XML (*.xml)|*.xml|Excel (*.xls)|*.xls|OpenDocument (*.ods)|*.ods", FileName = "usb-auswerfen.csv" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            Log(RuntimeSafety.T("Exportiert: ", "Exported: ") + TableExport.Save(dialog.FileName, grid.Headers, grid.Values()));
    }
}
