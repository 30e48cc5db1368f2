/*
 * Reads and stores signature images kept as <TGNummer>.jpg files in the folder set by the
 * UnterschriftPath app setting. Each routed endpoint first checks the API key for this
 * controller's function name. It then builds a file path from the base folder and the caller's
 * value, and uses IsInSignatureFolder to refuse any path whose directory differs from that folder.
 * The two GET variants return the file as Base64: one wraps it in an APIOK object, the other
 * returns a plain string and falls back to the demo file 1.jpg. The employee-number lookup
 * resolves a TGNummer from the database and delegates to the plain variant, while SaveSignature
 * writes a posted Base64 image.
 */
using API_NetFramework.Models;
using Database;
using Model;
using Newtonsoft.Json;
using SecuringWebApiUsingApiKey.Middleware;
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Image = System.Drawing.Image;

namespace API_NetFramework.Controllers
{
    public class UnterschriftController : ApiController
    {
        /// <summary>
        /// Function name passed to ApiKeyMiddleware.Authorized by each endpoint here.
        /// </summary>
        private string tokenfunction = "Unterschrift";
        /// <summary>
        /// Taken from the EDOKAConnectionstring entry and passed through StringCipher.Decrypt with
        /// a fixed key. It is evaluated whenever a controller instance is created.
        /// </summary>
        private string connectionstring = StringCipher.Decrypt(ConfigurationManager.ConnectionStrings["EDOKAConnectionstring"].ConnectionString, "<connection-string-passphrase>");
        /// <summary>
        /// Shape of the JSON body SaveSignature reads: tgnummer names the target file and b64 holds
        /// the Base64 image bytes.
        /// </summary>
        public class imageclass
        {
            public string tgnummer { get; set; }
            public string b64 { get; set; }
        }

        /// <summary>
        /// Returns the image it is given unchanged, whatever size is passed.
        /// </summary>
        private Image ResizeImage(Image imgToResize, Size size)
        {
            return imgToResize;
        }

        /// <summary>
        /// Resolves a sample file in the base folder and the candidate path to full paths, then
        /// compares their directories case-insensitively. A TGNummer that leads out of the folder
        /// through separators or "..", or into a subfolder, therefore yields false. A null base
        /// counts as empty, so both paths then resolve against the process's current directory.
        /// </summary>
        private static bool IsInSignatureFolder(string basePath, string filePath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath((basePath ?? "") + "1.jpg"));
            string target = Path.GetDirectoryName(Path.GetFullPath(filePath));
            return string.Equals(folder, target, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scales to the given height and keeps the aspect ratio. For example, 400x200 at height
        /// 100 gives ratio 0.25 and a 100x50 result. The source image is disposed, so callers must
        /// not use it afterwards.
        /// </summary>
        private Image ScaleImage(Image image, int height)
        {
            double ratio = (double)height / image.Height;
            int newWidth = Convert.ToInt32(image.Width * ratio);
            int newHeight = Convert.ToInt32(image.Height * ratio);
            Bitmap newImage = new Bitmap(newWidth, newHeight);
            using (Graphics g = Graphics.FromImage(newImage))
                g.DrawImage(image, 0, 0, newWidth, newHeight);
            image.Dispose();
            return newImage;
        }

        /// <summary>
        /// Stretches to exactly the given size, ignoring the aspect ratio.
        /// </summary>
        private Image resizeImage(Image imgToResize, Size size)
        {
            return new Bitmap(imgToResize, size);
        }

        /// <summary>
        /// Fits an image into maxWidth x maxHeight while keeping its aspect ratio. An image already
        /// inside the box comes back as the same object unless bStretch is true, in which case it
        /// is scaled until it touches the box. Comparing the two aspect ratios picks the limiting
        /// side: 300x100 into 200x200 has aspect 3, above 1, so the width becomes 200 and the
        /// height round(100 / 1.5) = 67.
        /// </summary>
        public Image AutoSizeImage(Image oBitmap, int maxWidth, int maxHeight, bool bStretch = false)
        {
            //keep image aspect ratio
            float newWidth = maxWidth;
            float newHeight = maxHeight;
            // set image size to the required width/height
            float MaxAspect;

            // save aspect of required dimensions
            MaxAspect = newWidth / newHeight;

            // save oBitmap dimensions
            int nNewWidth = oBitmap.Width;
            int nNewHeight = oBitmap.Height;

            // save image aspect
            float ImageAspect = (float)nNewWidth / (float)nNewHeight;

            // if image is larger than reqd or stretch flag
            if ((double)nNewWidth > newWidth | (double)nNewHeight > newHeight | bStretch)
            {

                // if image aspect is less than (or equal to) required aspect ratio
                if (ImageAspect <= MaxAspect)
                {

                    // recalc width based on image aspect
                    nNewWidth = Convert.ToInt32(Math.Round(nNewWidth / ((double)nNewHeight / (double)newHeight)));

                    // set height to that of required
                    nNewHeight = Convert.ToInt32(maxHeight);

                    // if image aspect is bigger than required aspect
                }
                else
                {

                    // calculate new height based on image aspect
                    nNewHeight = Convert.ToInt32(Math.Round(nNewHeight / ((double)nNewWidth / (double)newWidth)));

                    // set width to that of required
                    nNewWidth = Convert.ToInt32(maxWidth);

                }
                // end calc new height

                // create a new image
                Bitmap newBitmap = new Bitmap(nNewWidth, nNewHeight);

                // The Graphics is disposed as the using block exits, after the return value is
                // fixed. The new bitmap belongs to the caller, and oBitmap is left as it is.
                using (Graphics graphics = Graphics.FromImage(newBitmap))
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // draw the required image
                    graphics.DrawImage(oBitmap, new Rectangle(0, 0, nNewWidth, nNewHeight));

                    // return the new bitmap
                    return newBitmap;
                }

                // if image is not wider or longer, than reqd or stretch false then return original image
            }
            else
            {
                // This is the caller's own object, so disposing the result also disposes the
                // input.
                return oBitmap;
            }
        }

