// Stands in for iTextSharp 5 (iTextSharp.text), which no registry here serves:
// only the members that ESignActiveX calls.
using System.Drawing;
using System.IO;

namespace iTextSharp.text
{
    public class Rectangle
    {
        private float llx, lly, urx, ury;

        public Rectangle(float llx, float lly, float urx, float ury)
        {
            this.llx = llx;
            this.lly = lly;
            this.urx = urx;
            this.ury = ury;
        }

        public float Left { get { return llx; } }
        public float Right { get { return urx; } }
        public float Bottom { get { return lly; } }
        public float Top { get { return ury; } }

        public override bool Equals(object obj)
        {
            Rectangle other = obj as Rectangle;
            return other != null && other.llx == llx && other.lly == lly && other.urx == urx && other.ury == ury;
        }

        public override int GetHashCode()
        {
            return llx.GetHashCode() ^ lly.GetHashCode() ^ urx.GetHashCode() ^ ury.GetHashCode();
        }
    }

    /// <summary>A decoded picture: its RGB samples and its alpha as a separate gray mask.</summary>
    public class Image
    {
        internal int Width, Height;
        internal byte[] Rgb, Alpha;

        /// <summary>
        /// iText keeps the encoded picture in its own format; this stub decodes every pixel through
        /// System.Drawing into raw RGB and alpha arrays.
        /// </summary>
        public static Image GetInstance(byte[] imgb)
        {
            using (Bitmap bitmap = new Bitmap(new MemoryStream(imgb)))
            {
                Image image = new Image { Width = bitmap.Width, Height = bitmap.Height };
                image.Rgb = new byte[image.Width * image.Height * 3];
                image.Alpha = new byte[image.Width * image.Height];
                for (int y = 0; y < image.Height; y++)
                {
                    for (int x = 0; x < image.Width; x++)
                    {
                        Color c = bitmap.GetPixel(x, y);
                        int i = y * image.Width + x;
                        image.Rgb[3 * i] = c.R;
                        image.Rgb[3 * i + 1] = c.G;
                        image.Rgb[3 * i + 2] = c.B;
                        image.Alpha[i] = c.A;
                    }
                }
                return image;
            }
        }
    }
}
