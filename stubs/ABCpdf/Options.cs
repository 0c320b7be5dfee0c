// Stand-in for ABCpdf12 (paid, can't be had): rectangles, option holders, images and settings.
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace WebSupergoo.ABCpdf12
{
    public enum EngineType { Default, MSHtml, Gecko, Chrome }
    public enum LanguageType { Western }

    /// <summary>A rectangle in points (origin bottom left).</summary>
    public class XRect
    {
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Top { get => Bottom + Height; set => Height = value - Bottom; }
        public void Position(double dLeft, double dBottom) { Left = dLeft; Bottom = dBottom; }
        public void Inset(double dX, double dY) { Left += dX; Bottom += dY; Width -= 2 * dX; Height -= 2 * dY; }
        public string String
        {
            get => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", Left, Bottom, Left + Width, Bottom + Height);
            set { var a = value.Split(' '); Left = D(a[0]); Bottom = D(a[1]); Width = D(a[2]) - Left; Height = D(a[3]) - Bottom; }
        }
        private static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    }

    public class XHtmlOptions
    {
        public EngineType Engine { get; set; }
        public int RetryCount { get; set; }
        public int Timeout { get; set; }
        public bool HideBackground { get; set; }
        public int ImageQuality { get; set; } = 101;
        public bool FontSubstitute { get; set; }
        public bool FontProtection { get; set; }
        public bool FontEmbed { get; set; }
        public bool AddLinks { get; set; }
    }

    public class XRendering { public double DotsPerInch { get; set; } = 72; }
    public class XSaveOptions { public bool Linearize { get; set; } }

    /// <summary>Permission settings; the stand-in writes the document unencrypted.</summary>
    public class XEncryption
    {
        public int Type { get; set; }
        public bool CanChange { get; set; } = true;
        public bool CanCopy { get; set; } = true;
        public bool CanEdit { get; set; } = true;
        public bool CanExtract { get; set; } = true;
        public bool CanPrint { get; set; } = true;
        public bool CanFillForms { get; set; } = true;
        public string OwnerPassword { get; set; }
        public string Password { get; set; }
    }

    public static class XSettings
    {
        internal static string msLicense = "";
        public static void InstallRedistributionLicense(string sLicense) => msLicense = sLicense;
    }

    /// <summary>An image file, held as JPEG for the PDF.</summary>
    public class XImage
    {
        internal byte[] Jpeg; internal int Width, Height;
        public void SetFile(string sPath)
        {
            using (var o = Image.FromFile(sPath)) using (var ms = new MemoryStream())
            {
                Width = o.Width; Height = o.Height;
                // Every image is re-encoded as JPEG here, PNG and GIF included. Transparency is
                // dropped and the pixels go through lossy compression, whereas ABCpdf does not
                // force lossless images into JPEG.
                using (var b = new Bitmap(o)) b.Save(ms, ImageFormat.Jpeg);
                Jpeg = ms.ToArray();
            }
        }
        public void Clear() { Jpeg = null; Width = Height = 0; }
    }
}
