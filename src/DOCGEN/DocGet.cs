using System;
using Model;

namespace DOCGEN
{
    public class DocGet
    {
        private readonly string connectionstring;

        public DocGet(string connectionstring)
        {
            this.connectionstring = connectionstring;
        }

        public clsdok GetDoc(string dokumentid) => throw new NotImplementedException();
        public clsdok GetDocAsPDF(string dokumentid, object options = null, string imagepath = "", bool a = false) => throw new NotImplementedException();
        public string Convert_Word_To_PDF(string base64, object options = null, bool a = false, bool b = false) => throw new NotImplementedException();
    }
}
