/*
 * Plain data carriers for requests and answers, with no behaviour of their own. Options such as
 * PrintLogo or OhneUnterschrift are strings rather than bools, so the code reading them decides
 * how the text is interpreted. The lists start empty, so a body that omits them yields an empty
 * list rather than null.
 */
using System.Collections.Generic;

namespace Model
{
    // Answers of the API; the member names are the JSON field names callers read.
    public class APIErrorSimple
    {
        public string code { get; set; }
        public string status { get; set; }
        public string message { get; set; }
        public string traceid { get; set; }
        public string field { get; set; }
    }

    public class APIOK
    {
        public string code { get; set; }
        public string status { get; set; }
        public string message { get; set; }
        public string documentid { get; set; }
        public string file { get; set; }
    }

    // An API value (Tag to Value) that the generator writes into the template.
    public class attribute
    {
        /// <summary>
        /// Matched case-insensitively against template field names when bookmarks are filled, and
        /// used as exact, case-sensitive search text in text replacements; an empty Tag is skipped
        /// in both cases.
        /// </summary>
        public string Tag { get; set; }
        /// <summary>
        /// A null Value becomes an empty string, both in text replacements and as bookmark text.
        /// </summary>
        public string Value { get; set; }
    }

    // Request body of CreateDok: one document.
    public class DocCreate
    {
        public string VorlagenTypID { get; set; }
        public string PartnerNr { get; set; }
        public string Bezeichnung { get; set; }
        public string Dokumentdatum { get; set; }
        public string TGNrErsteller { get; set; }
        public string TGNrVerantwortlich { get; set; }
        public string TGNrUnterschriftLinks { get; set; }
        public string TGNrUnterschriftRechts { get; set; }
        public string UnterschriftLinksGeprueft { get; set; }
        public string UnterschriftRechtsGeprueft { get; set; }
        public string FaksimileUnterschrift { get; set; }
        public string OhneUnterschrift { get; set; }
        public string PrintLogo { get; set; }
        public string ResultFileType { get; set; }
        public string ResultOnDoc { get; set; }
        public string ResultSender { get; set; }
        public string ConfirmationMail { get; set; }
        public string ConfirmationMailAddress { get; set; }
        public string Herkunftsapplikation { get; set; }
        public string Reference { get; set; }
        public string Versandstrasse { get; set; }
        public string VersandDirekt { get; set; }
        public string VersandOption { get; set; }
        public string GASAdresse { get; set; }
        public string GASCouvert { get; set; }
        public string OnDocSignCheck { get; set; }
        /// <summary>
        /// Starts as an empty list, so a body without APIValues yields no values instead of null.
        /// </summary>
        public List<attribute> APIValues { get; set; } = new List<attribute>();
        public List<attribute> TextToReplace { get; set; } = new List<attribute>();
    }

    // One entry of a package: a document to generate, or an attachment (PDFDoc) as Base64.
    public class APIDokument
    {
        public string DokumentID { get; set; }
        public string VorlagenTypID { get; set; }
        public string PartnerNr { get; set; }
        public string Bezeichnung { get; set; }
        public string TGNrErsteller { get; set; }
        public string TGNrVerantwortlich { get; set; }
        public string TGNrUnterschriftLinks { get; set; }
        public string TGNrUnterschriftRechts { get; set; }
        public string UnterschriftLinksGeprueft { get; set; }
        public string UnterschriftRechtsGeprueft { get; set; }
        public string FaksimileUnterschrift { get; set; }
        public string OhneUnterschrift { get; set; }
        public string PrintLogo { get; set; }
        public string PDFDoc { get; set; }
    }

    // Request body of CreateDoks: a package of documents.
    public class DokumentCreate
    {
        public string Paketbezeichnung { get; set; }
        public string VersandVerantwortlich { get; set; }
        public string ResultFileType { get; set; }
        public string ResultOnDoc { get; set; }
        public string ResultSender { get; set; }
        public string ConfirmationMail { get; set; }
        public string ConfirmationMailAddress { get; set; }
        public string Herkunftsapplikation { get; set; }
        public string Reference { get; set; }
        public string Versandstrasse { get; set; }
        public string VersandDirekt { get; set; }
        public string VersandOption { get; set; }
        public string GASAdresse { get; set; }
        public string GASCouvert { get; set; }
        public string OnDocSignCheck { get; set; }
        /// <summary>
        /// Empty by default, like the lists of DocCreate.
        /// </summary>
        public List<APIDokument> Dokumente { get; set; } = new List<APIDokument>();
    }

    // A request body read only to check that it is JSON.
    public class JsonTable
    {
    }

    public class mailInhalt
    {
        public int typ { get; set; }
        public string subject { get; set; }
        public string message { get; set; }
        public string guid { get; set; }
        public string dokumentid { get; set; }
        public string empfaenger { get; set; }
        public string bezeichnung { get; set; }
        public string partnernr { get; set; }
        public bool sendmail { get; set; }
        public bool forceadminmail { get; set; }
        public string Herkunftsapplikation { get; set; }
    }

    // One value of a CLM request, flattened from its JSON, and the template field it fills.
    public class CLMDocItem
    {
        public string itemname { get; set; }
        public string itemtag { get; set; }
        /// <summary>
        /// Base64 image data for field class 11, a JSON array of objects for a table, or plain text
        /// otherwise; null skips the item.
        /// </summary>
        public string itemvalue { get; set; }
        public string doclinkname { get; set; }
        /// <summary>
        /// Field class; only "11" (image) is handled separately from text and tables.
        /// </summary>
        public string type { get; set; }
        public string field { get; set; }
        public string format { get; set; }
        /// <summary>
        /// The bookmark that receives the value; an empty one skips the item.
        /// </summary>
        public string bmstart { get; set; }
        /// <summary>
        /// Optional end bookmark of the text range; empty or unknown means the range ends at
        /// bmstart's own end.
        /// </summary>
        public string bmend { get; set; }
        /// <summary>
        /// Position and size in points as invariant-culture text, used only for class 11;
        /// unparsable values count as 0.
        /// </summary>
        public string top { get; set; }
        public string left { get; set; }
        public string width { get; set; }
        public string height { get; set; }
        public bool done { get; set; }
    }
}
