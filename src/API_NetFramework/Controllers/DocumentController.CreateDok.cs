/*
 * Handles the CreateDok API call that turns a JSON request into a generated document, plus helpers
 * for rule evaluation, table flattening and package validation. CreateDok checks the API key,
 * reads the body into a DocCreate, runs CreateDoc_Verify and then gendoc. After that it takes one
 * of three paths: send the file back to the caller, start an in-house signature approval, or hand
 * the document to the Versandstrasse. Send_Confirmation sends a mail on each success or error path
 * except the exception handler. The class field guid, set once per call, ties together log
 * entries, mails and the GUID= value in responses. The private helpers below are called only from
 * other parts of the class, except CreatePaket_Verify, which validates a multi-document package.
 */
using API_NetFramework.Models;
using Database;
using DocumentFormat.OpenXml.Office.CustomXsn;
using DOCGEN;
using Logging;
using Microsoft.IdentityModel.Abstractions;
using Microsoft.IdentityModel.Tokens;
using Microsoft.SqlServer.Server;
using Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SecuringWebApiUsingApiKey.Middleware;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace API_NetFramework.Controllers
{
    public partial class DocumentController : ApiController
    {
        /// <summary>
        /// Takes no parameters and reads the body from Request.Content. It returns BadRequest with
        /// an APIErrorSimple on authorization failure, verification failure, Versandstrasse failure
        /// or any exception. It returns Ok with either APIOK or APIErrorSimple, depending on the
        /// path taken.
        /// </summary>
        [HttpPost]
        [Route("API/CreateDok")]
        public async System.Threading.Tasks.Task<IHttpActionResult> CreateDok()
        {

            // apireturn carries errors, and on the signature-approval path it also carries the
            // success answer with code "OK". apiok is the body for the file-return path and the
            // final success path.
            Model.APIErrorSimple apireturn = new Model.APIErrorSimple();
            Model.APIOK apiok = new Model.APIOK();
            string mailbody = "";
            try
            {
                // A fresh GUID is stored in the class field on every call before anything else, so
                // the authorization failure below can already be logged and mailed with it.
                guid = System.Guid.NewGuid().ToString();
                APIDocLog.Info("Start CreateDoc", "CreateDoc", guid, "");
                // Authorization runs before the body is read, so a rejected call never
                // deserializes input. The body's status is "401" while the HTTP response uses
                // BadRequest, and the admin mail is forced even though no caller address is known
                // yet.
                if (!ApiKeyMiddleware.Authorized(this.Request, this.tokenfunction))
                {
                    // Handle response: respond with access denied or purge client from subsequent handling
                    apireturn.code = "ONDOC-ERR-CreateDok-01";
                    apireturn.status = "401";
                    apireturn.message = "Invalid Token or API-Key";
                    apireturn.traceid = "";
                    apireturn.field = "";
                    // If Send_Confirmation throws in the try block, the catch block sends the same
                    // mail once more. If that second attempt also throws, the exception leaves
                    // this block and reaches the outer handler.
                    try
                    {
                        mailInhalt m = new mailInhalt();
                        m.typ = 1;
                        m.subject = "ONDOC Dokument ";
                        m.message = "Invalid Token or API-Key";
                        m.guid = guid;
                        m.dokumentid = "";
                        m.empfaenger = "";
                        m.bezeichnung = "";
                        m.partnernr = "";
                        m.sendmail = true;
                        m.forceadminmail = true;
                        Send_Confirmation(ref m);
                        return Content(System.Net.HttpStatusCode.BadRequest, apireturn);
                    }
                    catch
                    {
                        mailInhalt m = new mailInhalt();
                        m.typ = 1;
                        m.subject = "ONDOC Dokument ";
                        m.message = "Invalid Token or API-Key";
                        m.guid = guid;
                        m.dokumentid = "";
                        m.empfaenger = "";
                        m.bezeichnung = "";
                        m.partnernr = "";
                        m.sendmail = true;
                        m.forceadminmail = true;
                        Send_Confirmation(ref m);
                        return Content(System.Net.HttpStatusCode.BadRequest, apireturn);
                    }
                    finally
                    {
                        // The finally block runs after Content(...) has already taken the
                        // apireturn object, so setting the locals to null does not change the
                        // response being returned.
                        apireturn = null;
                        apiok = null;
                    }

                }

                // AppSettings returns null for a missing key, so ToString throws here. The outer
                // handler turns this into a 400 whose message is the exception text.
                string OwnHost = System.Configuration.ConfigurationManager.AppSettings["OwnHost"].ToString();
                string imagepath = System.Configuration.ConfigurationManager.AppSettings["VSImagePath"].ToString();
                // Only the parameter part of the Authorization header, without the scheme, is
                // kept. It is handed on to gendoc, Prepare_PDF and send_vs.
                string key = Request.Headers.Authorization.Parameter.ToString();
                // The body is read synchronously via .Result even though the method is async. The
                // same string is deserialized twice (as JsonTable and as DocCreate) and logged in
                // full.
                string result = Request.Content.ReadAsStringAsync().Result;
                Model.JsonTable root = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.JsonTable>(result);
                APIDocLog.Info("Input JSON", "CreateDoc", guid, result);
                Model.DocCreate doccreate = new Model.DocCreate();

                // A body that is empty or the JSON literal null deserializes to null. The next
                // line then throws and the request ends in the outer handler with a 400.
                doccreate = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.DocCreate>(result);

                mailbody = "Guten Tag<br><br>Dokumenterstellung " + doccreate.Bezeichnung + " für Partner:" + doccreate.PartnerNr + " ";

                result = "";

                //paket verfikation
                string CheckResult= "";
                // CreateDoc_Verify returns "" when the input is accepted and a message otherwise.
                // doccreate is passed by reference, so whatever the check changes is what gendoc
                // receives.
                CheckResult = CreateDoc_Verify(ref doccreate);
                if (CheckResult != "")
                {
                    APIDocLog.Error("Error Verify ", "CreateDoks", guid, CheckResult);
                    apireturn.code = "ONDOC-ERR-02-CreateDoc";
                    apireturn.status = "400";
                    apireturn.message = CheckResult;
                    apireturn.traceid = "";
                    apireturn.field = "";
                    mailInhalt m = new mailInhalt();
                    m.typ = 1;
                    m.subject = "ONDOC-ERR-CreateDoc-02 ";
                    m.message = CheckResult;
                    m.guid = guid;
                    m.dokumentid = "";
                    m.empfaenger = doccreate.ConfirmationMailAddress;
                    m.bezeichnung = "";
                    m.partnernr = "";
                    // Every flag in this method is compared against the exact lowercase string
                    // "true". A caller sending "True" gets no confirmation mail here, although the
                    // admin mail still goes out.
                    m.sendmail = doccreate.ConfirmationMail == "true";
                    m.forceadminmail = true;
                    m.Herkunftsapplikation = doccreate.Herkunftsapplikation;
                    Send_Confirmation(ref m);
                    return Content(HttpStatusCode.BadRequest, apireturn);
                }



                Model.clsDocData dokdata = new Model.clsDocData();
                Model.clsdocgendata docgendata = new Model.clsdocgendata();
                // checkinondoc becomes true only when FaksimileUnterschrift is "true" and at least
                // one side names a signer other than "-1" with its Geprueft flag exactly "false".
                // Example: TGNrUnterschriftLinks "1234" with UnterschriftLinksGeprueft "false"
                // sets it. Links "-1" with Rechts already "true" leaves it false. A Geprueft value
                // of "" or "False" also leaves it false.
                bool checkinondoc = false;
                if (doccreate.FaksimileUnterschrift == "true")
                {


                    if (doccreate.TGNrUnterschriftLinks != "-1" && doccreate.UnterschriftLinksGeprueft == "false")
                    {
                        checkinondoc = true;
                    }
                    if (doccreate.TGNrUnterschriftRechts != "-1" && doccreate.UnterschriftRechtsGeprueft == "false")
                    {
                        checkinondoc = true;
                    }


                }
                if (checkinondoc)
                {
                    // The flag has to be set before the gendoc call below, which receives dokdata
                    // by reference.
                    dokdata.print_signature = false;
                }

                // The string gendoc returns is replaced at once by dokdata.Dokumentid, so the id
                // used from here on comes from dokdata. docgendata is filled in the same call and
                // later supplies partnernr for the Versandstrasse.
                string dokumentid = gendoc(ref doccreate, ref dokdata, ref docgendata, key.ToString());
                dokumentid = dokdata.Dokumentid;
                // This branch ends the request, and it is checked before the approval and
                // Versandstrasse branches. When ResultSender is "true", no approval rows are
                // written and nothing is shipped, even if checkinondoc is true.
                if (doccreate.ResultSender == "true")
                {
                    DOCGEN.DocGet dg = new DOCGEN.DocGet(connectionstring);
                    Model.clsdok dok = new Model.clsdok("", "", "", "");
                    APIDocLog.Info("Dokument return to sender", "CreateDok", guid, "");
                    // Only the exact value "PDF" selects GetDocAsPDF. Any other value, including
                    // "pdf", falls to GetDoc. Only dok.dokument goes into the response, so the
                    // extension and doktype set here do not appear in it.
                    if (doccreate.ResultFileType == "PDF")
                    {
                        dok = dg.GetDocAsPDF(dokumentid,null,"",false);
                        dok.extension = "pdf"; dok.doktype = "P";
                        apiok.file = dok.dokument;
                        apiok.code = "OK";
                        apiok.status = "200";
                        apiok.documentid = dokumentid;
                        
                        mailInhalt m = new mailInhalt();
                        m.typ = 0;
                        m.subject = "OnDoc - PDF Dokument generiert ";
                        m.message = "Dokument erstellt";
                        m.guid = guid;
                        m.dokumentid = dokumentid;
                        m.empfaenger = doccreate.ConfirmationMailAddress;
                        m.bezeichnung = doccreate.Bezeichnung;
                        m.partnernr = doccreate.PartnerNr;
                        m.sendmail = doccreate.ConfirmationMail == "true";
                        m.forceadminmail = false;
                        m.Herkunftsapplikation=doccreate.Herkunftsapplikation;
                        Send_Confirmation(ref m);
                        return Ok(apiok);
                    }
                    else
                    {
                        // The non-PDF path returns whatever GetDoc yields for the id. The mail
                        // subject labels it as a Word document.
                        dok = dg.GetDoc(dokumentid);
                        apiok.file = dok.dokument;
                        apiok.code = "OK";
                        apiok.status = "200";
                        apiok.documentid = dokumentid;
                       
                        mailInhalt m = new mailInhalt();
                        m.typ = 0;
                        m.subject = "OnDoc - Word-Dokument generiert ";
                        m.message = "Dokument erstellt";
                        m.guid = guid;
                        m.dokumentid = dokumentid;
                        m.empfaenger = doccreate.ConfirmationMailAddress;
                        m.bezeichnung = doccreate.Bezeichnung;
                        m.partnernr = doccreate.PartnerNr;
                        m.sendmail = doccreate.ConfirmationMail == "true";
                        m.forceadminmail = false;
                        m.Herkunftsapplikation = doccreate.Herkunftsapplikation;
                        Send_Confirmation(ref m);
                        return Ok(apiok);
                    }

                }

                //ToOnDocSign toApproveprüfen
                if (checkinondoc)
                {
                    //dokument zur ondoc-unterschriftprüfung an verantwortlichen   
                    string approval1 = "0";
                    // Each approval flag is "1" when the responsible person is the signer on that
                    // side. Example: Verantwortlich "A1", Links "A1", Rechts "B2" gives
                    // approval1=1 and approval2=0. The flags are placed unquoted into the update
                    // statement as numbers.
                    string approval2 = "0";
                    Database.DB db = new Database.DB(connectionstring);
                    //update approval
                    if (doccreate.TGNrVerantwortlich == doccreate.TGNrUnterschriftLinks)
                    {
                        approval1 = "1";
                    }
                    if (doccreate.TGNrVerantwortlich == doccreate.TGNrUnterschriftRechts)
                    {
                        approval2 = "1";
                    }

                    
                    // sqlvalue doubles the single quotes in the id before it is placed inside the
                    // quoted literal.
                    db.Exec_SQL("update dokument set toapprove=1,approved=0,approval1=" + approval1 + ", approval2=" + approval2 + ", signiert=0 where dokumentid='" + sqlvalue(dokumentid) + "'");
                    if (doccreate.TGNrUnterschriftLinks != "-1" && doccreate.UnterschriftLinksGeprueft== "false")
                    {
                   
                        // This expects exactly one active employee with this TGNr. If none exists,
                        // Rows[0] throws and the outer handler returns a 400, but the dokument
                        // update above has already been executed.
                        db.Get_Tabledata("Select mitarbeiternr from mitarbeiter where aktiv=1 and tgnummer='" + sqlvalue(doccreate.TGNrUnterschriftLinks) + "'", false, true, null);
                        int manr = (Convert.ToInt32(db.dsdaten.Tables[0].Rows[0][0]));
                        // This query supplies the table whose schema NewRow uses. The new approval
                        // row is added to db.daten and written back by Update_Data.
                        db.Get_Tabledata_for_Update("Select top 1  * from dokument_Bewilligung where dokumentid='" + sqlvalue(dokumentid) + "' order by id desc", false, true);
                        DataRow dr = db.daten.Tables[0].NewRow();
                        dr["dokumentid"] = dokumentid;
                        dr["mitarbeiter_bewilligung"] = manr;
                        dr["bewilligt"] = false;
                        dr["abgelehnt"] = false;
                        // bewilligungstyp is 1 for the left signer and 2 for the right signer, so
                        // a document with both sides unverified gets two approval rows.
                        dr["bewilligungstyp"] = 1;
                        dr["erstellt_am"] = System.DateTime.Now;
                        dr["mutiert_am"] = System.DateTime.Now;
                        dr["mutierer"] = 1;
                        dr["aktiv"] = true;
                        dr["notiz"] = "API-Dokument zur Unterzeichnung";
                        db.daten.Tables[0].Rows.Add(dr);
                        db.Update_Data();
                        // The newest row by id for this document is read back to get the
                        // bewilligungid of the row just inserted. This relies on that row having
                        // the highest id for the dokumentid.
                        db.Get_Tabledata("Select top 1 bewilligungid from dokument_Bewilligung where dokumentid='" + sqlvalue(dokumentid) + "' order by id desc", false, true, null);
                        string bwid = (db.dsdaten.Tables[0].Rows[0][0].ToString());
                        send_mail(20, manr.ToString(), "", "", dokumentid, "", "OnDoc", bwid);
                    }
                    // This repeats the left-side steps for the right signer. The conditions are
                    // independent, so both blocks can run for one document.
                    if (doccreate.TGNrUnterschriftRechts != "-1" && doccreate.UnterschriftRechtsGeprueft == "false")
                    {
                        db.Get_Tabledata("Select mitarbeiternr from mitarbeiter where  aktiv=1 and tgnummer='" + sqlvalue(doccreate.TGNrUnterschriftRechts) + "'", false, true, null);
                        int manr = (Convert.ToInt32(db.dsdaten.Tables[0].Rows[0][0]));
                        db.Get_Tabledata_for_Update("Select top 1 *  from dokument_Bewilligung where dokumentid='" + sqlvalue(dokumentid) + "' order by id desc", false, true);
                        DataRow dr = db.daten.Tables[0].NewRow();
                        dr["dokumentid"] = dokumentid;
                        dr["mitarbeiter_bewilligung"] = manr;
                        dr["bewilligt"] = false;
                        dr["abgelehnt"] = false;
                        dr["bewilligungstyp"] = 2;
                        dr["erstellt_am"] = System.DateTime.Now;
                        dr["mutiert_am"] = System.DateTime.Now;
                        dr["mutierer"] = 1;
                        dr["aktiv"] = true;
                        dr["notiz"] = "API-Dokument zur Unterzeichnung";
                        db.daten.Tables[0].Rows.Add(dr);
                        db.Update_Data();
                        db.Get_Tabledata("Select top 1 bewilligungid from dokument_Bewilligung where dokumentid='" + sqlvalue(dokumentid) + "' order by id desc", false, true, null);
                        send_mail(20, manr.ToString(), "", "", dokumentid, "", "OnDoc", db.dsdaten.Tables[0].Rows[0][0].ToString());
                    }
                    // The approval path returns apireturn with code "OK" and never reaches the
                    // Versandstrasse step.
                    APIDocLog.Info("Dokument generiert und zur Unterschriftenprüfung in OnDoc", "CreateDok", guid, "");
                    apireturn.code = "OK";
                    apireturn.status = "200";
                    apireturn.message = "Dokument generiert und zur Unterschriftenprüfung gegeben";
                    apireturn.traceid = "";
                    apireturn.field = "GUID=" + guid;
                    mailInhalt m = new mailInhalt();
                    m.typ = 0;
                    m.subject = "OnDoc - Dokument generiert ";
                    m.message = "Dokument generiert und zur Unterschriftenprüfung gegeben";
                    m.guid = guid;
                    m.dokumentid = dokumentid;
                    m.empfaenger = doccreate.ConfirmationMailAddress;
                    m.bezeichnung = doccreate.Bezeichnung;
                    m.partnernr = doccreate.PartnerNr;
                    m.sendmail = doccreate.ConfirmationMail == "true";
                    m.forceadminmail = false;
                    m.Herkunftsapplikation = doccreate.Herkunftsapplikation;
                    Send_Confirmation(ref m);
                    return Ok(apireturn);
                }

                //Versandstrasse?
                //2023-10-03 wichtig
                //versandstrasse verarbeitet nur die spezifizierten Dokumente

                if (doccreate.Versandstrasse == "true")
                {
                   
                    // The Versandstrasse runs only for documents that were neither returned to the
                    // sender nor sent into approval. The string that Prepare_PDF returns is used
                    // both as the document content and as finaldoc.
                    Versandstrasse.clsVersandstrasse vs = new Versandstrasse.clsVersandstrasse();
                    string vsdoc = vs.Prepare_PDF(dokumentid, "", connectionstring, OwnHost, key.ToString(), imagepath, null, null, "", false);
                    Model.Versandpaket vp = new Model.Versandpaket();
                    vp.PaketNr = guid;
                    // Convert.ToInt32 throws on a non-numeric partner number, and the outer
                    // handler catches it.
                    vp.partnernr = Convert.ToInt32(docgendata.partnernr);
                    vp.GASAdresse = doccreate.GASAdresse;
                    // A null address becomes "" first so that Trim cannot throw. GAS is then "1"
                    // only for a non-blank address, so "   " yields GAS "".
                    if (string.IsNullOrEmpty(vp.GASAdresse))
                    {
                        vp.GASAdresse = "";
                    }
                    if (vp.GASAdresse.ToString().Trim() == "")
                    {
                        vp.GAS = "";
                    }
                    else
                    {
                        vp.GAS = "1";

                    }
                    vp.GASSize = doccreate.GASCouvert;
                    vp.Versandoption = doccreate.VersandOption;
                    vp.ReferenceID = doccreate.Reference;
                    System.Collections.Generic.List<Model.Versanddokument> vdoc = new List<Model.Versanddokument>();
                    // The document title is built as PartnerNr + " - " + the Bezeichnung from
                    // dokdata, for example "12345 - Vertrag".
                    Model.Versanddokument vd = new Model.Versanddokument(dokumentid, doccreate.PartnerNr + " - " + dokdata.Bezeichnung, doccreate.PartnerNr);
                    vd.dokument = vsdoc;
                    vdoc.Add(vd);
                    vp.Dokument = vdoc;
                    vp.finaldoc = vsdoc;
                    vp.send_onbase_doc = true;
                    vp.verified = true;//2023-08-31 hinzugefügt
                    // send_vs reports through apireturn, which is passed by reference. Any status
                    // other than "200" returns BadRequest with whatever send_vs wrote into it.
                    // VersandDirekt is passed as a bool that is true only for the exact string
                    // "true".
                    send_vs(ref vp, dokdata.Ersteller, doccreate.VersandDirekt == "true", OwnHost, key.ToString(), dokumentid, doccreate.PartnerNr, null, ref apireturn, doccreate);
                    if (apireturn.status != "200")
                    {
                        return Content(HttpStatusCode.BadRequest, apireturn);
                    }
                }
                // This point is reached when the Versandstrasse succeeded or was not requested. In
                // both cases the body is APIOK with code "200" and an empty documentid and file.
                APIDocLog.Info("Dokument abgeschlossen", "CreateDok", guid, dokumentid);
                apireturn.code = "OK";
                apireturn.status = "200";
                apireturn.message = "Dokument generiert";
                apireturn.traceid = "";
                apireturn.field = "GUID=" + guid;
                mailInhalt m2 = new mailInhalt();
                m2.typ = 0;
                m2.subject = "OnDoc - Dokument generiert ";
                m2.message = "Dokumentgenerierung abgeschlossen";
                m2.guid = guid;
                m2.dokumentid = dokumentid;
                m2.empfaenger = doccreate.ConfirmationMailAddress;
                m2.bezeichnung = doccreate.Bezeichnung;
                m2.partnernr = doccreate.PartnerNr;
                m2.sendmail = doccreate.ConfirmationMail == "true";
                m2.forceadminmail = false;
                m2.Herkunftsapplikation = doccreate.Herkunftsapplikation;
                Send_Confirmation(ref m2);
                apiok.code = "200";
                apiok.status = "200";
                apiok.message = "Dokumentpaket vorbereitet";
                apiok.documentid = "";
                apiok.file = "";

                return Ok(apiok);

            }
            catch (Exception ex)
            {
                // The exception path logs the message and returns it as a 400. No confirmation
                // mail is sent in this case.
                APIDocLog.Error("ONDOC-ERR-CreateDoc", "CreateDok", guid, ex.Message);

                apireturn.code = "ONDOC-ERR-CreatePaketDoc";
                apireturn.status = "400";
                apireturn.message = ex.Message;
                apireturn.traceid = "";
                apireturn.field = "";

                return Content(HttpStatusCode.BadRequest, apireturn);
            }

            finally
            {

            }

        }

        /// <summary>
        /// Doubles every single quote so that the value can sit inside a quoted SQL string literal,
        /// for example O'Neil becomes O''Neil. Null stays null, and concatenating it into "'" +
        /// null + "'" produces an empty literal.
        /// </summary>
        private static string sqlvalue(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("'", "''");
        }



        /// <summary>
        /// instring has the form field;operator;filter;rule, and the field is resolved through
        /// get_item_value. The method returns whether the field is used and sets returnvalue only
        /// when a condition matches.
        /// </summary>
        private bool CheckUseField(string instring, ref List<CLMDocItem> clmdocitemlist, ref string returnvalue)
        {

            // Split always yields at least one element, so divstring[0] exists even for an empty
            // string.
            string[] divstring = instring.Split(';');
            string valueinput = get_item_value(divstring[0], ref clmdocitemlist);
            try
            {
                int count = divstring.Length;
                if (count < 2)
                {

                    // With no operator part, the field counts as used, but returnvalue is left as
                    // the caller passed it.
                    return true;  //without parameters -> give value (ever)
                }
            }
            catch
            {
                return true;

            }

            string Parameter = "";
            string Filter = "";
            string Parameter_cond = "";
            try
            {
                // A missing part stays "" because the index exception is swallowed. Quotes are
                // stripped, so 'X' and X compare the same way.
                Parameter = divstring[1].Replace("'", "");

            }
            catch
            {

            }
            try
            {
                Filter = divstring[2].Replace("'", "");
            }
            catch
            {

            }
            try
            {
                Parameter_cond = divstring[3].Replace("'", "");
            }
            catch
            {
            }

            // Without a rule, only "=" and "!=" are known, and the result is true only on a match.
            // Example: "$.Typ;=;'A'" with the value "A" returns true and sets returnvalue "A".
            // With the value "B" it returns false.
            if (Parameter_cond == "")
            {
                //simple set
                switch (Parameter)
                {
                    case "=":
                        //Typ=IF,Feldname=CLM[0].Vorlagentext,Parameter==,Filter='PPF-Plan_erstellen_vers'
                        if (valueinput == Filter)
                        {
                            returnvalue = valueinput;
                            return true;
                        }
                        break;
                    case "!=":

                        if (valueinput != Filter)
                        {
                            returnvalue = valueinput;
                            return true;
                        }
                        break;



                    default:
                        return false;

                }
                return false;
            }
            else
            {
                switch (Parameter)
                {
                    case "=":
                        // With a rule present, the "=" case returns true whether or not it
                        // matches. "!=" and "contains" fall through to the final return true as
                        // well, so only an unknown operator gives false. A match changes
                        // returnvalue.
                        if (valueinput == Filter)
                        {
                            //simple replace if used
                            if (Parameter_cond.Substring(0, 2) == "$.")
                            {
                                // A rule starting with "$." is first replaced by that item's
                                // value, and the result is then handed to updatestring. A rule
                                // shorter than two characters makes Substring throw, and nothing
                                // here catches it.
                                Parameter_cond = get_item_value(Parameter_cond, ref clmdocitemlist);
                            }
                            returnvalue = updatestring(Parameter_cond, valueinput);
                            return true;
                        }
                        else
                        {
                            return true;
                        }



                    case "!=":

                        if (valueinput != Filter)
                        {
                            if (Parameter_cond.Substring(0, 2) == "$.")
                            {
                                Parameter_cond = get_item_value(Parameter_cond, ref clmdocitemlist);

                            }
                            returnvalue = updatestring(Parameter_cond, valueinput);
                            return true;

                        }
                        break;

                    case "contains":

                        // An empty Filter matches every value, because String.Contains("") is
                        // true.
                        if (valueinput.Contains(Filter))
                        {
                            if (Parameter_cond.Substring(0, 2) == "$.")
                            {
                                Parameter_cond = get_item_value(Parameter_cond, ref clmdocitemlist);

                            }
                            returnvalue = updatestring(Parameter_cond, valueinput);
                            return true;

                        }
                        break;

                    default:
                        return false;

                }
                return true;
            }
        }


        /// <summary>
        /// A rule containing "REPLACE" in any case is split on '|' into a search part and a
        /// replacement part, with quotes removed. Example: "REPLACE|'CH'|'Schweiz'" turns "CH-8000"
        /// into "Schweiz-8000". REPLACE is checked before FIX, so a rule containing both words is
        /// treated as a replace.
        /// </summary>
        private string updatestring(string rule, string inputvalue)
        {
            if (rule.ToUpper().Contains("REPLACE"))
            {
                string searchfor = "";
                string replacefor = "";

                string[] item = rule.Split('|');
                try
                {
                    searchfor = item[1].Replace("'", "");
                }
                catch
                {
                    searchfor = "";

                }
                try
                {
                    replacefor = item[2].Replace("'", "");
                }
                catch
                {
                    replacefor = "";
                }

                try
                {
                    // An empty search part makes String.Replace throw. The catch then returns the
                    // replacement itself, so "REPLACE" with no parts yields "".
                    inputvalue = inputvalue.Replace(searchfor, replacefor);
                }
                catch
                {
                    inputvalue = replacefor;
                }
                return inputvalue;

            } else if (rule.ToUpper().Contains("FIX"))
            {

                // A FIX rule returns its second part without quotes, whatever the input:
                // "FIX|'Ja'" yields "Ja". A FIX rule with no '|' throws outside any try block.
                string[] item = rule.Split('|');

                return item[1].Replace("'", "");
            }
            else
                return inputvalue;
        }


        /// <summary>
        /// Runs ondoc_get_clm_value with a field type and two inputs, and returns the first cell of
        /// the first row as a string. Any failure, including an empty result, yields "".
        /// </summary>
        private string Get_OnDoc_Value(string type, string inputvalue1, string inputvalue2)
        {
            Database.DB ondocdb = new DB(connectionstring);



            ondocdb.clear_parameter();
            ondocdb.add_parameter("@fieldtype", type);
            ondocdb.add_parameter("@inputvalue1", inputvalue1);
            ondocdb.add_parameter("@inputvalue2", inputvalue2);
            //value1=dokuemntid, value2=column

            try
            {
                // Get_Tabledata fills dsdaten. Rows[0] throws when nothing comes back, and the
                // catch below handles that.
                ondocdb.Get_Tabledata("ondoc_get_clm_value", true, false, null);
                return ondocdb.dsdaten.Tables[0].Rows[0][0].ToString();
            }
            catch
            {
                return "";
            }
            finally
            {
                ondocdb = null;
            }

        }



        private void get_tabledata(string ifeldname, ref List<CLMDocItem> docitemlist, out string value, out string tablename)
        {
            //part1  '@T:kompetenzenliste:person[0].vorname,name,betrifftname,notiz
            string part1 = ifeldname.Replace("@T:", "");
            //Tablename 
            string Tablename = part1.Split(':')[0];
            // Replace removes every occurrence of the table name followed by ':', not only the
            // leading one.
            part1 = part1.Replace(Tablename + ":", "");


            //Feldnamen
            string[] sr_Feldnamen = part1.Split(','); //person[0].vorname,name,betrifftname

            // This list, filtered by the bare table name, supplies the cell values. The bracketed
            // filter below only determines the row count.
            var docitemlist2 = docitemlist.Where((s) => s.itemname.Contains(Tablename)); //Get all Lines of tables //Get all Lines of tables kompetenzenliste[0].person[0].vorname
            //Docitemlist bereits bereinigt
            string blz = Tablename+"[";
            var query_docitemlist_table =
                docitemlist
                .Where(p => p.itemname.Contains(blz))
                .ToList()
                .OrderBy(p => p.itemname);

            DataTable sr = new DataTable();
            //get headers
            foreach (string c in sr_Feldnamen)
            {

                sr.Columns.Add(c);
            }
            //get max rows
            int ctinnen = 0;
            // The row count is the highest index found plus one. Items "liste[0].name" and
            // "liste[2].name" give three rows, and row 1 stays empty (DBNull). The sort has no
            // effect on the maximum.
            foreach (CLMDocItem cm in query_docitemlist_table)
            {
                string itemname = cm.itemname;

                // A name that contains the prefix but has no ']' after it, or has a non-numeric
                // index, throws here and is not caught.
                itemname = itemname.Replace(Tablename+"[", "");
                int idx = itemname.IndexOf(']');


                string rowindex = itemname.Substring(0, idx);

                int row = Convert.ToInt32(rowindex);
                if (row > ctinnen)
                {
                    ctinnen = row;
                }

            }

            //get data
            for (int i = 0; i < (ctinnen + 1); i++)
            {
                // Each cell scans the whole item list, and when several items share a name, the
                // last one wins.
                DataRow drx = sr.NewRow();
                for (int t = 0; sr.Columns.Count > t; t++)
                {

                    foreach (CLMDocItem cm in docitemlist2)
                    {
                        if (cm.itemname == (Tablename+"[" + i.ToString().Trim() + "]." + sr.Columns[t].ColumnName))
                        {
                            drx[sr.Columns[t]] = cm.itemvalue;
                        }
                    }


                }
                sr.Rows.Add(drx);
            }
            sr.AcceptChanges();

            tablename = Tablename;
            // Newtonsoft serializes the DataTable as an array of row objects, with empty cells
            // written as null.
            value = JsonConvert.SerializeObject(sr);
        }


        IEnumerable<(string path, string key, string value)> GetNodes(JToken token)
        {
            // Walks the token tree depth first and yields only tokens without children, with their
            // JSON path, the last dot segment as the key, and their text. A property holding a
            // primitive is reported through its value token, whose path is the property path, so
            // "a.b[0]" gives the key "b[0]". Empty objects and arrays are yielded with the value
            // "{}" or "[]".
            foreach (var jt in token.Children())
            {
                if (!jt.Children().Any())
                    yield return (jt.Path, jt.Path.Split('.').Last(), jt.ToString());
                foreach (var e in GetNodes(jt))
                {
                    var (path, key, value) = e;
                    yield return (path, key, value);
                }
            }
        }

        /// <summary>
        /// Paket verifizieren
        /// </summary>
        /// <param name="paket"></param>
        /// <param name="apireturn"></param>
        /// <returns></returns>
        /// 
        private string CreatePaket_Verify(ref Model.DokumentCreate paket, ref Model.APIErrorSimple apireturn)
        {

            // Returns the first problem found as a German message, or "" when the package passes.
            // Any exception is returned as its message, so the caller sees a failure. Document
            // checks run before package checks, so a document error is reported first.
            try
            {
                API_NetFramework.Models.APILogging.Log(Request, "Start GenDoc ", API_NetFramework.Models.LogLevelType.Debug);
                // count is 1-based and includes PDF attachments. It is used for the rules about
                // the first document.
                int count = 0;

                foreach (Model.APIDokument item1 in paket.Dokumente)
                {
                    count++;
                    // PDF-Dokument vorhanden?, somit anhängedokument

                    if (item1.PDFDoc != null && item1.PDFDoc.Length > 0)
                    {
                        // A PDF attachment must follow a generated document. The continue below
                        // goes on with the next document.
                        if (count == 1)
                        {
                            return "Ein Anhang (PDF-Dokument) kann nicht als erstes Dokument bereit gestellt werden.";
                        }
                        else
                        {

                            // Attachments get only the partner and template-type checks and skip
                            // all signature and Versandstrasse rules.
                            if (!ParamCheck("partnernr", item1.PartnerNr.ToString()))
                            {
                                return "Partnernr " + item1.PartnerNr.ToString() + " ist ungültig";
                            }
                            if (item1.VorlagenTypID != "0")
                            {
                                return "Vorlagentyp muss bei PDF-Dokumenten '0' sein";
                            }
                        }
                        continue;
                    }
                    else
                    {
                        //Vorlagentyp prüfen mit Vorlagentyp
                        if (!ParamCheck("partnernr", item1.PartnerNr.ToString()))
                        {
                            return "PartnerNr " + item1.PartnerNr.ToString() + " ist ungültig";
                        }

                        // This test is reached only when PDFDoc is null or empty. With a null
                        // PDFDoc and an empty VorlagenTypID it does not fire, and the dokumenttyp
                        // check decides instead.
                        if (item1.VorlagenTypID == "" && item1.PDFDoc == "")
                        {
                            return "Vorlagentyp emptry und PDFDoc empty";
                        }

                        if (!ParamCheck("dokumenttyp", item1.VorlagenTypID))
                        {
                            return "Vorlagentyp " + item1.VorlagenTypID + " ist ungültig";
                        }
                        if (!ParamCheck("tgnr", item1.TGNrErsteller))
                        {
                            return "TGNr-Ersteller " + item1.TGNrErsteller + " ist ungültig";
                        }
                        if (!ParamCheck("tgnr", item1.TGNrVerantwortlich))
                        {
                            return "TGNr-Verantwortlich " + item1.TGNrVerantwortlich + " ist ungültig";
                        }

                        if (!ParamCheck("tgnr", item1.TGNrUnterschriftLinks))
                        {
                            return "TGNr-Unterschriftlinks " + item1.TGNrUnterschriftLinks + " ist ungültig";
                        }
                        if (!ParamCheck("tgnr", item1.TGNrUnterschriftRechts))
                        {
                            return "TGNr-Unterschriftrechts " + item1.TGNrUnterschriftRechts + " ist ungültig";
                        }
                        if (!ParamCheck("yesno", item1.FaksimileUnterschrift))
                        {
                            return "Parameter Faxsimile  " + item1.FaksimileUnterschrift + " ist ungültig";
                        }
                        if (!ParamCheck("yesno", item1.OhneUnterschrift))
                        {
                            return "Parameter Form ohne Unterschrift " + item1.OhneUnterschrift + " ist ungültig";
                        }
                        if (!ParamCheck("yesno", item1.PrintLogo))
                        {
                            return "Parameter PrintLogo " + item1.PrintLogo + " ist ungültig";
                        }
                        if (!ParamCheck("yesno", item1.UnterschriftLinksGeprueft))
                        {
                            return "Parameter UnterschriftLinksGeprueft" + item1.UnterschriftLinksGeprueft + " ist ungültig";
                        }

                        //profite prüfen
                        if (!ParamCheck("profil", item1.TGNrVerantwortlich))
                        {
                            return "Profil " + item1.TGNrVerantwortlich + " hat kein Team im Standardprofil oder kein Standardprofil";
                        }

                        if (!ParamCheck("yesno", item1.UnterschriftRechtsGeprueft))
                        {
                            return "Parameter UnterschriftRechtsGeprueft" + item1.UnterschriftRechtsGeprueft + " ist ungültig";
                        }
                        // Blank signer numbers become "-1" only after the tgnr checks above, so
                        // ParamCheck sees "" rather than "-1". The changed value stays on the item
                        // object for whoever uses the package next.
                        if (item1.TGNrUnterschriftLinks.ToString() == "")
                        {
                            item1.TGNrUnterschriftLinks = "-1";
                        }

                        if (item1.TGNrUnterschriftRechts.ToString() == "")
                        {
                            item1.TGNrUnterschriftRechts = "-1";
                        }


                        // This test ignores case, unlike the exact "true" comparisons elsewhere. A
                        // facsimile requires a left signer, and each named signer needs a file
                        // "<UnterschriftPath><TGNr>.jpg".
                        if (item1.FaksimileUnterschrift.ToUpper() == "TRUE")
                        {
                            //bereitetypen mus zwingend sein
                            if (item1.TGNrUnterschriftLinks.ToString() == "-1")
                            {
                                return "Faksimile Unterschrift benötigt mit den Parameter TGUnterschriftLinks";
                            }

                            if (item1.TGNrUnterschriftLinks.ToString() != "")
                            {

                                // The path is plain string concatenation, so UnterschriftPath must
                                // end with a separator.
                                string f1 = ConfigurationManager.AppSettings["UnterschriftPath"].ToString() + item1.TGNrUnterschriftLinks.ToString() + ".jpg";
                                if (System.IO.File.Exists(f1) == false)
                                {
                                    return "Image Unterschrift links " + item1.TGNrUnterschriftLinks + " ist nicht vorhanden";

                                }

                            }
                            if (item1.TGNrUnterschriftRechts.ToString() != "-1")
                            {

                                string f2 = ConfigurationManager.AppSettings["UnterschriftPath"].ToString() + item1.TGNrUnterschriftRechts.ToString() + ".jpg";
                                if (System.IO.File.Exists(f2) == false)
                                {
                                    return "Image Unterschrift rechts " + item1.TGNrUnterschriftRechts + " ist nicht vorhanden";

                                }
                            }
                        }

                        if (paket.Versandstrasse == "true")
                        {
                            // For the Versandstrasse, an unverified signature is allowed only when
                            // the package asks for OnDocSignCheck "true". The template type must
                            // also be enabled for the Versandstrasse.
                            if (item1.TGNrUnterschriftLinks != "-1" && item1.UnterschriftLinksGeprueft != "true" && paket.OnDocSignCheck != "true")
                            {
                                return "Versandstrasse mit ungeprüfter, linker Unterschrift ist nicht möglich";
                            }
                            if (item1.TGNrUnterschriftRechts != "-1" && item1.UnterschriftRechtsGeprueft != "true" && paket.OnDocSignCheck != "true")
                            {
                                return "Versandstrasse mit ungeprüfter, rechter Unterschrift ist nicht möglich";
                            }

                            if (!ParamCheck("doktypversandstrasse", item1.VorlagenTypID))
                            {
                                return "Vorlagentyp " + item1.VorlagenTypID + " ist nicht für die Versandstrasse konfiguriert";
                            }
                        }


                        //Dokumentpaketüberprüfung - erstes Dokument muss auf Versandstrasse akzeptiert sein
                        if (paket.Versandstrasse == "true")
                        {
                            // An attachment cannot be in first position, so count 1 here always
                            // means a generated first document.
                            if (count == 1)
                            {
                                if (!ParamCheck("firstdoc", item1.VorlagenTypID))
                                {
                                    return "Vorlagentyp " + item1.VorlagenTypID + " kann nicht als erstes Dokument im Paket sein";
                                }
                            }
                        }
                    }

                }

                //block dokument - Übergreifende Prüfung alle Dokumente



                if (!ParamCheck("yesno", paket.Versandstrasse))
                {
                    return "Parameter Versandstrasse " + paket.Versandstrasse + " ist ungültig";
                }
                if (!ParamCheck("yesno", paket.VersandDirekt))
                {
                    return "Parameter Versand Direkt " + paket.VersandDirekt + " ist ungültig";
                }
                if (!ParamCheck("yesno", paket.ResultOnDoc))
                {
                    return "Parameter Result_OnDoc " + paket.ResultOnDoc + " ist ungültig";
                }
                if (!ParamCheck("yesno", paket.ResultSender))
                {
                    return "Parameter Result_Sender " + paket.ResultSender + " ist ungültig";
                }
                if (!ParamCheck("filetype", paket.ResultFileType))
                {
                    return "Parameter Result_Filetype " + paket.ResultFileType + " ist ungültig";
                }
                if (!ParamCheck("yesno", paket.ConfirmationMail))
                {
                    return "Parameter ConfirmationMail " + paket.ConfirmationMail + " ist ungültig";
                }
                if (!ParamCheck("yesno", paket.ConfirmationMail))
                {
                    return "Parameter ConfirmationMail " + paket.ConfirmationMail + " ist ungültig";
                }

                if (!ParamCheck("versandoption", paket.VersandOption))
                {
                    return "Versandoption  " + paket.VersandOption + " ist ungültig";
                }



                // Asking for a confirmation mail, in any case, requires a non-empty address.
                if (paket.ConfirmationMail.ToUpper() == "TRUE" && paket.ConfirmationMailAddress.ToString() == "")
                {
                    return "E-Mailadresse für Confirmation fehlt";
                }

                // VersandOption has already passed the versandoption check above. An empty value
                // is reported here only if that check accepts "".
                if (paket.Versandstrasse == "true")
                {
                    if (paket.VersandOption == "")
                    {
                        return "Versandoption fehlt (A_Post, B1_Post, B2_Post, Einschreiben";
                    }
                }
                return "";



            }
            catch (Exception sw)
            {
                // An exception, for example a null field or a missing UnterschriftPath setting, is
                // returned as its message, so the package is treated as invalid.
                return sw.Message;
            }
        }




    }

}
