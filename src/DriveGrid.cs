/*
 * A read-only drive table on DataGridView that sizes itself to its visible columns, hyphenates a
 * few long German headers to fit narrow columns, and can switch between the user's widths and
 * content-weighted widths. Configure must run before ViewMenu, Values or Headers are useful,
 * because the menu is built from the columns present when it is called. Each column's Tag keeps
 * the full header label while HeaderText may hold a hyphenated form, so menus, copy and the detail
 * dialog read Tag first. Optimize saves the prior widths in previous and raises WidthStateChanged
 * so the menu can relabel its width item.
 */
using System.Linq;
using System.Windows.Forms;

namespace UsbAuswerfen;

internal sealed class DriveGrid : DataGridView
{
    /// <summary>
    /// Column widths saved by the last optimization, indexed like Columns; null means there is
    /// nothing to restore.
    /// </summary>
    private int[]? previous;
    internal bool HasReset => previous != null;
    internal event Action? WidthStateChanged;
    private bool wrap = true;

    internal DriveGrid()
    {
        ReadOnly = true; AllowUserToAddRows = false; AllowUserToDeleteRows = false; AllowUserToOrderColumns = true;
        RowHeadersVisible = false; MultiSelect = false; SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        ScrollBars = ScrollBars.Vertical;
        DefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
        DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
        ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        // Header cells report row index -1, so only data rows open the detail dialog.
        CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Detail(Rows[e.RowIndex]); };
        // Two handlers run on each width change: the control resizes to the new column total, and
        // the changed header is rewrapped for its new width.
        ColumnWidthChanged += (_, _) => FitSurface();
        ColumnWidthChanged += (_, e) => WrapHeader(e.Column);
        // Hiding or showing a column changes the visible total, so the control width is
        // recomputed.
        ColumnStateChanged += (_, e) => { if (e.StateChanged == DataGridViewElementStates.Visible) FitSurface(); };
        KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.C) { Copy(); e.Handled = true; } };
    }

    internal void FitSurface()
    {
        // Width is the sum of visible column widths plus 22, with a floor of 100; e.g. three
        // visible 105-wide columns give 337. Height fills the parent's client area, also at least
        // 100.
        Width = Math.Max(100, Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Sum(c => c.Width) + 22);
        if (Parent != null) Height = Math.Max(100, Parent.ClientSize.Height);
    }

    internal void Configure(string[] headers)
    {
        foreach (var header in headers)
        {
            DataGridViewTextBoxColumn column = new()
            {
                HeaderText = header,
                Name = "c" + Columns.Count,
                Width = 105,
                MinimumWidth = 32,
                SortMode = DataGridViewColumnSortMode.Automatic,
                Tag = header,
                ToolTipText = RuntimeSafety.T("Zum Sortieren klicken. Vollständiger Inhalt: Zeile doppelt anklicken.", "Click to sort. Double-click a row for complete details.")
            };
            // Columns.Count is the index the new column will get, so the fifth through seventh
            // columns are right-aligned.
            if (Columns.Count is >= 4 and <= 6)
                column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.TopRight;
            Columns.Add(column);
        }
    }
    internal void SetHeader(int index, string label)
    {
        Columns[index].Tag = label;
        WrapHeader(Columns[index]);
    }
    private void WrapHeader(DataGridViewColumn column)
    {
        // Tag holds the unwrapped label; HeaderText is the fallback when Tag was never set.
        string original = column.Tag as string ?? column.HeaderText;
        Dictionary<string, string[]> compounds = new()
        {
            ["Datenträger"] = ["Da", "ten", "trä", "ger"],
            ["Dateisystem"] = ["Da", "tei", "sys", "tem"],
            ["Blockierer"] = ["Blo", "ckie", "rer"]
        };
        // Headers not in the table, or that fit in the column width minus 8 pixels, are shown
        // whole.
        if (!compounds.TryGetValue(original, out string[]? parts)
            || TextRenderer.MeasureText(original, Font).Width <= column.Width - 8)
        {
            column.HeaderText = original;
            return;
        }
        string lines = "", line = "";
        foreach (string part in parts)
        {
            // Syllables are added until the next one plus a hyphen would overflow; the line then
            // closes with a hyphen and newline, e.g. "Datei-" then "system" when "Dateisys-" is
            // too wide. The first syllable of a line is always taken, even if it alone overflows.
            if (line.Length > 0 && TextRenderer.MeasureText(line + part + "-", Font).Width > column.Width - 8)
            {
                lines += line + "-\n";
                line = part;
            }
            else
                line += part;
        }
        column.HeaderText = lines + line;
    }
    internal ToolStripMenuItem ViewMenu()
    {
        ToolStripMenuItem m = new(RuntimeSafety.T("Ansicht", "View"));
        foreach (DataGridViewColumn c in Columns)
        {
            ToolStripMenuItem item = new(c.Tag as string ?? c.HeaderText)
            {
                Checked = c.Visible,
                CheckOnClick = true
            };
            // Showing or hiding recomputes widths without toggling, which overwrites previous with
            // the widths current at that click.
            item.Click += (_, _) => { c.Visible = item.Checked; Optimize(false); };
            // Checks are resynced on opening because visibility can change outside this menu.
            m.DropDownOpening += (_, _) => item.Checked = c.Visible;
            m.DropDownItems.Add(item);
        }
        m.DropDownItems.Add(RuntimeSafety.T("Umbruch", "Wrap"), null, (_, _) => ToggleWrap());
        ToolStripMenuItem optimize = new(RuntimeSafety.T("Optimale Breite", "Optimal width"));
        // Each ViewMenu call adds one more subscription; the item reads Reset while saved widths
        // exist.
        WidthStateChanged += () => optimize.Text = HasReset ? "Reset" : RuntimeSafety.T("Optimale Breite", "Optimal width");
        optimize.Click += (_, _) => Optimize();
        m.DropDownItems.Add(optimize);
        return m;
    }
    internal void ToggleWrap()
    {
        wrap = !wrap;
        DefaultCellStyle.WrapMode = wrap
            ? DataGridViewTriState.True
            : DataGridViewTriState.False;
        ColumnHeadersDefaultCellStyle.WrapMode = DefaultCellStyle.WrapMode;
        // Row heights are recalculated so they match the new wrap setting.
        AutoResizeRows();
    }
    internal void Optimize(bool toggle = true)
    {
        // With toggle set and widths saved, the call restores them and clears the saved state
        // instead of recomputing.
        if (toggle && previous != null)
        {
            for (int i = 0; i < Columns.Count; i++) Columns[i].Width = previous[i];
            previous = null;
            WidthStateChanged?.Invoke();
            return;
        }
        previous = Columns.Cast<DataGridViewColumn>().Select(c => c.Width).ToArray();
        List<DataGridViewColumn> visible = Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToList();
        if (visible.Count == 0) return;
        // Available width is the form's client width minus 60, else the parent's minus 24, else
        // 960, never below 320.
        int min = 320, available = Math.Max(min, FindForm()?.ClientSize.Width - 60 ?? (Parent?.ClientSize.Width - 24 ?? 960));
        // Each visible column is weighted by its longest cell text or its header length, clamped
        // to 5..32 characters.
        int[] weights = visible.Select(c => Math.Clamp(Rows.Cast<DataGridViewRow>()
            .Select(r => Convert.ToString(r.Cells[c.Index].Value)?.Length ?? 0).Append(c.HeaderText.Length).Max(), 5, 32)).ToArray();
        // Each width is the column's share of the available width, at least 40; e.g. weights 10
        // and 30 with 800 available give 200 and 600.
        for (int i = 0; i < visible.Count; i++) visible[i].Width = Math.Max(40, available * weights[i] / weights.Sum());
        WidthStateChanged?.Invoke();
    }
    /// <summary>
    /// Cells follow the user's display order and null values become empty strings; hidden columns
    /// are included unless visibleOnly is set.
    /// </summary>
    internal string[][] Values(bool visibleOnly = false) => [.. Rows.Cast<DataGridViewRow>().Select(r =>
        Columns.Cast<DataGridViewColumn>().Where(c => !visibleOnly || c.Visible).OrderBy(c => c.DisplayIndex).Select(c => Convert.ToString(r.Cells[c.Index].Value) ?? "").ToArray())];
    internal string[] Headers => [.. Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Tag as string ?? c.HeaderText)];
    /// <summary>
    /// All columns, hidden ones included, go to the clipboard as tab-separated text in display
    /// order.
    /// </summary>
    internal void Copy() => Clipboard.SetText(TableExport.Delimited(Headers, Values(), '\t'));
    private void Detail(DataGridViewRow row)
    {
        using Form d = new()
        {
            Text = RuntimeSafety.T("Laufwerkdetails", "Drive details"),
            Size = new System.Drawing.Size(720, 500)
        };
        d.Controls.Add(new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            Text = string.Join("\r\n\r\n", Columns.Cast<DataGridViewColumn>().Select(c => $"{c.Tag as string ?? c.HeaderText}: {row.Cells[c.Index].Value}"))
        });
        d.ShowDialog(this);
    }
    private int ContentWeight(DataGridViewColumn c) => Math.Clamp(Rows.Cast<DataGridViewRow>()
        .Select(r => Convert.ToString(r.Cells[c.Index].Value)?.Length ?? 0).Append(c.HeaderText.Length).Max(), 5, 32);
}