        /// <summary>
        /// Variant that wraps the Base64 data in an APIOK object and reports a missing file as an
        /// error instead of using the demo signature. Errors are answered with HTTP 400, except
        /// when the error object itself cannot be serialized.
        /// </summary>
        [HttpGet]
        [Route("API/GetUnterschriftAsBase64IL")]
        public IHttpActionResult GetUnterschriftAsBase64IL(string TGNummer, Int32 ImageWidth = 0, Int32 ImageHeight = 0)
        {

            // A failed key check answers 400 with error code -01. The finally only clears the
            // local after the result has been built.
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                Model.APIErrorSimple ret = new Model.APIErrorSimple();
                ret.code = "ONDOC-ERR-GetUnterschrift-01";

                ret.status = "401";
                ret.message = "Invalid Token or API-Key";
                ret.traceid = "";
                ret.field = "";

                try
                {
                    return Content(HttpStatusCode.BadRequest, ret);
                }
                catch
                {
                    return Content(HttpStatusCode.BadRequest, ret);
                }

                finally { ret = null; }
            }


            try
            {


                APILogging.Log(Request, "Start GetUnterschriftAsBase64 TGNummer: " + TGNummer, LogLevelType.Debug);

                string ImageBasePath = System.Configuration.ConfigurationManager.AppSettings["UnterschriftPath"];
                String ImagePath = "";

                // If DemoUnterschrift is exactly YES (case-sensitive), every caller gets 1.jpg
                // whatever the TGNummer. Any other value, or no setting, uses <TGNummer>.jpg.
                if (System.Configuration.ConfigurationManager.AppSettings["DemoUnterschrift"] == "YES")
                {
                    ImagePath = ImageBasePath + "1.jpg";
                }
                else
                {
                    ImagePath = ImageBasePath + TGNummer + ".jpg";
                }

                // A path leaving the folder is answered the same way as a missing file, with code
                // -02.
                if (!IsInSignatureFolder(ImageBasePath, ImagePath) || !System.IO.File.Exists(ImagePath))
                {
                    APILogging.Log(Request, "Unterschrift-Bezug - nicht vorhanden: " + TGNummer + " DEMO-Unterschrfit verwendet", LogLevelType.Info);
                    Model.APIErrorSimple ret = new Model.APIErrorSimple();

                    ret.code = "ONDOC-ERR-GetUnterschrift-02";

                    ret.status = "401";
                    ret.message = "Unterschfit für TGNumemr " + TGNummer + " nicht vorhanden";
                    ret.traceid = "";
                    ret.field = "";

                    try
                    {
                        return Content(HttpStatusCode.BadRequest, ret);
                    }
                    catch (Exception e2)
                    {
                        return Content(HttpStatusCode.BadRequest, ret);
                    }
                    finally { ret = null; }


                }

                try
                {
                    APILogging.Log(Request, "Unterschrift-Bezug: " + TGNummer, LogLevelType.Info);

                    Image image = Image.FromFile(ImagePath);
                    Image resizedimage = null;

                    // Each branch hands on the loaded image itself, so the response carries the
                    // file's original pixels. In case 0, a missing DefaultImageWidth or
                    // DefaultImageHeight setting converts to 0, while a non-numeric one throws
                    // into the catch below.
                    switch (ImageWidth)
                    {
                        case -1:
                            //orginalgröße wird verwendet
                            resizedimage = image;
                            break;

                        case 0:
                            //default Werte werden verwendet

                            ImageWidth = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["DefaultImageWidth"]);
                            ImageHeight = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["DefaultImageHeight"]);


                            resizedimage = image;
                            break;

                        default:


                            resizedimage = image;


                            break;
                    }


                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The GUID name keeps concurrent requests from writing the same temporary
                        // file. Saving the loaded image re-encodes it in the file's own format.
                        string filename = ImageBasePath + Guid.NewGuid().ToString() + ".jpg";
                        resizedimage.Save(filename);
                        // From here resizedimage points to the reloaded copy. The first object is
                        // still referenced by image and is released with it below.
                        resizedimage = Image.FromFile(filename);

