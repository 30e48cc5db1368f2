using System;
using System.IO;
using DOCGEN;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Versandstrasse
{
    // Prepares documents for the dispatch line: PDFs with upright pages, merged into one stack.
    public class clsVersandstrasse
    {
        // The stored document as a Base64 PDF.
        public string Prepare_PDF(string dokumentid, string a, string connectionstring, string ownhost, string key, string imagepath, object b, object c = null, string d = "", bool e = false)
        {
            return new DocGet(connectionstring).GetDocAsPDF(dokumentid).dokument;
        }

        // The attachment as a Base64 PDF; with rotate, landscape pages are turned upright.
        public string check_pdf_pages(string base64, bool rotate)
        {
            var reader = new PdfReader(Convert.FromBase64String(base64));
            using (var ms = new MemoryStream())
            {
                var stamper = new PdfStamper(reader, ms);
                for (int i = 1; rotate && i <= reader.NumberOfPages; i++)
                {
                    var size = reader.GetPageSizeWithRotation(i);
                    if (size.Width > size.Height)
                        reader.GetPageN(i).Put(PdfName.Rotate, new PdfNumber((reader.GetPageRotation(i) + 90) % 360));
                }
                stamper.Close();
                reader.Close();
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // Merges the PDFs in order into one Base64 PDF; fails when it is larger than maxbytes.
        public string save_stapel(ref Stream[] streams, int maxbytes)
        {
            using (var ms = new MemoryStream())
            {
                var doc = new Document();
                var copy = new PdfCopy(doc, ms);
                doc.Open();
                foreach (var stream in streams)
                {
                    var reader = new PdfReader(stream);
                    for (int i = 1; i <= reader.NumberOfPages; i++) copy.AddPage(copy.GetImportedPage(reader, i));
                    copy.FreeReader(reader);
                    reader.Close();
                }
                doc.Close();
                byte[] stapel = ms.ToArray();
                if (stapel.Length > maxbytes)
                    throw new Exception("Versandpaket mit " + stapel.Length + " Bytes ist grösser als " + maxbytes + " Bytes");
                return Convert.ToBase64String(stapel);
            }
        }
    }
}
