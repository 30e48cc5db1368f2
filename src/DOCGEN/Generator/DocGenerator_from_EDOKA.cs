using System;
using Model;

namespace DOCGEN.Generator
{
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

        public clsdok Generate_Doc_EDOKA(string dokumentid, ref clsDocData dokdata, bool a, int b, bool c, bool d, object e = null) => throw new NotImplementedException();
    }
}
