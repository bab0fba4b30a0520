/*
 * Builds small uncompressed PDFs by hand, signs one in a visible field with iTextSharp, and reads
 * signatures back with PdfPig and BouncyCastle. Make writes numbered objects and a cross-reference
 * table whose offsets it computes as it goes. SignedIn adds a signature to an existing PDF.
 * Signatures checks each signature's CMS over its ByteRange and asserts that the signer is
 * TestStore.Signer, so both signing and checking rely on TestStore's static setup.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Tokens;
using Xunit;

namespace ESignActiveX.Tests
{
    /// <summary>Makes the test's PDFs, and reads back the signatures of a signed one.</summary>
    public static class TestPdf
    {
        public class Signature
        {
            public string Field, Reason, Location, Digest;
            public int? Page;
            /// <summary>
            /// Offset just past the second ByteRange span: a ByteRange of [0 800 900 300] gives
            /// 1200.
            /// </summary>
            public long End;
        }

        /// <summary>The labels that a signature is placed on, each where the control's word list looks for it.</summary>
        public const string Labels = " BT /F1 12 Tf 100 570 Td (Digital ESign of DDO) Tj 16 21 Td (Officer ESign) Tj ET";

        /// <summary>
        /// Objects are numbered from 1: catalog, page tree, font, one page each, then one content
        /// stream that every page shares, so two pages give page objects 4 and 5 and content object
        /// 6.
        /// </summary>
        public static byte[] Make(int pages, string labels = "")
        {
            List<string> objects = new List<string> { "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Count " + pages + "/Kids[" + string.Join(" ", Enumerable.Range(0, pages).Select(i => (4 + i) + " 0 R")) + "]>>",
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>" };
            // Each repeated line moves the text position down one unit. The labels come after ET
            // as a separate text block.
            string text = "BT /F1 12 Tf 72 700 Td (Officer ESign) Tj" + string.Concat(Enumerable.Repeat(" 0 -1 Td (a line of the letter) Tj", 1200)) + " ET" + labels;
            for (int i = 0; i < pages; i++)
            {
                objects.Add("<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Resources<</Font<</F1 3 0 R>>>>/Contents " + (4 + pages) + " 0 R>>");
            }
            // Length counts characters, which equals bytes because the whole file is encoded as
            // ASCII.
            objects.Add("<</Length " + text.Length + ">>stream\n" + text + "\nendstream");
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // The offset is taken before the object is written. A StringBuilder length is a
                // byte offset here because every character is ASCII.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // Entry 0 is the free head of the list, so the table has one more entry than there are
            // objects. Each entry ends in CR LF to keep the fixed twenty-byte length.
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f\r\n");
            offsets.ForEach(o => pdf.Append(o.ToString("D10")).Append(" 00000 n\r\n"));
            pdf.Append("trailer\n<</Size ").Append(objects.Count + 1).Append("/Root 1 0 R>>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>Signs the PDF in the named field on its first page, as another signer before the control would.</summary>
        public static byte[] SignedIn(byte[] pdf, string field)
        {
            MemoryStream signed = new MemoryStream();
            // The last argument true appends the signature as an incremental update, which leaves
            // the earlier bytes and any earlier signatures intact.
            PdfSignatureAppearance appearance = PdfStamper.CreateSignature(new PdfReader(pdf), signed, '\0', null, true).SignatureAppearance;
            MemoryStream png = new MemoryStream();
            new Bitmap(2, 2).Save(png, ImageFormat.Png);
            appearance.SignatureGraphic = iTextSharp.text.Image.GetInstance(png.ToArray());
            appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(72, 72, 144, 144), 1, field);
            // SHA-1 digest in a detached CMS. No CRLs, OCSP or timestamp are used, and the
            // estimated size 0 leaves the space reserved for Contents to iTextSharp.
            MakeSignature.SignDetached(appearance, new X509Certificate2Signature(TestStore.Signer, "SHA-1"),
                new[] { new X509CertificateParser().ReadCertificate(TestStore.Signer.RawData) }, null, null, null, 0, CryptoStandard.CMS);
            return signed.ToArray();
        }

        /// <summary>
        /// The signatures of the PDF, each checked: its CMS is the test signer's and verifies over the bytes of its ByteRange.
        /// </summary>
        public static List<Signature> Signatures(byte[] pdf)
        {
            List<Signature> signatures = new List<Signature>();
            using (PdfDocument document = PdfDocument.Open(pdf))
            {
                AcroForm form;
                Assert.True(document.TryGetForm(out form));
                foreach (AcroSignatureField field in form.Fields.OfType<AcroSignatureField>())
                {
                    // V must be an indirect reference to the signature dictionary, otherwise a
                    // cast throws.
                    DictionaryToken value = (DictionaryToken)document.Structure.GetObject(((IndirectReferenceToken)field.Dictionary.Data["V"]).Data).Data;
                    long[] range = ((ArrayToken)value.Data["ByteRange"]).Data.Select(t => ((NumericToken)t).Long).ToArray();
                    // The signed bytes are the two spans around the Contents hex string. Take
                    // starts at offset 0, so range[0] is taken as 0: a range of [0 100 200 50]
                    // yields bytes 0–99 and 200–249.
                    byte[] content = pdf.Take((int)range[1]).Concat(pdf.Skip((int)range[2]).Take((int)range[3])).ToArray();
                    CmsSignedData cms = new CmsSignedData(new CmsProcessableByteArray(content), ((HexToken)value.Data["Contents"]).Bytes.ToArray());
                    // Single fails the test unless the CMS has exactly one signer.
                    SignerInformation signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
                    X509Certificate certificate = cms.GetCertificates("Collection").GetMatches(signer.SignerID).Cast<X509Certificate>().Single();
                    Assert.Equal(TestStore.Signer.RawData, certificate.GetEncoded());
                    Assert.True(signer.Verify(certificate));
                    signatures.Add(new Signature { Field = field.Information.PartialName, Page = field.PageNumber, End = range[2] + range[3],
                        Reason = Text(value, "Reason"), Location = Text(value, "Location"), Digest = signer.DigestAlgOid });
                }
            }
            return signatures;
        }

        /// <summary>
        /// Returns null when the key is absent. The cast throws if the value is not a string.
        /// </summary>
        private static string Text(DictionaryToken dictionary, string key)
        {
            IToken token;
            return dictionary.TryGet(NameToken.Create(key), out token) ? ((StringToken)token).Data : null;
        }
    }
}
