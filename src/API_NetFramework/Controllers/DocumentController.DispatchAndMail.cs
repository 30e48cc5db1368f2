/*
 * Prepares dispatch packages in the database, sends notification mails, fills text and data-matrix
 * placeholders from item lists and loads signature and image files as Base64. send_vs creates a
 * package row through a stored procedure and links its documents to it. For unsigned packages it
 * also records a provisional signing entry and mails the signers through send_mail. It then either
 * stops or posts the package JSON to a send endpoint. The methods that use the database each
 * create their own DB object with the decrypted connection string field, and most errors become
 * empty strings, log entries or an error status.
 */
using Database;
using API_NetFramework.Models;
using Logging;
using Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Http;
using System.Net.Http;
using System.Net.Mail;
using SecuringWebApiUsingApiKey.Middleware;

namespace API_NetFramework.Controllers
{
    public partial class DocumentController : ApiController
    {

        private string guid = "";
        public string tokenfunction = "Dokument";
        /// <summary>
        /// As a field initializer this runs for every controller instance before any method, so
        /// each instance decrypts the configured string again; a missing connection string entry
        /// makes construction fail.
        /// </summary>
        private string connectionstring = StringCipher.Decrypt(ConfigurationManager.ConnectionStrings["EDOKAConnectionstring"].ConnectionString, "PASSPHRASE_PLACEHOLDER");

