/*
 * Exercises the dispatch flow through CreateDok and CreateDoks requests with the Versandstrasse
 * flag. Each request stores a package row whose Paket column holds JSON containing the request's
 * ReferenceID, and PaketOf searches for that to get the package id. The tests then check the
 * package's links and provisional rows, its versendet column, the protocol rows holding upload
 * handles, and the upload attributes read back through ArchiveTests.Upload. Sending happens either
 * at creation with VersandDirekt or later through Send_Versandstrasse and ResendVersandpaket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using UglyToad.PdfPig;
using Xunit;

namespace OnDoc.Tests
{
    // Dispatch packages: prepared in the database and, sent directly, archived with a cover upload.
    [Collection("service")]
    public class DispatchTests
    {
        private readonly ServiceFixture svc;
        public DispatchTests(ServiceFixture svc) { this.svc = svc; }

        /// <summary>
        /// The reference is matched as a substring of the stored JSON text, so it must appear
        /// exactly as "ReferenceID":"&lt;ref&gt;" with no spaces. Each test uses a fresh GUID
        /// reference, so only its own package can match. If no row matches, the cast of the missing
        /// result to long throws and the test fails.
        /// </summary>
        private long PaketOf(string reference) =>
            (long)svc.Scalar("SELECT id FROM Ondoc_Versandstrasse_Paket WHERE Paket LIKE @r", ("@r", "%\"ReferenceID\":\"" + reference + "\"%"));

        [Fact]
        public void CreateDok_prepares_a_package_with_signature_check()
        {
            string reference = "VS-" + Guid.NewGuid().ToString("N");
            var r = svc.Post("API/CreateDok", Requests.Dok(("ResultSender", "false"), ("Versandstrasse", "true"), ("VersandOption", "A_POST"), ("Reference", reference),
                ("OnDocSignCheck", "true"), ("TGNrUnterschriftLinks", "u1001"), ("TGNrUnterschriftRechts", "u1002")));
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            long paket = PaketOf(reference);
            // Without VersandDirekt the package waits: it is unsigned and unsent, has one document
            // link and one provisional document row, and records the right-hand signer u1002 on
            // the provisional package row.
            Assert.Equal(0L, svc.Scalar("SELECT Signed FROM Ondoc_Versandstrasse_Paket WHERE id = @p", ("@p", paket)));
            Assert.Equal(1L, svc.Scalar("SELECT count(*) FROM ondoc_versandstrasse_paket_dokumentid WHERE couvert_id = @p", ("@p", paket)));
            Assert.Equal(1L, svc.Scalar("SELECT count(*) FROM OnDoc_Prov_VersandstrasseDokument WHERE paketid = @p", ("@p", paket)));
            Assert.Equal("u1002", svc.Scalar("SELECT unterschriftrechts FROM ondoc_prov_versandstrassepaket WHERE paketid = @p", ("@p", paket)));
            Assert.Equal(0L, svc.Scalar("SELECT versendet FROM Ondoc_Versandstrasse_Paket WHERE id = @p", ("@p", paket)));
        }

        [Fact]
        public void CreateDok_sent_directly_reaches_the_archive_with_the_dispatch_attributes()
        {
            string reference = "VS-" + Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.OK, svc.Post("API/CreateDok", Requests.Dok(("ResultSender", "false"), ("Versandstrasse", "true"), ("VersandDirekt", "true"),
                ("VersandOption", "A_POST"), ("GASAdresse", "Postfach 1, 8001 Zürich"), ("GASCouvert", "C5"), ("Reference", reference))).StatusCode);
            long paket = PaketOf(reference);
            Assert.Equal(1L, svc.Scalar("SELECT versendet FROM Ondoc_Versandstrasse_Paket WHERE id = @p", ("@p", paket)));
            // The handle logged for the package names the upload file, whose attributes must carry
            // the dispatch option, couvert flag and size, return address and external reference
            // from the request.
            string handle = (string)svc.Scalar("SELECT handle FROM Versandstrasse_Protokoll WHERE paketid = @p", ("@p", paket.ToString()));
            var attributes = ArchiveTests.Upload(handle).GetProperty("attributes").EnumerateArray().ToDictionary(a => a.GetProperty("name").GetString(), a => a.GetProperty("value").GetString());
            Assert.Equal("A_POST", attributes["O2O DistributionOption"]);
            Assert.Equal("true", attributes["O2O GasCouvert"]);
            Assert.Equal("C5", attributes["O2O GasSize"]);
            Assert.Equal("Postfach 1, 8001 Zürich", attributes["O2O Returnaddress"]);
            Assert.Equal(reference, attributes["O2O ExternalReference"]);
        }

        [Fact]
        public void CreateDoks_merges_documents_and_attachments_in_order()
        {
            // The first CreateDok reply's base64 file becomes the third entry's PDFDoc, with
            // VorlagenTypID 0, so the merged output should end with that page.
            string attachment = JsonDocument.Parse(svc.Post("API/CreateDok", Requests.Dok(("Bezeichnung", "Anhangseite"))).Content.ReadAsStringAsync().Result).RootElement.GetProperty("file").GetString();
            var paket = Requests.Paket(new object[] { Requests.PaketDok(("Bezeichnung", "Erstes Dokument")), Requests.PaketDok(("Bezeichnung", "Zweites Dokument")),
                Requests.PaketDok(("DokumentID", "ATT1"), ("VorlagenTypID", "0"), ("PDFDoc", attachment), ("Bezeichnung", "Anhang")) },
                ("ResultSender", "true"), ("Versandstrasse", "true"));
            var file = JsonDocument.Parse(svc.Post("API/CreateDoks", paket).Content.ReadAsStringAsync().Result).RootElement.GetProperty("file").GetString();
            using var pdf = PdfDocument.Open(Convert.FromBase64String(file));
            var pages = pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
            // With three entries, three pages are expected, each in the order of the Paket list:
            // both generated documents come first and the attached page comes last.
            Assert.Equal(3, pages.Count);
            Assert.Contains("Erstes", pages[0]);
            Assert.Contains("Zweites", pages[1]);
            Assert.Contains("Anhangseite", pages[2]);
        }

        [Fact]
        public void CreateDoks_sends_the_package_and_refuses_an_empty_one()
        {
            string reference = "VS-" + Guid.NewGuid().ToString("N");
            var paket = Requests.Paket(new object[] { Requests.PaketDok(), Requests.PaketDok(("Bezeichnung", "Zweites Dokument")) },
                ("ResultSender", "false"), ("Versandstrasse", "true"), ("VersandDirekt", "true"), ("VersandOption", "B2_POST"), ("Reference", reference));
            Assert.Equal(HttpStatusCode.OK, svc.Post("API/CreateDoks", paket).StatusCode);
            Assert.Equal(1L, svc.Scalar("SELECT versendet FROM Ondoc_Versandstrasse_Paket WHERE id = @p", ("@p", PaketOf(reference))));
            // A package with no documents is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, svc.Post("API/CreateDoks", Requests.Paket(new object[0])).StatusCode);
        }

        [Fact]
        public void Send_Versandstrasse_leaves_a_package_unsent_when_its_upload_fails()
        {
            string reference = "VS-" + Guid.NewGuid().ToString("N");
            var paket = Requests.Paket(new object[] { Requests.PaketDok(), Requests.PaketDok(("Bezeichnung", "Zweites Dokument")) },
                ("ResultSender", "false"), ("Versandstrasse", "true"), ("VersandOption", "B2_POST"), ("Reference", reference));
            Assert.Equal(HttpStatusCode.OK, svc.Post("API/CreateDoks", paket).StatusCode);
            long id = PaketOf(reference);
            // A stored package without its final document, which the archive refuses.
            svc.Scalar("UPDATE Ondoc_Versandstrasse_Paket SET Paket = json_set(Paket, '$.finaldoc', '') WHERE id = @p", ("@p", id));
            // The failed upload must give 500 and leave versendet at 0.
            Assert.Equal(HttpStatusCode.InternalServerError, svc.Post("API/Send_Versandstrasse?paketid=" + id).StatusCode);
            Assert.Equal(0L, svc.Scalar("SELECT versendet FROM Ondoc_Versandstrasse_Paket WHERE id = @p", ("@p", id)));
        }

        [Fact]
        public void Send_Versandstrasse_and_ResendVersandpaket_send_stored_packages_and_refuse_unknown_ones()
        {
            string reference = "VS-" + Guid.NewGuid().ToString("N");
            // The reply is not checked here. If no package was stored, PaketOf fails on the next
            // line.
            svc.Post("API/CreateDok", Requests.Dok(("ResultSender", "false"), ("Versandstrasse", "true"), ("VersandOption", "A_POST"), ("Reference", reference)));
            long paket = PaketOf(reference);
            Assert.Equal("\"4711 *archiviert*\"", svc.Post("API/Send_Versandstrasse?paketid=" + paket).Content.ReadAsStringAsync().Result);
            Assert.Equal(1L, svc.Scalar("SELECT versendet FROM Ondoc_Versandstrasse_Paket WHERE id = @p", ("@p", paket)));
            Assert.NotNull(svc.Scalar("SELECT handle FROM Versandstrasse_Protokoll WHERE paketid = @p", ("@p", paket.ToString())));
            // Both an unknown numeric id and a non-numeric one give 404.
            Assert.Equal(HttpStatusCode.NotFound, svc.Post("API/Send_Versandstrasse?paketid=99999").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, svc.Post("API/Send_Versandstrasse?paketid=abc").StatusCode);

            using var c = svc.Client();
            Assert.Equal(HttpStatusCode.OK, c.GetAsync("API/ResendVersandpaket?PaketID=" + paket).Result.StatusCode);
            // Resending adds a second protocol row for the same package instead of replacing the
            // first: one row comes from Send_Versandstrasse and one from ResendVersandpaket.
            Assert.Equal(2L, svc.Scalar("SELECT count(*) FROM Versandstrasse_Protokoll WHERE paketid = @p", ("@p", paket.ToString())));
            Assert.Equal(HttpStatusCode.NotFound, c.GetAsync("API/ResendVersandpaket?PaketID=99999").Result.StatusCode);
        }
    }
}
