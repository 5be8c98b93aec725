/*
 * Exercises the real MainForm by control name: a button is clicked, Harness.Pump waits until that
 * button is enabled again, and the test reads only the text the click appended to the Log box.
 * xUnit builds a new instance per test, so each test gets its own English window, opened by the
 * constructor and disposed afterwards unless the test already closed it. AddDrive fills grid rows
 * directly instead of reading real drives, and many assertions expect the failure texts the window
 * logs when its system queries fail.
 */
using System.Windows.Forms;
using Xunit;
using static UsbAuswerfen.Tests.Harness;

namespace UsbAuswerfen.Tests;

/// <summary>
/// The real window, used through its buttons and menus as a user would.
/// </summary>
public sealed class MainFormTests : IDisposable
{
    private readonly MainForm form;

    public MainFormTests()
    {
        form = Open(new AppSettings { Language = "en" });
    }

    public void Dispose()
    {
        // Tests that close the window leave it disposed already, since closing a shown non-modal
        // form disposes it.
        if (!form.IsDisposed) form.Dispose();
    }

    private static MainForm Open(AppSettings settings)
    {
        // With an always-true condition Pump returns at once, but only after installing the
        // Windows Forms synchronization context, so the window's awaited work resumes on this
        // thread while later pumps run.
        Pump(() => true);
        var window = new MainForm(settings, new Localizer(settings.Language));
        window.Show();
        // Startup counts as finished when Refresh becomes enabled; every later wait in these tests
        // relies on the same rule of a button being disabled while its work runs.
        Pump(() => Find<Button>(window, "Refresh").Enabled);
        return window;
    }

    private static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    private static string Log(MainForm window) => Find<TextBox>(window, "Log").Text;

    private static DriveGrid Grid(MainForm window) => Find<DriveGrid>(window, "Drives");

    private static ToolStripMenuItem Menu(MainForm window, string name) => Items(window.MainMenuStrip!.Items).Single(i => i.Name == name);

