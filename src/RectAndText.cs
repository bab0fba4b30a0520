using System.Text;
using iTextSharp.text;

/// <summary>
/// A rectangle of the page with the text of the chunks found in it.
/// </summary>
public class RectAndText {
    public Rectangle Rect;
    public StringBuilder Text;
}
