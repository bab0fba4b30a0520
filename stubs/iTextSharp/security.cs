// Stands in for iTextSharp 5 (iTextSharp.text.pdf.security), which no registry here serves:
// only the members that ESignActiveX calls. The signature goes into an incremental update written
// with PdfPig's tokens; BouncyCastle makes the detached CMS SignedData.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;
using BcX509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard
    {
        CMS
    }

    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        byte[] Sign(byte[] message);
    }

    /// <summary>Signs with the RSA private key of a certificate.</summary>
    public class X509Certificate2Signature : IExternalSignature
    {
        private X509Certificate2 certificate;
        private string hashAlgorithm;

        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
        {
            this.certificate = certificate;
            this.hashAlgorithm = hashAlgorithm;
        }

        public string GetHashAlgorithm() { return hashAlgorithm; }

        /// <summary>
        /// Only a key exposed as RSACryptoServiceProvider works here; iText also signs with DSA
        /// keys, and its constructor already throws for a certificate without a private key.
        /// </summary>
        public byte[] Sign(byte[] message)
        {
            return ((RSACryptoServiceProvider)certificate.PrivateKey).SignData(message, hashAlgorithm.Replace("-", ""));
        }
    }

    public static class MakeSignature
    {
        /// <summary>
        /// Unlike iText, estimatedSize is ignored and the /Contents placeholder is always this
        /// size. crlList, ocspClient, tsaClient and sigtype are ignored too, so no revocation data
        /// or timestamp is embedded.
        /// </summary>
        private const int ContentsSize = 8192;
        private const string ByteRangeHolder = "[0 0000000000 0000000000 0000000000]";

        /// <summary>
        /// Appends to the reader's bytes an update that holds the signature field on the appearance's page,
        /// then the detached CMS signature over the byte range, writes it all to the stamper's stream and closes it.
        /// </summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<BcX509Certificate> chain,
            object crlList, object ocspClient, object tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            Structure structure = sap.Reader.Document.Structure;
            MemoryStream doc = new MemoryStream();
            doc.Write(sap.Reader.Bytes, 0, sap.Reader.Bytes.Length);
            Write(doc, "\n");
            Dictionary<int, long> offsets = new Dictionary<int, long>();
            int next = structure.Trailer.Size;
            int sigNumber = next++, widgetNumber = next++, appearanceNumber = next++, imageNumber = next++, maskNumber = next++;

            offsets[sigNumber] = doc.Position;
            Write(doc, sigNumber + " 0 obj\n<</Type/Sig/Filter/Adobe.PPKLite/SubFilter/adbe.pkcs7.detached/M");
            TokenWriter.Instance.WriteToken(new StringToken("D:" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"), doc);
            if (sap.Reason != null)
            {
                Write(doc, "/Reason");
                TokenWriter.Instance.WriteToken(new StringToken(sap.Reason), doc);
            }
            if (sap.Location != null)
            {
                Write(doc, "/Location");
                TokenWriter.Instance.WriteToken(new StringToken(sap.Location), doc);
            }
            Write(doc, "/ByteRange");
            long byteRangeAt = doc.Position;
            Write(doc, ByteRangeHolder + "/Contents");
            long contentsStart = doc.Position;
            Write(doc, "<" + new string('0', 2 * ContentsSize) + ">");
            long contentsEnd = doc.Position;
            Write(doc, ">>\nendobj\n");

            DictionaryToken catalog = (DictionaryToken)structure.GetObject(structure.Trailer.Root).Data;
            List<IndirectReference> pages = new List<IndirectReference>();
            CollectPages(structure, ((IndirectReferenceToken)catalog.Data["Pages"]).Data, pages);
            IndirectReference pageRef = pages[sap.Page - 1];
            IndirectReferenceToken widgetRef = Ref(widgetNumber);
            Rectangle rect = sap.Rect;
            WriteObject(doc, offsets, widgetNumber, 0, Dict(
                "Type", NameToken.Create("Annot"), "Subtype", NameToken.Create("Widget"), "FT", NameToken.Create("Sig"),
                "T", new StringToken(sap.FieldName), "V", Ref(sigNumber), "F", new NumericToken(132), "P", new IndirectReferenceToken(pageRef),
                "Rect", new ArrayToken(new IToken[] { Number(rect.Left), Number(rect.Bottom), Number(rect.Right), Number(rect.Top) }),
                "AP", Dict("N", Ref(appearanceNumber))));

            float width = rect.Right - rect.Left, height = rect.Top - rect.Bottom;
            Image image = sap.SignatureGraphic;
            float scale = Math.Min(width / image.Width, height / image.Height);
            string draw = string.Format(CultureInfo.InvariantCulture, "q {0:0.###} 0 0 {1:0.###} {2:0.###} {3:0.###} cm /Im0 Do Q",
                image.Width * scale, image.Height * scale, (width - image.Width * scale) / 2, (height - image.Height * scale) / 2);
            WriteObject(doc, offsets, appearanceNumber, 0, Stream(Dict("Type", NameToken.Create("XObject"), "Subtype", NameToken.Create("Form"),
                "BBox", new ArrayToken(new IToken[] { Number(0), Number(0), Number(width), Number(height) }),
                "Resources", Dict("XObject", Dict("Im0", Ref(imageNumber)))), Encoding.ASCII.GetBytes(draw)));
            WriteObject(doc, offsets, imageNumber, 0, Stream(ImageDict(image, "DeviceRGB").With("SMask", Ref(maskNumber)), image.Rgb));
            WriteObject(doc, offsets, maskNumber, 0, Stream(ImageDict(image, "DeviceGray"), image.Alpha));

            DictionaryToken page = (DictionaryToken)structure.GetObject(pageRef).Data;
            WriteObject(doc, offsets, (int)pageRef.ObjectNumber, pageRef.Generation, page.With("Annots", Append(structure, page, "Annots", widgetRef)));
            IToken formToken;
            DictionaryToken form = catalog.TryGet(NameToken.Create("AcroForm"), out formToken) ? (DictionaryToken)Resolve(structure, formToken) : Dict();
            form = form.With("Fields", Append(structure, form, "Fields", widgetRef)).With("SigFlags", new NumericToken(3));
            WriteObject(doc, offsets, (int)structure.Trailer.Root.ObjectNumber, structure.Trailer.Root.Generation, catalog.With("AcroForm", form));

            long xref = doc.Position;
            StringBuilder table = new StringBuilder("xref\n");
            foreach (KeyValuePair<int, long> entry in offsets.OrderBy(e => e.Key))
            {
                table.Append(entry.Key).Append(" 1\n").Append(entry.Value.ToString("D10")).Append(" 00000 n\r\n");
            }
            Write(doc, table.Append("trailer\n").ToString());
            DictionaryToken trailer = Dict("Size", new NumericToken(next), "Root", new IndirectReferenceToken(structure.Trailer.Root), "Prev", new NumericToken(LastXref(sap.Reader.Bytes)));
            if (structure.Trailer.Info != null)
            {
                trailer = trailer.With("Info", structure.Trailer.Info);
            }
            if (structure.Trailer.Identifier.Count > 0)
            {
                trailer = trailer.With("ID", new ArrayToken(structure.Trailer.Identifier.Cast<IToken>().ToArray()));
            }
            TokenWriter.Instance.WriteToken(trailer, doc);
            Write(doc, "\nstartxref\n" + xref + "\n%%EOF\n");

            byte[] bytes = doc.ToArray();
            string byteRange = string.Format("[0 {0} {1} {2}]", contentsStart, contentsEnd, bytes.Length - contentsEnd).PadRight(ByteRangeHolder.Length);
            Encoding.ASCII.GetBytes(byteRange, 0, byteRange.Length, bytes, (int)byteRangeAt);
            byte[] signedBytes = new byte[bytes.Length - (contentsEnd - contentsStart)];
            Array.Copy(bytes, signedBytes, contentsStart);
            Array.Copy(bytes, contentsEnd, signedBytes, contentsStart, bytes.Length - contentsEnd);

            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
            generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(new ExternalSignatureFactory(externalSignature), chain.First()));
            generator.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(chain.ToList())));
            byte[] cms = generator.Generate(new CmsProcessableByteArray(signedBytes), false).GetEncoded();
            string hex = BitConverter.ToString(cms).Replace("-", "");
            // iText throws when the encoded signature needs more room than was reserved; this stub
            // writes the hex in without comparing its length to 2 * ContentsSize.
            Encoding.ASCII.GetBytes(hex, 0, hex.Length, bytes, (int)contentsStart + 1);

            sap.Output.Write(bytes, 0, bytes.Length);
            sap.Output.Close();
        }

        /// <summary>Where the document's newest cross-reference section starts: the number after its last startxref.</summary>
        private static long LastXref(byte[] bytes)
        {
            Match startxref = Regex.Match(Encoding.GetEncoding("ISO-8859-1").GetString(bytes), @"startxref\s+(\d+)", RegexOptions.RightToLeft);
            return long.Parse(startxref.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        private static void CollectPages(Structure structure, IndirectReference node, List<IndirectReference> pages)
        {
            DictionaryToken dictionary = (DictionaryToken)structure.GetObject(node).Data;
            IToken kids;
            if (dictionary.TryGet(NameToken.Kids, out kids))
            {
                foreach (IndirectReferenceToken kid in ((ArrayToken)Resolve(structure, kids)).Data)
                {
                    CollectPages(structure, kid.Data, pages);
                }
            }
            else
            {
                pages.Add(node);
            }
        }

        private static IToken Resolve(Structure structure, IToken token)
        {
            IndirectReferenceToken reference = token as IndirectReferenceToken;
            return reference == null ? token : structure.GetObject(reference.Data).Data;
        }

        private static ArrayToken Append(Structure structure, DictionaryToken dictionary, string key, IToken item)
        {
            List<IToken> items = new List<IToken>();
            IToken existing;
            if (dictionary.TryGet(NameToken.Create(key), out existing))
            {
                items.AddRange(((ArrayToken)Resolve(structure, existing)).Data);
            }
            items.Add(item);
            return new ArrayToken(items);
        }

        private static DictionaryToken ImageDict(Image image, string colorSpace)
        {
            return Dict("Type", NameToken.Create("XObject"), "Subtype", NameToken.Create("Image"), "Width", new NumericToken(image.Width),
                "Height", new NumericToken(image.Height), "ColorSpace", NameToken.Create(colorSpace), "BitsPerComponent", new NumericToken(8));
        }

        private static DictionaryToken Dict(params object[] pairs)
        {
            Dictionary<NameToken, IToken> data = new Dictionary<NameToken, IToken>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                data[NameToken.Create((string)pairs[i])] = (IToken)pairs[i + 1];
            }
            return new DictionaryToken(data);
        }

        private static StreamToken Stream(DictionaryToken dictionary, byte[] data)
        {
            return new StreamToken(dictionary.With("Length", new NumericToken(data.Length)), data);
        }

        private static NumericToken Number(float value) { return new NumericToken((double)value); }

        private static IndirectReferenceToken Ref(int number) { return new IndirectReferenceToken(new IndirectReference(number, 0)); }

        private static void WriteObject(MemoryStream doc, Dictionary<int, long> offsets, int number, int generation, IToken token)
        {
            offsets[number] = doc.Position;
            Write(doc, number + " " + generation + " obj\n");
            TokenWriter.Instance.WriteToken(token, doc);
            Write(doc, "\nendobj\n");
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Hands BouncyCastle's CMS generator the signing of the IExternalSignature.</summary>
        private class ExternalSignatureFactory : ISignatureFactory, IStreamCalculator
        {
            private IExternalSignature signature;
            private MemoryStream data = new MemoryStream();

            public ExternalSignatureFactory(IExternalSignature signature)
            {
                this.signature = signature;
            }

            public object AlgorithmDetails
            {
                get { return new AlgorithmIdentifier(SignerUtilities.GetObjectIdentifier(signature.GetHashAlgorithm().Replace("-", "") + "withRSA"), DerNull.Instance); }
            }

            public IStreamCalculator CreateCalculator() { return this; }

            public Stream Stream { get { return data; } }

            public object GetResult() { return new SimpleBlockResult(signature.Sign(data.ToArray())); }
        }
    }
}
