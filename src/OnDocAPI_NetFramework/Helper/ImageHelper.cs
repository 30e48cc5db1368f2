/*
 * CalculateImageSize sets both out values to 0.0 whatever image it is given, and Datamatrix
 * returns null for any input.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;


namespace OnDocAPI_NetFramework.Helper
{
    public class ImageHelper
    {

        public void CalculateImageSize(Image img, out double targetHeight, out double targetWidth)
        { 
                targetHeight = 0.0;
                targetWidth = 0.0;
        }


        public Image Datamatrix(int width, int heigth, int left, int top, List<string> values)
        {
        return null;
        }
    }
}