        /// <summary>
        /// Either doccreate (a request with a document list) or EinzelDokument (a single document
        /// identified by dokumentid) must be non-null, and doccreate is checked first. The outcome
        /// reaches the caller only through apireturn. Database errors are not caught here and
        /// propagate to the caller.
        /// </summary>
        private void send_vs(ref Versandpaket vp, string mitarbeiternr, bool direktversenden, string url, string key, string dokumentid, string partnernr, DokumentCreate doccreate, ref APIErrorSimple apireturn, DocCreate EinzelDokument = null)
        {
            // The JSON is serialized before the new PaketNr below is assigned. The stored row and
            // the direct-dispatch body therefore carry the PaketNr the caller supplied, and the
            // new value reaches the caller only through the ref parameter.
            String vp_json = JsonConvert.SerializeObject(vp);
            DB db = new DB(connectionstring);
            db.clear_parameter();
            db.add_parameter("@ersteller", mitarbeiternr);
            // The procedure creates the package for the given employee and returns its id in the
            // first column of the first row; that id keys every row written afterwards.
            db.Get_Tabledata("ondoc_create_versandpaket", true, false, null);
            int paketid = Convert.ToInt32(db.dsdaten.Tables[0].Rows[0][0]);
            // Each package gets a fresh PaketNr here.
            vp.PaketNr = Guid.NewGuid().ToString();
            // Reloads the new package row for update so the JSON (column 2, set by position), the
            // flags and the remark can be filled in.
            db.Get_Tabledata_for_Update("Select top 1 * from Ondoc_Versandstrasse_Paket where id=" + paketid.ToString(),false,true);
            DataRow dr = db.daten.Tables[0].Rows[0];
            dr[2] = vp_json;
            dr["aktiv"] = 1;
            dr["versandoption"] = vp.Versandoption.ToString();
            dr["Bemerkung"] = vp.bemerkung;
            // Signed starts at 1 and drops to 0 only when the sign check value is exactly the
            // string "true".
            dr["Signed"] = 1;
            string OnDocSignCheck = "";
            // Reading doccreate.OnDocSignCheck throws when doccreate is null, and the catch then
            // reads the single-document value instead. If both are null, the exception from the
            // catch leaves the method.
            try
            {
                OnDocSignCheck = doccreate.OnDocSignCheck;
            }
            catch
            {
                OnDocSignCheck = EinzelDokument.OnDocSignCheck;
            }
            try 
            { 
                if (OnDocSignCheck == "true") { dr["Signed"] = 0; }
            } 
            catch { }
            db.Update_Data();
            db.daten.Tables.Clear();
            // One link row per Versanddokument (package id, document id, 1) is appended to the
            // table loaded here, and all are written together by the next Update_Data; an empty
            // document list adds no rows.
            db.Get_Tabledata_for_Update("Select * from ondoc_versandstrasse_paket_dokumentid where couvert_id = -1", false, true);
            foreach (Versanddokument vd in vp.Dokument)
            {
                DataRow dr1 = db.daten.Tables[0].NewRow();
                dr1[1] = paketid;
                dr1[2] = vd.DokumentID;
                dr1[3] = 1;
                db.daten.Tables[0].Rows.Add(dr1);
            }
            db.Update_Data();
            // From here the two request shapes part: doccreate writes one provisional row per
            // listed document with its own PDF content, while the single-document path writes one
            // row for dokumentid with empty PDF content.
            if (doccreate != null)
            {
                if (doccreate.OnDocSignCheck == "true")
                {
                    dr["Signed"] = 0;
                }
                // Only packages marked unsigned get provisional document rows, each holding the
                // package id, the document id, the PDF content and a true flag.
                if (Convert.ToInt32(dr["Signed"]) == 0)
                {
                    // Dokumenten-Liste, 
                    db.daten.Tables.Clear();
                    db.Get_Tabledata_for_Update("Select * from OnDoc_Prov_VersandstrasseDokument where id = -1", false, true);
                    foreach (APIDokument dokument in doccreate.Dokumente)
                    {
                        DataRow dr1 = db.daten.Tables[0].NewRow();
                        dr1[1] = paketid;
                        dr1[2] = dokument.DokumentID;
                        if (dokument.PDFDoc == "")
                        {
                            dr1[3] = "";
                        }
                        else
                        {
                            dr1[3] = dokument.PDFDoc;
                        }
                        dr1[4] = true;
                        db.daten.Tables[0].Rows.Add(dr1);
                    }
                }
                db.Update_Data();

                db.daten.Tables.Clear();
                // The provisional signing record takes all signer data from Dokumente[0]. The
                // request therefore needs at least one document, and the first document's signers
                // stand for the whole package.
                if (doccreate.OnDocSignCheck == "true")
                {
                    db.Get_Tabledata_for_Update("Select top 1 * from ondoc_prov_versandstrassepaket where id=-1", false, true);
                    DataRow dr1 = db.daten.Tables[0].NewRow();
                    dr1[1] = paketid;
                    dr1[2] = DateTime.Now;
                    dr1[3] = doccreate.Dokumente[0].TGNrUnterschriftLinks.ToString();
                    dr1[4] = 0;
                    // Columns 4 and 7 are set to 1 when the left or right signer is the
                    // responsible person. Example: responsible A, left A, right B gives 4 = 1 and
                    // 7 = 0, so only the right signer is mailed below.
                    if (doccreate.Dokumente[0].TGNrVerantwortlich == doccreate.Dokumente[0].TGNrUnterschriftLinks)
                    {
                        dr1[4] = 1;
                    }
                    dr1[6] = doccreate.Dokumente[0].TGNrUnterschriftRechts.ToString();
                    dr1[7] = 0;
                    if (doccreate.Dokumente[0].TGNrVerantwortlich == doccreate.Dokumente[0].TGNrUnterschriftRechts)
                    {
                        dr1[7] = 1;
                    }
                    dr1[9] = 1;
                    dr1[10] = doccreate.Dokumente[0].TGNrVerantwortlich;
                    dr1[11] = doccreate.Dokumente[0].PartnerNr;
                    dr1[12] = doccreate.Paketbezeichnung.ToString();
                    db.daten.Tables[0].Rows.Add(dr1);
                    db.Update_Data();
                    // Each signer still marked 0 gets mail template 21; the employee number is
                    // looked up from the TG number, and a TG number with no employee gets no mail.
                    if (Convert.ToInt32(dr1[4]) == 0)
                    {
                        db.Get_Tabledata("Select mitarbeiternr from mitarbeiter where tgnummer='" + doccreate.Dokumente[0].TGNrUnterschriftLinks.ToString().Replace("'", "''") + "'",false,true,null);
                        if (db.dsdaten.Tables[0].Rows.Count > 0) send_mail(21, db.dsdaten.Tables[0].Rows[0][0].ToString(), "", "", paketid.ToString(), "", "", "");
                    }
                    if (Convert.ToInt32(dr1[7]) == 0)
                    {
                        db.Get_Tabledata("Select mitarbeiternr from mitarbeiter where tgnummer='" + doccreate.Dokumente[0].TGNrUnterschriftRechts.ToString().Replace("'", "''") + "'", false, true, null);
                        if (db.dsdaten.Tables[0].Rows.Count > 0) send_mail(21, db.dsdaten.Tables[0].Rows[0][0].ToString(), "", "", paketid.ToString(), "", "", "");
                    }
                }
                db = null;
            }
            else
            {
                // Unlike the doccreate path, this path writes the signing record but sends no mail
                // to the signers.
                if (EinzelDokument.OnDocSignCheck == "true")
                {
                    dr["Signed"] = 0;
                }
                if (Convert.ToInt32(dr["Signed"]) == 0)
                {
                    db.daten.Tables.Clear();
                    db.Get_Tabledata_for_Update("Select * from OnDoc_Prov_VersandstrasseDokument where id = -1", false, true);
                    DataRow dr1 = db.daten.Tables[0].NewRow();
                    dr1[1] = paketid;
                    dr1[2] = dokumentid;
                    dr1[3] = "";
                    dr1[4] = true;
                    db.daten.Tables[0].Rows.Add(dr1);
                }
                db.Update_Data();

                db.daten.Tables.Clear();
                if (EinzelDokument.OnDocSignCheck == "true")
                {
                    db.Get_Tabledata_for_Update("Select top 1 * from ondoc_prov_versandstrassepaket where id=-1", false, true);
                    DataRow dr1 = db.daten.Tables[0].NewRow();
                    dr1[1] = paketid;
                    dr1[2] = DateTime.Now;
                    dr1[3] = EinzelDokument.TGNrUnterschriftLinks;
                    dr1[4] = 0;
                    if (EinzelDokument.TGNrVerantwortlich == EinzelDokument.TGNrUnterschriftLinks)
                    {
                        dr1[4] = 1;
                    }
                    dr1[6] = EinzelDokument.TGNrUnterschriftRechts.ToString();
                    dr1[7] = 0;
                    if (EinzelDokument.TGNrVerantwortlich == EinzelDokument.TGNrUnterschriftRechts)
                    {
                        dr1[7] = 1;
                    }
                    dr1[9] = 1;
                    dr1[10] = EinzelDokument.TGNrVerantwortlich.ToString();
                    dr1[11] = EinzelDokument.PartnerNr.ToString();
                    dr1[12] = EinzelDokument.Bezeichnung.ToString();
                    db.daten.Tables[0].Rows.Add(dr1);
                    db.Update_Data();

                }
                db = null;
            }


            Logging.DocLog.Info("Versandpaket vorbereitet", "OnDoc-API", dokumentid, partnernr);
           
            // Without direct dispatch the package is only stored and the call reports status 200.
            if (direktversenden == false)
            {
                apireturn.status = "200";
            }
            else
            {
                // url is concatenated directly, so it has to end with a slash; the package id
                // travels in the query string and the package JSON in the body.
                string send_url = url + "api/Send_Versandstrasse?paketid=" + paketid.ToString();
                var requestBeginTransaction = System.Text.Encoding.UTF8.GetBytes(vp_json);
                WebRequest requestObjGetBeginTransaction = WebRequest.Create(send_url);
                requestObjGetBeginTransaction.ContentLength = requestBeginTransaction.Length;
                requestObjGetBeginTransaction.ContentType = "application/json";
                requestObjGetBeginTransaction.Method = "POST";
                // key is passed on as a bearer token to the send endpoint.
                requestObjGetBeginTransaction.Headers["Authorization"] = "Bearer " + key;
                string result_send;
                try
                {
                    using (var stream = requestObjGetBeginTransaction.GetRequestStream())
                    {
                        stream.Write(requestBeginTransaction, 0, requestBeginTransaction.Length);
                        // The request body has to be complete before GetResponse sends the request
                        // and waits for the answer.
                        stream.Close();

                        // GetResponse throws WebException for error HTTP statuses as well as for
                        // network failures, so both end in the catch below.
                        using (var responseStream = requestObjGetBeginTransaction.GetResponse().GetResponseStream())
                        {
                            using (var streamReader = new StreamReader(responseStream))
                            {
                                result_send = streamReader.ReadToEnd();
                            }

                            if (result_send.ToString().Contains("*archiviert"))
                            {

                            }
                        }
                    }
                    Logging.DocLog.Info("Versandpaket versendet", "OnDoc-API", dokumentid, partnernr);
                    apireturn.status = "200";
                }
                catch (Exception ex)
                {
                    // The package rows written above stay in place; only apireturn records the
                    // error, with empty traceid and field.
                    Logging.DocLog.Info("Direktversand nicht möglich: " + ex.Message, "OnDoc-API", dokumentid, partnernr);
                    apireturn.code = "ONDOC-ERR-SendVS";
                    apireturn.status = "400";
                    apireturn.message = ex.Message;
                    apireturn.traceid = "";
                    apireturn.field = "";
                }
            }
        }

