// Stands in for iTextSharp 5 (iTextSharp.text.pdf), which no registry here serves:
// only the members that ESignActiveX calls. PdfPig reads the document.
using System;
using System.Collections.Generic;
using System.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Tokens;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        internal byte[] Bytes;
        internal PdfDocument Document;

        public PdfReader(byte[] pdfIn)
        {
            Bytes = pdfIn;
            Document = PdfDocument.Open(pdfIn);
        }

        public PdfReader(string filename) : this(File.ReadAllBytes(filename))
        {
        }

        public int NumberOfPages { get { return Document.NumberOfPages; } }

        public AcroFields AcroFields { get { return new AcroFields(this); } }
    }

    public class AcroFields
    {
        private PdfReader reader;

        internal AcroFields(PdfReader reader)
        {
            this.reader = reader;
        }

        /// <summary>The names of the signature fields that carry a signature value.</summary>
        public List<string> GetSignatureNames()
        {
            List<string> names = new List<string>();
            AcroForm form;
            if (reader.Document.TryGetForm(out form))
            {
                foreach (AcroFieldBase field in form.Fields)
                {
                    if (field is AcroSignatureField && field.Dictionary.ContainsKey(NameToken.V))
                    {
                        names.Add(field.Information.PartialName);
                    }
                }
            }
            return names;
        }
    }

    public class PdfStamper
    {
        public PdfSignatureAppearance SignatureAppearance { get; private set; }

        /// <summary>Signing always appends to the original bytes, so earlier signatures stay valid.</summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            // pdfVersion, tempFile and append are ignored; iText given append false rewrites the
            // whole file rather than adding an update.
            return new PdfStamper { SignatureAppearance = new PdfSignatureAppearance(reader, os) };
        }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode
        {
            GRAPHIC
        }

        internal PdfReader Reader;
        internal Stream Output;
        internal Rectangle Rect;
        internal int Page;
        internal string FieldName;

        internal PdfSignatureAppearance(PdfReader reader, Stream os)
        {
            Reader = reader;
            Output = os;
        }

        public Image SignatureGraphic { get; set; }
        public string Reason { get; set; }
        public string Location { get; set; }
        public RenderingMode SignatureRenderingMode { get; set; }

        /// <summary>
        /// iText throws for a field name that contains a dot or already names a field of the
        /// document; this stub takes any name.
        /// </summary>
        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Rect = new Rectangle(Math.Min(pageRect.Left, pageRect.Right), Math.Min(pageRect.Bottom, pageRect.Top),
                Math.Max(pageRect.Left, pageRect.Right), Math.Max(pageRect.Bottom, pageRect.Top));
            Page = page;
            FieldName = fieldName;
        }
    }
}
