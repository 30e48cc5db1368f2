/*
 * Three helpers around Base64 content. Excel_Reader copies cell contents from a workbook's first
 * sheet into the caller's table. clsFileHelper writes decoded bytes to a file, and DocGen renders
 * text as an A4 PDF with iTextSharp.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace DOCGEN.Klassen
{
    // Reads the values of an Excel document: each row of the table names a cell (column "zelle")
    // of the first worksheet, whose content goes into the row's column "value".
    public class Excel_Reader
    {
        public void get_valus_from_excel(ref DataTable werte, string base64)
        {
            using (var ms = new MemoryStream(Convert.FromBase64String(base64)))
            using (var doc = SpreadsheetDocument.Open(ms, false))
            {
                var workbook = doc.WorkbookPart;
                // Takes the first sheet in workbook order.
                var sheet = workbook.Workbook.Sheets.Elements<Sheet>().First();
                var data = ((WorksheetPart)workbook.GetPartById(sheet.Id)).Worksheet.GetFirstChild<SheetData>();
                var strings = workbook.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().ToList();
                foreach (DataRow row in werte.Rows)
                {
                    // Each row scans all cells. The reference in zelle is trimmed and compared
                    // case-insensitively, so " b3 " finds B3, and a missing cell gives an empty
                    // string.
                    var cell = data.Descendants<Cell>().FirstOrDefault(c => string.Equals(c.CellReference?.Value, row["zelle"].ToString().Trim(), StringComparison.OrdinalIgnoreCase));
                    string value = cell?.CellValue?.Text ?? cell?.InlineString?.InnerText ?? "";
                    // A shared-string cell holds an index into the shared string table, so "4"
                    // stands for the fifth entry; numbers and dates stay as their stored text.
                    if (cell?.DataType?.Value == CellValues.SharedString && strings != null) value = strings[int.Parse(value)].InnerText;
                    row["value"] = value;
                }
            }
        }
    }

    public class clsFileHelper
    {
        public void SaveBase64ToFile(string base64, string filename)
        {
            // An existing file is overwritten.
            File.WriteAllBytes(filename, Convert.FromBase64String(base64));
        }
    }

    public class DocGen
    {
        // A one-page PDF that shows the text.
        public string geneate_dummy_pdf(string text)
        {
            using (var ms = new MemoryStream())
            {
                var doc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4);
                iTextSharp.text.pdf.PdfWriter.GetInstance(doc, ms);
                doc.Open();
                doc.Add(new iTextSharp.text.Paragraph(text));
                // Close completes the PDF in the stream before ToArray reads it.
                doc.Close();
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
