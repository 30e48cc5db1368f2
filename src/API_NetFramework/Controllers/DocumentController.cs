/*
 * Serves HTTP endpoints that return stored documents and create single documents or whole document
 * packages. The three GET endpoints first check the API key through ApiKeyMiddleware, then load a
 * document through DocGet, either as stored or converted to PDF; GetDocumentIL falls back to a
 * direct query on the CLM document table when conversion yields no content. DokumentGenerator
 * parses the JSON body without a type and routes it by shape: a Dokumente property goes to
 * CreateDoks, a TGNrErsteller property goes to CreateDok, and anything else goes to CreateCLM.
 * CreateDoks reads the body again, verifies the package, generates or registers each document, can
 * merge them for the Versandstrasse, and reports most outcomes by mail through Send_Confirmation.
 * The member guid is assigned per call and serves as the trace id in APIDocLog entries and mails.
 */
using Database;
using DOCGEN;
using Logging;
using Model;
using Newtonsoft.Json;
using SecuringWebApiUsingApiKey.Middleware;
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Mime;
using System.Web.Http;
using System.Threading.Tasks;
using OnDocAPI_NetFramework.Helper;
using Versandstrasse;

namespace API_NetFramework.Controllers
{
    public partial class DocumentController : ApiController
    {
        [HttpGet]
        [Route("API/GetDocument")]
        public IHttpActionResult GetDocument(string dokid)
        {
            // The key is checked before any logging or database access, and a failing key gets a
            // 401 with a plain text body.
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }
            try
            {
                Models.APILogging.Log(Request, "Start GetDocument DokumentID:" + dokid, Models.LogLevelType.Debug);
                // DocGet reads from the database named by the controller's connectionstring, and
                // GetDoc's result replaces the placeholder built on the next line.
                DocGet d = new DocGet(connectionstring);
                clsdok s = new clsdok("","","","");
                s = d.GetDoc(dokid);
                Models.APILogging.Log(Request, "Ende GetDocument DokumentID:" + dokid, Models.LogLevelType.Debug);
                return Ok(s);

            }
            catch (Exception ex)
            {
                // Every failure, including an unknown dokid, is answered with 500 and the
                // exception message as the body.
                Models.APILogging.Log(Request, ex.Message, Models.LogLevelType.Error);
                return Content(System.Net.HttpStatusCode.InternalServerError,ex.Message);
            }
        }


