using System;
using System.Data;

namespace DOCGEN.Klassen
{
    public class Excel_Reader
    {
        public void get_valus_from_excel(ref DataTable werte, string base64) => throw new NotImplementedException();
    }

    public class clsFileHelper
    {
        public void SaveBase64ToFile(string base64, string filename) => throw new NotImplementedException();
    }

    public class DocGen
    {
        public string geneate_dummy_pdf(string text) => throw new NotImplementedException();
    }
}
