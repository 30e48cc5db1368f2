/*
 * Validates incoming document-creation and CLM requests before they are processed. It returns an
 * empty string when a request passes, or a German message naming the first parameter that failed.
 * CreateDoc_Verify and CLM_Verify send each field through ParamCheck, which picks a rule by
 * keyword: either a fixed-value comparison or a count query against the database through a new
 * Database.DB created for each call. CreateDoc_Verify also rewrites blank signer numbers on the
 * caller's object and checks that signature image files exist. Exceptions in the verifiers come
 * back as their message, while ParamCheck turns any exception into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using API_NetFramework.Models;
using Database;
using Model;
using Newtonsoft.Json;
using System.Configuration;

namespace API_NetFramework.Controllers
{
    public partial class DocumentController : ApiController
    {
        /// <summary>
        /// Checks run in a fixed order and return on the first failure, so a request with several
        /// bad fields reports only the earliest one. Because doccreate is passed by ref, the
        /// rewrite of blank signer numbers to "-1" is visible to the caller even when a later check
        /// fails.
        /// </summary>
        private string CreateDoc_Verify(ref DocCreate doccreate)
        {
            try
            {
                APILogging.Log(Request, "Start GenDoc ", LogLevelType.Debug);

                // PartnerNr is turned into text because ParamCheck takes only strings; the
                // partnernr rule needs a whole number that matches a row in the partner table.
                if (!ParamCheck("partnernr", doccreate.PartnerNr.ToString()))
                {
                    return "Partnernr " + doccreate.PartnerNr + " ist ungültig";
                }

                if (!ParamCheck("dokumenttyp", doccreate.VorlagenTypID))
                {
                    return "Vorlagentyp " + doccreate.VorlagenTypID + " ist ungültig";
                }

                // All four staff-number fields use the plain tgnr rule, where an empty value
                // passes and a non-empty value must match a mitarbeiter row.
                if (!ParamCheck("tgnr", doccreate.TGNrErsteller))
                {
                    return "TGNr-Ersteller " + doccreate.TGNrErsteller + " ist ungültig";
                }

                if (!ParamCheck("tgnr", doccreate.TGNrVerantwortlich))
                {
                    return "TGNr-Verantwortlich " + doccreate.TGNrVerantwortlich + " ist ungültig";
                }

                if (!ParamCheck("tgnr", doccreate.TGNrUnterschriftLinks))
                {
                    return "TGNr-Unterschriftlinks " + doccreate.TGNrUnterschriftLinks + " ist ungültig";
                }

                if (!ParamCheck("tgnr", doccreate.TGNrUnterschriftRechts))
                {
                    return "TGNr-Unterschriftrechts " + doccreate.TGNrUnterschriftRechts + " ist ungültig";
                }

                // The yesno rule accepts only "true", "false" or empty, compared case-sensitively,
                // so "True" fails here.
                if (!ParamCheck("yesno", doccreate.FaksimileUnterschrift))
                {
                    return "Parameter Faxsimile  " + doccreate.FaksimileUnterschrift + " ist ungültig";
                }
                if (!ParamCheck("yesno", doccreate.OhneUnterschrift))
                {
                    return "Parameter Form ohne Unterschrift " + doccreate.OhneUnterschrift + " ist ungültig";
                }

                if (!ParamCheck("yesno", doccreate.PrintLogo))
                {
                    return "Parameter PrintLogo " + doccreate.PrintLogo + " ist ungültig";
                }

                if (!ParamCheck("yesno", doccreate.Versandstrasse))
                {
                    return "Parameter Result_Versandstrasse " + doccreate.Versandstrasse + " ist ungültig";
                }

                if (!ParamCheck("yesno", doccreate.VersandDirekt))
                {
                    return "Parameter Versand Direkt " + doccreate.VersandDirekt + " ist ungültig";
                }

                if (!ParamCheck("yesno", doccreate.ResultOnDoc))
                {
                    return "Parameter Result_OnDoc " + doccreate.ResultOnDoc + " ist ungültig";
                }

                if (!ParamCheck("yesno", doccreate.ResultSender))
                {
                    return "Parameter Result_Sender " + doccreate.ResultSender + " ist ungültig";
                }

                // The result file type has no empty option and must be exactly "WORD" or "PDF".
                if (!ParamCheck("filetype", doccreate.ResultFileType))
                {
                    return "Parameter Result_Filetype " + doccreate.ResultFileType + " ist ungültig";
                }

                if (!ParamCheck("yesno", doccreate.ConfirmationMail))
                {
                    return "Parameter ConfirmationMail " + doccreate.ConfirmationMail + " ist ungültig";
                }
                if (!ParamCheck("yesno", doccreate.ConfirmationMail))
                {
                    return "Parameter ConfirmationMail " + doccreate.ConfirmationMail + " ist ungültig";
                }
                // The responsible staff number must have an active standard profile with a
                // non-zero team. If it has none, ParamCheck may assign a team through a stored
                // procedure when configuration allows it, and the check then passes.
                if (!ParamCheck("profil", doccreate.TGNrVerantwortlich))
                {
                    return "Profil " + doccreate.TGNrVerantwortlich + " hat kein Team im Standardprofil oder kein Standardprofil";
                }
                if (!ParamCheck("versandoption", doccreate.VersandOption))
                {
                    return "Versandoption  " + doccreate.VersandOption + " ist ungültig";
                }

                // The yesno check above has already limited the value to "true", "false" or empty,
                // so this branch runs only for "true", and then a confirmation address must be
                // given.
                if (doccreate.ConfirmationMail.ToUpper() == "TRUE")
                {
                    if (doccreate.ConfirmationMailAddress.ToString() == "")
                    {
                        return "E-Mailadresse für Confirmation fehlt";
                    }
                }
                // Blank signer numbers become "-1" so the facsimile checks below can test a single
                // value; for example, an empty TGNrUnterschriftLinks becomes "-1" and then fails
                // the facsimile requirement.
                if (doccreate.TGNrUnterschriftLinks.ToString() == "")
                {
                    doccreate.TGNrUnterschriftLinks = "-1";
                }
                if (doccreate.TGNrUnterschriftRechts.ToString() == "")
                {
                    doccreate.TGNrUnterschriftRechts = "-1";
                }

                // A facsimile signature needs a left signer, and each signer that is set needs an
                // image named <number>.jpg. The UnterschriftPath setting is joined to that name
                // with no separator added, so the setting must end with one.
                if (doccreate.FaksimileUnterschrift.ToUpper() == "TRUE")
                {
                    if (doccreate.TGNrUnterschriftLinks.ToString() == "-1")
                    {
                        return "Faksimile Unterschrift benötigt mit den Parameter TGUnterschriftLinks";
                    }
                    else
                    {
                        if (doccreate.TGNrUnterschriftLinks.ToString() != "")
                        {
                            string img = ConfigurationManager.AppSettings["UnterschriftPath"].ToString() + doccreate.TGNrUnterschriftLinks.ToString() + ".jpg";
                            if (!File.Exists(img))
                            {
                                return "Image Unterschrift links " + doccreate.TGNrUnterschriftLinks + " ist nicht vorhanden";
                            }
                        }
                    }

                    // The right signer is optional: at "-1" no image is checked; otherwise a value
                    // of 1234 looks for UnterschriftPath + "1234.jpg".
                    if (doccreate.TGNrUnterschriftRechts.ToString() != "-1")
                    {
                        string img = ConfigurationManager.AppSettings["UnterschriftPath"].ToString() + doccreate.TGNrUnterschriftRechts.ToString() + ".jpg";
                        if (!File.Exists(img))
                        {
                            return "Image Unterschrift rechts " + doccreate.TGNrUnterschriftRechts + " ist nicht vorhanden";
                        }
                    }
                }

                // Sending through the Versandstrasse needs a template type with
                // versandstrasse_moeglich set, plus a dispatch option. The versandoption check
                // above already limited the option to four codes or empty, so only the empty case
                // is left to catch here.
                if (doccreate.Versandstrasse == "true")
                {
                    if (!ParamCheck("doktypversandstrasse", doccreate.VorlagenTypID))
                    {
                        return "Vorlagentyp " + doccreate.VorlagenTypID + " ist nicht für die Versandstrasse konfiguriert";
                    }

                    if (doccreate.VersandOption == "")
                    {
                        return "Versandoption fehlt (A_Post, B1_Post, B2_Post, Einschreiben";
                    }
                }

                return "";
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing configuration key whose null value is converted
                // with ToString, becomes the returned text, so the result is non-empty and counts
                // as a failure.
                return ex.Message;
            }
        }

        /// <summary>
        /// Parses the raw JSON without a fixed shape and checks only Dokumenttyp and Id. A missing
        /// property ends in an exception, and its message is returned as the error.
        /// </summary>
        private string CLM_Verify(ref List<CLMDocItem> clmdocitemlist, ref string json)
        {
            try
            {
                dynamic obj = JsonConvert.DeserializeObject(json);

                if (!ParamCheck("dokumenttyp", obj.Dokumenttyp.ToString()))
                {
                    return "Vorlagentyp " + obj.Dokumenttyp.ToString() + " ist ungültig";
                }

                // An Id that is present but empty fails here.
                if (obj.Id.ToString() == "")
                {
                    return "ID fehlt";
                }

                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Accepts only text that parses as a 64-bit integer, so empty, null, decimal and
        /// out-of-range values are rejected, while a leading sign and surrounding whitespace still
        /// pass. The numeric rules below rely on this before putting the value unquoted into their
        /// queries.
        /// </summary>
        private static bool IsNumeric(string value)
        {
            long number;
            return long.TryParse(value, out number);
        }

        /// <summary>
        /// Returns true when the value suits the named rule and false otherwise, including for
        /// unknown rule names and for any exception raised while querying. Query results are read
        /// from the first table of db.dsdaten after each Get_Tabledata call.
        /// </summary>
        bool ParamCheck(string ParamType, string ParamValue)
        {
            Database.DB db = new Database.DB(connectionstring);
                       
            try
            {
                switch (ParamType)
                {
                    case "partnernr":
                        if (!IsNumeric(ParamValue))
                        {
                            return false;
                        }
                        // The count query returns a single row, and "0" means no partner has that
                        // number.
                        db.Get_Tabledata("Select count(*) from partner where nrpar00=" + ParamValue, false, true);
                        if (db.dsdaten.Tables[0].Rows[0][0].ToString() == "0")
                        {
                            return false;
                        }
                        break;
                    case "dokumenttyp":
                        if (!IsNumeric(ParamValue))
                        {
                            return false;
                        }
                        db.Get_Tabledata("Select count(*) from dokumenttyp where dokumenttypnr=" + ParamValue, false, true);
                        if (db.dsdaten.Tables[0].Rows[0][0].ToString() == "0")
                        {
                            return false;
                        }
                        break;
                    // partnerdokumenttyp accepts any value without checking it.
                    case "partnerdokumenttyp":
                        break;
                    case "tgcreator":
                    case "tgresp":
                    case "tgul":
                    case "tgur":
                    case "tgnr":
                        // Every staff-number alias lets an empty value pass except tgcreator,
                        // which needs a value; a non-empty value must exist in mitarbeiter. Single
                        // quotes are doubled so the value stays inside its SQL string literal, for
                        // example O'X is sent as 'O''X'.
                        if (ParamType == "tgcreator" && ParamValue=="")
                        {
                            return false;
                        }
                        if (ParamValue == "")
                        {
                            return true;
                        }
                        db.Get_Tabledata("Select count(*) from mitarbeiter where tgnummer='" + ParamValue.Replace("'", "''") + "'", false, true);
                        if (db.dsdaten.Tables[0].Rows[0][0].ToString() == "0")
                        {
                            return false;
                        }
                        break;
                    case "yesno":
                        if ((ParamValue != "true") && (ParamValue != "false") && (ParamValue != ""))
                        {
                            return false;
                        }
                        break;
                    case "filetype":

                        if ((ParamValue != "WORD") && (ParamValue != "PDF"))
                        {
                            return false;
                        }
                        break;
                    case "versandoption":
                        // Dispatch options are upper-case codes. Empty passes here, which leaves
                        // requiring an option to CreateDoc_Verify.
                        if ((ParamValue != "A_POST") && (ParamValue != "B1_POST") && (ParamValue != "B2_POST") && (ParamValue != "EINSCHREIBEN") && (ParamValue != ""))
                        {
                            return false;
                        }
                        break;
                    case "doktypversandstrasse":
                        if (!IsNumeric(ParamValue))
                        {
                            return false;
                        }
                        // Reads both dokumenttyp flags, and column 0, versandstrasse_moeglich,
                        // decides this rule. For an unknown type no row comes back, Rows[0]
                        // throws, and the outer catch returns false.
                        db.Get_Tabledata("Select versandstrasse_moeglich, versandstrasse_firstdoc from dokumenttyp where dokumenttypnr=" + ParamValue, false, true);
                        if (Convert.ToInt32(db.dsdaten.Tables[0].Rows[0][0]) == 0)
                        {
                            return false;
                        }
                        break;
                    case "firstdoc":
                        if (!IsNumeric(ParamValue))
                        {
                            return false;
                        }
                        // Same query as doktypversandstrasse, but column 1,
                        // versandstrasse_firstdoc, decides.
                        db.Get_Tabledata("Select versandstrasse_moeglich, versandstrasse_firstdoc from dokumenttyp where dokumenttypnr=" + ParamValue, false, true);
                        if (Convert.ToInt32(db.dsdaten.Tables[0].Rows[0][1]) == 0)
                        {
                            return false;
                        }
                        break;
                    case "profil":
                        // Looks for the staff member's active standard profile, with a null value
                        // treated as empty. Because isnull turns a missing team into 0, both "no
                        // row" and "team 0" count as a failure.
                        db.Get_Tabledata("SELECT isnull(dbo.profil.team,0) as team FROM dbo.mitarbeiter INNER JOIN dbo.profil ON dbo.mitarbeiter.mitarbeiternr = dbo.profil.mitarbeiternr WHERE (dbo.mitarbeiter.aktiv=1 and dbo.profil.aktiv=1 and dbo.profil.standard=1 and dbo.mitarbeiter.tgnummer = '" + (ParamValue ?? "").Replace("'", "''") + "')", false, true);
                        bool ok = true;
                        if (db.dsdaten.Tables[0].Rows.Count == 0)
                        { 
                            ok = false; 
                        }
                        else
                        {
                            if (db.dsdaten.Tables[0].Rows[0][0].ToString() == "0") { ok = false; }
                        }                      
                        // Errors during the repair attempt, including a missing configuration key,
                        // are swallowed, and the result stays whatever ok was before.
                        try
                        {
                            if (!ok)
                            {

                                // Only when UpdateProfilTeam_when_na is exactly "true" is
                                // ondoc_sp_update_profilteam asked to assign a team. A
                                // first-column result of 1 means it did; the second column then
                                // goes into an admin notification mail and the check is turned
                                // into a pass.
                                if (ConfigurationManager.AppSettings["UpdateProfilTeam_when_na"].ToString()=="true")
                                {
                                    // Clears any earlier parameters before adding @tgnummer for
                                    // the stored-procedure call.
                                    db.clear_parameter();
                                    db.add_parameter("@tgnummer", ParamValue);
                                    db.Get_Tabledata("ondoc_sp_update_profilteam", true, false);
                                    if (Convert.ToInt32(db.dsdaten.Tables[0].Rows[0][0]) == 1)
                                    {
                                        mailInhalt minh = new mailInhalt();
                                        minh.typ = 3;
                                        minh.subject = "ONDOC- Team automtatisch zugewiesen ";
                                        minh.message = "Team automatisch zugewiesen: TG:" + ParamValue + ":<br>" + db.dsdaten.Tables[0].Rows[0][1].ToString() + "<br>";
                                        minh.guid =guid;
                                        minh.dokumentid = "";
                                        minh.empfaenger = "";
                                        minh.bezeichnung = "";
                                        minh.partnernr = "";
                                        minh.sendmail = true;
                                        minh.forceadminmail = true;
                                        minh.Herkunftsapplikation = "OnDoc-API";
                                        Send_Confirmation(ref minh);
                                        minh = null;
                                        ok = true;
                                    }
                                }
                        
                            }
                        }
                        catch  { }    
                        // Returns directly, skipping the shared return of true after the switch.
                        return ok;

                    default:
                        // Unknown rule names fail, so a misspelt keyword in a caller makes every
                        // value invalid.
                        return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                db = null;
            }
        }


    }
}
