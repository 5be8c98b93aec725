/*
 * Encodes a header row plus string rows as csv, tab-separated text, JSON, plain XML, SpreadsheetML
 * or an OpenDocument zip, builds the whole file in memory, then writes it with one Storage.Atomic
 * call. Save picks the encoder from the lowercased extension. The JSON, XML, xls and ods encoders
 * get cells already passed through Safe, while Delimited receives the raw rows and applies Safe
 * itself. Xml is the shared serializer for the three XML-based formats, including both XML parts
 * inside the ods archive.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace UsbAuswerfen;

internal static class TableExport
{
    /// <summary>
    /// SpreadsheetML namespace, bound to the ss prefix in the xls output; the four below are the
    /// OpenDocument content and manifest namespaces, used only by Ods.
    /// </summary>
    private static readonly XNamespace Ss = "urn:schemas-microsoft-com:office:spreadsheet";
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";

    /// <summary>
    /// A cell that a spreadsheet would read as a formula gets a leading apostrophe, so it stays
    /// text.
    /// </summary>
    private static string Safe(string cell) => cell.Length > 0 && "=+-@".Contains(cell[0]) ? "'" + cell : cell;

    /// <summary>
    /// Header row first, one line per row; a cell holding the separator, a quote or a line break is
    /// quoted with doubled quotes.
    /// </summary>
    internal static string Delimited(IEnumerable<string> headers, IEnumerable<string[]> rows, char separator)
    {
        var text = new StringBuilder();
        foreach (var row in rows.Prepend(headers.ToArray()))
            text.Append(string.Join(separator.ToString(), row.Select(c =>
            {
                // Safe runs before the quoting test, so with separator ';' the cell =1;2 becomes
                // '=1;2 and is then quoted as a whole.
                c = Safe(c);
                // Only cells containing the separator, a quote, CR or LF are wrapped, and inner
                // quotes are doubled, so a"b is written as "a""b".
                return c.IndexOfAny(new[] { separator, '"', '\r', '\n' }) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c;
            }))).Append("\r\n");
        return text.ToString();
    }

    /// <summary>
    /// The format follows the extension: csv, txt, json, xml, xls (SpreadsheetML) or ods; anything
    /// else is written as csv. A failed write goes to a warned fallback, whose path is returned.
    /// </summary>
    internal static string Save(string path, string[] headers, string[][] rows)
    {
        var cells = rows.Select(r => r.Select(Safe).ToArray()).ToArray();
        // The extension is compared lowercased, so .TXT selects tab-separated text; an unknown or
        // missing extension, .csv included, falls to the last arm, which is semicolon-separated
        // with a UTF-8 byte order mark that the tab-separated branch does not get.
        byte[] bytes = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".txt" => Encoding.UTF8.GetBytes(Delimited(headers, rows, '\t')),
            ".json" => Json(headers, cells),
            ".xml" => Xml(new XElement("rows", cells.Select(r => new XElement("row", r.Select((c, i) => new XElement("cell", new XAttribute("name", headers[i]), c)))))),
            ".xls" => Xml(SpreadsheetMl(headers, cells)),
            ".ods" => Ods(headers, cells),
            _ => Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(Delimited(headers, rows, ';'))).ToArray()
        };
        try
        {
            Storage.Atomic(path, bytes);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The full exception text goes to the diagnostic log before a second path is chosen; a
            // failure of the second write is not caught here and reaches the caller.
            RuntimeSafety.Diagnostic(ex.ToString());
            string recovered = Storage.WritablePath(path, bytes.Length * 2L, true);
            Storage.Atomic(recovered, bytes);
            return recovered;
        }
    }

    private static byte[] Json(string[] headers, string[][] rows)
    {
        using var stream = new MemoryStream();
        // The inner block disposes the writer, which flushes its buffered output into the stream;
        // reading the stream before that point could miss data.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartArray();
            foreach (var row in rows)
            {
                writer.WriteStartObject();
                // Keys come from headers by position: a short row is padded with empty strings and
                // cells past the last header are left out, so headers [A,B] with row [x] give
                // {"A":"x","B":""}.
                for (int i = 0; i < headers.Length; i++) writer.WriteString(headers[i], i < row.Length ? row[i] : "");
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        return stream.ToArray();
    }

    private static byte[] Xml(XElement root)
    {
        using var stream = new MemoryStream();
        new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(stream);
        return stream.ToArray();
    }

    private static XElement SpreadsheetMl(string[] headers, string[][] rows)
        => new(Ss + "Workbook", new XAttribute(XNamespace.Xmlns + "ss", Ss),
            new XElement(Ss + "Worksheet", new XAttribute(Ss + "Name", "USB-Auswerfen"),
                new XElement(Ss + "Table", rows.Prepend(headers).Select(r => new XElement(Ss + "Row",
                    r.Select(c => new XElement(Ss + "Cell", new XElement(Ss + "Data", new XAttribute(Ss + "Type", "String"), c))))))));

    /// <summary>
    /// An OpenDocument spreadsheet: the uncompressed mimetype entry first, then the content and the
    /// manifest.
    /// </summary>
    private static byte[] Ods(string[] headers, string[][] rows)
    {
        const string mime = "application/vnd.oasis.opendocument.spreadsheet";
        var content = new XElement(Office + "document-content", new XAttribute(XNamespace.Xmlns + "office", Office),
            new XAttribute(XNamespace.Xmlns + "table", Table), new XAttribute(XNamespace.Xmlns + "text", Text), new XAttribute(Office + "version", "1.2"),
            new XElement(Office + "body", new XElement(Office + "spreadsheet", new XElement(Table + "table", new XAttribute(Table + "name", "USB-Auswerfen"),
                rows.Prepend(headers).Select(r => new XElement(Table + "table-row", r.Select(c => new XElement(Table + "table-cell",
                    new XAttribute(Office + "value-type", "string"), new XElement(Text + "p", c)))))))));
        var manifest = new XElement(Manifest + "manifest", new XAttribute(XNamespace.Xmlns + "manifest", Manifest), new XAttribute(Manifest + "version", "1.2"),
            new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "/"), new XAttribute(Manifest + "media-type", mime)),
            new XElement(Manifest + "file-entry", new XAttribute(Manifest + "full-path", "content.xml"), new XAttribute(Manifest + "media-type", "text/xml")));
        using var stream = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed; disposing at the
        // end of this block writes the zip's central directory, so ToArray must come after it.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] data, CompressionLevel level)
            {
                // The entry stream is disposed before the next CreateEntry, because an archive in
                // Create mode allows only one open entry at a time.
                using var entry = zip.CreateEntry(name, level).Open();
                entry.Write(data, 0, data.Length);
            }
            Add("mimetype", Encoding.ASCII.GetBytes(mime), CompressionLevel.NoCompression);
            Add("content.xml", Xml(content), CompressionLevel.Optimal);
            Add("META-INF/manifest.xml", Xml(manifest), CompressionLevel.Optimal);
        }
        return stream.ToArray();
    }
}
