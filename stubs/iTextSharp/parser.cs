// Stands in for iTextSharp 5 (iTextSharp.text.pdf.parser), which no registry here serves:
// only the members that ESignActiveX calls. The words PdfPig finds on a page are the text chunks.
using UglyToad.PdfPig.Content;

namespace iTextSharp.text.pdf.parser
{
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
        private Word word;

        internal TextRenderInfo(Word word)
        {
            this.word = word;
        }

        public string GetText() { return word.Text; }

        public LineSegment GetDescentLine()
        {
            return Line(word.BoundingBox.Bottom);
        }

        public LineSegment GetAscentLine()
        {
            return Line(word.BoundingBox.Top);
        }

        private LineSegment Line(double y)
        {
            return new LineSegment(new Vector((float)word.BoundingBox.Left, (float)y), new Vector((float)word.BoundingBox.Right, (float)y));
        }
    }

    public static class PdfTextExtractor
    {
        public static string GetTextFromPage(PdfReader reader, int pageNumber, ITextExtractionStrategy strategy)
        {
            foreach (Word word in reader.Document.GetPage(pageNumber).GetWords())
            {
                strategy.RenderText(new TextRenderInfo(word));
            }
            return strategy.GetResultantText();
        }
    }
}