        /// <summary>
        /// Expands a list placeholder into at most 20 lines by trying indices 0 to 19. Example:
        /// "$.Pos[]" becomes "$.Pos[0]" through "$.Pos[19]", each looked up by get_item_value.
        /// Non-empty results are joined, each followed by a newline, and missing indices are
        /// skipped rather than ending the loop.
        /// </summary>
        private string get_item_table(string inhalt, ref List<CLMDocItem> clmdocitemlist)
        {
            string returnString = "";
            try
            {
                for (int i = 0; i < 20; i++)
                {
                    string line = get_item_value(inhalt.Replace("[]", "") + "[" + i.ToString() + "]", ref clmdocitemlist);
                    if (line != "")
                    {
                        returnString = returnString + line + Environment.NewLine;
                    }
                }
            }
            catch
            {
                // A null inhalt throws on Replace in the first pass, so this returns the still
                // empty result.
                return returnString;
            }
            return returnString;

        }

        /// <summary>
        /// The count of '$' picks the mode: more than one means inhalt is a text template with
        /// several placeholders, otherwise inhalt names a single item. Names are compared to
        /// itemname exactly and case-sensitively.
        /// </summary>
        private string get_item_value(string inhalt, ref List<CLMDocItem> clmdocitemlist)
        {
            if (inhalt.Count(c => c == '$') > 1)
            {
                string returnString = "";
                try
                {
                    returnString = inhalt;
                    string[] splitstring = inhalt.Split(' ');
                    foreach (string item in splitstring)
                    {
                        if (item.Contains("$"))
                        {
                            foreach (CLMDocItem di in clmdocitemlist)
                            {
                                // Punctuation attached to a placeholder is stripped before
                                // matching, so "$.Ort," and "$.Ort-" both match the item Ort. The
                                // replacement targets "$." plus the cleaned name, which leaves the
                                // punctuation in the text.
                                string testitem = item.Replace("$.", "").Replace(",", "").Replace("-", "").Replace("/", "").Replace("\n", "").Replace(". ", "").Trim();

                                if (di.itemname == testitem)
                                {
                                    returnString = returnString.Replace("$." + testitem, di.itemvalue);
                                }
                            }
                        }
                        // Markers of placeholders without a matching item are removed, leaving
                        // their bare names in the text.
                        returnString = returnString.Replace("$.", "");
                    }
                    // When no placeholder was resolved, the result equals the input without its
                    // markers, and the whole template yields an empty string. Example with Name =
                    // X and no item Ort: "$.Name, $.Ort" gives "X, Ort"; with no matching items at
                    // all it gives "".
                    if (returnString == inhalt.Replace("$.", ""))
                    {
                        returnString = "";
                    }
                    return returnString;
                }
                catch
                {
                    return "";
                }
            }
            else
            {
                string itemvalue = "";
                try
                {
                    // Returns the value of the first item whose name equals inhalt without its
                    // "$." marker. It returns an empty string when nothing matches or when the
                    // list is null, because the foreach then throws into the catch.
                    foreach (CLMDocItem di in clmdocitemlist)
                    {
                        if (di.itemname == inhalt.Replace("$.", ""))
                        {
                            itemvalue = di.itemvalue;
                            return itemvalue;
                        }
                    }

                    return itemvalue;
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Builds the data matrix payload by splitting inhalt at '$' and rejoining the pieces with
        /// '$'. Pieces without '&amp;' are kept literally and pieces with '&amp;' are replaced by
        /// data. Example: clmdokumentid "OFFEDK123", item Konto = "1.234", inhalt
        /// "A$&amp;DokumentID$&amp;Konto" gives "A$123$1234".
        /// </summary>
        private string get_datamatrix_value(string inhalt, string clmdokumentid, ref List<CLMDocItem> clmdocitemlist)
        {
            string dmcodestring = "";

            string[] splitstring = inhalt.Split('$');
            foreach (string item in splitstring)
            {
                if (item.Contains("&"))
                {
                    // DokumentID comes from clmdokumentid with the OFFEDK text removed, not from
                    // the item list; an item also named DokumentID would be appended as a further
                    // piece.
                    if (item.Replace("&", "") == "DokumentID")
                    {
                        if (dmcodestring.Length > 0) { dmcodestring = dmcodestring + "$"; }
                        dmcodestring = dmcodestring + clmdokumentid.Replace("OFFEDK", "");
                    }
                    // A '&' piece with no matching item adds nothing, not even a separator; dots
                    // are removed from matched item values.
                    foreach (CLMDocItem di in clmdocitemlist)
                    {
                        if (di.itemname == item.Replace("&", ""))
                        {
                            if (dmcodestring.Length > 0) { dmcodestring = dmcodestring + "$"; }
                            dmcodestring = dmcodestring + di.itemvalue.Replace(".", "");
                        }
                    }
                }
                else
                {
                    // The separator is added only once the payload is non-empty. A leading empty
                    // piece from a '$' at the start is therefore dropped, while later empty pieces
                    // still add a separator, so "A$$B" stays "A$$B".
                    if (dmcodestring.Length > 0)
                    {
                        dmcodestring = dmcodestring + '$';
                    }
                    dmcodestring = dmcodestring + item;
                }
            }

            return dmcodestring;
        }

        /// <summary>
        /// Computes one check digit. Dots are removed, each digit moves a state through the lookup
        /// table, and the result is ten minus the final state, with 10 folded to 0. Example "12": 1
        /// gives table[1] = 9; 2 gives table[(9+2)%10] = 9; result (10-9)%10 = "1". An empty value
        /// gives "0"; any other non-digit makes int.Parse throw.
        /// </summary>
        private string pruefziffer(string value)
        {
            int[] table = { 0, 9, 4, 6, 8, 2, 7, 1, 3, 5 };
            int value2 = 0;
            int pz = 0;

            string valueforpris = value.Replace(".", "");
            for (int i = 0; i < valueforpris.Length; i++)
            {
                int digit = int.Parse(valueforpris[i].ToString());
                int index = (value2 + digit) % 10;
                value2 = table[index];
            }
            pz = (10 - value2) % 10;
            return pz.ToString();
        }

        /// <summary>
        /// Maps the employee number to its TG number and returns that person's .jpg from the
        /// UnterschriftPath folder as Base64. The setting is prefixed directly, so it must end with
        /// a path separator. An unknown employee (no row 0), a missing file and any image error all
        /// yield an empty string.
        /// </summary>
        private string get_unterschrift(string MaNr)
        {
            DB db = new DB(connectionstring);
            try
            {
                db.Get_Tabledata("Select TGNummer from mitarbeiter where mitarbeiternr = '" + MaNr.Replace("'", "''") + "'", false, true, null);

                string tgnummer = db.dsdaten.Tables[0].Rows[0][0].ToString();

                string filepath = ConfigurationManager.AppSettings["UnterschriftPath"];
                string filename = "";
                filename = filepath + tgnummer + ".jpg";
                if (!File.Exists(filename))
                {
                    return "";
                }

                try
                {
                    var imgSource = Image.FromFile(filename);
                    Image newImg = null;
                    newImg = imgSource;
                    using (var ms = new MemoryStream())
                    {
                        // The image is written to a uniquely named temporary file in the same
                        // folder and loaded back, and the reloaded image's RawFormat decides how
                        // it is written to the memory stream; this needs write access to the
                        // signature folder.
                        string file = filepath + Guid.NewGuid().ToString() + ".jpg";

                        newImg.Save(file);
                        newImg = Image.FromFile(file);

                        newImg.Save(ms, newImg.RawFormat);

                        var buffer = ms.ToArray();

                        // An image loaded from a file keeps that file locked until disposed, so
                        // the reloaded image has to be disposed before File.Delete.
                        newImg.Dispose();
                        ms.Dispose();
                        File.Delete(file);

                        imgSource.Dispose();
                        imgSource = null;
                        newImg = null;
                        return Convert.ToBase64String(buffer);
                    }
                }
                catch
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
            finally
            {
                db = null;
            }
        }

        /// <summary>
        /// Looks the image id up in imageids.xml in the ImagePath folder, whose rows hold the id,
        /// the file name and the values for xtwert and ytwert in columns 0 to 3. If several rows
        /// match, the last one wins, and an unknown id yields an empty string.
        /// </summary>
        private string GetImageAsBase64(int imageid, int ImageWidth = 0, int ImageHeight = 0)
        {
            string pfad = ConfigurationManager.AppSettings["ImagePath"];
            string Filename = "";
            int ytwert = 0;
            int xtwert = 0;

            Models.APILogging.Log(Request, "Image-Bezug: " + imageid.ToString(), Models.LogLevelType.Info);
            DataSet DSImages = new DataSet();
            DSImages.ReadXml(pfad + "imageids.xml");
            Filename = "";
            foreach (DataRow dr in DSImages.Tables[0].Rows)
            {
                if (Convert.ToInt32(dr[0]) == imageid)
                {
                    ytwert = Convert.ToInt32(dr[3]);
                    xtwert = Convert.ToInt32(dr[2]);
                    Filename = pfad + dr[1].ToString();
                }
            }
            DSImages.Dispose();
            if (Filename == "")
            {
                return "";
            }
            // Loading the listed file is not guarded, so a missing or unreadable file, like a
            // missing imageids.xml, throws to the caller.
            var imgSource = Image.FromFile(Filename);
            Image newImg = null;
            // -1 works on the loaded image itself and any other value on a Bitmap copy; 0 also
            // takes ImageWidth and ImageHeight from the xtwert and ytwert of the matching row.
            switch (ImageWidth)
            {
                case -1:
                    newImg = imgSource;
                    break;
                case 0:
                    ImageWidth = xtwert;
                    ImageHeight = ytwert;
                    newImg = new Bitmap(imgSource);
                    break;
                default:
                    newImg = new Bitmap(imgSource);
                    break;
            }
            using (var ms = new MemoryStream())
            {
                string file = pfad + Guid.NewGuid().ToString() + ".jpg";

                newImg.Save(file);
                // newImg is disposed before the temporary file is reloaded, and the reloaded image
                // before File.Delete, because an image loaded from a file keeps it locked.
                newImg.Dispose();
                //1.03 fix für GIF
                newImg = Image.FromFile(file);


                newImg.Save(ms, newImg.RawFormat);

                var buffer = ms.ToArray();

                newImg.Dispose();
                ms.Dispose();
                File.Delete(file);


                imgSource.Dispose();
                imgSource = null;
                newImg = null;

                return Convert.ToBase64String(buffer);
            }
        }

        /// <summary>
        /// Sends a status or error mail and sets the caller's inhalt to null through the ref
        /// parameter on every path: early return, successful send or failure. Nothing is sent
        /// unless sendmail or forceadminmail is set.
        /// </summary>
        public void Send_Confirmation(ref mailInhalt inhalt)
        {
            if (!inhalt.sendmail && !inhalt.forceadminmail)
            {
                inhalt = null;
                return;
            }
            try
            {
                
                MailMessage mailMessage = new MailMessage();
                SmtpClient smtpClient = new SmtpClient();
                string mailempfaenegr = ConfigurationManager.AppSettings["Mailempfaenger"].ToString();
                // With forceadminmail, a non-empty empfaenger receives the mail and the
                // Mailempfaenger setting gets a blind copy, while an empty empfaenger sends to
                // Mailempfaenger alone. With only sendmail, the mail goes to Mailempfaenger and
                // empfaenger is ignored.
                if (inhalt.forceadminmail)
                {
                    if (inhalt.empfaenger!="")
                    {
                        mailMessage.To.Add(inhalt.empfaenger);
                        mailMessage.Bcc.Add(mailempfaenegr);
                    }
                    else
                    {
                        mailMessage.To.Add(mailempfaenegr);
                    }
                }
                else
                {
                    mailMessage.To.Add(mailempfaenegr);
                }
                mailMessage.From = new MailAddress("OnDoc@mail.example");
                // typ 1 marks an error mail: it changes the subject prefix and adds an
                // introductory sentence, while the field lines are the same for both types.
                if (inhalt.typ == 1)
                {
                    mailMessage.Subject = "OnDoc: Fehler: " + inhalt.subject;
                }
                else
                {
                    mailMessage.Subject = "OnDoc: Status: " + inhalt.subject;
                }

                mailMessage.IsBodyHtml = true;

                string empfaengerbody = "Guten Tag <br><br>";
                if (inhalt.typ != 1)
                {
                    empfaengerbody = empfaengerbody + "Meldung: " + "&ensp;" + inhalt.message + "<br>";
                    empfaengerbody = empfaengerbody + "Dokument: " + "&ensp;" + inhalt.bezeichnung + "<br>";
                    empfaengerbody = empfaengerbody + "Dok-ID: " + "&ensp;" + inhalt.dokumentid + "<br>";
                    empfaengerbody = empfaengerbody + "Partner: " + "&ensp;" + inhalt.partnernr + "<br>";
                    empfaengerbody = empfaengerbody + "GUID: " + "&ensp;" + inhalt.guid + "<br>";
                    empfaengerbody = empfaengerbody + "Herkunfts-Appl:" + "&ensp;" + inhalt.Herkunftsapplikation ;
                }
                else
                {
                    empfaengerbody = empfaengerbody + "Bei der automatischen Verarbeitung ist ein Fehler aufgetreten:" + "<br><br>";
                    empfaengerbody = empfaengerbody + "Meldung: " + "&ensp;" + inhalt.message + "<br>";
                    empfaengerbody = empfaengerbody + "Dokument: " + "&ensp;" + inhalt.bezeichnung + "<br>";
                    empfaengerbody = empfaengerbody + "Dok-ID: " + "&ensp;" + inhalt.dokumentid + "<br>";
                    empfaengerbody = empfaengerbody + "Partner: " + "&ensp;" + inhalt.partnernr + "<br>";
                    empfaengerbody = empfaengerbody + "GUID: " + "&ensp;" + inhalt.guid + "<br>";
                    empfaengerbody = empfaengerbody + "Herkunfts-Appl:" + "&ensp;" + inhalt.Herkunftsapplikation;
                }
                mailMessage.Body = empfaengerbody + "<br><br><br>" + "------------------------------------------------------------------------------------------------" + "<br>" + "OnDoc";

                smtpClient.Host = "smtp.mail.example";
                smtpClient.Port = 25;
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                // A failed SMTP send is logged at Debug level, with the inner exception when
                // present, and does not reach the caller.
                try
                {
                    smtpClient.Send(mailMessage);
                    Models.APILogging.Log(Request, "SMTPMail Versand: " + inhalt.empfaenger, Models.LogLevelType.Debug);
                }
                catch (Exception ex)
                {
                    Models.APILogging.Log(Request, "Mail Versand NOK: " + ex.Message+ " "+inhalt.empfaenger, Models.LogLevelType.Debug);
                    if (ex.InnerException !=null)
                    {
                        Models.APILogging.Log(Request, "Mail Versand NOK - Exception Inner: " + ex.InnerException.ToString(), Models.LogLevelType.Debug);
                    }

                }
                mailMessage.Dispose();
                smtpClient.Dispose();
                           
                inhalt = null;
            }
            catch (Exception ex)
            {
                inhalt = null;
                Models.APILogging.Log(Request, "Mail Versand NOK: " + ex.Message + " ", Models.LogLevelType.Debug);
            }
            
        }

        private void send_bewilligungsmail(int mailid, string empfaenger, string betreff, string message, string dokumentid, string ondoclink, string absender, string bewilligungid)
        {

        }

        /// <summary>
        /// Builds one mail from the first row returned by the mail data procedure for mailid and
        /// the given ids. Column 0 is the recipient address and replaces empfaenger, which only
        /// serves as procedure input (send_vs passes an employee number). Columns 1 and 2 supply
        /// subject and body when betreff or message are null or empty, and a 0 in column 3 turns
        /// the mail off.
        /// </summary>
        private void send_mail(int mailid, string empfaenger, string betreff, string message, string dokumentid, string ondoclink, string absender, string bewilligungid)
        {
            DB db = new DB(connectionstring);
            try
            {
                
                
                db.clear_parameter();
                db.add_parameter("@mailid", mailid.ToString());
                db.add_parameter("@empf", empfaenger);
                db.add_parameter("@dokid", dokumentid);
                db.add_parameter("@absender", absender);
                db.add_parameter("@bewilligungid", bewilligungid);
                db.Get_Tabledata("sp_ondoc_maildaten", true, false, null);
                if (message == null) { message = ""; };
                if (betreff == null) { betreff = ""; };
                // An empty procedure result makes Rows[0] throw; the outer catch logs it and no
                // mail is sent.
                if (betreff == "") { betreff = db.dsdaten.Tables[0].Rows[0][1].ToString(); }
                if (message == "") { message = db.dsdaten.Tables[0].Rows[0][2].ToString(); }
                if (Convert.ToInt32(db.dsdaten.Tables[0].Rows[0][3]) == 0)
                {
                    db = null;
                    return;//Mailversand nicht gewünscht
                }
                empfaenger = db.dsdaten.Tables[0].Rows[0][0].ToString();
                db = null;
                MailMessage mailMessage = new MailMessage();
                SmtpClient smtpClient = new SmtpClient();

                mailMessage.To.Add(empfaenger); // Empfänger
                mailMessage.From = new MailAddress("OnDoc@mail.example"); // Absender
                mailMessage.Subject = betreff; // Betreff
                mailMessage.IsBodyHtml = true; // HTML Mail ja
                mailMessage.Body = message; // Mailtext
                

                smtpClient.Host = "smtp.mail.example"; // SMPT Server / Host
                smtpClient.Port = 25;
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                try
                {
                    smtpClient.Send(mailMessage); // Mail versenden
                    Models.APILogging.Log(Request, "SMTPMail Versand: " + empfaenger, Models.LogLevelType.Debug);
                }
                catch (Exception ex)
                {
                    Models.APILogging.Log(Request, "Mail Versand NOK: " + ex.Message + " " + empfaenger, Models.LogLevelType.Debug);
                    if (ex.InnerException != null)
                    {
                        Models.APILogging.Log(Request, "Mail Versand NOK - Exception Inner: " + ex.InnerException.ToString(), Models.LogLevelType.Debug);
                    }

                }
                mailMessage.Dispose();
                smtpClient.Dispose();
            }
            catch (Exception ex)
            {
                // Every failure, including the procedure call, is logged and swallowed, so callers
                // such as send_vs carry on after a failed mail.
                Models.APILogging.Log(Request, "Mail Versand NOK: " + ex.Message + " - Exception Inner: " + ex.InnerException?.ToString(), Models.LogLevelType.Debug);
            }
            finally
            {
                db = null;
            }

        }
    }
}
