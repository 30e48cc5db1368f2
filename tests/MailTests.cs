/*
 * Checks which mails CreateDok sends by comparing the files in the mail directory before and after
 * each request. Every stored message carries an X-Envelope-To header with its actual recipients,
 * which lets the tests tell the visible To apart from blind copies.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace OnDoc.Tests
{
    // Mails through the SMTP stand-in, which stores each message with its envelope.
    [Collection("service")]
    public class MailTests
    {
        private const string Mailbox = "/tmp/ondoc-run/mail";
        private readonly ServiceFixture svc;
        public MailTests(ServiceFixture svc) { this.svc = svc; }

        /// <summary>
        /// Relies on the request returning only after its mail is written, and on xUnit running the
        /// tests of one collection one after another, so no other test's mail lands in the
        /// difference.
        /// </summary>
        private string[] NewMails(Action job)
        {
            var before = Directory.GetFiles(Mailbox, "*.eml").ToHashSet();
            job();
            return Directory.GetFiles(Mailbox, "*.eml").Where(f => !before.Contains(f)).OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }

        /// <summary>
        /// Takes the first line that starts with the name and a colon and returns the rest. A
        /// folded header loses its continuation lines, and an absent header gives null.
        /// </summary>
        private static string Header(string mail, string name) =>
            mail.Split("\r\n").FirstOrDefault(l => l.StartsWith(name + ": "))?.Substring(name.Length + 2);

        [Fact]
        public void Confirmation_goes_to_the_admin_and_a_forced_error_mail_to_the_caller_with_admin_bcc()
        {
            // With a confirmation address but no error, the status mail goes to the admin alone.
            var status = NewMails(() => svc.Post("API/CreateDok", Requests.Dok(("ResultSender", "false"), ("ConfirmationMail", "true"), ("ConfirmationMailAddress", "sb@mail.example"))));
            Assert.Single(status);
            Assert.Equal("ondoc-admin@mail.example", Header(status[0], "X-Envelope-To"));
            Assert.StartsWith("OnDoc: Status:", Header(status[0], "Subject"));

            // PrintLogo set to ja is not a boolean, so it forces an error. The error mail is
            // addressed to the caller, and the admin receives it only through the envelope, with
            // no Bcc header left in the message.
            var error = NewMails(() => svc.Post("API/CreateDok", Requests.Dok(("PrintLogo", "ja"), ("ConfirmationMail", "true"), ("ConfirmationMailAddress", "sb@mail.example"))));
            Assert.Single(error);
            Assert.Equal("sb@mail.example", Header(error[0], "To"));
            Assert.Equal("sb@mail.example, ondoc-admin@mail.example", Header(error[0], "X-Envelope-To"));
            Assert.Null(Header(error[0], "Bcc"));
            Assert.Equal("OnDoc: Fehler: ONDOC-ERR-CreateDoc-02 ", Header(error[0], "Subject"));

            // Without a caller address, the error mail still reaches the admin.
            var noAddress = NewMails(() => svc.Post("API/CreateDok", Requests.Dok(("PrintLogo", "ja"))));
            Assert.Equal("ondoc-admin@mail.example", Header(noAddress.Single(), "X-Envelope-To"));
        }

        [Fact]
        public void Without_confirmation_and_forced_copy_no_mail_is_sent()
        {
            Assert.Empty(NewMails(() => svc.Post("API/CreateDok", Requests.Dok(("ResultSender", "false")))));
        }

        [Fact]
        public void Approval_mails_go_to_the_signer_and_disabled_templates_send_nothing()
        {
            var approval = NewMails(() => svc.Post("API/CreateDok", Requests.Dok(("ResultSender", "false"), ("FaksimileUnterschrift", "true"),
                ("TGNrUnterschriftLinks", "u1002"), ("UnterschriftLinksGeprueft", "false"))));
            Assert.Equal("beat.keller@mail.example", Header(approval.Single(), "X-Envelope-To"));
            Assert.StartsWith("Dokument zur Bewilligung: OFFEDK008", Header(approval[0], "Subject"));

            string reference = "ref-" + Guid.NewGuid().ToString("N");
            // Only the right side is unchecked here, and the single mail must name this document's
            // approval row of type 2.
            var right = NewMails(() => svc.Post("API/CreateDok", Requests.Dok(("ResultSender", "false"), ("Reference", reference), ("FaksimileUnterschrift", "true"),
                ("TGNrUnterschriftLinks", "u1001"), ("TGNrUnterschriftRechts", "u1002"), ("UnterschriftRechtsGeprueft", "false"))));
            var id = svc.Scalar("SELECT bewilligungid FROM dokument_Bewilligung WHERE bewilligungstyp = 2 AND dokumentid = (SELECT dokumentid FROM OnDoc_API_Dokumentreferenz WHERE referenz = @r)", ("@r", reference));
            Assert.Contains($"(Bewilligung {id})", right.Single());

            // A package whose document has an unchecked left signer, sent with these dispatch
            // options, must produce no mail.
            var paket = Requests.Paket(new object[] { Requests.PaketDok(("TGNrUnterschriftLinks", "u1002"), ("UnterschriftLinksGeprueft", "false")) },
                ("ResultSender", "false"), ("Versandstrasse", "true"), ("OnDocSignCheck", "true"), ("VersandOption", "A_POST"));
            Assert.Empty(NewMails(() => svc.Post("API/CreateDoks", paket)));
        }
    }
}