        [Route("API/GetDocumentPDF")]
        [HttpGet]
        public IHttpActionResult GetDocumentPDF(string dokid)
        {
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }
            try
            {
                Models.APILogging.Log(Request, "Start GetDocumentPDF DokumentID:" + dokid, Models.LogLevelType.Debug);
                DocGet d = new DocGet(connectionstring);
                clsdok s = new clsdok("","","","");
                // The last two arguments of GetDocAsPDF are null and an empty string, and the
                // result is then labelled as PDF by setting extension "pdf" and doktype "P" before
                // it is serialized.
                s = d.GetDocAsPDF(dokid, null, "");
                s.extension = "pdf";
                s.doktype = "P";
                // This end entry uses the GetDocument text, so log searches by endpoint name find
                // only the start entry of GetDocumentPDF.
                Models.APILogging.Log(Request, "Ende GetDocument DokumentID:" + dokid, Models.LogLevelType.Debug);
                return Ok(s);

            }
            catch (Exception ex)
            {
                Models.APILogging.Log(Request, ex.Message, Models.LogLevelType.Error);
                return Content(System.Net.HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [Route("API/GetDocumentIL")]
        [HttpGet]
        public IHttpActionResult GetDocumentIL(string dokid)
        {
            // Unlike the two endpoints above, this one answers with APIErrorSimple or APIOK
            // objects, so callers get a code, a status, a message and the Base64 file in
            // APIOK.file instead of a raw clsdok.
            APIErrorSimple apireturn = new APIErrorSimple();
            APIOK apiok = new APIOK();
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                apireturn.code = "ONDOC-ERR-DokumentGenerator-01";
                apireturn.status = "401";
                apireturn.message = "Invalid Token or API-Key";
                apireturn.traceid = "";
                apireturn.field = "";
                try
                {


                    // The unauthorized answer is sent with HTTP 400 while the body's status field
                    // says "401", and only the catch fallback sends a real 401 with plain text.
                    return Content(HttpStatusCode.BadRequest, apireturn);
                }
                catch
                {
                    return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
                }
                finally
                {
                    // The finally block runs after the result object has been built, so clearing
                    // the locals does not change the response.
                    apireturn = null;
                    apiok = null;
                }
            }
            try
            {
                Models.APILogging.Log(Request, "Start GetDokumentIL DokumentID:" + dokid, Models.LogLevelType.Debug);
                DocGet d = new DocGet(connectionstring);
                clsdok s = new clsdok("", "", "", "");
                // Datei versuchen zu erstellen                

                try
                {
                    // If conversion throws, the error is swallowed and s stays the placeholder
                    // from the line above, so the check below decides whether the CLM lookup runs.
                    s = d.GetDocAsPDF(dokid, null, "");
                }
                catch
                {
                }

                // CLM Dokument holen
                // Bei Dokument aus ONDOC_CLM_Dokumente kann der Datastore sich verändern
                if (s.dokument == "")
                {
                    // In the fallback, dokid is matched against clmdokumentid in
                    // OnDoc_CLM_Dokumente joined to Doks on dokumentid, and only rows with aktiv=1
                    // count. The database function BinaryToBase64 returns the content already in
                    // Base64, the same form APIOK.file carries. Single quotes in dokid are doubled
                    // so the value stays one SQL string literal, e.g. O'Neil becomes 'O''Neil',
                    // and a null dokid becomes an empty string.
                    DB db = new DB(connectionstring);
                    string qry = "SELECT dbo.BinaryToBase64(dokument) FROM dbo.OnDoc_CLM_Dokumente INNER JOIN dbo.Doks ON dbo.OnDoc_CLM_Dokumente.dokumentid = dbo.Doks.DokumentID ";
                    qry = qry + " where dbo.ondoc_clm_dokumente.aktiv=1 and dbo.ondoc_clm_dokumente.clmdokumentid='" + (dokid ?? "").Replace("'", "''") + "'";
                    db.Get_Tabledata(qry);
                    // Only the first column of the first row is used, and when no active row
                    // matches, Rows[0] throws and the outer catch reports the document as missing.
                    s.dokument = db.dsdaten.Tables[0].Rows[0][0].ToString(); ;
                    db = null;
                }

                s.extension = "pdf";
                s.doktype = "P";
                // The extension and doktype set above stay on s and are not sent, because only
                // dokument is copied into the APIOK reply.
                apiok.code = "200";
                apiok.status = "200";
                apiok.message = "Dokumentid: " + dokid;
                apiok.documentid = dokid;
                apiok.file = s.dokument;
                return Ok(apiok);

            }
            catch (Exception)
            {
                // Every failure after the key check ends here, including a missing CLM row or a
                // failed database call, with HTTP 400 and a message naming the requested id.
                apireturn.code = "ONDOC-ERR-DokumentGenerator-03";
                apireturn.status = "401";
                apireturn.message = "Dokument mit ID '" + dokid + "' nicht vorhanden";
                apireturn.traceid = "";
                apireturn.field = "";
                try
                {


                    return Content(HttpStatusCode.BadRequest, apireturn);
                }
                catch
                {
                    return Content(HttpStatusCode.BadRequest, apireturn);
                }
                finally
                {
                    apireturn = null;
                    apiok = null;
                }

            }
            finally
            {
                // The outer finally runs after either branch has produced its result and only
                // clears the locals again.
                apireturn = null;
                apiok = null;
            }

        }


        #region CreateDocumentAPIs
        //https://stackoverflow.com/questions/10140527/how-to-get-authorization-header-in-webapi/12042391

        [HttpPost]
        [Route("API/DokumentGenerator")]
        public async Task<IHttpActionResult> DokumentGenerator()
        {
            APIErrorSimple apireturn = new APIErrorSimple();
            APIOK apiok = new APIOK();
            try
            {
                // guid is a controller member, assigned anew on each call, that links the start
                // log entry and any error mail of this request.
                guid = Guid.NewGuid().ToString();
                string mailbody = "";
                APIDocLog.Info("DokumentGegnerator Start", "DokumentGenerator", guid);


                bool hasattachment = false;
                // On a bad key, an admin mail is sent through Send_Confirmation before the answer,
                // and if building or sending it throws, the catch sends the same mail again and
                // answers with a plain 401.
                if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
                {
                    apireturn.code = "ONDOC-ERR-DokumentGenerator-01";
                    apireturn.status = "401";
                    apireturn.message = "Invalid Token or API-Key";
                    apireturn.traceid = "";
                    apireturn.field = "";
                    try
                    {

                        mailInhalt m = new mailInhalt();
                        m.typ = 1;
                        m.subject = "ONDOC-ERR-DokumentGenerator-01";
                        m.message = "Invalid Token or API-Key";
                        m.guid = guid;
                        m.dokumentid = "";
                        m.empfaenger = "";
                        m.bezeichnung = "";
                        m.partnernr = "";
                        m.sendmail = true;
                        m.forceadminmail = true;
                        Send_Confirmation(ref m);
                        return Content(HttpStatusCode.BadRequest, apireturn);
                    }
                    catch
                    {
                        mailInhalt m = new mailInhalt();
                        m.typ = 1;
                        m.subject = "ONDOC-ERR-DokumentGenerator-01";
                        m.message = "Invalid Token or API-Key";
                        m.guid = guid;
                        m.dokumentid = "";
                        m.empfaenger = "";
                        m.bezeichnung = "";
                        m.partnernr = "";
                        m.sendmail = true;
                        m.forceadminmail = true;
                        Send_Confirmation(ref m);
                        return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
                    }
                    finally
                    {
                        apireturn = null;
                        apiok = null;
                    }
                }

                // A missing AppSettings key makes ToString throw here, and the outer catch then
                // reports the request as "Invalid JSON".
                string OwnHost = ConfigurationManager.AppSettings["OwnHost"].ToString();
                string imagepath = ConfigurationManager.AppSettings["VSImagePath"].ToString();

                // A request without an Authorization header also throws here and ends in the
                // "Invalid JSON" branch.
                string key = Request.Headers.Authorization.Parameter.ToString();

                // .Result blocks until the whole body has been read, and the untyped parse below
                // lets the presence of a property decide the route.
                var result = Request.Content.ReadAsStringAsync().Result;
                //Input Json
                dynamic dataj = Newtonsoft.Json.JsonConvert.DeserializeObject(result);
                try
                {
                    // Accessing a property the JSON lacks yields null, and calling ToString on it
                    // through dynamic throws, so the empty catch moves on to the next shape check.
                    // An exception escaping CreateDoks is swallowed the same way, and the request
                    // is then tried as the next type.
                    string type = dataj.Dokumente.ToString();
                    if (!string.IsNullOrEmpty(type))
                    {
                        
                        return await CreateDoks();
                    }
                }
                catch
                {

                }

                try
                {
                    // A TGNrErsteller property marks a single-document request, which goes to
                    // CreateDok.
                    string type = dataj.TGNrErsteller.ToString();
                    if (!string.IsNullOrEmpty(type))
                    {
                        return await CreateDok();
                    }
                }
                catch
                {

                }

                // Bodies matching neither shape go to CreateCLM, and so does a body whose JSON is
                // null, since both property checks then throw.
                return await CreateCLM();

            }
            catch
            {
                // This catch is reached by failures outside the dispatch tries, such as missing
                // configuration, a missing header or JSON that cannot be parsed. The mail subject
                // uses the -01 code while the response carries -02.
                apireturn.code = "ONDOC-ERR-DokumentGenerator-02";
                apireturn.status = "401";
                apireturn.message = "Invalid JSON";
                apireturn.traceid = "";
                apireturn.field = "";
                try
                {

                    mailInhalt m = new mailInhalt();
                    m.typ = 1;
                    m.subject = "ONDOC-ERR-DokumentGenerator-01";
                    m.message = "Invalid JSON";
                    m.guid = guid;
                    m.dokumentid = "";
                    m.empfaenger = "";
                    m.bezeichnung = "";
                    m.partnernr = "";
                    m.sendmail = true;
                    m.forceadminmail = true;
                    Send_Confirmation(ref m);
                    return Content(HttpStatusCode.BadRequest, apireturn);
                }
                catch
                {
                    // If even the error mail fails, the caller gets an empty 400 with no details.
                    return BadRequest();
                }
            }
            finally
            {
            }
        }

        //Erstellt ein Dokument, welches mit dem Server zusammhängenden Versandstraße als zusammengefasstem Paket versendet wird
        [HttpPost]
        [Route("API/CreateDoks")]
        public async Task<IHttpActionResult> CreateDoks()
        {
            APIErrorSimple apireturn = new APIErrorSimple();
            APIOK apiok = new APIOK();
            string mailbody = "";
            try
            {
                // A new guid replaces the one set by DokumentGenerator, so package log entries
                // carry their own trace id, separate from the dispatcher's start entry.
                guid = Guid.NewGuid().ToString();
                APIDocLog.Info("CreateDoks Start", "CreateDoks", guid);


                bool hasattachment = false;
                // The key is checked again because this endpoint can also be called directly and
                // not only through DokumentGenerator.
                if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
                {
                    apireturn.code = "ONDOC-ERR-CreateDoks-01";
                    apireturn.status = "401";
                    apireturn.message = "Invalid Token or API-Key";
                    apireturn.traceid = "";
                    apireturn.field = "";
                    try
                    {

                        mailInhalt m = new mailInhalt();
                        m.typ = 1;
                        m.subject = "ONDOC-ERR-CreateDoks-01";
                        m.message = "Invalid Token or API-Key";
                        m.guid = guid;
                        m.dokumentid = "";
                        m.empfaenger = "";
                        m.bezeichnung = "";
                        m.partnernr = "";
                        m.sendmail = true;
                        m.forceadminmail = true;
                        Send_Confirmation(ref m);
                        return Content(HttpStatusCode.BadRequest, apireturn);
                    }
                    catch
                    {
                        mailInhalt m = new mailInhalt();
                        m.typ = 1;
                        m.subject = "ONDOC-ERR-CreateDoks-01";
                        m.message = "Invalid Token or API-Key";
                        m.guid = guid;
                        m.dokumentid = "";
                        m.empfaenger = "";
                        m.bezeichnung = "";
                        m.partnernr = "";
                        m.sendmail = true;
                        m.forceadminmail = true;
                        Send_Confirmation(ref m);
                        return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
                    }
                    finally
                    {
                        apireturn = null;
                        apiok = null;
                    }
                }

                string OwnHost = ConfigurationManager.AppSettings["OwnHost"].ToString();
                string imagepath = ConfigurationManager.AppSettings["VSImagePath"].ToString();

                string key = Request.Headers.Authorization.Parameter.ToString();
                
                var result = Request.Content.ReadAsStringAsync().Result;

                DokumentCreate paket = new DokumentCreate();
                // If the body does not bind to DokumentCreate, the first use of paket throws and
                // the outer catch sends an admin-only error mail.
                paket = JsonConvert.DeserializeObject<DokumentCreate>(result);

                mailbody = "Guten Tag<br><br>Dokumentpaket " + paket.Paketbezeichnung + " ";

                // Packages without a dispatch option go out as B1_POST.
                if (string.IsNullOrEmpty(paket.VersandOption))
                {
                    paket.VersandOption = "B1_POST";
                }

                // The raw input JSON is logged under the trace id before the variable is cleared.
                APIDocLog.Info("Input Json", "CreateDoks", guid, result);
                result = "";

                string CheckResult = "";

                // CreatePaket_Verify receives the package and apireturn by ref and may change
                // both, and any non-empty string it returns is the reason the package is rejected.
                CheckResult = CreatePaket_Verify(ref paket, ref apireturn);
                
                if (CheckResult != "")
                {
                    APIDocLog.Error(CheckResult, "OnDocAPI", guid);
                    apireturn.code = "ONDOC-ERR-Verify";
                    apireturn.status = "400";
                    apireturn.message = CheckResult;
                    apireturn.traceid = "";
                    apireturn.field = "";


                    try
                    {

                        mailInhalt m = new mailInhalt();
                        m.typ = 1;
                        m.subject = "ONDOC-ERR-Verify";
                        m.message = "CheckResult " + CheckResult;
                        m.guid = guid;
                        m.dokumentid = "";
                        m.empfaenger = "";
                        m.bezeichnung = "";
                        m.partnernr = "";
                        // The caller gets the mail only when ConfirmationMail is exactly the
                        // string "true", while forceadminmail is set on every error mail here.
                        m.sendmail = paket.ConfirmationMail == "true";
                        m.forceadminmail = true;
                        m.Herkunftsapplikation = paket.Herkunftsapplikation;
                        Send_Confirmation(ref m);
                        paket = null;
                        return Content(HttpStatusCode.BadRequest, apireturn);
                    }
                    catch
                    {
                        mailInhalt m = new mailInhalt();
                        m.typ = 1;
                        m.subject = "ONDOC-ERR-Verify";
                        m.message = CheckResult;
                        m.guid = guid;
                        m.dokumentid = "";
                        m.empfaenger = "";
                        m.bezeichnung = "";
                        m.partnernr = "";
                        m.sendmail = paket.ConfirmationMail == "true";
                        m.forceadminmail = true;
                        m.Herkunftsapplikation = paket.Herkunftsapplikation;
                        Send_Confirmation(ref m);
                        return Content(HttpStatusCode.BadRequest, apireturn);
                    }
                    finally
                    {
                        apireturn = null;
                        apiok = null;
                    }
                }
                //Gesamtes Paket als Schleife durchgehen
                try
                {
                    // The first document's partner number stands for the whole package in
                    // mailbody, the Versandpaket and the success mails. A null or empty Dokumente
                    // list throws here and is answered by the catch below.
                    mailbody = mailbody + "Parnternr:" + paket.Dokumente[0].PartnerNr + " ";
                    int anhangnr = 0;
                    foreach (APIDokument dokument in paket.Dokumente)
                    {
                        // A document that brings its own PDFDoc is treated as an external
                        // attachment and is not generated. It gets an id made of "ATT" and 19
                        // random characters, which the Versandstrasse loop below uses to recognise
                        // it.
                        if (dokument.PDFDoc != "" && dokument.PDFDoc != null)
                        {
                            //File kommt von extern
                            //Anlage gem. Dokumente übergeben
                            string gid = "ATT" + OnDocAPI_NetFramework.Helper.Helper.RandomString(19, false);
                            dokument.DokumentID = gid;
                            anhangnr = anhangnr + 1;
                            // Because DokumentID was just set, only an empty Bezeichnung triggers
                            // the default name. anhangnr counts attachments only, so the second
                            // attachment without a name becomes "Anhang 2" even if generated
                            // documents come between.
                            if (String.IsNullOrEmpty(dokument.DokumentID) || dokument.Bezeichnung == "")
                            {
                                dokument.Bezeichnung = "Anhang " + anhangnr;
                            }
                            hasattachment = true;
                            APIDocLog.Info("Attachment angefügt", "CreateDoks", guid, dokument.DokumentID);
                        }
                        else
                        {
                            //DocCreateaus Dokumentpaket erstellen
                            clsDocData dokdata = new clsDocData();
                            clsdocgendata docgendata = new clsdocgendata();
                            DocCreate doccreate = new DocCreate();

                            // CopyProperties carries the API document's values into a DocCreate,
                            // and Reference and ResultFileType are set after the copy so the
                            // package-level values win.
                            OnDocAPI_NetFramework.Helper.Helper.CopyProperties(dokdata, docgendata);
                            OnDocAPI_NetFramework.Helper.Helper.CopyProperties(dokument, doccreate);
                            doccreate.Reference = paket.Reference;
                            doccreate.ResultFileType = paket.ResultFileType;

                            // The id returned by gendoc is overwritten on the next line by
                            // dokdata.Dokumentid, so the id that gendoc leaves in dokdata is the
                            // one the package uses.
                            dokument.DokumentID = gendoc(ref doccreate, ref dokdata, ref docgendata, key.ToString());
                            dokument.DokumentID = dokdata.Dokumentid;
                            dokdata = null;
                            docgendata = null;
                            doccreate = null;
                            APIDocLog.Info("Dok erstellt", "CreateDoks", guid, dokument.DokumentID);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on any document aborts the whole package, and this method does
                    // nothing to undo documents created earlier in the loop.
                    APIDocLog.Error("ONDOC-ERR-CreatePaketDoc", "CreateDoks", guid, ex.Message);
                    apireturn.code = "ONDOC-ERR-CreatePaketDoc";
                    apireturn.status = "400";
                    apireturn.message = ex.Message;
                    apireturn.traceid = "";
                    apireturn.field = "";
                    try
                    {

                        mailInhalt m = new mailInhalt();
                        m.typ = 1;
                        m.subject = "ONDOC-ERR-CreatePaketDoc";
                        m.message = ex.Message;
                        m.guid = guid;
                        m.dokumentid = "";
                        m.empfaenger = "";
                        m.bezeichnung = "";
                        m.partnernr = "";
                        m.sendmail = paket.ConfirmationMail == "true";
                        m.forceadminmail = true;
                        m.Herkunftsapplikation = paket.Herkunftsapplikation;
                        Send_Confirmation(ref m);
                        return Content(HttpStatusCode.BadRequest, apireturn);
                    }
                    catch
                    {
                        mailInhalt m = new mailInhalt();
                        m.typ = 1;
                        m.subject = "ONDOC-ERR-CreatePaketDoc";
                        m.message = ex.Message;
                        m.guid = guid;
                        m.dokumentid = "";
                        m.empfaenger = "";
                        m.bezeichnung = "";
                        m.partnernr = "";
                        m.sendmail = paket.ConfirmationMail == "true";
                        m.forceadminmail = true;
                        m.Herkunftsapplikation = paket.Herkunftsapplikation;
                        Send_Confirmation(ref m);
                        return Content(HttpStatusCode.BadRequest, apireturn);
                    }
                    finally
                    {
                        apireturn = null;
                        apiok = null;
                        paket = null;
                    }
                }

                // The merge and dispatch below run only when Versandstrasse is exactly "true", and
                // other packages go straight to the success reply.
                if (paket.Versandstrasse == "true")
                {

                    Versandstrasse.clsVersandstrasse vs = new clsVersandstrasse();
                    string vsdoc = "";
                    List<Versanddokument> vdoc = new List<Versanddokument>();
                    string partnernr = "";
                    int i = 0;
                    Model.Versandpaket vp = new Model.Versandpaket();
                    // The array has one slot per document and is filled in the same order as vdoc.
                    Stream[] streams = new Stream[paket.Dokumente.Count];
                    try
                    {

                        foreach (APIDokument dokument in paket.Dokumente)
                        {
                            // Contains matches "ATT" anywhere in the id. Attachments are checked
                            // through check_pdf_pages with the rotatepage setting, while generated
                            // documents are rendered from the database by Prepare_PDF. Both
                            // results are decoded as Base64 below.
                            if (dokument.DokumentID.Contains("ATT"))
                            {
                                bool rotatepage = ConfigurationManager.AppSettings["rotatepage"].ToString() == "true";
                                vsdoc = vs.check_pdf_pages(dokument.PDFDoc, rotatepage);
                            }
                            else
                            {
                                vsdoc = vs.Prepare_PDF(dokument.DokumentID.ToString(), "", connectionstring, OwnHost, key.ToString(), imagepath, null);
                            }
                            i = i + 1;
                            // The local partnernr is still empty when it is passed to the
                            // constructor, so the Partnernr assignment on the next line supplies
                            // the real value.
                            Versanddokument vd = new Versanddokument(dokument.DokumentID.ToString(), dokument.PartnerNr.ToString() + " - " + dokument.Bezeichnung, partnernr);
                            vd.Partnernr = dokument.PartnerNr;
                            vd.dokument = vsdoc;
                            vdoc.Add(vd);
                        }

                        i = 0;
                        foreach (Versanddokument vd in vdoc)
                        {

                            // Each prepared document must be valid Base64, and a decoding error
                            // goes to the Versandstrasse catch below.
                            var stream = new MemoryStream(Convert.FromBase64String(vd.dokument));
                            streams[i] = stream;
                            i++;
                        }
                        // The streams are merged into stapel, which is used both as the file
                        // returned to the sender and as the package's finaldoc.
                        string stapel = vs.save_stapel(ref streams, 19000000);

                        // PartnerNr must parse as Int32, so "12345" becomes 12345 while a
                        // non-numeric value throws into the catch below.
                        vp.partnernr = Convert.ToInt32(paket.Dokumente[0].PartnerNr.ToString());
                        vp.GASAdresse = paket.GASAdresse;
                        if (String.IsNullOrEmpty(vp.GASAdresse))
                        {
                            vp.GASAdresse = "";
                        }
                        vp.Mitteilung = "";
                        vp.PaketNr = guid;
                        // A null GASAdresse has just been turned into "", so GAS is "1" exactly
                        // when a non-empty address was sent.
                        if (vp.GASAdresse != "")
                        {
                            vp.GAS = "1";
                        }
                        else
                        {
                            vp.GAS = "";
                        }
                        vp.GASSize = paket.GASCouvert;
                        vp.Versandoption = paket.VersandOption;
                        vp.Dokument = vdoc;
                        vp.ReferenceID = paket.Reference;
                        vp.finaldoc = stapel;
                        // send_onbase_doc is true only for a package with a single document.
                        if (vp.Dokument.Count > 1)
                        {
                            vp.send_onbase_doc = false;

                        }
                        else
                        {
                            vp.send_onbase_doc = true;
                        }

                        vp.verified = true;




                        Database.DB db = new Database.DB(connectionstring);
                        // The responsible person's name is turned into an employee number for
                        // send_vs, and a null VersandVerantwortlich throws here.
                        Int32 manr = db.Get_Mitarbeiternr(paket.VersandVerantwortlich.ToString());
                        // When ResultSender is "true", the merged file goes back to the caller and
                        // send_vs is not called. Otherwise the package is handed to send_vs and
                        // processing continues to the generic success reply.
                        if (paket.ResultSender == "true")
                        {
                            apiok.code = "200";
                            apiok.status = "200";
                            apiok.message = "";
                            apiok.documentid = "";
                            apiok.file = stapel;
                            try
                            {
                                mailInhalt m = new mailInhalt();
                                m.typ = 0;
                                m.subject = "ONDOC Paket ausgeliefert";
                                m.message = "Paket erstellt und ausgeliefert";
                                m.guid = guid;
                                m.dokumentid = "";
                                m.empfaenger = paket.ConfirmationMailAddress;
                                m.bezeichnung = paket.Paketbezeichnung;
                                m.partnernr = paket.Dokumente[0].PartnerNr;
                                m.sendmail = paket.ConfirmationMail == "true";
                                m.forceadminmail = false;
                                m.Herkunftsapplikation = paket.Herkunftsapplikation;
                                Send_Confirmation(ref m);
                                // If sending this mail throws, the empty catch lets execution
                                // continue, and the caller gets the generic "Paket generiert"
                                // reply instead of the file.
                                return Ok(apiok);
                            }
                            catch
                            {

                            }
                            finally
                            {
                                db = null;
                                streams = null;
                                vs = null;
                                vp = null;
                                vdoc = null;
                            }

                        }
                        else
                        {

                            // send_vs gets apireturn by ref, but the success reply below
                            // overwrites all five of its fields.
                            send_vs(ref vp, manr.ToString(), paket.VersandDirekt == "true", OwnHost, key.ToString(), "", paket.Dokumente[0].PartnerNr, paket, ref apireturn);
                        }
                        db = null;
                        streams = null;
                         vs = null;
                         vp = null;
                         vdoc = null;
                    }
                    catch (Exception ex)
                    {

                        // Errors in merging or dispatch also mail the caller, using the package's
                        // address and name, with forceadminmail left false.
                        apireturn.code = "ONDOC-ERR-PaketVersandstrasse";
                        apireturn.status = "400";
                        apireturn.message = ex.Message;
                        apireturn.traceid = "";
                        apireturn.field = "";

                        mailInhalt m = new mailInhalt();
                        m.typ = 1;
                        m.subject = "ONDOC-ERR-PaketVersandstrasse";
                        m.message = ex.Message;
                        m.guid = guid;
                        m.dokumentid = "";
                        m.empfaenger = paket.ConfirmationMailAddress;
                        m.bezeichnung = paket.Paketbezeichnung;
                        m.partnernr = paket.Dokumente[0].PartnerNr;
                        m.sendmail = paket.ConfirmationMail == "true";
                        m.forceadminmail = false;
                        m.Herkunftsapplikation = paket.Herkunftsapplikation;
                        Send_Confirmation(ref m);
                        return Content(HttpStatusCode.BadRequest, apireturn);
                    }

                }

                // Reached by packages that do not use the Versandstrasse and by those handed to
                // send_vs.
                APIDocLog.Info("Dokumentpaket abgeschlossen", "CreateDoks", guid);

                apireturn.code = "OK";
                apireturn.status = "200";
                apireturn.message = "Paket generiert";
                apireturn.traceid = "";
                apireturn.field = "GUID=" + guid;

                // Herkunftsapplikation is left unset on this success mail, unlike the error mails
                // above.
                mailInhalt mc = new mailInhalt();
                mc.typ = 0;
                mc.subject = "ONDOC Paket abgeschlossen";
                mc.message = "Paket generiert";
                mc.guid = guid;
                mc.dokumentid = "";
                mc.empfaenger = paket.ConfirmationMailAddress;
                mc.bezeichnung = paket.Paketbezeichnung;
                mc.partnernr = paket.Dokumente[0].PartnerNr;
                mc.sendmail = paket.ConfirmationMail == "true";
                mc.forceadminmail = false;
                Send_Confirmation(ref mc);
                return Ok(apireturn);

            }
            catch (Exception ex)
            {
                // This catch handles failures outside the inner handlers, such as an unbound body
                // or missing configuration. Because the package may not be readable here, the mail
                // goes only to the admin, with empty recipient fields.
                APIDocLog.Error("ONDOC-ERR-CreatePaketDoc", "CreateDoks", guid, ex.Message);

                apireturn.code = "ONDOC-ERR-CreatePaketDoc";
                apireturn.status = "400";
                apireturn.message = ex.Message;
                apireturn.traceid = "";
                apireturn.field = "";
                mailInhalt m = new mailInhalt();
                m.typ = 1;
                m.subject = "ONDOC Paket ";
                m.message = ex.Message;
                m.guid = guid;
                m.dokumentid = "";
                m.empfaenger = "";
                m.bezeichnung = "";
                m.partnernr = "";
                m.sendmail = true;
                m.forceadminmail = true;
                Send_Confirmation(ref m);
                return Content(HttpStatusCode.BadRequest, apireturn);

            }


        }


        #endregion
    }
}
