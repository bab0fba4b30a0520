// Stands in for iTextSharp 5 (iTextSharp.text.pdf.parser), which no registry here serves:
// only the members that ESignActiveX calls. A text chunk is a run of PdfPig's letters on a page, each
// starting where the one before it ended, as one string shown by the page's content draws them.
using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace iTextSharp.text.pdf.parser
{
    /// <summary>
    /// Only RenderText and GetResultantText are here, and only RenderText is called; the iText
    /// strategy also gets BeginTextBlock, EndTextBlock and RenderImage.
    /// </summary>
    public interface ITextExtractionStrategy
    {
        void RenderText(TextRenderInfo renderInfo);
        string GetResultantText();
    }

    public class ImageRenderInfo
    {
    }

    public class Vector
    {
        public const int I1 = 0;
        public const int I2 = 1;
        private float[] vals;

        public Vector(float x, float y)
        {
            vals = new float[] { x, y };
        }

        public float this[int index] { get { return vals[index]; } }
    }

    public class LineSegment
    {
        private Vector startPoint, endPoint;

        public LineSegment(Vector startPoint, Vector endPoint)
        {
            this.startPoint = startPoint;
            this.endPoint = endPoint;
        }

        public Vector GetStartPoint() { return startPoint; }
        public Vector GetEndPoint() { return endPoint; }
    }

    public class TextRenderInfo
    {
        private List<Letter> letters;

        internal TextRenderInfo(List<Letter> letters)
        {
            this.letters = letters;
        }

        public string GetText() { return string.Concat(letters.Select(l => l.Value)); }

        /// <summary>
        /// Uses the lowest glyph box bottom (and, for ascent, the highest top), where iText uses
        /// the font's descent and ascent, so these lines hug the drawn glyphs.
        /// </summary>
        public LineSegment GetDescentLine()
        {
            return Line(letters.Min(l => l.GlyphRectangle.Bottom));
        }

        public LineSegment GetAscentLine()
        {
            return Line(letters.Max(l => l.GlyphRectangle.Top));
        }

        private LineSegment Line(double y)
        {
            return new LineSegment(new Vector((float)letters[0].StartBaseLine.X, (float)y), new Vector((float)letters[letters.Count - 1].EndBaseLine.X, (float)y));
        }
    }

    public static class PdfTextExtractor
    {
        public static string GetTextFromPage(PdfReader reader, int pageNumber, ITextExtractionStrategy strategy)
        {
            List<Letter> chunk = new List<Letter>();
            foreach (Letter letter in reader.Document.GetPage(pageNumber).Letters)
            {
                if (chunk.Count > 0 && !Touches(chunk[chunk.Count - 1].EndBaseLine, letter.StartBaseLine))
                {
                    strategy.RenderText(new TextRenderInfo(chunk));
                    chunk = new List<Letter>();
                }
                chunk.Add(letter);
            }
            if (chunk.Count > 0)
            {
                strategy.RenderText(new TextRenderInfo(chunk));
            }
            return strategy.GetResultantText();
        }

        private static bool Touches(PdfPoint end, PdfPoint start)
        {
            return Math.Abs(end.X - start.X) < 0.5 && Math.Abs(end.Y - start.Y) < 0.5;
        }
    }
}
