/*
 * Reads a CSV file line by line into rows of fields in memory, then writes them as a minimal
 * Office Open XML workbook zipped through SharpZipLib. Execute shows a progress box, parses each
 * line with splitLine, and writes the .xlsx on a pool thread through writeWorkbook. writeWorkbook
 * relies on column for cell references and on put for each zip entry. Any failure is shown as a
 * save error, and the result is false.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Phone.Controls;
using PocketFtpServer.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;

namespace PocketFtpServer.Classes.Actions
{
    /// <summary>
    /// Converts a CSV file (comma or semicolon separated, "quoted" fields) into an Excel workbook of the same
    /// name (.xlsx) beside it, which the phone's Office opens; the CSV stays.
    /// </summary>
    public class ConvertCSVAction : IFileAction
    {
        bool _isCanceled = false;
        /// <summary>
        /// Set at the end of Execute, whether the conversion succeeded or failed.
        /// </summary>
        bool _isFinished = false;
        MyCustomMessageBox _messageBox;

        public Dispatcher Dispatcher
        {
            get { return App.RootFrame.Dispatcher; }
        }

        public BaseFileSystemProvider Provider
        {
            get { return StaticDB.Provider; }
        }

        public bool IsCanceled()
        {
            return _isCanceled;
        }

        public bool IsFinished()
        {
            return _isFinished;
        }

        public async Task<bool> Execute(FileItem file, DataPacket tokenItem = null)
        {
            _messageBox = new MyCustomMessageBox()
            {
                IsFullScreen = false,
                Title = AppResources.txt_Working,
                Message = file.Name,
                DataContext = this
            };
            // The box is shown without waiting, so the conversion runs while it is up, and it is
            // dismissed before any error box.
            _messageBox.Show(false);
            bool result = false;
            try
            {
                List<List<string>> rows = new List<List<string>>();
                // The whole file is held in memory as rows before anything is written.
                using (StreamReader sr = new StreamReader(await file.fsItem.Owner.OpenRead(file.fsItem)))
                {
                    string line;
                    while ((line = await sr.ReadLineAsync()) != null)
                        rows.Add(splitLine(line));
                }
                // FileMode.Create below overwrites an existing workbook with this name.
                string target = Path.GetFileNameWithoutExtension(file.Name) + ".xlsx";
                // Zipping and writing run off the UI thread.
                await Task.Run(() =>
                {
                    using (Stream fs = Provider.OpenFile(target, FileMode.Create, FileAccess.Write))
                        writeWorkbook(fs, rows);
                });
                result = true;
            }
            catch
            {
                result = false;
            }
            _isFinished = true;
            _messageBox.Dismiss();
            if (!result)
                await MBStatic.ShowError(AppResources.txt_UnableToSaveChanges);
            return result;
        }

        /// <summary>
        /// One CSV line's fields: separated by ';' when the line has one outside quotes, else by ','; a quoted
        /// field keeps its separators and "" stands for one quote.
        /// </summary>
        static List<string> splitLine(string line)
        {
            // Pass one fixes the separator for this line alone, so rows of one file may use
            // different separators.
            char sep = ',';
            bool quoted = false;
            foreach (char c in line)
            {
                // For example, "x;y",2 keeps ',' because its ';' is inside quotes, while a;"b,c";1
                // uses ';'.
                if (c == '"') quoted = !quoted;
                else if (c == ';' && !quoted) { sep = ';'; break; }
            }
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // Inside quotes, "" adds one quote and skips the second. Every other quote
                    // only toggles quoting and is dropped.
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = !quoted;
                }
                else if (c == sep && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                    field.Append(c);
            }
            // The last field is always added, so an empty line gives one empty field and a
            // trailing separator gives a trailing empty field.
            fields.Add(field.ToString());
            return fields;
        }

        /// <summary>
        /// The workbook's plainest form: one sheet, numbers as numbers and the other fields as inline strings.
        /// </summary>
        static void writeWorkbook(Stream target, List<List<string>> rows)
        {
            StringBuilder sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            for (int r = 0; r < rows.Count; r++)
            {
                sheet.Append("<row r=\"" + (r + 1) + "\">");
                for (int c = 0; c < rows[r].Count; c++)
                {
                    // The reference is 1-based, such as c = 27 and r = 0 giving "AB1".
                    string cell = column(c) + (r + 1);
                    string value = rows[r][c];
                    double number;
                    // Only invariant numbers such as "1.5" or "1e3" become numeric cells, written
                    // verbatim. "1,5" and empty fields stay text.
                    if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
                        sheet.Append("<c r=\"" + cell + "\"><v>" + value + "</v></c>");
                    else
                        sheet.Append("<c r=\"" + cell + "\" t=\"inlineStr\"><is><t xml:space=\"preserve\">" + SecurityElement.Escape(value) + "</t></is></c>");
                }
                sheet.Append("</row>");
            }
            sheet.Append("</sheetData></worksheet>");

            // The parts link up as follows: the root rels point to the workbook, and the
            // workbook's rId1 resolves through its rels to sheet1.xml.
            ZipOutputStream zip = new ZipOutputStream(target);
            put(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
            put(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            put(zip, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            put(zip, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            put(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
            // Set before Close so the target stream closes with the archive. The caller's using
            // then disposes a stream that is already closed.
            zip.IsStreamOwner = true;
            zip.Close();
        }

        static string column(int index)
        {
            string name = "";
            // This is bijective base 26 on index+1: 0 gives A, 25 gives Z, 26 gives AA, and 27
            // gives AB.
            for (index++; index > 0; index = (index - 1) / 26)
                name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }

        static void put(ZipOutputStream zip, string name, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            // The size is set before writing so the entry header carries it. GetBytes writes no
            // byte-order mark.
            zip.PutNextEntry(new ZipEntry(name) { DateTime = DateTime.Now, Size = data.Length });
            zip.Write(data, 0, data.Length);
            zip.CloseEntry();
        }

        public Task<bool> Execute(List<FileItem> files)
        {
            // Only single-file conversion is handled; list and stream inputs throw.
            throw new NotSupportedException();
        }

        public Task<bool> Execute(Stream fileStream, string fileName, long streamLength)
        {
            throw new NotSupportedException();
        }

        public void Abort()
        {
        }
    }
}