    /// <summary>
    /// Depth-first, with each item before its submenu items; separators and other non-menu items
    /// are skipped by OfType.
    /// </summary>
    private static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items) => items.OfType<ToolStripMenuItem>().SelectMany(i => Items(i.DropDownItems).Prepend(i));

    /// <summary>
    /// Clicks a button and waits until its work is done; returns what it added to the log.
    /// </summary>
    private string Click(string name)
    {
        // Only the log text after this length is returned, so earlier lines, including those from
        // startup, cannot satisfy an assertion.
        int before = Log(form).Length;
        var button = Find<Button>(form, name);
        button.PerformClick();
        Pump(() => button.Enabled);
        return Log(form).Substring(before);
    }

    private void AddDrive(string letter)
    {
        var grid = Grid(form);
        // Ten values in column order; the last, empty one is the Blockers column that tests later
        // read as Cells[9].
        grid.Rows.Add(letter, "STICK", "Wechsel", "FAT32", 14.9, 10.2, 2, "USB", "Flash", "");
        // The current cell stays on row 0, so after two calls the first added drive is the
        // selected one.
        grid.CurrentCell = grid.Rows[0].Cells[0];
    }

    [Fact]
    public void RefreshReportsTheDriveListOrItsFailure()
    {
        Assert.Contains("Could not read drive list:", Click("Refresh"));
        Find<CheckBox>(form, "IncludeAll").Checked = true;
        // Checking the box starts a refresh of its own; the wait ends only when a third failure
        // line is in the log and Refresh is enabled again.
        Pump(() => Find<Button>(form, "Refresh").Enabled && Log(form).Split('\n').Count(l => l.Contains("Could not read drive list:")) == 3);
    }

    [Fact]
    public void BlockersNeedASelectedDriveThenFillTheListTheRowAndTheLog()
    {
        Assert.Contains("Please select a drive first.", Click("Blockers"));
        AddDrive("E");
        string log = Click("Blockers");
        Assert.Contains("Searching blockers for E:", log);
        Assert.Contains("No blockers reported.", log);
        Assert.Contains("The list is partial", log);
        Assert.Equal("OK", Grid(form).Rows[0].Cells[9].Value);
    }

    [Fact]
    public void AllBlockersScansEveryListedDrive()
    {
        AddDrive("F");
        AddDrive("E");
        string log = Click("BlockersAll");
        Assert.Contains("Searching blockers for all drives...", log);
        Assert.True(log.IndexOf("Searching blockers for F:", StringComparison.Ordinal) < log.IndexOf("Searching blockers for E:", StringComparison.Ordinal));
        Assert.All(Grid(form).Rows.Cast<DataGridViewRow>(), r => Assert.Equal("OK", r.Cells[9].Value));
    }

    [Fact]
    public void EndingBlockersAndTaskkillOfferNothingWhenNoProcessCanBeEnded()
    {
        AddDrive("E");
        Assert.Contains("No terminable real blockers found.", Click("TerminateBlockers"));
        Assert.Contains("No suitable taskkill candidates found.", Click("TaskKillEject"));
    }

    [Fact]
    public void CloseExplorerReportsTheShellsAnswer()
    {
        AddDrive("E");
        Assert.Contains("Could not close Explorer windows:", Click("CloseExplorer"));
    }

    [Fact]
    public void EjectClosesExplorerFirstChecksBlockersAndRefreshesAfterwards()
    {
        AddDrive("E");
        Find<CheckBox>(form, "CloseExplorerFirst").Checked = true;
        // Cuts a nine-character prefix off every log line and drops the lines left empty, so the
        // indexes count message lines only; entries 3 and 4 of the list are not checked.
        var lines = Click("Eject").Split('\n').Select(l => l.Length > 9 ? l.Substring(9).Trim() : "").Where(l => l.Length > 0).ToList();
        Assert.Equal("Eject for E: started.", lines[0]);
        Assert.StartsWith("Could not close Explorer windows:", lines[1]);
        Assert.Equal("Searching blockers for E:...", lines[2]);
        Assert.StartsWith("Eject failed: Laufwerk E: ist nicht erreichbar.", lines[5]);
        Assert.StartsWith("Could not read drive list:", lines[6]);
    }

    [Fact]
    public void CopyLogPutsTheLogOnTheClipboard()
    {
        string log = Log(form);
        Assert.Contains("Log copied to clipboard.", Click("CopyLog"));
        // The clipboard holds the log as it was before the click, so the confirmation line is
        // appended after the copy is taken.
        Assert.Equal(log, Clipboard.GetText());
    }

    [Fact]
    public void ErrorReportWritesTheDraftAndNamesIt()
    {
        string log = Click("ErrorReport");
        // 23 is the length of "Error report prepared: "; Trim removes the line break after the
        // path.
        string draft = log.Substring(log.IndexOf("Error report prepared: ", StringComparison.Ordinal) + 23).Trim();
        Assert.StartsWith(Path.Combine(Storage.Home, "reports"), draft);
        // The file must carry the X-Unsent header that marks a mail file as an unsent draft.
        Assert.Contains("X-Unsent: 1", File.ReadAllText(draft));
    }

    [Fact]
    public void ProgramsThatAreMissingEndInALoggedFailure()
    {
        Assert.Contains("The operation could not be completed.", Click("DiskMgmt"));
        Assert.Contains("The operation could not be completed.", Click("HardDiskSentinel"));
    }

    [Fact]
    public void RestartAsAdminClosesTheWindowForTheNewInstance()
    {
        Find<Button>(form, "RestartAdmin").PerformClick();
        Pump(() => form.IsDisposed || !form.Visible);
    }

    [Fact]
    public void HelpMenuOpensTheLocalHelpOrSaysItIsMissing()
    {
        string readme = Path.Combine(AppContext.BaseDirectory, "README.md"), aside = readme + ".aside";
        Assert.True(File.Exists(readme));
        Menu(form, "MenuOpenHelp").PerformClick();
        Assert.DoesNotContain("not found", Log(form));
        // With the help file moved away, the same menu item must log the missing-file message;
        // finally moves the file back for the other tests.
        File.Move(readme, aside);
        try
        {
            Menu(form, "MenuOpenHelp").PerformClick();
            Assert.Contains("The local help file was not found.", Log(form));
        }
        finally { File.Move(aside, readme); }
    }

    [Fact]
    public void InfoShowsNameVersionAndContact()
    {
        // The menu handler shows a modal dialog; ClosingModals closes it and returns its texts,
        // and Single requires exactly one.
        var dialogs = ClosingModals(() => Menu(form, "MenuInfo").PerformClick());
        Assert.Contains("USB-Auswerfen " + Program.Version, Assert.Single(dialogs));
        Assert.Contains("contact@mail.example", dialogs[0]);
    }

    [Fact]
    public void RestoreOffersTheBackupFolderDialog()
    {
        var dialogs = ClosingModals(() => Menu(form, "Restore").PerformClick());
        Assert.Contains("Select a verified previous installation", Assert.Single(dialogs));
        Assert.True(form.Visible);
    }

    [Fact]
    public void ExportSavesTheGridInTheChosenFormat()
    {
        AddDrive("E");
        // The .csv extension makes TableExport.Save write semicolon-separated text with a UTF-8
        // byte order mark.
        string target = Path.Combine(Path.GetTempPath(), "usb-export-" + Guid.NewGuid().ToString("N") + ".csv");
        using var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal) is not { } dialog) return;
            timer.Stop();
            // The editable combo box is the file-name field; the dialog's Save button then
            // confirms the typed path.
            Descendants(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = target;
            Descendants(dialog).OfType<Button>().First(b => b.Text.Contains("Save")).PerformClick();
        };
        timer.Start();
        try
        {
            // The click blocks inside the modal dialog until the timer answers it, so the log
            // already holds the export result afterwards.
            Menu(form, "Export").PerformClick();
            Assert.Contains("Exported: " + target, Log(form));
            // The byte order mark is stripped before comparing, and the check stops at 14 so the
            // decimal separator used for the size 14.9 does not matter.
            Assert.StartsWith("Drive;Name;Type;File system;Size GB;Free GB;Disk;Bus;Model;Blockers\r\nE;STICK;Wechsel;FAT32;14", File.ReadAllText(target).TrimStart('\uFEFF'));
        }
        finally { File.Delete(target); }
    }

    private static IEnumerable<Control> Descendants(Control control) => control.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    [Fact]
    public void LanguageSwitchRenamesEveryTextAndMarksTheChoice()
    {
        Menu(form, "LanguageGerman").PerformClick();
        Assert.Equal("Aktualisieren", Find<Button>(form, "Refresh").Text);
        Assert.Equal("Alle Laufwerke anzeigen", Find<CheckBox>(form, "IncludeAll").Text);
        Assert.Equal("Größe GB", Grid(form).Columns[4].HeaderText);
        Assert.Equal("Hilfe öffnen", Menu(form, "MenuOpenHelp").Text);
        Assert.True(Menu(form, "LanguageGerman").Checked);
        Assert.False(Menu(form, "LanguageEnglish").Checked);
        Assert.Equal("Ansicht", form.MainMenuStrip!.Items[2].Text);
        Menu(form, "LanguageEnglish").PerformClick();
        Assert.Equal("Refresh", Find<Button>(form, "Refresh").Text);
    }

    [Fact]
    public void SettingsSurviveARestart()
    {
        Find<CheckBox>(form, "CloseExplorerFirst").Checked = true;
        Find<CheckBox>(form, "OnlyEjectWithoutBlockers").Checked = false;
        Menu(form, "LanguageGerman").PerformClick();
        Grid(form).Columns[3].Visible = false;
        Grid(form).Columns[1].Width = 170;
        Grid(form).Columns[2].DisplayIndex = 0;
        Descendants(form).OfType<SplitContainer>().Single().SplitterDistance = 210;
        var order = Grid(form).Columns.Cast<DataGridViewColumn>().Select(c => c.DisplayIndex).ToArray();
        form.Size = new Size(900, 700);
        form.Close();

        var settings = AppSettings.Load();
        Assert.Equal((900, 700, "de"), (settings.Width, settings.Height, settings.Language));
        // Mono's DataGridView moves columns to other places than the DisplayIndex asked for, so
        // the order is checked as saved.
        Assert.Equal(order, settings.ColumnOrder);
        // A second window built from the loaded settings must show every saved value again; using
        // disposes it at the end.
        using var again = Open(settings);
        Assert.True(Find<CheckBox>(again, "CloseExplorerFirst").Checked);
        Assert.False(Find<CheckBox>(again, "OnlyEjectWithoutBlockers").Checked);
        Assert.Equal("Aktualisieren", Find<Button>(again, "Refresh").Text);
        Assert.False(Grid(again).Columns[3].Visible);
        Assert.Equal(170, Grid(again).Columns[1].Width);
        Assert.Equal(new Size(900, 700), again.Size);
        Assert.Equal(210, Descendants(again).OfType<SplitContainer>().Single().SplitterDistance);
    }
}
