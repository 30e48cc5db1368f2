/*
 * Serves stored images as Base64 strings. GetImageAsBase64 looks up an image id in imageids.xml
 * under the folder set by the ImagePath app setting, loads that file, optionally scales it with
 * ResizeImage and returns the encoded bytes. The width argument picks the mode: -1 keeps the file
 * as it is, 0 scales to the width and height recorded in the XML, and any other value scales into
 * the requested box. Before encoding, the result passes through a temporary file with a unique
 * name in the same folder, so that folder must be writable.
 */
using API_NetFramework.Models;
using Database;
using Model;
using Newtonsoft.Json;
using SecuringWebApiUsingApiKey.Middleware;
using System;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.Services.Description;

namespace API_NetFramework.Controllers
{
    public class ImageController : ApiController
    {
        private string tokenfunction = "Image";

        // https://codereview.stackexchange.com/questions/184222/resizing-an-image-proportionally
        private Image ResizeImage(Image imgToResize, Size size)
        {
            //Get the image current width
            int sourceWidth = imgToResize.Width;
            //Get the image current height
            int sourceHeight = imgToResize.Height;
            // Scales proportionally. Each axis gets its own factor, and the smaller one is used so
            // the result fits inside the box. For example, 800x600 into 400x400 gives factors 0.5
            // and 0.667, so 0.5 is used and the result is 400x300.
            float nPercent = 0;
            float nPercentW = 0;
            float nPercentH = 0;
            //Calulate  width with new desired size
            nPercentW = ((float)size.Width / (float)sourceWidth);
            //Calculate height with new desired size
            nPercentH = ((float)size.Height / (float)sourceHeight);

            // Without a height the width alone sets the scale.
            nPercent = size.Height > 0 ? Math.Min(nPercentW, nPercentH) : nPercentW;
            //New Width
            int destWidth = (int)(sourceWidth * nPercent);
            //New Height
            int destHeight = (int)(sourceHeight * nPercent);
            // The int casts truncate the sizes. A width below -1 gives a negative factor, and a
            // factor that drops a side to 0 makes the Bitmap constructor throw; this method has no
            // handler for that.
            Bitmap b = new Bitmap(destWidth, destHeight);
            Graphics g = Graphics.FromImage(b);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Draw image with new width and height
            g.DrawImage(imgToResize, 0, 0, destWidth, destHeight);
            // Only the Graphics is released here. The new Bitmap goes to the caller, which then
            // owns it.
            g.Dispose();
            return b;
        }
        /// <summary>
        /// Stretches to exactly the given size, ignoring the aspect ratio.
        /// </summary>
        private Image resizeImage(Image imgToResize, Size size)
        {
            return new Bitmap(imgToResize, size);
        }

        [HttpGet]
        [Route("API/GetImageAsBase64")]
        public IHttpActionResult GetImageAsBase64(int imageid, Int32 ImageWidth = 0, Int32 ImageHeight = 0)
        {
            // Joined directly with file names, so the setting needs its trailing separator.
            string ImageBasePath = System.Configuration.ConfigurationManager.AppSettings["ImagePath"];
            string ImagePath = "";
            Int32 ImageORGWidth = 0;
            Int32 ImageORGHeight = 0;

            Models.APILogging.Log(Request, "Image-Bezug: " + imageid.ToString(), LogLevelType.Info);

            DataSet ds = new DataSet();
            // Columns of the first table are used by position: 0 is the id, 1 the path relative to
            // the base folder, 2 the width and 3 the height.
            ds.ReadXml(ImageBasePath + "imageids.xml");
            ImagePath = "";

            // The loop does not stop at a match, so if ids are duplicated the last matching row
            // wins.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                if (Convert.ToInt32(dr[0]) == imageid)
                {
                    ImageORGHeight = Convert.ToInt32(dr[3]);
                    ImageORGWidth = Convert.ToInt32(dr[2]);
                    ImagePath = ImageBasePath + dr[1].ToString();
                }
            }
            ds.Dispose();
            string _Path = ImagePath;
            // An id with no matching row leaves the path empty, and the request is answered with
            // 404.
            if (_Path == "")
            {
                Models.APILogging.Log(Request, "Image-Bezug - nicht vorhanden: " + imageid.ToString(), LogLevelType.Info);
                return Content(HttpStatusCode.NotFound, "Image ID: " + imageid.ToString() + "nicht gefunden");
            }
            // Image.FromFile keeps the file open until the Image is disposed at the end.
            Image image = Image.FromFile(_Path);
            Image resizedimage = null;

            switch (ImageWidth)
            {
                case -1:
                    //orginalgröße wird verwendet
                    resizedimage = image;
                    break;

                // Scales to the size stored in the XML row. If that equals the file's real size,
                // the factor is 1.
                case 0:
                    //default Werte werden verwendet
                    ImageWidth = ImageORGWidth;
                    ImageHeight = ImageORGHeight;
                    Bitmap img = new Bitmap(image);
                    resizedimage = ResizeImage(img, new Size(ImageWidth, ImageHeight));
                    img.Dispose();
                    break;

                // Scales into the requested box. A height of 0 or below lets the width alone set
                // the scale, so width 200 on an 800x600 file gives 200x150.
                default:

                    Bitmap bitmap = new Bitmap(image);
                    resizedimage = ResizeImage(bitmap, new Size(ImageWidth, ImageHeight));
                    bitmap.Dispose();

                    break;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                // The result is saved under a GUID name and read back so that it carries a
                // file-backed RawFormat. A Bitmap drawn in memory has no encoder for its own
                // RawFormat, so saving it to the stream by that format would fail.
                string filename = ImageBasePath + Guid.NewGuid().ToString() + ".jpg";
                resizedimage.Save(filename);
                resizedimage.Dispose();
                resizedimage = Image.FromFile(filename);

                resizedimage.Save(ms, resizedimage.RawFormat);
                byte[] byteImage = ms.ToArray();

                resizedimage.Dispose();
                ms.Dispose();

                // Deletion must come after the reloaded copy is disposed, because FromFile holds
                // the file open.
                File.Delete(filename);

                image.Dispose();
                image = null;
                resizedimage = null;
                return Ok(Convert.ToBase64String(byteImage));
            }
        }
    }
}
