/*
 * Defines the JSON shapes exchanged with the archive upload service: a new document, a revision of
 * an existing one (both with name/value attributes), archive request data and the service's
 * answer. The classes hold values only. Their property names are the JSON keys, so renaming one
 * changes what the service receives.
 */
using System.Collections.Generic;

namespace Model.OnBaseDocUpload
{
    // The archive upload service's JSON: a document with its attributes, a revision of one, and
    // the answer.
    public class attribute
    {
        public string name { get; set; }
        public string value { get; set; }

        /// <summary>
        /// This is the only constructor, so a deserializer such as Json.NET must bind both values
        /// by the parameter names name and value.
        /// </summary>
        public attribute(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public class OnBaseDokument
    {
        public string dokumentTyp { get; set; }
        public string dateiTyp { get; set; }
        public string dokumentDatum { get; set; }
        public string bpNummer { get; set; }
        public string personNummer { get; set; }
        public string ReferenceId { get; set; }
        public string dokumentDatei { get; set; }
        public List<attribute> attributes { get; set; }
    }

    public class OnBaseDokument_Revision
    {
        public string dokumentHandle { get; set; }
        public string dokumentTyp { get; set; }
        public string dateiTyp { get; set; }
        public string dokumentDatum { get; set; }
        public string comment { get; set; }
        public string dokumentDatei { get; set; }
        public List<attribute> attributes { get; set; }
    }

    public class OnBase_Attributes
    {
        public string BPNummer { get; set; }
        public string DocumentHandle { get; set; }
        public string O2ODochandle { get; set; }
        public string DistributionOption { get; set; }
        public string GASCouvert { get; set; }
        public string GASSize { get; set; }
        public string Returnaddress { get; set; }
        public string ReferenceId { get; set; }
        public string Status { get; set; }
    }

    public class ILResponse
    {
        public int StatusCode { get; set; }
        public string response { get; set; }
        public int senderror { get; set; }
    }

    // Request body of the archive calls.
    public class ArchiveDoc
    {
        public string DokumentID { get; set; }
        public string DokumenttypNr { get; set; }
        public string PartnerNr { get; set; }
        public string DokumentDatum { get; set; }
        public string DokumentType { get; set; }
        public string Dokument { get; set; }
        public string Status { get; set; }
        public string TGCreatedBy { get; set; }
        public string TGResponsible { get; set; }
        public string Reference { get; set; }
        public string Herkunftsapplikation { get; set; }
    }
}
