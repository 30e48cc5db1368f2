/*
 * Streams one fixed file from disk to the browser as an inline PDF, or writes a short text message
 * when the file does not exist.
 */
using System;
using System.IO;
using System.Web.UI;

namespace OnDocAPI_NetFramework
{
    public partial class PDFViewer : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string path = "D:\\apps\\ondoc\\admintemp\\vp.pdf";

            if (!File.Exists(path))
            {
                Response.Write("PDF nicht gefunden.");
                Response.End();
                return;
            }

            Response.Clear();
            Response.ContentType = "application/pdf";
            // The browser sees the name sample.pdf, whatever the file on disk is called.
            Response.AddHeader("Content-Disposition", "inline; filename=sample.pdf");
            Response.TransmitFile(path);
            Response.End();
        }
    }
}
