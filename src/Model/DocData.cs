/*
 * Holds the data of document generation and carries no logic: clsdocgendata is the caller's input
 * for one document, clsDocData the full set of switches, images, logo and barcode settings, and
 * clsdok a finished document whose content is Base64 text. Values stay exactly as given, so dates
 * and several switches are plain strings that nothing here parses or checks. Only clsDocData sets
 * defaults beyond the language's: its three lists start empty, while its strings and DataTable
 * start null and its numbers start at 0.
 */
using System.Collections.Generic;
using System.Data;

namespace Model
{
    /// <summary>
    /// The output format asked for in clsdocgendata.erstellungsart. As an enum it defaults to Word
    /// (value 0) when a caller sets nothing.
    /// </summary>
    public enum Erstellungsart
    {
        Word,
        PDF
    }

    // A generated or stored document: Base64 content, extension and type ("P" for PDF).
    public class clsdok
    {
        public string dokument { get; set; }
        public string extension { get; set; }
        public string doktype { get; set; }
        public string dokumentname { get; set; }

        /// <summary>
        /// Stores the four values in declaration order without any check, so null or empty content
        /// passes through unchanged.
        /// </summary>
        public clsdok(string dokument, string extension, string doktype, string dokumentname)
        {
            this.dokument = dokument;
            this.extension = extension;
            this.doktype = doktype;
            this.dokumentname = dokumentname;
        }
    }

    // What the API collects for one document before it is registered and generated.
    public class clsdocgendata
    {
        public string partnernr { get; set; }
        public string dokumenttypnr { get; set; }
        public string bezeichnung { get; set; }
        /// <summary>
        /// The date is kept as text, so its format is whatever the caller sent. Nothing here parses
        /// or validates it.
        /// </summary>
        public string dokumentdatum { get; set; }
        public string inhaberadresse { get; set; }
        public string zustelladresse { get; set; }
        public string unterschriftLinks { get; set; }
        public string unterschriftRehts { get; set; }
        public string verantwortlich { get; set; }
        public string ersteller { get; set; }
        public string team { get; set; }
        public string zustaendigkube { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Both flags default to false when a caller leaves them out.
        /// </summary>
        public bool digitaleunterschrift { get; set; }
        public bool frormularOhneUnterschrift { get; set; }
        public Erstellungsart erstellungsart { get; set; }
        /// <summary>
        /// A free-form table whose columns are not fixed here. clsDocData has a property of the
        /// same name and type.
        /// </summary>
        public DataTable dokumentwerte { get; set; }
    }

    // Everything the generator needs for one document.
    public class clsDocData
    {
        public string Dokumentid { get; set; }
        public string DokumenttypNr { get; set; }
        public string VorlageNr { get; set; }
        public string PartnerNr { get; set; }
        public string Bezeichnung { get; set; }
        public string DokumentDatum { get; set; }
        public string Termin { get; set; }
        public string Ersteller { get; set; }
        public string Verantwortlich { get; set; }
        public string Zustaendig { get; set; }
        public string Team { get; set; }
        public string Status { get; set; }
        public string Unterschrift_Links { get; set; }
        public string Unterschrift_Rechts { get; set; }
        /// <summary>
        /// These four switches are strings, unlike the bool switches below, so their meaning rests
        /// on the text a caller puts in. Nothing here maps them to bool.
        /// </summary>
        public string Form_ohne_Unterschrift { get; set; }
        public string As_Faksimile { get; set; }
        public string Result_as_PDF { get; set; }
        public string UseEDOKA_Values { get; set; }
        public bool APICall { get; set; }
        public bool Erstellung_in_Office { get; set; }
        public bool Kopfzeile_generieren { get; set; }
        public bool PrintLogo { get; set; }
        public bool print_signature { get; set; }
        public bool sign { get; set; }
        public int approval1 { get; set; }
        public int approval2 { get; set; }
        public int approved { get; set; }
        /// <summary>
        /// The three lists start empty, so code can call Add right after construction. APIValues
        /// and TextToReplace hold name/value pairs of type attribute.
        /// </summary>
        public List<attribute> APIValues { get; set; } = new List<attribute>();
        public List<attribute> TextToReplace { get; set; } = new List<attribute>();
        public List<CLMDocItem> CLMDocItems { get; set; } = new List<CLMDocItem>();
        public DataTable dokumentwerte { get; set; }
        public string img_logo { get; set; }
        public string img_unterschrift_links { get; set; }
        public string img_unterschrift_rechts { get; set; }
        /// <summary>
        /// Logo and barcode positions and sizes start at 0 when not set. Their unit is not fixed
        /// here.
        /// </summary>
        public int logo_top { get; set; }
        public int logo_left { get; set; }
        public int logo_width { get; set; }
        public int logo_heigth { get; set; }
        public bool Barcode { get; set; }
        public string barcode_type { get; set; }
        public string barcode_content { get; set; }
        public string barcode_text { get; set; }
        public string barcode_zusatz { get; set; }
        public string barcode_formatn { get; set; }
        public string barcode_kantenlaenge { get; set; }
        public string barcode_font { get; set; }
        public int barcode_fontsize { get; set; }
        public string barcode_textposition { get; set; }
        public int barcode_top { get; set; }
        public int barcode_left { get; set; }
        public int barcode_width { get; set; }
        public int barcode_height { get; set; }
        public int barcode_horizontal { get; set; }
        public string Zusatz_Font { get; set; }
        public int Zusatz_FontSize { get; set; }
    }
}
