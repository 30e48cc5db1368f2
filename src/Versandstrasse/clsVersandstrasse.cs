using System;
using System.IO;

namespace Versandstrasse
{
    public class clsVersandstrasse
    {
        public string Prepare_PDF(string dokumentid, string a, string connectionstring, string ownhost, string key, string imagepath, object b, object c = null, string d = "", bool e = false) => throw new NotImplementedException();
        public string check_pdf_pages(string base64, bool rotate) => throw new NotImplementedException();
        public string save_stapel(ref Stream[] streams, int maxbytes) => throw new NotImplementedException();
    }
}
