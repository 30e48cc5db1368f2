/*
 * Reads a document's stored bytes from Doks by id and returns them as Base64 in a clsdok, telling
 * PDF from Word by the first bytes of the content. GetDocAsPDF sends content that is not PDF
 * through WordToPdf. WordToPdf writes the Word bytes to a new temp folder, runs soffice headless
 * there, reads the PDF back and deletes the folder. The generator also calls WordToPdf directly,
 * and one static lock lets only one conversion in the process run at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using Database;
using Model;

namespace DOCGEN
{
    // Reads stored documents back and converts Word to PDF with LibreOffice (headless).
    public class DocGet
    {
        /// <summary>
        /// Static, so every DocGet instance and the generator's direct calls share one lock; all
        /// conversions also share one LibreOffice profile folder.
        /// </summary>
        private static readonly object converter = new object();
        private readonly string connectionstring;

        public DocGet(string connectionstring)
        {
            this.connectionstring = connectionstring;
        }

        // The stored content with its extension and type ("P" PDF, "W" Word).
        public clsdok GetDoc(string dokumentid)
        {
            var db = new DB(connectionstring);
            db.clear_parameter();
            db.add_parameter("@dokumentid", dokumentid ?? "");
            db.Get_Tabledata_Addvar("SELECT dokument FROM Doks WHERE DokumentID = @dokumentid");
            if (db.dsdaten.Tables[0].Rows.Count == 0 || db.dsdaten.Tables[0].Rows[0][0] is DBNull)
                throw new Exception("Dokument " + dokumentid + " nicht vorhanden");
            byte[] content = (byte[])db.dsdaten.Tables[0].Rows[0][0];
            // Content counts as PDF only if it has more than four bytes and starts with "%PDF";
            // anything else is taken as Word. For example, bytes "%PDF-1.7..." give extension
            // "pdf", type "P" and the name "<id>.pdf".
            bool pdf = content.Length > 4 && content[0] == '%' && content[1] == 'P' && content[2] == 'D' && content[3] == 'F';
            return new clsdok(Convert.ToBase64String(content), pdf ? "pdf" : "docx", pdf ? "P" : "W", dokumentid + (pdf ? ".pdf" : ".docx"));
        }

        public clsdok GetDocAsPDF(string dokumentid, object options = null, string imagepath = "", bool a = false)
        {
            var dok = GetDoc(dokumentid);
            if (dok.doktype != "P")
            {
                dok.dokument = Convert_Word_To_PDF(dok.dokument);
                dok.extension = "pdf";
                dok.doktype = "P";
                dok.dokumentname = dokumentid + ".pdf";
            }
            return dok;
        }

        public string Convert_Word_To_PDF(string base64, object options = null, bool a = false, bool b = false)
        {
            return Convert.ToBase64String(WordToPdf(Convert.FromBase64String(base64)));
        }

        internal static byte[] WordToPdf(byte[] word)
        {
            // Each call gets its own folder, so concurrent calls never share dokument.docx or
            // dokument.pdf.
            string dir = Path.Combine(Path.GetTempPath(), "ondoc-pdf-" + Guid.NewGuid().ToString("N"));
            string profile = Path.Combine(Path.GetTempPath(), "ondoc-libreoffice");
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllBytes(Path.Combine(dir, "dokument.docx"), word);
                // LibreOffice names its output after the input, so dokument.docx becomes
                // dokument.pdf in --outdir, which is the file read below.
                var psi = new ProcessStartInfo("soffice", "-env:UserInstallation=file://" + profile + " --headless --norestore --convert-to pdf --outdir " + dir + " " + Path.Combine(dir, "dokument.docx"))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                psi.EnvironmentVariables["HOME"] = profile;
                lock (converter)
                {
                    using (var p = Process.Start(psi))
                    {
                        // Standard error is drained in the background while standard output is
                        // read, so a full pipe can't stall soffice. The wait gives up after 180000
                        // ms (three minutes), and the file check below then decides the outcome.
                        p.StandardError.ReadToEndAsync();
                        p.StandardOutput.ReadToEnd();
                        p.WaitForExit(180000);
                    }
                }
                string pdf = Path.Combine(dir, "dokument.pdf");
                if (!File.Exists(pdf)) throw new Exception("PDF-Konvertierung fehlgeschlagen");
                return File.ReadAllBytes(pdf);
            }
            finally
            {
                // Runs on failure too, removing both the input and any output.
                Directory.Delete(dir, true);
            }
        }
    }
}
