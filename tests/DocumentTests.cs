/*
 * Drives document generation end to end over HTTP against the running service and checks the files
 * it produces by their content. Responses are JSON with the file as base64. PdfText, Docx and
 * DocxText turn that into searchable text or a zip of the Word package, and DataMatrix reads a
 * barcode image out of that package. Where a request does not return the document, a unique
 * Reference links it to its stored row, and Scalar reads the id from the database so it can be
 * passed to the retrieval endpoints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.Json;
using UglyToad.PdfPig;
using Xunit;

namespace OnDoc.Tests
{
    // Generation from templates and retrieval of stored documents.
    [Collection("service")]
    public class DocumentTests
    {
        private readonly ServiceFixture svc;
        public DocumentTests(ServiceFixture svc) { this.svc = svc; }

        /// <summary>
        /// Blocks on the call and checks the status, using the raw body as the failure message so a
        /// failing test shows what the service answered. It then parses the body as JSON, so a
        /// non-JSON body throws only after the status check has passed.
        /// </summary>
        private JsonElement Post(string url, object body, HttpStatusCode expected = HttpStatusCode.OK)
        {
            var r = svc.Post(url, body);
            string text = r.Content.ReadAsStringAsync().Result;
            Assert.True(expected == r.StatusCode, text);
            return JsonDocument.Parse(text).RootElement;
        }

        /// <summary>
        /// Joins the words of each page with spaces and the pages with newlines, so a phrase
        /// matches only when its words stand in that order on one page. It is public so PageTests
        /// can reuse it.
        /// </summary>
        public static string PdfText(string base64)
        {
            using var pdf = PdfDocument.Open(Convert.FromBase64String(base64));
            return string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
        }

        /// <summary>
        /// The archive owns the memory stream, so disposing the archive releases both.
        /// </summary>
        private static ZipArchive Docx(string base64) => new ZipArchive(new MemoryStream(Convert.FromBase64String(base64)));

        // The DataMatrix in an image of the document, read by dmtxread (Debian's dmtx-utils).
        private static string DataMatrix(ZipArchiveEntry image)
        {
            // The image goes to a temporary file because dmtxread reads from a path. The file is
            // deleted only when the run finishes without throwing.
            string png = Path.GetTempFileName();
            using (var s = File.Create(png)) image.Open().CopyTo(s);
            using var p = Process.Start(new ProcessStartInfo("dmtxread", "-m 5000 " + png) { RedirectStandardOutput = true });
            // Output is read to the end before waiting, so a full output pipe cannot stall the
            // child while this side waits for it to exit.
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            File.Delete(png);
            return text;
        }

        private static string DocxText(string base64)
        {
            using var z = Docx(base64);
            using var r = new StreamReader(z.GetEntry("word/document.xml").Open());
            // Every tag becomes a space, so text that the XML splits across runs comes out with
            // extra spaces. The assertions hold only for phrases that stay within one run.
            return System.Text.RegularExpressions.Regex.Replace(r.ReadToEnd(), "<[^>]+>", " ");
        }

        [Fact]
        public void CreateDok_gives_word_or_pdf_filled_with_values_partner_and_date()
        {
            // The request runs first with the defaults as Word, then as PDF with a changed partner
            // and responsible user. Both output types must carry the amount from APIValues and the
            // values for the changed partner and user.
            var word = DocxText(Post("API/CreateDok", Requests.Dok(("ResultFileType", "WORD"))).GetProperty("file").GetString());
            Assert.Contains("CHF 100.00", word);
            Assert.Contains("Muster AG", word);
            Assert.Contains("13.12.2026", word);
            var pdf = PdfText(Post("API/CreateDok", Requests.Dok(("ResultFileType", "PDF"), ("PartnerNr", "4712"), ("TGNrVerantwortlich", "u1002"))).GetProperty("file").GetString());
            Assert.Contains("CHF 100.00", pdf);
            Assert.Contains("Partner: Anna Beispiel", pdf);
            Assert.Contains("Verantwortlich: Beat Keller", pdf);
            Assert.Contains("13.12.2026", pdf);
        }

        [Fact]
        public void CreateDok_places_logo_facsimile_signature_and_barcode()
        {
            // Template 2 with logo, facsimile and a left signer must give exactly three media
            // entries. The only PNG among them is decoded, and its content must be EDOKA; followed
            // by the returned document id.
            var answer = Post("API/CreateDok", Requests.Dok(("ResultFileType", "WORD"), ("VorlagenTypID", "2"), ("PrintLogo", "true"),
                ("FaksimileUnterschrift", "true"), ("TGNrUnterschriftLinks", "u1001")));
            using var z = Docx(answer.GetProperty("file").GetString());
            Assert.Equal(3, z.Entries.Count(e => e.FullName.Contains("media/")));
            Assert.Equal("EDOKA;" + answer.GetProperty("documentid").GetString(), DataMatrix(z.Entries.Single(e => e.FullName.EndsWith(".png"))).Trim());
            // The defaults ask for no logo, facsimile or signer, so the contrasting case has no
            // media at all.
            var plain = Post("API/CreateDok", Requests.Dok(("ResultFileType", "WORD"))).GetProperty("file").GetString();
            using var z2 = Docx(plain);
            Assert.Empty(z2.Entries.Where(e => e.FullName.Contains("media/")));
        }

        [Fact]
        public void CreateDok_stores_the_document_for_GetDocument_and_GetDocumentPDF()
        {
            // A fresh reference keeps the lookup unique among all rows that the tests write.
            string reference = "ref-" + Guid.NewGuid().ToString("N");
            Post("API/CreateDok", Requests.Dok(("ResultSender", "false"), ("ResultFileType", "WORD"), ("Reference", reference)));
            // The response is ignored, and the id comes from the reference table instead.
            string id = (string)svc.Scalar("SELECT dokumentid FROM OnDoc_API_Dokumentreferenz WHERE referenz = @r", ("@r", reference));
            using var c = svc.Client();
            var stored = JsonDocument.Parse(c.GetStringAsync("API/GetDocument?dokid=" + id).Result).RootElement;
            Assert.Contains("Muster AG", DocxText(stored.GetProperty("dokument").GetString()));
            var pdf = JsonDocument.Parse(c.GetStringAsync("API/GetDocumentPDF?dokid=" + id).Result).RootElement;
            // The PDF endpoint answers with type P and a rendering whose text contains the
            // document id.
            Assert.Equal("P", pdf.GetProperty("doktype").GetString());
            Assert.Contains(id, PdfText(pdf.GetProperty("dokument").GetString()));
        }

        [Fact]
        public void CreateDok_with_unchecked_signers_asks_for_approval_per_side()
        {
            string reference = "ref-" + Guid.NewGuid().ToString("N");
            // Both signers are unchecked with facsimile on. The service must report the approval
            // path, flag the document, and write one approval row per side, each with its own
            // type.
            var answer = Post("API/CreateDok", Requests.Dok(("ResultSender", "false"), ("Reference", reference), ("FaksimileUnterschrift", "true"),
                ("TGNrUnterschriftLinks", "u1001"), ("UnterschriftLinksGeprueft", "false"), ("TGNrUnterschriftRechts", "u1002"), ("UnterschriftRechtsGeprueft", "false")));
            Assert.Equal("Dokument generiert und zur Unterschriftenprüfung gegeben", answer.GetProperty("message").GetString());
            string id = (string)svc.Scalar("SELECT dokumentid FROM OnDoc_API_Dokumentreferenz WHERE referenz = @r", ("@r", reference));
            // SQLite returns integers as Int64, hence the long literals.
            Assert.Equal(1L, svc.Scalar("SELECT toapprove FROM dokument WHERE dokumentid = @d", ("@d", id)));
            Assert.Equal(2L, svc.Scalar("SELECT count(*) FROM dokument_Bewilligung WHERE dokumentid = @d", ("@d", id)));
            Assert.Equal(2L, svc.Scalar("SELECT count(DISTINCT bewilligungstyp) FROM dokument_Bewilligung WHERE dokumentid = @d", ("@d", id)));
        }

        [Fact]
        public void CreateCLM_fills_the_fields_of_each_class_and_records_the_document()
        {
            using var c = svc.Client();
            // The stored script comes back as a JSON string that holds JSON, so it is unwrapped
            // once before parsing. The id is swapped so this test's record cannot clash with the
            // demo record.
            string json = JsonSerializer.Deserialize<string>(c.GetStringAsync("api/json/load/demo").Result).Replace("CLM-DEMO-1", "CLM-T-1");
            var answer = Post("API/CreateCLM", JsonDocument.Parse(json).RootElement);
            Assert.Equal("CLM-T-1", answer.GetProperty("documentid").GetString());
            var text = PdfText(answer.GetProperty("file").GetString());
            foreach (var expected in new[] { "Muster AG", "Hypothekarvertrag", "1,25", "Schweizer Franken", "Prüfziffer: 7", "Beat Keller", "Beraterin" })
                Assert.Contains(expected, text);
            // Exactly one active row for the id shows that the document was recorded once.
            Assert.Equal(1L, svc.Scalar("SELECT count(*) FROM ondoc_clm_dokumente WHERE clmdokumentid = 'CLM-T-1' AND aktiv = 1"));
            var il = JsonDocument.Parse(c.GetStringAsync("API/GetDocumentIL?dokid=CLM-T-1").Result).RootElement;
            Assert.Contains("Hypothekarvertrag", PdfText(il.GetProperty("file").GetString()));
        }

        [Fact]
        public void CreateCLM_refuses_missing_or_unknown_document_type()
        {
            // A body with no Dokumenttyp is refused, and an unknown type is refused with a message
            // containing "ist ungültig".
            Post("API/CreateCLM", new { Id = "CLM-X", Produkt = "Hypothek" }, HttpStatusCode.BadRequest);
            Assert.Contains("ist ungültig", Post("API/CreateCLM", new { Id = "CLM-X", Dokumenttyp = "77" }, HttpStatusCode.BadRequest).GetProperty("message").GetString());
        }

        [Fact]
        public void GetDocumentIL_serves_documents_and_refuses_unknown_ids()
        {
            using var c = svc.Client();
            // An id that was never generated gives 400 with error code 03, not 404.
            var r = c.GetAsync("API/GetDocumentIL?dokid=OFFEDK00899999999999").Result;
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Contains("ONDOC-ERR-DokumentGenerator-03", r.Content.ReadAsStringAsync().Result);
            string id = Post("API/CreateDok", Requests.Dok(("ResultFileType", "WORD"))).GetProperty("documentid").GetString();
            var il = JsonDocument.Parse(c.GetStringAsync("API/GetDocumentIL?dokid=" + id).Result).RootElement;
            Assert.Contains("Muster AG", PdfText(il.GetProperty("file").GetString()));
        }

        [Fact]
        public void DokumentGenerator_routes_by_the_shape_of_the_body()
        {
            // One endpoint accepts three body shapes: a package with Dokumente, a single document
            // and a CLM body. Each is answered as its own endpoint would answer it, and a body
            // that is not JSON gets code 02.
            Assert.Equal("Paket generiert", Post("API/DokumentGenerator", Requests.Paket(new object[] { Requests.PaketDok() }, ("ResultSender", "false"))).GetProperty("message").GetString());
            Assert.StartsWith("OFFEDK008", Post("API/DokumentGenerator", Requests.Dok(("ResultFileType", "WORD"))).GetProperty("documentid").GetString());
            Assert.Contains("ist ungültig", Post("API/DokumentGenerator", new { Id = "CLM-Y", Dokumenttyp = "77" }, HttpStatusCode.BadRequest).GetProperty("message").GetString());
            using var c = svc.Client();
            var bad = c.PostAsync("API/DokumentGenerator", new System.Net.Http.StringContent("kein json")).Result;
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
            Assert.Contains("ONDOC-ERR-DokumentGenerator-02", bad.Content.ReadAsStringAsync().Result);
        }
    }
}
