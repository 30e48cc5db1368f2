/*
 * Loads the Word template of d.VorlageNr from office_vorlage, fills it in memory through
 * WordFiller, and returns the result as Base64 in a clsdok, either as Word or converted to PDF by
 * DocGet.WordToPdf. Filling follows a fixed order: bookmark fields (the type's field list resolved
 * from document data and the database, then the API values), text replacements, CLM items,
 * signatures, logo, header and barcode. One DB instance serves the template read and every name
 * lookup, so each query resets the parameters and overwrites dsdaten.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Database;
using DocumentFormat.OpenXml.Packaging;
using Model;
using Newtonsoft.Json.Linq;
using ZXing;
using ZXing.Common;

namespace DOCGEN.Generator
{
    // Generates a document from the Word template of its template type (office_vorlage), filled
    // from clsDocData; with Result_as_PDF "True" the result is a PDF.
    public class DocGenerator_from_EDOKA
    {
        private readonly string connectionstring;
        private readonly string ownhost;
        private readonly string key;

        public DocGenerator_from_EDOKA(string connectionstring, string ownhost, string key)
        {
            this.connectionstring = connectionstring;
            this.ownhost = ownhost;
            this.key = key;
        }

        public clsdok Generate_Doc_EDOKA(string dokumentid, ref clsDocData d, bool a, int b, bool c, bool e, object f = null)
        {
            var db = new DB(connectionstring);
            db.clear_parameter();
            db.add_parameter("@vorlagenr", d.VorlageNr);
            db.Get_Tabledata_Addvar("SELECT vorlage FROM office_vorlage WHERE office_vorlagenr = @vorlagenr");
            if (db.dsdaten.Tables[0].Rows.Count == 0 || db.dsdaten.Tables[0].Rows[0][0] is DBNull)
                throw new Exception("Vorlage " + d.VorlageNr + " nicht vorhanden");
            byte[] template = (byte[])db.dsdaten.Tables[0].Rows[0][0];

            byte[] word;
            // The template is written into a growable MemoryStream instead of being wrapped,
            // because a stream built over a byte array has a fixed size and the package grows as
            // parts and images are added.
            using (var ms = new MemoryStream())
            {
                ms.Write(template, 0, template.Length);
                using (var doc = WordprocessingDocument.Open(ms, true))
                {
                    var w = new WordFiller(doc);
                    // Field values go in first, so the text replacements that follow also act on
                    // the inserted values.
                    foreach (var v in FieldValues(db, d)) w.SetText(v.Key, v.Value);
                    foreach (var t in d.TextToReplace ?? new List<attribute>()) w.ReplaceText(t.Tag, t.Value);
                    foreach (var item in d.CLMDocItems ?? new List<CLMDocItem>()) FillClmItem(w, item);
                    // Signatures are 150 by 50 points; a template without the bookmark simply gets
                    // no picture.
                    if (!string.IsNullOrEmpty(d.img_unterschrift_links)) w.ImageAt("UnterschriftLinks", Convert.FromBase64String(d.img_unterschrift_links), 150, 50);
                    if (!string.IsNullOrEmpty(d.img_unterschrift_rechts)) w.ImageAt("UnterschriftRechts", Convert.FromBase64String(d.img_unterschrift_rechts), 150, 50);
                    if (d.PrintLogo && !string.IsNullOrEmpty(d.img_logo))
                        w.ImageOnPage(Convert.FromBase64String(d.img_logo), d.logo_left, d.logo_top, d.logo_width, d.logo_heigth);
                    if (d.Kopfzeile_generieren) w.Header(d.Bezeichnung + "   " + d.Dokumentid);
                    if (d.Barcode) w.ImageOnPage(Barcode(d), d.barcode_left, d.barcode_top, d.barcode_width, d.barcode_height);
                }
                // Read only after the package is disposed, because disposing it writes the changes
                // into the stream.
                word = ms.ToArray();
            }
            // The match is exact and case-sensitive, so "true" or "1" yields Word.
            if (d.Result_as_PDF == "True")
                return new clsdok(Convert.ToBase64String(DocGet.WordToPdf(word)), "pdf", "P", dokumentid + ".pdf");
            return new clsdok(Convert.ToBase64String(word), "docx", "W", dokumentid + ".docx");
        }

        // The values of the template's fields: the type's field list (feldname, quelle) resolved
        // from the document's own data, then the API values by their tag.
        private Dictionary<string, string> FieldValues(DB db, clsDocData d)
        {
            // Keys are case-insensitive, so an API value tagged "partnername" overrides the field
            // "PartnerName", and a later row replaces an earlier one.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (d.dokumentwerte != null && d.dokumentwerte.Columns.Contains("quelle"))
                foreach (DataRow r in d.dokumentwerte.Rows)
                    values[r["feldname"].ToString()] = Source(db, d, r["quelle"].ToString());
            foreach (var v in d.APIValues ?? new List<attribute>())
                if (!string.IsNullOrEmpty(v.Tag)) values[v.Tag] = v.Value;
            return values;
        }

        private static string Source(DB db, clsDocData d, string quelle)
        {
            switch (quelle)
            {
                case "Bezeichnung": return d.Bezeichnung;
                case "DokumentDatum": return d.DokumentDatum;
                case "Dokumentid": return d.Dokumentid;
                case "PartnerNr": return d.PartnerNr;
                // ltrim drops the space left by a missing first name: a NULL vorname with name
                // "Muster" gives " Muster" and then "Muster".
                case "PartnerName": return Lookup(db, "SELECT ltrim(isnull(vorname, '') + ' ' + name) FROM partner WHERE nrpar00 = @nr", d.PartnerNr);
                case "Verantwortlich": return Lookup(db, "SELECT vorname + ' ' + name FROM mitarbeiter WHERE mitarbeiternr = @nr", d.Verantwortlich);
                case "Ersteller": return Lookup(db, "SELECT vorname + ' ' + name FROM mitarbeiter WHERE mitarbeiternr = @nr", d.Ersteller);
                default: return "";
            }
        }

        private static string Lookup(DB db, string sql, string nr)
        {
            db.clear_parameter();
            db.add_parameter("@nr", nr ?? "");
            db.Get_Tabledata_Addvar(sql);
            // No row gives an empty string; otherwise the first column of the first row is
            // returned.
            return db.dsdaten.Tables[0].Rows.Count == 0 ? "" : db.dsdaten.Tables[0].Rows[0][0].ToString();
        }

        // A CLM value: an image (field class 11) at its position, a table (JSON rows) or text
        // between its bookmarks.
        private static void FillClmItem(WordFiller w, CLMDocItem item)
        {
            // Items with no start bookmark or a null value are skipped, but an empty string still
            // clears the bookmark text.
            if (string.IsNullOrEmpty(item.bmstart) || item.itemvalue == null) return;
            // Class 11 places a page-positioned picture. Its left, top, width and height go
            // through Num, so unparsable values become 0, and an empty value places nothing.
            if (item.type == "11")
            {
                if (item.itemvalue != "")
                    w.ImageOnPage(Convert.FromBase64String(item.itemvalue), Num(item.left), Num(item.top), Num(item.width), Num(item.height));
                return;
            }
            // A value starting with "[{" becomes a table whose columns are the union of property
            // names in order of first appearance. For example, [{"a":1},{"b":2}] gives header a, b
            // and rows 1,"" and "",2. Any element that is not an object makes Cast throw.
            if (item.itemvalue.TrimStart().StartsWith("[{"))
            {
                var rows = JArray.Parse(item.itemvalue).Cast<JObject>().ToList();
                var columns = rows.SelectMany(r => r.Properties().Select(p => p.Name)).Distinct().ToList();
                w.TableAt(item.bmstart, columns, rows.Select(r => columns.Select(col => r[col]?.ToString() ?? "").ToList()).ToList());
                return;
            }
            // The text replaces the range from bmstart to bmend, or just bmstart when bmend is
            // empty or not found.
            w.SetText(item.bmstart, item.itemvalue, item.bmend);
        }

        /// <summary>
        /// Parsed with the invariant culture, so "12.5" is 12.5 whatever the server culture; null
        /// or unparsable text gives 0.
        /// </summary>
        private static double Num(string s) => double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

        // DataMatrix of barcode_content for type "1", otherwise a Code 128 of the document id;
        // barcode_text and barcode_zusatz are written below it.
        private static byte[] Barcode(clsDocData d)
        {
            bool matrix = d.barcode_type == "1";
            // Sizes are at least 20 and are scaled by 4 for the bitmap. Width 50 and height 15
            // give 200 by 80 pixels, with the code in the top 60 rows and the text starting at row
            // 60.
            int width = Math.Max(d.barcode_width, 20) * 4, height = Math.Max(d.barcode_height, 20) * 4;
            var writer = new BarcodeWriter
            {
                Format = matrix ? BarcodeFormat.DATA_MATRIX : BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = width, Height = height * 3 / 4, Margin = 0, PureBarcode = true },
            };
            using (var code = writer.Write(matrix ? d.barcode_content : d.Dokumentid))
            using (var image = new Bitmap(width, height))
            using (var g = Graphics.FromImage(image))
            using (var font = new Font(string.IsNullOrEmpty(d.barcode_font) ? "DejaVu Sans" : d.barcode_font, Math.Max(d.barcode_fontsize, 6) * 3f, GraphicsUnit.Pixel))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.White);
                g.DrawImage(code, 0, 0, width, height * 3 / 4);
                g.DrawString(((matrix ? d.barcode_text : d.Dokumentid) + (d.barcode_zusatz ?? "")).Trim(), font, Brushes.Black, 0, height * 3 / 4);
                // Saved as PNG, which WordFiller.Picture recognizes by the first byte 0x89.
                image.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