                        resizedimage.Save(ms, resizedimage.RawFormat);
                        byte[] byteImage = ms.ToArray();

                        resizedimage.Dispose();
                        ms.Dispose();

                        // Deletion works only after the reloaded copy is disposed, because
                        // FromFile holds the file open.
                        File.Delete(filename);

                        image.Dispose();
                        image = null;
                        resizedimage = null;

                        Model.APIOK ok = new Model.APIOK();

                        ok.code = "200";
                        ok.status = "200";
                        ok.message = "";
                        ok.documentid = "";
                        ok.file = Convert.ToBase64String(byteImage);

                        try
                        {
                            return Ok(ok);
                        }
                        catch (Exception ex)
                        {

                        }
                        finally { ok = null; }

                        return Ok(Convert.ToBase64String(byteImage));
                    }



                }

                catch (Exception e)
                {
                    // Failures while loading or encoding, such as a corrupt file or an unreadable
                    // default size, answer 400 with the exception message. Only a failing JSON
                    // serialization falls back to 500.
                    APILogging.Log(Request, e.Message, LogLevelType.Error);
                    Model.APIErrorSimple ret = new Model.APIErrorSimple();

                    ret.code = "ONDOC-ERR-GetUnterschrift-02";

                    ret.status = "401";
                    ret.message = e.Message;
                    ret.traceid = "";
                    ret.field = "";

                    try
                    {
                        return BadRequest(JsonConvert.SerializeObject(ret));
                    }
                    catch (Exception ex)
                    {
                        return Content(HttpStatusCode.InternalServerError, e.Message);
                    }
                    finally { ret = null; }



                }



            }
            catch (Exception e)
            {
                // Reached for errors outside the inner block, for example illegal path characters
                // in TGNummer, which make Path.GetFullPath throw. These are answered with code
                // -03.
                APILogging.Log(Request, e.Message, LogLevelType.Error);
                Model.APIErrorSimple ret = new Model.APIErrorSimple();

                ret.code = "ONDOC-ERR-GetUnterschrift-03";

                ret.status = "500";
                ret.message = e.Message;
                ret.traceid = "";
                ret.field = "";


                try
                {
                    return BadRequest(JsonConvert.SerializeObject(ret));
                }
                catch (Exception ex)
                {
                    return Content(HttpStatusCode.InternalServerError, e.Message);
                }
                finally { ret = null; }




            }

        }




        /// <summary>
        /// Plain-string variant. Unauthorised calls get 401, and an unknown or out-of-folder
        /// TGNummer falls back to the demo file 1.jpg. Any failure is answered with 500 and the
        /// exception message.
        /// </summary>
        [HttpGet]
        [Route("API/GetUnterschriftAsBase64")]
        public IHttpActionResult GetUnterschriftAsBase64(string TGNummer, Int32 ImageWidth = 0, Int32 ImageHeight = 0)
        {
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }

            try
            {


                APILogging.Log(Request, "Start GetUnterschriftAsBase64 TGNummer: " + TGNummer, LogLevelType.Debug);

                string ImageBasePath = System.Configuration.ConfigurationManager.AppSettings["UnterschriftPath"];
                String ImagePath = "";

                if (System.Configuration.ConfigurationManager.AppSettings["DemoUnterschrift"] == "YES")
                {
                    ImagePath = ImageBasePath + "1.jpg";
                }
                else
                {
                    ImagePath = ImageBasePath + TGNummer + ".jpg";
                }

                if (!IsInSignatureFolder(ImageBasePath, ImagePath) || !System.IO.File.Exists(ImagePath))
                {
                    APILogging.Log(Request, "Unterschrift-Bezug - nicht vorhanden: " + TGNummer + " DEMO-Unterschrfit verwendet", LogLevelType.Info);
                    // The fallback needs 1.jpg to exist in the folder. Without it, FromFile throws
                    // and the caller gets 500.
                    ImagePath = ImageBasePath + "1.jpg";
                }

                try
                {
                    APILogging.Log(Request, "Unterschrift-Bezug: " + TGNummer, LogLevelType.Info);

                    Image image = Image.FromFile(ImagePath);
                    Image resizedimage = null;

                    // As in the wrapped variant, every branch keeps the loaded image, so the size
                    // arguments do not change the output.
                    switch (ImageWidth)
                    {
                        case -1:
                            //orginalgröße wird verwendet
                            resizedimage = image;
                            break;

                        case 0:
                            //default Werte werden verwendet

                            ImageWidth = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["DefaultImageWidth"]);
                            ImageHeight = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["DefaultImageHeight"]);


                            resizedimage = image;
                            break;

                        default:


                            resizedimage = image;


                            break;
                    }


                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Same temporary-file round trip as above: write under a unique name,
                        // reload, encode to the stream, then delete.
                        string filename = ImageBasePath + Guid.NewGuid().ToString() + ".jpg";
                        resizedimage.Save(filename);
                        resizedimage = Image.FromFile(filename);

                        resizedimage.Save(ms, resizedimage.RawFormat);
                        byte[] byteImage = ms.ToArray();

                        resizedimage.Dispose();
                        ms.Dispose();

                        File.Delete(filename);

                        image.Dispose();
                        image = null;
                        resizedimage = null;
                        return Ok(Convert.ToBase64String(byteImage));
                    }



                }

                catch (Exception e)
                {
                    APILogging.Log(Request, e.Message, LogLevelType.Error);

                    return Content(HttpStatusCode.InternalServerError, e.Message);


                }



            }
            catch (Exception e)
            {
                APILogging.Log(Request, e.Message, LogLevelType.Error);

                return Content(HttpStatusCode.InternalServerError, e.Message);


            }

        }



        /// <summary>
        /// Looks up the TGNummer for an employee number and returns whatever
        /// GetUnterschriftAsBase64 returns, including its demo fallback. ImageWith is passed on as
        /// the width.
        /// </summary>
        [HttpGet]
        [Route("API/GetUnterschriftAsBase64ByMitarbeiternr")]
        public IHttpActionResult GetUnterschriftAsBase64ByMitarbeiternr(string MaNr, Int32 ImageWith = 0, Int32 ImageHeight = 0)
        {
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }
            try
            {
                //Get TGNummer
                Database.DB db = new Database.DB(connectionstring);
                // Single quotes in MaNr are doubled before it goes into the SQL literal, and a
                // null MaNr becomes an empty string.
                db.Get_Tabledata("Select TGNummer from mitarbeiter where mitarbeiternr = '" + (MaNr ?? "").Replace("'", "''") + "'", false, true, null);
                string TGNummer = "";
                // Any failure reading the first cell, such as an empty result, is treated as an
                // unknown employee and answered with 404.
                try
                {
                    TGNummer = db.dsdaten.Tables[0].Rows[0][0].ToString();
                }
                catch
                {
                    APILogging.Log(Request, "TGNummer für Mitarbeiter nicht vorhanden Mitarbeiternr: " + MaNr, LogLevelType.Debug);

                    return Content(HttpStatusCode.NotFound, "Mitarbeiternr: " + MaNr + " not found");

                }
                db = null;
                // The delegated call checks the API key again on the same request.
                return GetUnterschriftAsBase64(TGNummer, ImageWith, ImageHeight);
            }
            catch (Exception e)
            {
                APILogging.Log(Request, e.Message, LogLevelType.Error);

                return Content(HttpStatusCode.InternalServerError, e.Message);
            }
        }




        /// <summary>
        /// Reports with 200 or 404 whether &lt;TGNummer&gt;.jpg exists in the signature folder,
        /// echoing the TGNummer as the body. A path leaving the folder counts as not found, and the
        /// demo setting is not consulted here.
        /// </summary>
        [HttpGet]
        [Route("API/CheckSignature")]
        public IHttpActionResult CheckSignature(string TGNummer)
        {
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }


            try
            {
                string basePath = System.Configuration.ConfigurationManager.AppSettings["UnterschriftPath"];
                string filename = basePath + TGNummer + ".jpg";

                if (IsInSignatureFolder(basePath, filename) && File.Exists(filename))
                {
                    return Content(HttpStatusCode.OK, TGNummer);
                }
                else
                {
                    return Content(HttpStatusCode.NotFound, TGNummer);
                }



            }
            catch (Exception e)
            {
                APILogging.Log(Request, e.Message, LogLevelType.Error);

                return Content(HttpStatusCode.InternalServerError, e.Message);
            }
        }




        [HttpPost]
        [Route("API/SaveSignature")]

        public IHttpActionResult SaveSignature()
        {
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                return Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
            }


            try
            {
                // The raw body is read synchronously by blocking on the asynchronous read.
                string input = Request.Content.ReadAsStringAsync().Result;
                imageclass ic = new imageclass();
                // A body that is not JSON throws into the catch and gives 500. A body of JSON null
                // leaves ic null, so the logging line then throws as well.
                ic = JsonConvert.DeserializeObject<imageclass>(input);

                Models.APILogging.Log(Request, "Unterschriften-Image gespeichert - " + ic.tgnummer, LogLevelType.Info);

                string UnterschriftPath = System.Configuration.ConfigurationManager.AppSettings["UnterschriftPath"];

                string targetPath = UnterschriftPath + ic.tgnummer + ".jpg";
                // The folder check runs before decoding, so a bad TGNummer gets 400 without
                // touching the disk. An existing file of the same name is overwritten.
                if (!IsInSignatureFolder(UnterschriftPath, targetPath))
                {
                    return Content(HttpStatusCode.BadRequest, "Invalid TGNummer");
                }

                // Invalid Base64 throws a FormatException and ends in 500. The bytes are written
                // as given, with no check that they form a JPEG.
                Byte[] bytes = Convert.FromBase64String(ic.b64);
                System.IO.File.WriteAllBytes(targetPath, bytes);

                Database.DB db = new DB(connectionstring);

                return Ok(ic.tgnummer);



            }
            catch (Exception e)
            {
                APILogging.Log(Request, e.Message, LogLevelType.Error);

                return Content(HttpStatusCode.InternalServerError, e.Message);
            }
        }


    }





    /// <summary>
    /// Action result that returns a file as a 200 response body, with the Content-Type defaulting
    /// to image/jpeg.
    /// </summary>
    public class FileResult : IHttpActionResult
    {
        private readonly string filePath;
        private readonly string contentType;

        public FileResult(string filePath, string contentType = null)
        {
            this.filePath = filePath;
            this.contentType = contentType;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The file is opened only when the result executes, so a missing file fails at that
            // point. The StreamContent takes the stream and disposes it along with the response.
            return Task.Run(() =>
            {
                var response = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StreamContent(File.OpenRead(filePath))
                };
                var ct = contentType ?? "image/jpeg";

                response.Content.Headers.ContentType = new MediaTypeHeaderValue(ct);
                return response;
            }, cancellationToken);
        }
    }
}
