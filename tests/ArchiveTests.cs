/*
 * Drives the archiving endpoints and checks their effects in three places: the HTTP reply,
 * database rows read through the fixture's Scalar, and the JSON files that the upload side writes
 * under a fixed folder. Handle and Upload connect these. Handle takes the upload handle from the
 * document's newest successful row in OnDoc_IL_Log, and Upload parses the file stored under that
 * handle. NewDocument creates a fresh document through CreateDok with a unique reference and
 * recovers its ID from the reference table, so most tests work on a document of their own.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Xunit;

namespace OnDoc.Tests
{
    // Archiving through the upload service stand-in, whose stored uploads are read back here.
    [Collection("service")]
    public class ArchiveTests
    {
        /// <summary>
        /// The folder holds one file per upload, named after its handle plus .json. A second upload
        /// for the same handle is checked as handle.rev1.json.
        /// </summary>
        private const string Archive = "/tmp/ondoc-run/archiv";
        private readonly ServiceFixture svc;
        public ArchiveTests(ServiceFixture svc) { this.svc = svc; }

        private HttpResponseMessage Get(string url)
        {
            using var c = svc.Client();
            return c.GetAsync(url).Result;
        }

        internal static JsonElement Upload(string handle) => JsonDocument.Parse(File.ReadAllText(Path.Combine(Archive, handle + ".json"))).RootElement;

        /// <summary>
        /// Successful log rows are ordered newest first, so after repeated archiving the handle of
        /// the latest successful upload is the one expected.
        /// </summary>
        private string Handle(string dokumentid) => (string)svc.Scalar("SELECT ilresponse FROM OnDoc_IL_Log WHERE dokumentid = @d AND error = 0 ORDER BY id DESC", ("@d", dokumentid));

        private string NewDocument(string type)
        {
            // The random reference makes the reference row unique, so the lookup on the next lines
            // finds only the document created by this call.
            string reference = "ref-" + Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.OK, svc.Post("API/CreateDok", Requests.Dok(("ResultSender", "false"), ("ResultFileType", "WORD"), ("VorlagenTypID", type), ("Reference", reference))).StatusCode);
            return (string)svc.Scalar("SELECT dokumentid FROM OnDoc_API_Dokumentreferenz WHERE referenz = @r", ("@r", reference));
        }

        [Fact]
        public void ArchiveDocFromDatabase_uploads_a_pdf_with_its_attributes_then_revises_it()
        {
            string id = NewDocument("1");
            var r = Get("API/ArchiveDocFromDatabase?DokumentID=" + id);
            // The reply body is a JSON string, hence the escaped quotes around the "<id>
            // archiviert" text.
            Assert.Equal($"\"{id} archiviert\"", r.Content.ReadAsStringAsync().Result);
            string handle = Handle(id);
            var upload = Upload(handle);
            Assert.Equal("PDF", upload.GetProperty("dateiTyp").GetString());
            Assert.Equal("BP4711", upload.GetProperty("bpNummer").GetString());
            Assert.Contains(upload.GetProperty("attributes").EnumerateArray(), a => a.GetProperty("name").GetString() == "EDOKA Dokument-ID" && a.GetProperty("value").GetString() == id);
            Assert.Contains("Muster AG", DocumentTests.PdfText(upload.GetProperty("dokumentDatei").GetString()));
            // Archiving must also set the document's abgeschlossen column to 1.
            Assert.Equal(1L, svc.Scalar("SELECT abgeschlossen FROM dokument WHERE dokumentid = @d", ("@d", id)));

            // Archiving the same document a second time is expected to add a revision file under
            // the first handle instead of a new upload.
            Assert.Equal(HttpStatusCode.OK, Get("API/ArchiveDocFromDatabase?DokumentID=" + id).StatusCode);
            Assert.True(File.Exists(Path.Combine(Archive, handle + ".rev1.json")));
        }

        [Fact]
        public void ArchiveDocFromDatabase_writes_the_excel_values_before_the_upload()
        {
            Assert.Equal(HttpStatusCode.OK, Get("API/ArchiveDocFromDatabase?DokumentID=OFFEDK00800000000998").StatusCode);
            // The Excel values are expected as "label;value" text in dokument_information_wert
            // under field numbers 31 and 32, and the upload itself as XLSX.
            Assert.Equal("Kreditbetrag;250000", svc.Scalar("SELECT wert FROM dokument_information_wert WHERE dokumentid = 'OFFEDK00800000000998' AND vorlagenfeldnr = 31"));
            Assert.Equal("Kreditnehmer;Muster AG", svc.Scalar("SELECT wert FROM dokument_information_wert WHERE dokumentid = 'OFFEDK00800000000998' AND vorlagenfeldnr = 32"));
            Assert.Equal("XLSX", Upload(Handle("OFFEDK00800000000998")).GetProperty("dateiTyp").GetString());
        }

        [Fact]
        public void A_type_created_in_office_is_handed_to_the_office_archiving()
        {
            string id = NewDocument("4");
            // Counting the stored uploads before and after shows that a type-4 document leaves no
            // upload file by this path, yet its archiviert column is still set to 1.
            int uploads = Directory.GetFiles(Archive, "*.json").Length;
            Assert.Equal($"\"{id} archiviert\"", Get("API/ArchiveDocFromDatabase?DokumentID=" + id).Content.ReadAsStringAsync().Result);
            Assert.Equal(uploads, Directory.GetFiles(Archive, "*.json").Length);
            Assert.Equal(1L, svc.Scalar("SELECT archiviert FROM dokument WHERE dokumentid = @d", ("@d", id)));
        }

        [Fact]
        public void ArchivDoc_and_ArchivDocFromIRIS_follow_the_procedures_state()
        {
            Assert.Equal("\"EDK-BRIEF-1 archiviert\"", svc.Post("API/ArchivDoc?dokumentid=EDK-BRIEF-1").Content.ReadAsStringAsync().Result);
            Assert.NotNull(Handle("EDK-BRIEF-1"));
            Assert.Equal("\"OFFEDK00800000000999 archiviert\"", svc.Post("API/ArchivDocFromIRIS?dokumentid=OFFEDK00800000000999").Content.ReadAsStringAsync().Result);
            // EDK-OFFICE-2 and an unknown ID both give 404. EDK-OFFICE-1, sent through
            // ArchivDocFromIRIS, answers with a text containing vorgemerkt instead of archiviert.
            Assert.Equal(HttpStatusCode.NotFound, svc.Post("API/ArchivDoc?dokumentid=EDK-OFFICE-2").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, svc.Post("API/ArchivDocFromIRIS?dokumentid=EDK-UNBEKANNT-1").StatusCode);
            Assert.Contains("vorgemerkt", svc.Post("API/ArchivDocFromIRIS?dokumentid=EDK-OFFICE-1").Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ArchivSBDoc_passes_the_body_to_the_slow_upload_and_logs_failures()
        {
            var body = new { dokumentTyp = "Serienbrief", dateiTyp = "pdf", dokumentDatei = Convert.ToBase64String(new byte[] { 37, 80, 68, 70 }), attributes = new[] { new { name = "Serienbrief Nr", value = "77" } } };
            var ok = JsonDocument.Parse(svc.Post("API/ArchivSBDoc?sbnr=77&intid=5&partnernr=4711&dokumentid=SB1", body).Content.ReadAsStringAsync().Result).RootElement;
            string handle = ok.GetProperty("response").GetString();
            // The request body must reach the upload unchanged: the stored file text must equal
            // this object's default serialization. The log row is keyed SB_<sbnr>_<intid>, here
            // SB_77_5, not by the dokumentid parameter.
            Assert.Equal(JsonSerializer.Serialize(body), File.ReadAllText(Path.Combine(Archive, handle + ".json")));
            Assert.Equal(handle, Handle("SB_77_5"));

            // A body without the expected fields is refused by the upload. That must give 500 and
            // a log row with error = 1 under SB_77_6.
            var refused = svc.Post("API/ArchivSBDoc?sbnr=77&intid=6&partnernr=4711&dokumentid=SB1", new { x = 1 });
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Equal(1L, svc.Scalar("SELECT error FROM OnDoc_IL_Log WHERE dokumentid = 'SB_77_6'"));
        }

        [Fact]
        public void ArchivDocIL_archives_clm_documents_and_given_documents()
        {
            using var c = svc.Client();
            // The demo CLM JSON gets its own document ID before CreateCLM, so ArchivDocIL can then
            // find and archive it by that ID.
            string json = JsonSerializer.Deserialize<string>(c.GetStringAsync("api/json/load/demo").Result).Replace("CLM-DEMO-1", "CLM-A-1");
            Assert.Equal(HttpStatusCode.OK, c.PostAsync("API/CreateCLM", new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result.StatusCode);
            var byClm = svc.Post("API/ArchivDocIL", new { DokumentID = "CLM-A-1" });
            Assert.Equal(HttpStatusCode.OK, byClm.StatusCode);
            Assert.Equal(1L, svc.Scalar("SELECT archiviert FROM ondoc_clm_dokumente WHERE clmdokumentid = 'CLM-A-1'"));

            var given = new { DokumentID = "", DokumenttypNr = "1", PartnerNr = "4711", DokumentDatum = "2026-12-13", DokumentType = "pdf", Dokument = Convert.ToBase64String(new byte[] { 37, 80, 68, 70 }),
                Status = "", TGCreatedBy = "u1001", TGResponsible = "u1001", Reference = "R-1", Herkunftsapplikation = "Test" };
            var answer = JsonDocument.Parse(svc.Post("API/ArchivDocIL", given).Content.ReadAsStringAsync().Result).RootElement;
            Assert.Equal("OK", answer.GetProperty("code").GetString());
            // The reply gives a document ID rather than a handle, so the stored upload is found by
            // searching file contents for that ID.
            var stored = Directory.GetFiles(Archive, "*.json").Select(f => File.ReadAllText(f)).Last(t => t.Contains(answer.GetProperty("documentid").GetString()));
            Assert.Contains("Andrea Muster", stored);

            // An unknown CLM ID gives 400 with the error code in the body.
            var unknown = svc.Post("API/ArchivDocIL", new { DokumentID = "CLM-GIBTSNICHT" });
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Contains("ONDOC-ERR-ArchivDocIL-04", unknown.Content.ReadAsStringAsync().Result);
        }
    }
}
