/*
 * Describes a dispatch package and the documents in it. The classes only hold values, and a new
 * package starts with an empty Dokument list. The partner number is an int on the package but a
 * string on each document, so copying one to the other needs a conversion.
 */
using System.Collections.Generic;

namespace Model
{
    // A dispatch package as it is stored (as JSON) and sent to the dispatch line.
    public class Versandpaket
    {
        public string PaketNr { get; set; }
        public int partnernr { get; set; }
        public string Versandoption { get; set; }
        public string GAS { get; set; }
        public string GASAdresse { get; set; }
        public string GASSize { get; set; }
        public string Mitteilung { get; set; }
        public string ReferenceID { get; set; }
        public string bemerkung { get; set; }
        public string finaldoc { get; set; }
        public bool send_onbase_doc { get; set; }
        public bool verified { get; set; }
        public bool isSerienbrief { get; set; }
        public Serienbrief sb { get; set; }
        public int protokollid { get; set; }
        public List<Versanddokument> Dokument { get; set; } = new List<Versanddokument>();
    }

    public class Serienbrief
    {
        public int serienbriefnr { get; set; }
    }

    public class Versanddokument
    {
        public string DokumentID { get; set; }
        public string Bezeichnung { get; set; }
        public string Partnernr { get; set; }
        public string dokument { get; set; }
        public int inteintragnr { get; set; }

        /// <summary>
        /// Leaves every property null or 0, which lets a JSON deserializer build documents from the
        /// stored package text. The other constructor sets only the id, name and partner.
        /// </summary>
        public Versanddokument()
        {
        }

        public Versanddokument(string DokumentID, string Bezeichnung, string Partnernr)
        {
            this.DokumentID = DokumentID;
            this.Bezeichnung = Bezeichnung;
            this.Partnernr = Partnernr;
        }
    }
}
