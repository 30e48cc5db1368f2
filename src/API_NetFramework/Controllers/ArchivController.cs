/*
 * Exposes the archiving endpoints of the Web API, each guarded by an API key check for the
 * "Archiv" function. ArchivDocFromDatabase is the central path. It reads a stored document and its
 * type, then either defers to the outcome of the archiving stored procedure or builds an upload
 * model. That model is a new document, or a revision when a Handle parameter exists. It is
 * serialized to JSON and posted through Transfer_OnBase. The other endpoints feed into these two
 * methods. An ILResponse passed by reference carries the transfer outcome into Update_IL_Log and
 * into each caller's status decision.
 */
using Database;
using DOCGEN;
using Model;
using Model.OnBaseDocUpload;
using attribute = Model.OnBaseDocUpload.attribute;
using Newtonsoft.Json;
using SecuringWebApiUsingApiKey.Middleware;
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Http;
using System.Web.Routing;
using System.Runtime.Remoting.Messaging;
using System.Runtime;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Net.Http.Formatting;
using CSVNET;
using DOCGEN.Klassen;
using API_NetFramework.Models;
using OnDocAPI_NetFramework.Helper;

namespace API_NetFramework.Controllers
{
    /// <summary>
    /// Each public action repeats the same opening: the API key check, then for most of them the
    /// ArchivierungAktiv setting. After that it reads settings and database state per call.
    /// </summary>
    public class ArchivController : ApiController
    {
        /// <summary>
        /// Passed to every ApiKeyMiddleware.Authorized call in this controller, so a key must be
        /// valid for this function name to use any endpoint here.
        /// </summary>
        private string tokenfunction = "Archiv";
        /// <summary>
        /// Decrypted when the controller is constructed. Web API creates a controller per request,
        /// so this lookup and decryption run for every request.
        /// </summary>
        private string connectionstring = StringCipher.Decrypt(System.Configuration.ConfigurationManager.ConnectionStrings["EDOKAConnectionstring"].ConnectionString, "CONNECTIONSTRING_CIPHER_KEY");

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil. A null becomes an empty string, so the literal is '' rather than NULL.
        /// </summary>
        private string sql_text(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Appends one row per transfer attempt to OnDoc_IL_Log. It uses the journal database, not
        /// the main connection string. The response text and an error flag are read from ilr, which
        /// is not changed here.
        /// </summary>
        private void Update_IL_Log (ref ILResponse ilr, string dokumentid)
        {
            APILogging.Log(Request, "Start Update IL_Log: DokumentID:" +dokumentid, LogLevelType.Debug);
            // A separate connection string (JournalConnectionstring) is decrypted on each call
            // with the same cipher key as the main one.
            Database.DB db = new Database.DB(StringCipher.Decrypt(System.Configuration.ConfigurationManager.ConnectionStrings["JournalConnectionstring"].ConnectionString, "CONNECTIONSTRING_CIPHER_KEY"));

            // The dokumentid and response values are embedded as quoted literals, so both go
            // through sql_text first.
            string qry = "Insert OnDoc_IL_Log (dokumentid, ilresponse,error, erstellt_am) values ('" + sql_text(dokumentid) + "',";
            qry += "'" + sql_text(ilr.response) + "',";
            // Any nonzero senderror is stored as 1, so the error column only ever holds 0 or 1.
            if (ilr.senderror != 0)
            {
                qry+="1,";
            }
            else
            {
                qry+="0,";
            }
            // The timestamp comes from the database server's clock via getdate(), not from the web
            // server.
            qry += "getdate() )";
            db.Exec_SQL(qry);
            db = null;

            APILogging.Log(Request, "Ende Update IL_Log: DokumentID:" + dokumentid, LogLevelType.Debug);

        }

        /// <summary>
        /// Marks the document as finished through DB.dokument_abschliessen. ArchivDocFromDatabase
        /// calls it only after a transfer that did not report senderror 1.
        /// </summary>
        private void update_dokumentstatus (string dokumentid)
        {
            Database.DB db = new Database.DB(connectionstring);

            db.dokument_abschliessen(dokumentid);
       
        }


        /// <summary>
        /// Reports whether an id is known, either as a document or as a barcode label assignment.
        /// It returns 200 with the id if either lookup finds a row, else 404.
        /// </summary>
        [HttpGet]
        [Route("API/CheckDocID")]
        public IHttpActionResult CheckDocID (string DokumentID)
        {
            // Überprüfen, ob Anfrage authorisiert ist
            if (!ApiKeyMiddleware.Authorized(Request, this.tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }
            try
            {
                // Logging
                APILogging.Log(Request, $"Start Check DokumentID: DokumentID:{DokumentID}", LogLevelType.Debug);
                // Datenbankverbindung herstellen
                Database.DB db = new Database.DB(connectionstring);
                //prüfen, ob DokumentID bereits vorhanden
                string qry = "Select * from dokument where dokumentid = @DokumentID";
                // Parameters persist on the DB object, so they are cleared before each query to
                // keep the previous query's values from being sent again.
                db.clear_parameter();
                db.add_parameter("@DokumentID", DokumentID);
                db.Get_Tabledata_Addvar(qry);
                // Any row counts as found; several rows with the same id give the same result.
                if (db.dsdaten.Tables[0].Rows.Count > 0)
                {
                    return Ok(DokumentID);
                }

                // Barcodezuordnung in Datenbank prüfen
                qry = "Select barcodenr from barcodeetikette where dokumentid=@DokumentID";
                db.clear_parameter();
                db.add_parameter("@DokumentID", DokumentID);
                db.Get_Tabledata_Addvar(qry);
                if (db.dsdaten.Tables[0].Rows.Count > 0)
                {
                    return Ok(DokumentID);
                }

                // Only the not-found path logs the end message; the found paths return earlier.
                APILogging.Log(Request, $"Ende Check DokumentID: DokumentID:{DokumentID}", LogLevelType.Debug);
                // The body of the 404 is the id that was asked about, so callers can match the
                // reply to their request.
                return Content(HttpStatusCode.NotFound, DokumentID);

            }
            catch (Exception ex)
            {
                // Fehler im Log
                APILogging.Log(Request, ex.Message, LogLevelType.Error);
               
                // Anwender Informieren
                return Content(HttpStatusCode.InternalServerError, ex.Message);

            }
        }

    
        /// <summary>
        /// Archives one stored document. Office-created types go through the archiving stored
        /// procedure unless force is "TRUE". All other types get a JSON model built from
        /// sp_Get_OnDoc_Parameters, which is posted to the configured upload URL, logged, and, on
        /// success, marked finished. pdfdoc, when non-empty, replaces the file content that is
        /// sent.
        /// </summary>
        [HttpGet]
        [Route("API/ArchiveDocFromDatabase")]
        public IHttpActionResult ArchivDocFromDatabase (string DokumentID, string pdfdoc = "", string force = "")
        {
            // Überprüfen, ob Anfrage authorisiert ist
            if (!ApiKeyMiddleware.Authorized(Request,this.tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }
            // Only the exact string "True" enables archiving. Otherwise the call ends with 200 and
            // a notice, so callers see success even though nothing was archived.
            string archivierung_aktiv = ConfigurationManager.AppSettings["ArchivierungAktiv"].ToString();
            if (archivierung_aktiv != "True")
            {
                string archivmessage = $"Hinweismeldung: {ConfigurationManager.AppSettings["ArchivierungNoAktivMessage"].ToString()}";
                return Content(HttpStatusCode.OK, archivmessage);
            }

            
            try
            {
                string dokumenttyp = "";
                string dateityp = "";

                // Logging
                APILogging.Log(Request, $"Start ArchiveDocFromDatabase: DokumentID:{DokumentID}", LogLevelType.Debug);
                
                // Datenbankverbindung herstellen
                Database.DB db = new Database.DB(connectionstring);
              

                // Überprüfung, ob Dokumententyp als AktivOffice Format hinterlegt ist
                string qry = "Select dokumenttypnr, dokumentname from dokument where dokumentid=@DokumentID";
                db.clear_parameter();
                db.add_parameter("@DokumentID", DokumentID);
                db.Get_Tabledata_Addvar(qry);
                // Reads the first row, so a missing document makes Rows[0] throw and the outer
                // catch returns 500. For example, a name "Brief.docx" yields ".docx".
                dateityp = Path.GetExtension(db.dsdaten.Tables[0].Rows[0]["dokumentname"].ToString());
                // Column 0 of this query is dokumenttypnr, which drives the type-based choices
                // below.
                dokumenttyp = db.dsdaten.Tables[0].Rows[0][0].ToString();
                // clear_parameter is not called here, so @DokumentID remains bound alongside
                // @doktypnr when this query runs.
                qry = "Select erstellunginoffice from dokumenttyp where dokumenttypnr=@doktypnr";
                db.add_parameter("@doktypnr", dokumenttyp);
                db.Get_Tabledata_Addvar(qry);
                // Only the exact upper-case "TRUE" applies. The override changes just the
                // in-memory row, so an office-created type is sent down the direct upload path
                // below; ArchivDocIL passes this value.
                if (force == "TRUE")
                {
                    db.dsdaten.Tables[0].Rows[0]["Erstellunginoffice"] = false;
                }

                //wenn Office Doc, Transfer  in Datenbankdatei abschließen
                if (Convert.ToBoolean(db.dsdaten.Tables[0].Rows[0]["Erstellunginoffice"]))
                {
                    APILogging.Log(Request, $"{DokumentID} ErstellungInOffec - EDKB02DMS", LogLevelType.Debug);
                    db.clear_parameter();
                    db.add_parameter("@dokumentid", DokumentID);
                    // Ids containing OFFEDK008 get an extra @ondocdoc=1 parameter for the
                    // procedure; other ids send only @dokumentid.
                    if (DokumentID.Contains("OFFEDK008"))
                    {
                        db.add_parameter("@ondocdoc", "1");
                    }

                    db.Get_Tabledata("[OnDoc_IRIS_Archivierung]");

                    // The procedure's first row holds a message in column 0 and a result code in
                    // column 1.
                    String Msg = db.dsdaten.Tables[0].Rows[0][0].ToString();

                    // Codes 1 and 2 give 404, and code 3 gives 200 with the procedure's message.
                    // Code 0 reruns this method. Codes 4 to 6 are only logged, and they fall
                    // through to the generic success reply, as does any unlisted code.
                    switch (db.dsdaten.Tables[0].Rows[0][1].ToString())
                    {
                        case "1":
                            APILogging.Log(Request, DokumentID + " Image des Dokuments nicht vorhanden", LogLevelType.Error);
                            return Content(HttpStatusCode.NotFound, DokumentID);
                        case "2":
                            APILogging.Log(Request, DokumentID + " nicht vorhanden", LogLevelType.Error);
                            return Content(HttpStatusCode.NotFound, DokumentID);

                        case "3":
                            APILogging.Log(Request, db.dsdaten.Tables[0].Rows[0][0].ToString() + DokumentID, LogLevelType.Debug);

                            return Content(HttpStatusCode.OK, Msg);
                        case "0":
                            // The rerun passes only the id, so pdfdoc and force go back to their
                            // defaults and the whole type check runs again.
                            return ArchivDocFromDatabase(DokumentID);

                        case "4":
                            APILogging.Log(Request, $"Dokumentarchivierung via EDKB02_DMS ausgelöst{DokumentID}", LogLevelType.Info);
                            break;
                        case "5":
                            APILogging.Log(Request, $"Dokument bereit zur Ausgangsarchivierung{DokumentID}", LogLevelType.Info);
                            break;
                        case "6":
                            APILogging.Log(Request, $"Dokument in EDOKA abgeschlossen{DokumentID}", LogLevelType.Info);
                            break;
                    }
                    // Reached for codes 4, 5, 6 and any code not listed above.
                    return Content(HttpStatusCode.OK, DokumentID + " archiviert");
                }


                //Parameter holen
                db.clear_parameter();
                db.add_parameter("@dokumentid", DokumentID);
                // Returns two tables. Table 0 holds header fields such as BpNummer, PersonNummer,
                // DokumentDatum and dokumenttyp. Table 1 holds name/value rows (fieldname,
                // fieldvalue) that become upload attributes.
                db.Get_Tabledata("[sp_Get_OnDoc_Parameters]");
                bool revision = false;
                string handle = "";
                // A Handle row with a non-empty value switches to a revision upload of that
                // existing archive document. If several such rows exist, the last one wins.
                foreach (DataRow dr in db.dsdaten.Tables[1].Rows)
                {
                    if (dr[0].ToString() == "Handle" && dr[1].ToString() != "")
                    {
                        handle = dr[1].ToString();
                        revision = true;
                    }
                }

                // Both models are created, but only one is filled: doc when revision is false,
                // docrev when it is true.
                OnBaseDokument doc = new OnBaseDokument();
                OnBaseDokument_Revision docrev = new OnBaseDokument_Revision();
                DocGet docget = new DocGet(connectionstring);
                clsdok dok = new clsdok("", "", "", "");


                // Parametriertes Dokument als PDF anhängen
                string[] aos = ConfigurationManager.AppSettings["ArchivierungOfficeFormat"].ToString().Split(',');
                string[] excel = ConfigurationManager.AppSettings["ExcelDokType"].ToString().Split(',');
                string xlsfile = ConfigurationManager.AppSettings["ExcelValueFile"].ToString();

                // For listed Excel types, field definitions are read from the CSV file at
                // ExcelValueFile and filtered to this document type. Each field's value is then
                // pulled from the document and stored before the upload model is built.
                if (excel.Contains(dokumenttyp))
                {
                    // The CSV uses semicolons between fields and single quotes around text.
                    CSVSettings ls_Settings = new CSVSettings()
                    {
                        FieldDelimiter = ';',
                        TextQualifier = '\'',
                        ForceQualifiers = true
                    };
                    DataTable dt = CSVNET.CSVDataTable.FromFile(xlsfile, ls_Settings);
                    // Copy followed by Rows.Clear keeps only the column layout, so the matching
                    // rows can be imported into an empty table with the same schema.
                    DataTable dtfinal = dt.Copy();
                    dtfinal.Rows.Clear();
                    foreach (DataRow r in dt.Rows)
                    {
                        // The first CSV column holds the document type number; only rows for the
                        // current type are kept.
                        if (r[0].ToString() == dokumenttyp.ToString())
                        {
                            dtfinal.ImportRow(r);
                        }
                    }
                    dt.Dispose();
                    // Excel_Reader fills this added column with the value found in the document
                    // for each field row.
                    dtfinal.Columns.Add("value");
                    Excel_Reader er = new Excel_Reader();
                    dok = docget.GetDoc(DokumentID);
                    Database.DB dbvalue = new DB(connectionstring);
                    // The table is passed by reference and filled in place from the document
                    // content returned by GetDoc.
                    er.get_valus_from_excel(ref dtfinal, dok.dokument);

                    foreach (DataRow r in dtfinal.Rows)
                    {
                        // Each field is stored independently, so one failing row is logged and the
                        // remaining rows are still written.
                        try
                        {
                            dbvalue.clear_parameter();
                            dbvalue.add_parameter("@dokumentid", DokumentID);
                            dbvalue.add_parameter("@vorlagenfeldnr",r["valuenr"].ToString());
                            // Stored as "bezeichnung;value", e.g. bezeichnung "Betrag" and value
                            // "100" become "Betrag;100".
                            dbvalue.add_parameter("@value", r["bezeichnung"].ToString()+";"+r["value"].ToString());
                            dbvalue.Get_Tabledata("dbo.SP_Dokument_Information_Wert");
                        } 
                        catch (Exception ex)
                        {
                            APILogging.Log(Request, ex.Message, LogLevelType.Error);
                        }

                    }
                    dbvalue = null;
                    dt = null;
                    er = null;

                    // Reruns the parameter procedure after the values are written. This replaces
                    // db.dsdaten, which the model building below reads.
                    db.clear_parameter();
                    db.add_parameter("@dokumentid", DokumentID);
                    db.Get_Tabledata("[sp_Get_OnDoc_Parameters]");

                }

                string helpstring = "";
                // Listed office formats and PDFs are sent in their own format, with the type taken
                // from the extension (".docx" becomes "DOCX"). Everything else is converted by
                // GetDocAsPDF and typed "PDF".
                if (aos.Contains(dokumenttyp) || dateityp.ToUpper() == ".PDF")
                {
                    dok = docget.GetDoc(DokumentID);
                    helpstring = dateityp.ToUpper().Replace(".", "");
                }
                else
                {
                    dok = docget.GetDocAsPDF(DokumentID);
                    helpstring = "PDF";
                }



                if (!revision)
                {
                    // Exactly one of the two numbers is sent. A business partner number takes
                    // precedence, and the person number is used only when BpNummer is empty.
                    if (db.dsdaten.Tables[0].Rows[0]["BpNummer"].ToString() == "")
                    {
                        doc.personNummer = db.dsdaten.Tables[0].Rows[0]["PersonNummer"].ToString();
                        doc.bpNummer = "";
                    }
                    else
                    {
                        doc.bpNummer = db.dsdaten.Tables[0].Rows[0]["BpNummer"].ToString();
                        doc.personNummer = "";
                    }
                    doc.dokumentDatum = db.dsdaten.Tables[0].Rows[0]["DokumentDatum"].ToString();
                    doc.dokumentTyp = db.dsdaten.Tables[0].Rows[0]["dokumenttyp"].ToString();
                    doc.dateiTyp = helpstring;
                    doc.attributes = new List<attribute>();
                    // Every Table 1 row becomes an attribute. In this branch any Handle row has an
                    // empty value, because a non-empty one would have set revision.
                    foreach (DataRow dr in db.dsdaten.Tables[1].Rows)
                    {
                        attribute attribut = new attribute(dr["fieldname"].ToString(), dr["fieldvalue"].ToString());
                        doc.attributes.Add(attribut);
                    }
                    doc.dokumentDatei = dok.dokument;
                    // A caller-supplied content string replaces the stored file, while dateiTyp
                    // keeps the value derived above.
                    if (pdfdoc != "")
                    {
                        doc.dokumentDatei = pdfdoc;
                    }
                }
                else
                {
                    // A revision targets the existing archive document by its handle instead of
                    // the partner or person number.
                    docrev.dokumentHandle = handle;
                    docrev.dokumentTyp = db.dsdaten.Tables[0].Rows[0]["dokumenttyp"].ToString();
                    docrev.dateiTyp = helpstring;
                    docrev.dokumentDatum = db.dsdaten.Tables[0].Rows[0]["DokumentDatum"].ToString();
                    docrev.attributes = new List<attribute>();
                    docrev.comment = "";
                    foreach (DataRow dr in db.dsdaten.Tables[1].Rows)
                    {
                        // The Handle row is carried in dokumentHandle, so it is left out of the
                        // attribute list.
                        if (dr[0].ToString() != "Handle")
                        {
                            attribute attribut = new attribute(dr["fieldname"].ToString(), dr["fieldvalue"].ToString());
                            docrev.attributes.Add(attribut);
                        }

                    }
                    docrev.dokumentDatei = dok.dokument;
                    if (pdfdoc != "")
                    {
                        docrev.dokumentDatei = pdfdoc;
                    }
                }


                // The parameter tables are no longer needed; everything required has been copied
                // into the model.
                db = null;

                // Filled by Transfer_OnBase. If no transfer runs, ilr keeps whatever its
                // constructor sets, and that is what gets logged and checked below.
                ILResponse ilr = new ILResponse();

                // etwaige Debugfunktion
                string debugpath = ConfigurationManager.AppSettings["JSONDebugPath"];
                // SendToOnBase and SendToFile act as switches, and JSONDebugPath is the folder
                // prefix for debug copies.
                string sendtoiltest = ConfigurationManager.AppSettings["SendToOnBase"];
                string sendilntofile = ConfigurationManager.AppSettings["SendToFile"];

                String jsonstring = "";
                if (!revision)
                {
                    jsonstring = JsonConvert.SerializeObject(doc);
                }
                else
                {
                    jsonstring = JsonConvert.SerializeObject(docrev);
                }
              
                IHttpActionResult response = null;
                // The upload runs only when SendToOnBase is anything other than "Yes".
                if (sendtoiltest != "Yes")
                {
                    if (!revision)
                    {
                        // New documents use the ILFast URL and revisions use the ILRevision URL,
                        // chosen inside Transfer_OnBase.
                        response = Transfer_OnBase(uploadtype.fast, ref jsonstring, ref ilr);
                    }
                    else
                    {
                        response = Transfer_OnBase(uploadtype.revision, ref jsonstring, ref ilr);
                    }
                    if (sendilntofile == "Yes")
                    {
                        if (debugpath != "")
                        {
                            // The path is a plain concatenation, so the setting needs its trailing
                            // separator. For example, "debug\" and id "A1" give "debug\A1.json",
                            // and then "debug\A1.json.pdf" for the decoded content.
                            debugpath = debugpath + DokumentID + ".json";
                            System.IO.File.WriteAllText(debugpath, jsonstring);
                            debugpath = debugpath + ".pdf";
                            clsFileHelper fh = new clsFileHelper();
                            fh.SaveBase64ToFile(doc.dokumentDatei, debugpath);
                            fh = null;
                        }
                    }
                }

                APILogging.Log(Request, $"Ende ArchiveDocFromDatabase: DokumentID:{DokumentID}", LogLevelType.Debug);
                // The log row is written whether or not a transfer ran, and before the outcome
                // decides the status.
                Update_IL_Log(ref ilr, DokumentID);

                // Only senderror 1 aborts with 500 and the transfer's error text; in that case the
                // document is not marked finished.
                if (ilr.senderror == 1)
                {
                    return Content(HttpStatusCode.InternalServerError, ilr.response);
                }

                // Runs only after the transfer did not report senderror 1, so a failed upload
                // leaves the document open for another attempt.
                update_dokumentstatus(DokumentID);


                return Content(HttpStatusCode.OK, DokumentID + " archiviert");
            }
            catch (Exception ex)
            {
                // Any exception, including a missing row when indexing Rows[0], ends here as 500
                // with the exception message.
                APILogging.Log(Request, ex.Message, LogLevelType.Error);
                return Content(HttpStatusCode.InternalServerError, ex.Message);
            }
            finally
            {

            }

        }

        /// <summary>
        /// Archives by id through the archiving stored procedure. Ids starting with OFFEDK008, in
        /// any letter case, skip the procedure and go straight to ArchivDocFromDatabase.
        /// </summary>
        [HttpPost]
        [Route("API/ArchivDoc")]
        public IHttpActionResult ArchivDoc(string dokumentid)
        {

            // Überprüfen, ob Anfrage authorisiert ist
            if (!ApiKeyMiddleware.Authorized(Request, this.tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }
            string archivierung_aktiv = ConfigurationManager.AppSettings["ArchivierungAktiv"].ToString();
            // Unlike ArchivDocFromDatabase, a disabled archive gives 500 here, with the configured
            // message as body.
            if (archivierung_aktiv != "True")
            {
                // The chained assignment also overwrites archivierung_aktiv with the message; the
                // variable is not read again.
                string archivmessage = archivierung_aktiv = ConfigurationManager.AppSettings["ArchivierungNoAktivMessage"].ToString();
                return Content(HttpStatusCode.InternalServerError, archivmessage);
            }


            try
            {
                APILogging.Log(Request, "Start ArchivDocFromIRIS DokumentID: " + dokumentid, LogLevelType.Debug);
                // Compares the first nine characters; an id shorter than nine characters makes
                // Substring throw, and the catch returns 500.
                if (dokumentid.Substring(0, 9).ToUpper() == "OFFEDK008")
                {
                    return ArchivDocFromDatabase(dokumentid);
                }
                Database.DB db = new Database.DB(connectionstring);
                db.clear_parameter();
                db.add_parameter("@dokumentid", dokumentid);
                // Same procedure as the office-created branch of ArchivDocFromDatabase, but
                // without the @ondocdoc parameter.
                db.Get_Tabledata("[OnDoc_IRIS_Archivierung]");

                String Msg = db.dsdaten.Tables[0].Rows[0][0].ToString();

                // Column 1 is the result code: 1 and 2 give 404, 3 gives 200 with the message, and
                // 0 hands over to ArchivDocFromDatabase with default arguments. The others only
                // log.
                switch (db.dsdaten.Tables[0].Rows[0][1].ToString())
                {
                    case "1":
                        APILogging.Log(Request, dokumentid + " Image des Dokuments nicht vorhanden", LogLevelType.Error);
                        return Content(HttpStatusCode.NotFound, dokumentid);
                    case "2":
                        APILogging.Log(Request, dokumentid + " nicht vorhanden", LogLevelType.Error);
                        return Content(HttpStatusCode.NotFound, dokumentid);

                    case "3":
                        APILogging.Log(Request, db.dsdaten.Tables[0].Rows[0][0].ToString() + dokumentid, LogLevelType.Debug);

                        return Content(HttpStatusCode.OK, Msg);
                    case "0":
                        return ArchivDocFromDatabase(dokumentid);

                    case "4":
                        APILogging.Log(Request, $"Dokumentarchivierung von Iris ausgelöst{dokumentid}", LogLevelType.Info);
                        break;
                    case "5":
                        APILogging.Log(Request, $"Dokument bereit zur Ausgangsarchivierung{dokumentid}", LogLevelType.Info);
                        break;
                    case "6":
                        APILogging.Log(Request, $"Dokument in EDOKA abgeschlossen{dokumentid}", LogLevelType.Info);
                        break;
                }
                APILogging.Log(Request, $"Ende ArchivDocFromIRIS DokumentID:{dokumentid}", LogLevelType.Debug);
                // Codes 4, 5, 6 and any unlisted code end with 200 and the id.
                return Ok(dokumentid);
            }
            catch (Exception ex)
            {
                APILogging.Log(Request, ex.Message, LogLevelType.Error);
                return Content(HttpStatusCode.InternalServerError, ex.Message);
            }
            finally
            {

            }

        }



        /// <summary>
        /// Same flow as ArchivDoc under a separate route. The prefix shortcut, the stored procedure
        /// call and its result-code mapping are all identical.
        /// </summary>
        [HttpPost]
        [Route("API/ArchivDocFromIRIS")]
        public IHttpActionResult ArchivDocFromIRIS(string dokumentid)
        {

            // Überprüfen, ob Anfrage authorisiert ist
            if (!ApiKeyMiddleware.Authorized(Request, this.tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }

            // Inactive archiving gives 500 with the configured message as body.
            string archivierung_aktiv = ConfigurationManager.AppSettings["ArchivierungAktiv"].ToString();
            if (archivierung_aktiv != "True")
            {
                string archivmessage = archivierung_aktiv = ConfigurationManager.AppSettings["ArchivierungNoAktivMessage"].ToString();
                return Content(HttpStatusCode.InternalServerError, archivmessage);
            }

            try
            {
                APILogging.Log(Request, "Start ArchivDocFromIRIS DokumentID: "+dokumentid, LogLevelType.Debug);
                // Ids shorter than nine characters throw in Substring and end in the catch as 500.
                if (dokumentid.Substring(0,9).ToUpper() == "OFFEDK008")
                {
                    return ArchivDocFromDatabase(dokumentid);
                }
                Database.DB db = new Database.DB(connectionstring);
                db.clear_parameter();
                db.add_parameter("@dokumentid", dokumentid );
                // Row 0 of the first table carries the message and the result code read below.
                db.Get_Tabledata("[OnDoc_IRIS_Archivierung]");

                String Msg = db.dsdaten.Tables[0].Rows[0][0].ToString();

                // Codes 1 and 2 give 404 and 3 gives 200 with the message. Code 0 archives
                // directly, and 4 to 6 are logged before the generic 200.
                switch (db.dsdaten.Tables[0].Rows[0][1].ToString())
                {
                    case "1":
                        APILogging.Log(Request, dokumentid + " Image des Dokuments nicht vorhanden", LogLevelType.Error);
                        return Content(HttpStatusCode.NotFound,dokumentid);
                    case "2":
                        APILogging.Log(Request, dokumentid + " nicht vorhanden", LogLevelType.Error);
                        return Content(HttpStatusCode.NotFound, dokumentid);

                    case "3":
                        APILogging.Log(Request, db.dsdaten.Tables[0].Rows[0][0].ToString() + dokumentid, LogLevelType.Debug);

                        return Content(HttpStatusCode.OK, Msg);
                    case "0":
                        return ArchivDocFromDatabase(dokumentid);

                    case "4":
                        APILogging.Log(Request, $"Dokumentarchivierung von Iris ausgelöst{dokumentid}", LogLevelType.Info);
                        break;
                    case "5":
                        APILogging.Log(Request, $"Dokument bereit zur Ausgangsarchivierung{dokumentid}", LogLevelType.Info);
                        break;
                    case "6":
                        APILogging.Log(Request, $"Dokument in EDOKA abgeschlossen{dokumentid}", LogLevelType.Info);
                        break;
                }
                APILogging.Log(Request, $"Ende ArchivDocFromIRIS DokumentID:{dokumentid}", LogLevelType.Debug);
                // Reached for codes 4 to 6 and for any code not listed in the switch.
                return Ok(dokumentid);
            }
            catch (Exception ex)
            {
                APILogging.Log(Request, ex.Message, LogLevelType.Error);
                return Content(HttpStatusCode.InternalServerError, ex.Message);
            }
            finally
            {

            }

        }

        /// <summary>
        /// Forwards the raw request body unchanged to the ILSlow upload URL. sbnr, intid and
        /// partnernr serve only for the debug file name and the log key, and dokumentid appears
        /// only in log messages.
        /// </summary>
        [HttpPost]
        [Route("API/ArchivSBDoc")]
        public IHttpActionResult ArchivSBDoc(string sbnr, string intid, int partnernr, string dokumentid)
        {
            if (!ApiKeyMiddleware.Authorized(Request, this.tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }

            string archivierung_aktiv = ConfigurationManager.AppSettings["ArchivierungAktiv"].ToString();
            if (archivierung_aktiv != "True")
            {
                string archivmessage = archivierung_aktiv = ConfigurationManager.AppSettings["ArchivierungNoAktivMessage"].ToString();
                return Content(HttpStatusCode.InternalServerError, archivmessage);
            }

            APILogging.Log(Request, "Start ArchivSBDoc DokumentID: DokumentID:" + dokumentid, LogLevelType.Debug);
            string requestbody = "";
            // The body is read from HttpContext.Current's input stream. An empty body leaves
            // requestbody empty, and that empty string is still sent.
            if (HttpContext.Current.Request.InputStream.Length > 0)
            {
                // Disposing the reader also disposes the request input stream, so the body can be
                // read only once here.
                using (StreamReader reader = new StreamReader(HttpContext.Current.Request.InputStream))
                {
                    requestbody = reader.ReadToEnd();
                }
            }

            string debugdir = ConfigurationManager.AppSettings["JSONDebugPath"];
            string sendtoiltest = ConfigurationManager.AppSettings["SendToOnBase"];
            string sendilntofile = ConfigurationManager.AppSettings["SendToFile"];

            string jsonstring = requestbody;

            ILResponse ilr = new ILResponse();
            IHttpActionResult response = null;

            if (sendtoiltest != "Yes")
            {
                // Serial letter uploads use the slow URL and are not converted or wrapped; the
                // client's JSON is sent as is.
                response = Transfer_OnBase(uploadtype.slow, ref jsonstring, ref ilr);
                if (sendilntofile == "Yes")
                {
                    if (debugdir != "")
                    {
                        // For example, sbnr "12", intid "7" and partnernr 300 give the file name
                        // "12_7_300.json" under the debug folder.
                        debugdir = debugdir + sbnr.ToString() + "_" + intid.ToString() + "_" + partnernr.ToString() + ".json";
                        System.IO.File.WriteAllText(debugdir, jsonstring);
                    }
                }
            }

            // Logged under "SB_" plus sbnr and intid, e.g. "SB_12_7", instead of a document id.
            Update_IL_Log(ref ilr, "SB_" + sbnr.ToString() + "_" + intid.ToString());
            APILogging.Log(Request, "Ende ArchivSBDoc DokumentID: DokumentID:" + dokumentid, LogLevelType.Debug);
            // When the transfer was skipped, response is null and the reply is 200 with the
            // untouched ilr. Otherwise Transfer_OnBase's own 200 or 500 result is returned.
            return response ?? Content(HttpStatusCode.OK, ilr);

        }

        /// <summary>
        /// Picks the upload URL by type from settings and POSTs the JSON as UTF-8. It records the
        /// outcome in ilr: StatusCode and senderror are 0 with the response body on success, or 1
        /// with the exception message on failure. jsonstring is passed by reference but only read.
        /// </summary>
        private IHttpActionResult Transfer_OnBase(uploadtype utype, ref string jsonstring, ref ILResponse ilr)
        {
            APILogging.Log(Request, "Start Transfer to OnBase", LogLevelType.Debug);
            string res;
            String url;

            switch (utype)
            {
                case uploadtype.fast:
                    url = ConfigurationManager.AppSettings["ILFast"];
                    break;
                case uploadtype.slow:
                    url = ConfigurationManager.AppSettings["ILSlow"];
                    break;
                case uploadtype.docupload:
                    url = ConfigurationManager.AppSettings["ILDocupload"];
                    break;
                case uploadtype.revision:
                    url = ConfigurationManager.AppSettings["ILRevision"];
                    break;
                // An unmapped type gives an empty URL. WebRequest.Create runs outside the try, so
                // the exception it raises goes to the caller instead of into ilr.
                default:
                    url="";
                    break;
            }

            APILogging.Log(Request, "Upload URL:" +url, LogLevelType.Debug);

            // ContentLength must be the byte count, not the character count; "ä" is one character
            // but two UTF-8 bytes.
            Byte[] jsonData = Encoding.UTF8.GetBytes(jsonstring);

            WebRequest requestres = null;
            requestres = System.Net.WebRequest.Create(url);

            requestres.ContentLength = jsonData.Length;
            requestres.ContentType = "application/json";
            requestres.Method = "POST";


            try
            {
                // The request body must be fully written before GetResponse is called, which is
                // why the response is read inside the request stream block.
                using (Stream send = requestres.GetRequestStream())
                {
                    send.Write(jsonData, 0, jsonData.Length);
                    send.Close();
                    // GetResponse throws a WebException for HTTP error statuses, so a rejected
                    // upload lands in the catch rather than being read as a response.
                    using (Stream response = requestres.GetResponse().GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(response))
                        {
                            res = reader.ReadToEnd();
                        }
                    }
                }
                // Success is recorded only after the whole response body has been read; a failure
                // while reading also goes to the catch.
                ilr.StatusCode = 0;
                ilr.senderror = 0;
                ilr.response = res;
                APILogging.Log(Request, "Ende Transfer to OnBase", LogLevelType.Debug);
                //IL erfolgreich
                return Content(HttpStatusCode.OK, ilr);
            }
            catch (Exception ex)
            {
                //IL nicht erfolgreich
                ilr.StatusCode = 1;
                ilr.senderror = 1;
                ilr.response = ex.Message;
                return Content(HttpStatusCode.InternalServerError, ilr);

            }

        }

        /// <summary>
        /// Uploads one serial letter entry as a new document with the given content. Header fields
        /// and attributes come from sp_get_onbase_parameters_sb. The response text is returned, and
        /// Send_Versandstrasse expects it to be an integer document handle.
        /// </summary>
        private string archiv_sb_doc (string dokumentid, string partnernr, string serienbriefnr, string dokument, string inteintragnr)
        {
            OnBaseDokument doc = new OnBaseDokument();
            //Datenbankverbindung herstellen
            Database.DB db = new Database.DB(connectionstring);
  
            //Parameter holen
            db.clear_parameter();
            db.add_parameter("@serienbriefnr", serienbriefnr);
            db.add_parameter("@intEintragnr", inteintragnr);
            db.add_parameter("@partnernr", partnernr);
            db.add_parameter("@dokumentid", dokumentid);
            db.Get_Tabledata("sp_get_onbase_parameters_sb");
     
            // Same rule as ArchivDocFromDatabase: a business partner number takes precedence, and
            // the person number is sent only when BpNummer is empty.
            if (db.dsdaten.Tables[0].Rows[0]["BpNummer"].ToString() == "")
            {
                doc.personNummer = db.dsdaten.Tables[0].Rows[0]["PersonNummer"].ToString();
                doc.bpNummer = "";
            }
            else
            {
                doc.bpNummer = db.dsdaten.Tables[0].Rows[0]["BpNummer"].ToString();
                doc.personNummer = "";
            }
            doc.dokumentDatum = db.dsdaten.Tables[0].Rows[0]["DokumentDatum"].ToString();
            doc.dokumentTyp = db.dsdaten.Tables[0].Rows[0]["dokumenttyp"].ToString();
            // Here the file type comes from the procedure rather than from a file name extension.
            doc.dateiTyp = db.dsdaten.Tables[0].Rows[0]["dateityp"].ToString();
            doc.attributes = new List<attribute>();
            foreach (DataRow dr in db.dsdaten.Tables[1].Rows)
            {
                attribute attribut = new attribute(dr["fieldname"].ToString(), dr["fieldvalue"].ToString());
                doc.attributes.Add(attribut);
            }
            doc.dokumentDatei = dokument;

            // Serialisierung des Doumente
            string jsonstring = JsonConvert.SerializeObject(doc);
            ILResponse ilr = new ILResponse();

            // The returned result is ignored; the outcome is read from ilr afterwards.
            Transfer_OnBase(uploadtype.fast, ref jsonstring, ref ilr);
            // Logged under serial letter number and entry number, e.g. "5_17".
            Update_IL_Log(ref ilr, serienbriefnr.ToString() + "_" + inteintragnr.ToString());

            // On failure this is the exception message, which fails the caller's integer parse and
            // is treated as "not archived".
            return ilr.response;
        }

        /// <summary>
        /// Sends a dispatch package. The package JSON comes from a stored package row (paketid) or
        /// from the request body. When stored, a protocol row is written. The documents are
        /// archived, and then a technical dispatch document carrying handle, distribution and
        /// return address attributes is uploaded. Protocol and package rows are updated at the end.
        /// </summary>
        [HttpPost]
        [Route("API/Send_Versandstrasse")]
        public IHttpActionResult Send_Versandstrasse(string paketid = "")
        {
            // Überprüfen, ob Anfrage authorisiert ist
            if (!ApiKeyMiddleware.Authorized(Request, this.tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }

            string requestbody = "";
            
                // A package id must parse as an integer after trimming and is normalized, e.g. "
                // 042" becomes "42"; anything else gives 404.
                if (paketid != "")
            {
                int paketnr;
                if (!int.TryParse(paketid.Trim(), out paketnr))
                {
                    return Content(HttpStatusCode.NotFound, paketid);
                }
                paketid = paketnr.ToString();
                Database.DB db2 = new Database.DB(connectionstring);
                string qry2 = "Select * from Ondoc_Versandstrasse_Paket where id = @ID";
                db2.clear_parameter();
                db2.add_parameter("@ID", paketid);
                db2.Get_Tabledata_Addvar(qry2);
                if (db2.dsdaten.Tables[0].Rows.Count == 0)
                {
                    db2 = null;
                    return Content(HttpStatusCode.NotFound, paketid);
                }

                // The stored package holds the complete request JSON in its Paket column.
                requestbody = db2.dsdaten.Tables[0].Rows[0]["Paket"].ToString();
                db2 = null;
            }
            else
            {
                //json aus dem Request holen    
                requestbody = Request.Content.ReadAsStringAsync().Result;
            }

            Versandpaket vp = new Versandpaket();
            vp.Dokument = new List<Versanddokument>();
            // Deserialization replaces the instance created just above, so the Dokument list is
            // whatever the JSON contains.
            vp = JsonConvert.DeserializeObject<Versandpaket>(requestbody);
            string handle = "";
            // Checked after the package is loaded, so an unknown package still gives 404 even when
            // archiving is inactive.
            string archivierung_aktiv = ConfigurationManager.AppSettings["ArchivierungAktiv"].ToString();
            if (archivierung_aktiv != "True")
            {
                string archivmessage = $"Hinweismeldung: {ConfigurationManager.AppSettings["ArchivierungNoAktivMessage"].ToString()}";
                return Content(HttpStatusCode.OK, archivmessage);
            }

            try
            {
                APILogging.Log(Request, requestbody, LogLevelType.Debug);

                // Only stored packages get a protocol row. For posted bodies, protokollid keeps
                // the value from the JSON.
                if (paketid!="")
                {

                    Database.DB dbpro = new Database.DB(connectionstring);
                    dbpro.clear_parameter();
                    dbpro.add_parameter("@tgnummer", "API/Service");
                    dbpro.add_parameter("@partnernr", vp.partnernr.ToString());
                    dbpro.add_parameter("@gasadresse", vp.GASAdresse);
                    dbpro.add_parameter("@versandoption", vp.Versandoption);
                    string dokumente = "";
                    foreach(Versanddokument v in vp.Dokument)
                    {
                        // Document ids are joined with a trailing separator, e.g. ids A and B give
                        // "A;B;".
                        dokumente = dokumente + v.DokumentID + ";";
                    }
                    dbpro.add_parameter("@dokumente", dokumente);
                    dbpro.add_parameter("@paketid", paketid);

                    dbpro.Get_Tabledata("Ondoc_Insert_Versandprotokoll");

                    // The insert procedure returns the new protocol id in the first column of its
                    // first row; it is used for the handle update at the end.
                    vp.protokollid = Convert.ToInt32(dbpro.dsdaten.Tables[0].Rows[0][0]);

                }

                OnBase_Attributes onbase_attributes = new OnBase_Attributes();
                // When send_onbase_doc is false, each document is archived from the database. The
                // handle stays empty and finaldoc is whatever the package JSON supplied.
                if (!vp.send_onbase_doc)
                {

                    foreach (Versanddokument v in vp.Dokument)
                    {
                        //Archivierung
                        IHttpActionResult r = ArchivDocFromDatabase(v.DokumentID, "");
                        // Only string content results are inspected. The first one with a status
                        // other than 200 is returned at once and stops the remaining documents.
                        if (r is System.Web.Http.Results.NegotiatedContentResult<string> archiviert && archiviert.StatusCode != HttpStatusCode.OK) return r;
                    }
                    onbase_attributes.BPNummer = vp.partnernr.ToString();
                    onbase_attributes.DocumentHandle = "";
                    onbase_attributes.DistributionOption = vp.Versandoption.ToString();
                    onbase_attributes.GASCouvert = vp.GAS;
                    onbase_attributes.GASSize = vp.GASSize;
                    onbase_attributes.Returnaddress = vp.GASAdresse;
                    onbase_attributes.O2ODochandle = "";
                    onbase_attributes.Status = "";
                    onbase_attributes.ReferenceId = vp.ReferenceID;

                }
                else
                {
                    // Same dispatch attribute values as the other branch; the handle is filled in
                    // per document below.
                    onbase_attributes.BPNummer = vp.partnernr.ToString();
                    onbase_attributes.DocumentHandle = "";
                    onbase_attributes.DistributionOption = vp.Versandoption.ToString();
                    onbase_attributes.GASCouvert = vp.GAS;
                    onbase_attributes.GASSize = vp.GASSize;
                    onbase_attributes.Returnaddress = vp.GASAdresse;
                    onbase_attributes.O2ODochandle = "";
                    onbase_attributes.Status = "";
                    onbase_attributes.ReferenceId = vp.ReferenceID;

                    foreach (Versanddokument v in vp.Dokument)
                    {
                        // Serial letter entries are uploaded with their supplied content. The
                        // response must parse as an integer handle, or the package is marked
                        // faulty and 500 is returned.
                        if (vp.isSerienbrief == true)
                        {
                            handle = archiv_sb_doc(v.DokumentID, v.Partnernr, vp.sb.serienbriefnr.ToString(), v.dokument, v.inteintragnr.ToString());
                            int res;
                            bool valid = int.TryParse(handle, out res);
                            if (!valid || handle == "")
                            {
                                ILResponse ilr1 = new ILResponse();
                                ilr1.response = "Dokument IntEIntrag=" + v.inteintragnr.ToString() + " nicht archiviert";
                                ilr1.senderror = 1;
                                Database.DB db2 = new Database.DB(connectionstring);
                                // The error mark is written only for stored packages; posted
                                // packages just get the 500.
                                if (paketid != "") db2.Exec_SQL("Update OnDoc_Versandstrasse_paket set fehler=1, fehlerdatum=getdate(), fehlerbeschreibung='"+sql_text(ilr1.response)+"' where id="+paketid);
                                return Content(HttpStatusCode.InternalServerError, ilr1.response);
                            }
                            else
                            {

                                // Each successful document overwrites the handle and the dummy
                                // PDF, so the final upload carries the handle of the last document
                                // in the list.
                                onbase_attributes.DocumentHandle = handle.ToString();

                                //Dokument dummy erstellen
                                DocGen docgen = new DocGen();

                                vp.finaldoc = docgen.geneate_dummy_pdf("VS Serienbrief: Handle " + onbase_attributes.DocumentHandle.ToString() + " " + DateTime.Now.ToString("dd.MM.yyyy hh:mm:ss"));
                            }
                        }
                        else{
                            // Ids containing "ATT" are skipped entirely: they are neither archived
                            // nor checked for a handle.
                            if (!v.DokumentID.Contains("ATT"))
                            {
                                //Archivierung
                                IHttpActionResult r = ArchivDocFromDatabase(v.DokumentID, v.dokument);
                                // DocumentHandle holen
                                DB dbhandle = new DB(connectionstring);
                                dbhandle.clear_parameter();
                                dbhandle.add_parameter("@dokumentid", v.DokumentID);
                                dbhandle.Get_Tabledata("sp_get_handle");

                                // No row, an empty value or a non-integer value all count as "not
                                // archived" and stop the package with 500.
                                if (dbhandle.dsdaten.Tables[0].Rows.Count > 0)
                                {
                                    handle = dbhandle.dsdaten.Tables[0].Rows[0][0].ToString();
                                    int res;
                                    bool valid = int.TryParse(handle, out res);
                                    if (!valid || handle == "")
                                    {
                                        ILResponse ilr1 = new ILResponse();
                                        ilr1.response = "Dokument ID:'" + v.DokumentID + "' nicht archiviert";
                                        ilr1.senderror = 1;
                                        if (paketid != "") dbhandle.Exec_SQL("Update OnDoc_Versandstrasse_paket set fehler=1, fehlerdatum=getdate(), fehlerbeschreibung='" + sql_text(ilr1.response) + "' where id=" + paketid);
                                        return Content(HttpStatusCode.InternalServerError, ilr1.response);
                                    }
                                    else
                                    {

                                        onbase_attributes.DocumentHandle = handle;

                                        //Dokument dummy erstellen
                                        DocGen docgen = new DocGen();

                                        // A generated placeholder PDF becomes the content of the
                                        // dispatch document, replacing any finaldoc from the JSON.
                                        vp.finaldoc = docgen.geneate_dummy_pdf("Versandstrasse - DummyDokument - " + DateTime.Now.ToString("dd.MM.yyyy hh:mm:ss"));

                                        docgen = null;
                                    }
                                }
                                else
                                {
                                    ILResponse ilr1 = new ILResponse();
                                    ilr1.response = "Dokument ID:'" + v.DokumentID + "' nicht archiviert";
                                    ilr1.senderror = 1;
                                    if (paketid != "") dbhandle.Exec_SQL("Update OnDoc_Versandstrasse_paket set fehler=1, fehlerdatum=getdate(), fehlerbeschreibung='" + sql_text(ilr1.response) + "' where id=" + paketid);
                                    return Content(HttpStatusCode.InternalServerError, ilr1.response);
                                }
                                dbhandle = null;
                            }
                        }

                    }
                }
                    //IL aufrufen      
                    OnBaseDokument doc = new OnBaseDokument();

                    // The dispatch document is filed under the partner number with a fixed
                    // document type, today's date in dd.MM.yyyy form and finaldoc as content.
                    doc.bpNummer = onbase_attributes.BPNummer;
                    doc.dokumentTyp = "Tech Versandstrasse SendDoc";
                    doc.personNummer = "";
                    doc.dokumentDatum = DateTime.Now.ToString("dd.MM.yyyy");
                    doc.dokumentDatei = vp.finaldoc;
                    doc.dateiTyp = "PDF";
                    doc.ReferenceId = vp.ReferenceID;

                    doc.attributes = new List<attribute>();

                    // Any non-empty GAS value becomes "true", so even "0" or "false" as input is
                    // sent as "true"; only an empty value gives "false".
                    if (onbase_attributes.GASCouvert == "")
                    {
                        onbase_attributes.GASCouvert = "false";

                    }
                    else
                    {
                        onbase_attributes.GASCouvert = "true";
                    }

                    doc.attributes.Add(new attribute("Document Handle", onbase_attributes.DocumentHandle.ToString()));
                    doc.attributes.Add(new attribute("O2O DistributionOption", onbase_attributes.DistributionOption.ToString()));
                    doc.attributes.Add(new attribute("O2O GasCouvert", onbase_attributes.GASCouvert.ToString()));
                    doc.attributes.Add(new attribute("O2O Returnaddress", onbase_attributes.Returnaddress.ToString()));
                    // The size attribute is added only when the GASSize setting is "True", and it
                    // carries the size only when the couvert flag is "true".
                    if (ConfigurationManager.AppSettings["GASSize"].ToString() == "True")
                    {
                        if (onbase_attributes.GASCouvert.ToString().ToUpper() == "TRUE")
                        {
                            doc.attributes.Add(new Model.OnBaseDocUpload.attribute("O2O GasSize", onbase_attributes.GASSize.ToString()));
                        }
                        else
                        {
                            doc.attributes.Add(new Model.OnBaseDocUpload.attribute("O2O GasSize", ""));
                        }
                    }



                    // The same handle is sent twice, as "Document Handle" and as "O2O Dochandle".
                    doc.attributes.Add(new attribute("O2O Dochandle", onbase_attributes.DocumentHandle.ToString()));
                    doc.attributes.Add(new attribute("O2O Status", onbase_attributes.Status.ToString()));
                    doc.attributes.Add(new attribute("O2O ExternalReference", onbase_attributes.ReferenceId.ToString()));


                    ILResponse ilr = new ILResponse();

                    // Debug
                    string debugdir = ConfigurationManager.AppSettings["JSONDebugPath"];
                    string sendtoiltest = ConfigurationManager.AppSettings["SendToOnBase"];
                    string sendilntofile = ConfigurationManager.AppSettings["SendToFile"];

                    string jsonstring = JsonConvert.SerializeObject(doc);

                    IHttpActionResult response = null;
                    if (sendtoiltest != "Yes")
                    {
                        // The dispatch document always goes to the fast URL.
                        response = Transfer_OnBase(uploadtype.fast, ref jsonstring, ref ilr);

                        if (sendilntofile == "Yes")
                        {
                            if (debugdir != "")
                            {
                                // For example, partner 4711 gives "VS_4711_" followed by a
                                // yyyyMMddhhmmss timestamp and ".json", plus a ".pdf" copy of the
                                // content.
                                debugdir = debugdir + "VS_" + onbase_attributes.BPNummer + "_" + DateTime.Now.ToString("yyyyMMddhhmmss") + ".json";

                                System.IO.File.WriteAllText(debugdir, jsonstring);
                                debugdir = debugdir + ".pdf";
                                clsFileHelper fh = new clsFileHelper();
                                fh.SaveBase64ToFile(doc.dokumentDatei, debugdir);
                                fh = null;
                            }
                        }
                    }

                    // update im Protokoll mit Handle
                    Database.DB db = new Database.DB(connectionstring);
                    // Stores ilr.response as the handle. After a failure that is the error text,
                    // and when no transfer ran it is ilr's initial value. For posted packages,
                    // protokollid is the value taken from the JSON.
                    db.Exec_SQL("Update Versandstrasse_Protokoll set handle = '" + sql_text(ilr.response) + "' where id=" + vp.protokollid.ToString());
                // A stored package is marked sent only when the transfer did not report senderror
                // 1, so failed packages can be resent.
                if (paketid != "" && ilr.senderror != 1)
                {
                    db.Exec_SQL("Update OnDoc_Versandstrasse_paket set versendet=1, versendet_am=getdate() where id=" + paketid);
                }
                    db = null;

                    // Ans Eingangsfach senden
                    APILogging.Log(Request, $"Upload Versandstrasse:{debugdir}", LogLevelType.Debug);

                    //IL nicht erfolgreich
                    if (ilr.senderror == 1)
                    {
                        // The protocol and package updates above have already run when this error
                        // is returned.
                        return Content(HttpStatusCode.InternalServerError, ilr.response);
                    }

                    // The success body is the partner number followed by " *archiviert*".
                    return Content(HttpStatusCode.OK, onbase_attributes.BPNummer.ToString() + " *archiviert*");
                
            }
            catch (Exception ex)
            {
                APILogging.Log(Request, ex.Message, LogLevelType.Error);
                return Content(HttpStatusCode.InternalServerError, ex.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Resends a stored dispatch package by delegating to Send_Versandstrasse with its id,
        /// which reloads the package and writes a new protocol row.
        /// </summary>
        [HttpGet]
        [Route("API/ResendVersandpaket")]
        public IHttpActionResult ResendVersandpaket( string PaketID)
        {
            // Überprüfen, ob Anfrage authorisiert ist
            if (!ApiKeyMiddleware.Authorized(Request, this.tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }
            
            try
            {
                // Logging
                APILogging.Log(Request, $"Start Resend Versandstrasse: PaketID:{PaketID}", LogLevelType.Debug);
                // Datenbankverbindung herstellen
                Database.DB db = new Database.DB(connectionstring);
                //prüfen, ob Paket vorhanden
                string qry = "Select * from Ondoc_Versandstrasse_Paket where id = @ID";
                // The id is passed as given, without the trim and integer check that
                // Send_Versandstrasse applies.
                db.clear_parameter();
                db.add_parameter("@ID", PaketID);
                db.Get_Tabledata_Addvar(qry);
                if (db.dsdaten.Tables[0].Rows.Count == 0)
                {
                    return Content(HttpStatusCode.NotFound, PaketID);
                }

                // A malformed package makes DeserializeObject throw, so the catch returns 500
                // before Send_Versandstrasse runs.
                Versandpaket vp = JsonConvert.DeserializeObject<Versandpaket>(db.dsdaten.Tables[0].Rows[0]["Paket"].ToString());

                // Send_Versandstrasse repeats the API key check and the package lookup, and its
                // result is returned unchanged.
                IHttpActionResult r = Send_Versandstrasse(PaketID);

                APILogging.Log(Request, $"Ende Resend_Versandstrasse: PaketID:{PaketID}", LogLevelType.Debug);

                return r;

            }
            catch (Exception ex)
            {
                // Fehler im Log
                APILogging.Log(Request, ex.Message, LogLevelType.Error);

                // Anwender Informieren
                return Content(HttpStatusCode.InternalServerError, ex.Message);

            }
        }

        /// <summary>
        /// Handles two modes chosen by the JSON body. With a DokumentID, the stored document is
        /// archived through ArchivDocFromDatabase with force "TRUE". Without one, the supplied
        /// content is uploaded directly. Failures return an error model with a code, sent as HTTP
        /// 400 or, from the inner catch, as plain-text 500.
        /// </summary>
        [HttpPost]
        [Route("API/ArchivDocIL")]
        public IHttpActionResult ArchivDocIL ()
        {
            APIErrorSimple e = new APIErrorSimple();
            APIOK ok = new APIOK();
            ArchiveDoc ad = new ArchiveDoc();

            

            try
            {
                // A fresh GUID per call correlates log entries. It is also sent as the original
                // file name and returned as documentid in direct mode.
                string loginhandle = System.Guid.NewGuid().ToString();

                Logging.APIDocLog.Info("Start ArchivDocIL", $"ArchivDoc", loginhandle, "");


                // Überprüfen, ob Anfrage authorisiert ist
                if (!ApiKeyMiddleware.Authorized(Request, this.tokenfunction))
                {
                    e.code = "ONDOC-ERR-ArchivDocIL-01";
                    e.status = "401";
                    e.message = "Invalid Token or API-Key";
                    e.traceid = "";
                    e.field = "";
                    // Rejected keys get HTTP 400, while the body's status field says "401".
                    return Content(HttpStatusCode.BadRequest, e);
                }
                string archivierung_aktiv = ConfigurationManager.AppSettings["ArchivierungAktiv"].ToString();
                if (archivierung_aktiv != "True")
                {
                    e.code = "ONDOC-ERR-ArchivDocIL-02";
                    e.status = "401";
                    e.message = "Archivierung z.Zt. inaktiv";
                    e.traceid = "";
                    e.field = "";
                    return Content(HttpStatusCode.BadRequest, e);
                }

                try
                {
                    HttpRequestMessage request = this.Request;
                    var host = ConfigurationManager.AppSettings["OwnHost"].ToString();
                    var apikey = ConfigurationManager.AppSettings["VSImagePath"].ToString();

                    // Reading the Authorization parameter needs the header to be present; without
                    // it the inner catch returns 500.
                    var authheader = request.Headers.Authorization.Parameter.ToString();

                    var  requestbody = Request.Content.ReadAsStringAsync().Result;

                    JsonTable jsonTable = JsonConvert.DeserializeObject<JsonTable>(requestbody);

                    Logging.APIDocLog.Info("Input JSON", "CreateDoc", loginhandle, requestbody);


                    // The body is parsed into the ArchiveDoc model, whose fields drive both modes
                    // below.
                    ad = JsonConvert.DeserializeObject<ArchiveDoc>(requestbody);


                    APILogging.Log(Request, $"Start ArchivDocFromIRIS DokumentID: {ad.DokumentID}", LogLevelType.Debug);

                    // Call with DocumentID
                    int doklogid = 0;
                    if (ad.DokumentID != "")
                    {
     
                        // Ids containing OFFEDK are used as they are, and doklogid stays 0. Any
                        // other id is looked up in OnDoc_CLM_Dokumente and replaced by the
                        // internal document id from that table.
                        if (!ad.DokumentID.Contains("OFFEDK"))
                        {
                            Database.DB db = new Database.DB(connectionstring);
                            try
                            {
                                db.clear_parameter();
                                db.add_parameter("@clmdokumentid", ad.DokumentID);
                                // Only active mapping rows are used, and the first match wins. No
                                // match makes Rows[0] throw, and the catch answers with ERR-04.
                                db.Get_Tabledata_Addvar("Select id, dokumentid from OnDoc_CLM_Dokumente where aktiv=1 and clmdokumentid=@clmdokumentid");
                                doklogid = Convert.ToInt32(db.dsdaten.Tables[0].Rows[0][0]);
                                ad.DokumentID = db.dsdaten.Tables[0].Rows[0][1].ToString();

                            }
                            catch {

                                e.code = "ONDOC-ERR-ArchivDocIL-04";
                                e.status = "401";
                                e.message = $"Dokument nicht gefunden für ID :{ad.DokumentID}";
                                e.traceid = "";
                                e.field = "";
                                return Content(HttpStatusCode.BadRequest, e);
                            }
                            finally
                            {
                                db = null;
                            }

                        }

                        // force "TRUE" makes ArchivDocFromDatabase upload office-created types
                        // directly instead of handing them to the archiving procedure.
                        IHttpActionResult r = ArchivDocFromDatabase(ad.DokumentID, "","TRUE");
                        // Executing the result yields the HTTP response, so any 2xx status from
                        // ArchivDocFromDatabase counts as success.
                        var res = r.ExecuteAsync(CancellationToken.None).Result;

                        if (res.IsSuccessStatusCode)
                        {
                            String Msg = res.Content.ReadAsStringAsync().Result;
                            ok.file = "";
                            ok.code = "OK";
                            ok.status = "200";
                            ok.documentid = ad.DokumentID;

                            Database.DB db = new DB(connectionstring);
                            // Marks the mapping row as archived. For OFFEDK ids doklogid is 0, so
                            // the update targets id 0.
                            db.Exec_SQL($"Update ondoc_clm_dokumente set archiviert=1, archiviert_am = getdate() where id = {doklogid.ToString()}");
                            db = null;
                            return Content(HttpStatusCode.OK, ok);

                        }
                        else
                        {
                            e.code = "ONDOC-ERR-ArchivDocIL-05";
                            e.status = "401";
                            e.message = $"Archivierung nicht OK:{ad.DokumentID}";
                            e.traceid = "";
                            e.field = "";
                            return Content(HttpStatusCode.BadRequest, e);
                        }

                    }

                    // The date is normalized, parsed with the server's culture and then rewritten
                    // as dd.MM.yyyy for the upload.
                    ad.DokumentDatum = OnDocAPI_NetFramework.Helper.Helper.NormalizeDateToSystemFormat(ad.DokumentDatum);
                    DateTime myDate = Convert.ToDateTime(ad.DokumentDatum);
                    ad.DokumentDatum = myDate.ToString("dd.MM.yyyy");


                    Database.DB db1 = new Database.DB(connectionstring);
                    db1.clear_parameter();
                    db1.add_parameter("@dokumenttypnr", ad.DokumenttypNr);
                    db1.add_parameter("@partnernr", ad.PartnerNr);
                    db1.add_parameter("@status", ad.Status);
                    db1.add_parameter("@verantwortlich", ad.TGResponsible);
                    db1.add_parameter("@ersteller", ad.TGCreatedBy);

                    // Returns one row whose columns are read by position: 0 type, 1 description, 2
                    // partner number, 3 person number, 4 status, 5 short name/place, 6 responsible
                    // email, 7 responsible name.
                    db1.Get_Tabledata("dbo.sp_ondoc_get_archiv_parameter");

                    OnBaseDokument omodel = new OnBaseDokument();
                    omodel.attributes = new List<attribute>();

                    omodel.dokumentTyp = db1.dsdaten.Tables[0].Rows[0][0].ToString();
                    omodel.bpNummer = db1.dsdaten.Tables[0].Rows[0][2].ToString();
                    omodel.personNummer = db1.dsdaten.Tables[0].Rows[0][3].ToString();
                    omodel.dokumentDatum = ad.DokumentDatum.ToString();
                    omodel.dokumentDatei = ad.Dokument;
                    omodel.dateiTyp = ad.DokumentType;
                    // This mode has no internal document, so the document id attribute is sent
                    // empty.
                    Add_Attribute(ref omodel, "EDOKA Dokument-ID", "");
                    Add_Attribute(ref omodel, "EDOKA Dokumenttyp Nr", ad.DokumenttypNr);
                    Add_Attribute(ref omodel, "Bezeichnung", db1.dsdaten.Tables[0].Rows[0][1].ToString());
                    Add_Attribute(ref omodel, "Dokumenttyp", db1.dsdaten.Tables[0].Rows[0][0].ToString());
                    
                    // When column 3 (person number) is empty the partner number attribute is sent;
                    // otherwise the person number attribute is sent.
                    if (db1.dsdaten.Tables[0].Rows[0][3].ToString() == "")
                    {
                        Add_Attribute(ref omodel, "BP Nummer", omodel.bpNummer);
                    }
                    else
                    {
                        Add_Attribute(ref omodel, "Person Nummer", omodel.personNummer);
                    }
                    Add_Attribute(ref omodel, "Partner Kurzname/Ort", db1.dsdaten.Tables[0].Rows[0][5].ToString());
                    // The status "In Aufbewahrung" fills the correspondence status attribute, and
                    // any other status fills the contracts status attribute.
                    if (db1.dsdaten.Tables[0].Rows[0][4].ToString() == "In Aufbewahrung")
                    {
                        Add_Attribute(ref omodel, "Status Korrespondenz", db1.dsdaten.Tables[0].Rows[0][4].ToString());
                    }
                    else
                    {
                        Add_Attribute(ref omodel, "Status Verträge", db1.dsdaten.Tables[0].Rows[0][4].ToString());
                    }
                    
                    Add_Attribute(ref omodel, "Original Filename", loginhandle);
                    Add_Attribute(ref omodel, "Dokumentdatum", ad.DokumentDatum);
                    Add_Attribute(ref omodel, "Verantwortlich Email", db1.dsdaten.Tables[0].Rows[0][6].ToString());
                    Add_Attribute(ref omodel, "Verantwortlich Name", db1.dsdaten.Tables[0].Rows[0][7].ToString());
                    Add_Attribute(ref omodel, "Verantwortlich Benutzername", ad.TGResponsible);
                    Add_Attribute(ref omodel, "Created By", ad.TGCreatedBy);
                    Add_Attribute(ref omodel, "Papierkorb", "NEIN");
                    Add_Attribute(ref omodel, "Herkunftsapplikation", ad.Herkunftsapplikation);
                    Add_Attribute(ref omodel, "ExternalReference", ad.Reference);

                       // Debug
                       string debugdir = ConfigurationManager.AppSettings["JSONDebugPath"];
                    string sendtoiltest = ConfigurationManager.AppSettings["SendToOnBase"];
                    string sendilntofile = ConfigurationManager.AppSettings["SendToFile"];

                    // Konvertierung des JSON
                    string jsonstring = JsonConvert.SerializeObject(omodel);
                    IHttpActionResult response = null;

                    ILResponse ilr = new ILResponse();

                    // In this mode the debug copy is written before the transfer, so it exists
                    // even when the upload fails.
                    if (sendtoiltest != "Yes")
                    {
                        if (sendilntofile == "Yes")
                        {
                            if (debugdir != "")
                            {
                                debugdir  =  debugdir + loginhandle + ".json";
                                System.IO.File.WriteAllText(debugdir, jsonstring);
                                debugdir = debugdir + ".pdf";
                                clsFileHelper fh = new clsFileHelper();
                                fh.SaveBase64ToFile(omodel.dokumentDatei, debugdir);
                                fh = null;
                            }
                        }

                        // CLM Dokument direkt archivieren
                        response = Transfer_OnBase(uploadtype.fast, ref jsonstring, ref ilr);
                        // Executing Transfer_OnBase's result gives 200 on success and 500
                        // otherwise, which decides between the OK model and ERR-06.
                        var res = response.ExecuteAsync(CancellationToken.None).Result;

                        if (res.IsSuccessStatusCode)
                        {
                            String Msg = res.Content.ReadAsStringAsync().Result;
                            ok.file = "";
                            ok.code = "OK";
                            ok.status = "200";
                            // The caller receives the generated GUID, which was also sent as
                            // "Original Filename".
                            ok.documentid = loginhandle;
                            return Content(HttpStatusCode.OK, ok);

                        }
                        else
                        {
                            e.code = "ONDOC-ERR-ArchivDocIL-06";
                            e.status = "401";
                            e.message = $"Archivierung nicht OK:{loginhandle}";
                            e.traceid = "";
                            e.field = "";
                            return Content(HttpStatusCode.BadRequest, e);
                        }
                    }
                    // Reached only when SendToOnBase is "Yes", i.e. when no transfer was
                    // attempted.
                    return Content(HttpStatusCode.InternalServerError, "e.Message");


                }
                catch (Exception ex)
                {
                    // Exceptions after the checks, such as a missing Authorization header, an
                    // unparsable date or missing parameter rows, come back as plain-text 500
                    // rather than the error model.
                    APILogging.Log(Request, ex.Message, LogLevelType.Error);
                    return Content(HttpStatusCode.InternalServerError, ex.Message);
                }

            }
            catch (Exception ex)
            {
                // Only exceptions raised before the inner try, such as logging or setting lookups,
                // reach this handler and produce ERR-03.
                e.code = "ONDOC-ERR-ArchivDocIL-03";
                e.status = "401";
                e.message = ex.Message;
                e.traceid = "";
                e.field = "";
                return Content(HttpStatusCode.BadRequest, e);
            }
            finally
            {
                // The results already built keep their own references, so nulling these locals
                // does not change the response.
                e = null;
                ok = null;
                ad = null;
            }
        }

        /// <summary>
        /// Appends a name/value attribute to the model. The attributes list must already exist, as
        /// set up right after the model is created.
        /// </summary>
        private void Add_Attribute(ref OnBaseDokument onbasedoc, string Attributname, string value)
        {
            Model.OnBaseDocUpload.attribute attr = new Model.OnBaseDocUpload.attribute(Attributname, value);
            onbasedoc.attributes.Add(attr);

        }
    }
}
