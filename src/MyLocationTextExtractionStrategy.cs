using System;
using System.Text;
using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.pdf.parser;

/// <summary>
/// Custom implementation of the <code>TextExtractionStrategy</code> interface.
/// </summary>
/// <remarks>TextExtractionStrategy to extract a given region from a page.</remarks>
public class MyLocationTextExtractionStrategy : ITextExtractionStrategy {
    //List that will contain all the text per Rectangle objects
    public List<RectAndText> myPoints = new List<RectAndText>();
    //Text of every Chunk will be added to this object
    private StringBuilder result = new StringBuilder();
   
    /// <summary>
    /// Keeps only chunks whose vertical span crosses a listed coordinate, and groups their text by
    /// the chunk's exact rectangle.
    /// </summary>
    public void RenderText(TextRenderInfo renderInfo) {
        LineSegment descentLine = renderInfo.GetDescentLine();
        LineSegment ascentLine = renderInfo.GetAscentLine();
        //See if the current chunk is in the rectangle
            if (!ContainsZoomWords(descentLine.GetStartPoint(), ascentLine.GetEndPoint())) return;

            Vector bottomLeft = descentLine.GetStartPoint();
            Vector topRight = ascentLine.GetEndPoint();
            // Corners are the start of the descent line and the end of the ascent line, so the
            // rectangle covers the chunk's full height.
            Rectangle chunkRect = new Rectangle(bottomLeft[Vector.I1], bottomLeft[Vector.I2], topRight[Vector.I1], topRight[Vector.I2]);
            //Check if the list already contains Rectangle object
            int matchingIndex = myPoints.FindIndex(r=>r.Rect.Equals(chunkRect));
            // Chunks are merged only when Rect.Equals matches, so an offset of any size starts a
            // new entry.
            if (matchingIndex==-1) {
                StringBuilder text = new StringBuilder();
                    text.Append("<SUP>").Append(renderInfo.GetText()).Append("</SUP>");

                RectAndText nwObj = new RectAndText();
                nwObj.Text = text;
                nwObj.Rect = chunkRect;
                //Create new entry
                myPoints.Add(nwObj);
            } else {
                //If the list already contains rect obj, then add current chunk to the text already present
            var obj = myPoints[matchingIndex];
            StringBuilder text = obj.Text;
                    text.Append("<SUP>").Append(renderInfo.GetText()).Append("</SUP>");
            }
    }

    public void RenderImage(ImageRenderInfo renderInfo) {
        //No need to process images
    }

    public void BeginTextBlock() {
        //Not required
    }

    public void EndTextBlock(){
        //Not required
    }


    public String GetResultantText() {
        // Clearing first stops repeated calls from returning the text twice.
        result.Clear();
         //Loop through the list so that all matched texts could be collected together in one string                
        foreach (var kvp in myPoints){
            StringBuilder obj = kvp.Text;
            result.Append(obj);        
        }        
        return result.ToString();
    }


    /// <summary>
    /// An entry like "Officer Esign{2,116,591}" splits into three parts and gives cordX 116 and
    /// cordY 591. A chunk from y 585 to 600 matches it. The chunk's x is never compared, and only
    /// cordX below 256 counts.
    /// </summary>
    public bool ContainsZoomWords(Vector start, Vector end) {
        String[] words = Allwords.Split(new char[] { '$' });
        for (int i = 0; i < words.Length; i++) {
            String[] parts = words[i].Split(new char[] { ',' });
            // Entries without coordinates, such as "name_line", are skipped.
            if (parts.Length < 3) continue;

            float cordX = float.Parse(parts[1]);
            float cordY = float.Parse(parts[2].TrimEnd('}'));

            if( !((start[Vector.I2] > cordY) || (end[Vector.I2]<cordY)) && (cordX < 256))
                return true;
        }
        return false;
    }

    #region "Account Specific"
    // Account-specific
    private static String Allwords = defaultWords();
    private static String defaultWords() {
        return "name_line$name_line$name_line$name_line$name_line$name_line$name_line$name_line$name_line$name_line$name_line$name_line$name_line$name_line$name_line$name_line$Officer Esign{2,116,591}$officier_esign{2,116,555}$office_esign{2,116,555}$digitalesign_ofDDO{2,100,570}";
    }
    #endregion

}
