/*
 * xUnit tests drive the control through IObjectSafety and IESignPDF and check its answers: the
 * safety options, GetText's reply, the certificate details, and the signatures that SignFile and
 * PDFSigner leave in PDFs from TestPdf.Make. Every test makes its own control with
 * TestStore.NewControl inside a using block. Signed bytes are read back with TestPdf.Signatures,
 * whose field, page, reason, location, byte-range end and digest are compared in list order. Some
 * checks run inside callbacks passed to TestStore.With or TestStore.Empty.
 */
using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Cms;
using Xunit;

namespace ESignActiveX.Tests
{
    public class HostTests
    {
        [Fact]
        public void TellsTheBrowserItIsSafeForUntrustedCallersAndData()
        {
            using (ESignPDF control = TestStore.NewControl())
            {
                IObjectSafety safety = control;
                Guid iid = typeof(IESignPDF).GUID;
                int supported, enabled;
                // 0 is S_OK, and 3 sets both standard flags, safe for untrusted callers (1) and
                // for untrusted data (2). The control must report 3 as both the supported and the
                // enabled mask, and setting that mask must succeed too.
                Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref iid, out supported, out enabled));
                Assert.Equal(3, supported);
                Assert.Equal(3, enabled);
                Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref iid, 3, 3));
            }
        }

        [Fact]
        public void GetTextAnswersThePagesCheck()
        {
            using (ESignPDF control = TestStore.NewControl())
            {
                IESignPDF script = control;
                // The two names are not files this test creates, and the answer is checked as a
                // fixed string.
                Assert.Equal("Active X Tested", script.GetText("a.pdf", "b.pdf"));
            }
        }
    }

    public class CertificateTests
    {
        [Fact]
        public void AnswersTheDetailsOfTheDigitalSignatureCertificate()
        {
            using (ESignPDF control = TestStore.NewControl())
            {
                TestStore.With(TestStore.NoKey, () =>
                {
                    // The answer has six fields separated by '$'. Only the first four are checked,
                    // against TestStore.Signer, even inside the TestStore.NoKey callback.
                    string[] parts = control.Certificate("").Split('$');
                    Assert.Equal(6, parts.Length);
                    Assert.Equal(new[] { TestStore.Signer.Subject, TestStore.Signer.Issuer, TestStore.Signer.SerialNumber, TestStore.Signer.Thumbprint },
                        parts.Take(4));
                });
                // Under TestStore.Empty the same call answers the error code -1.
                TestStore.Empty(() => Assert.Equal("-1", control.Certificate("")));
            }
        }
    }

    public class SignFileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets
        /// its own uniquely named temp folder, which is then deleted with its contents.
        /// </summary>
        private string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Every call uses a fresh control and the same in.pdf and out.pdf. A second call in one
        /// test therefore overwrites the first call's files after their bytes were read.
        /// </summary>
        private byte[] SignFile(byte[] pdf)
        {
            File.WriteAllBytes(Path.Combine(folder, "in.pdf"), pdf);
            using (ESignPDF control = TestStore.NewControl())
            {
                Assert.Equal("1", control.SignFile(Path.Combine(folder, "in.pdf"), Path.Combine(folder, "out.pdf")));
            }
            return File.ReadAllBytes(Path.Combine(folder, "out.pdf"));
        }

        [Fact]
        public void SignsAnUnsignedFileInSignatureOnTheLastPageThenASignedOneInSignatureDouble()
        {
            // A two-page unsigned PDF gets one signature, in field Signature on page 2, and
            // signing that output again adds SignatureDouble.
            byte[] once = SignFile(TestPdf.Make(2));
            TestPdf.Signature signature = TestPdf.Signatures(once).Single();
            Assert.Equal("Signature", signature.Field);
            Assert.Equal(2, signature.Page);
            byte[] twice = SignFile(once);
            Assert.Equal(new[] { "Signature", "SignatureDouble" }, TestPdf.Signatures(twice).Select(s => s.Field));
            // The newest byte range must end at the file's last byte, so it covers the final
            // update, and every signature uses a SHA-256 digest.
            Assert.Equal(twice.Length, TestPdf.Signatures(twice).Max(s => s.End));
            Assert.All(TestPdf.Signatures(twice), s => Assert.Equal(CmsSignedGenerator.DigestSha256, s.Digest));
        }

        [Fact]
        public void SignsAFileSignedInAnotherFieldInSignature()
        {
            // An existing signature in a field not named Signature leads to plain Signature rather
            // than SignatureDouble. So the second name depends on the existing field names, not
            // merely on being signed.
            byte[] signed = SignFile(TestPdf.SignedIn(TestPdf.Make(1), "Approval"));
            Assert.Equal(new[] { "Approval", "Signature" }, TestPdf.Signatures(signed).Select(s => s.Field));
        }

        [Fact]
        public void AnswersMinusOneWhenNoCertificateIsThereToPick()
        {
            File.WriteAllBytes(Path.Combine(folder, "in.pdf"), TestPdf.Make(1));
            using (ESignPDF control = TestStore.NewControl())
            {
                TestStore.Empty(() => Assert.Equal("-1", control.SignFile(Path.Combine(folder, "in.pdf"), Path.Combine(folder, "out.pdf"))));
            }
        }
    }

    public class PDFSignerTests
    {
        private static string[] PDFSigner(string files, string thumbprint)
        {
            using (ESignPDF control = TestStore.NewControl())
            {
                // Designation and location are fixed here. The answer is split on '$' into one
                // part per PDF, or into a single error code.
                return control.PDFSigner(files, thumbprint, "Drawing Officer", "New Delhi").Split('$');
            }
        }

        [Fact]
        public void SignsEachPdfOfTheCallOnItsLastPage()
        {
            // Two PDFs joined by '$' must come back as two Base64 PDFs. Each has one signature
            // whose Reason carries the designation passed in.
            string files = Convert.ToBase64String(TestPdf.Make(2)) + "$" + Convert.ToBase64String(TestPdf.Make(2));
            string[] signed = PDFSigner(files, TestStore.Signer.Thumbprint);
            Assert.Equal(2, signed.Length);
            foreach (byte[] pdf in signed.Select(Convert.FromBase64String))
            {
                TestPdf.Signature signature = TestPdf.Signatures(pdf).Single();
                Assert.Equal("Signature", signature.Field);
                Assert.Equal(2, signature.Page);
                Assert.Equal("Drawing Officer", signature.Reason);
                Assert.Equal("New Delhi", signature.Location);
                Assert.Equal(pdf.Length, signature.End);
                Assert.Equal(CmsSignedGenerator.DigestSha256, signature.Digest);
            }
        }

        [Fact]
        public void SignsAtEachDDOLabelThenOnceAtTheFirstOfficerLabel()
        {
            // With TestPdf.Labels the first call signs pages 1 and 2, in fields Signature0 and
            // Signature1. Signing that output again adds a single SignatureAgain, on page 1.
            byte[] ddo = Convert.FromBase64String(PDFSigner(Convert.ToBase64String(TestPdf.Make(2, TestPdf.Labels)), TestStore.Signer.Thumbprint).Single());
            Assert.Equal(new int?[] { 1, 2 }, TestPdf.Signatures(ddo).Select(s => s.Page));
            byte[] officer = Convert.FromBase64String(PDFSigner(Convert.ToBase64String(ddo), TestStore.Signer.Thumbprint).Single());
            Assert.Equal(new[] { "Signature0", "Signature1", "SignatureAgain" }, TestPdf.Signatures(officer).Select(s => s.Field));
            Assert.Equal(1, TestPdf.Signatures(officer)[2].Page);
        }

        [Fact]
        public void AddsSignatureAgainToAPdfSignedInSignature1()
        {
            // A PDF signed elsewhere in Signature1 gets SignatureAgain on page 2. The control's
            // own output signed in Signature also gets SignatureAgain here, where SignFile chose
            // SignatureDouble.
            byte[] pdf = TestPdf.SignedIn(TestPdf.Make(2), "Signature1");
            byte[] signed = Convert.FromBase64String(PDFSigner(Convert.ToBase64String(pdf), TestStore.Signer.Thumbprint).Single());
            Assert.Equal(new[] { "Signature1", "SignatureAgain" }, TestPdf.Signatures(signed).Select(s => s.Field));
            Assert.Equal(2, TestPdf.Signatures(signed)[1].Page);
            string own = PDFSigner(Convert.ToBase64String(TestPdf.Make(2)), TestStore.Signer.Thumbprint).Single();
            signed = Convert.FromBase64String(PDFSigner(own, TestStore.Signer.Thumbprint).Single());
            Assert.Equal(new[] { "Signature", "SignatureAgain" }, TestPdf.Signatures(signed).Select(s => s.Field));
        }

        [Fact]
        public void AddsSignatureAgainToASelfAttestedPdfWithoutTheOfficerLabel()
        {
            // An existing field named with the _SelfAttested suffix also leads to SignatureAgain,
            // on a one-page PDF built without labels.
            byte[] pdf = TestPdf.SignedIn(TestPdf.Make(1), "525057556020_SelfAttested");
            byte[] signed = Convert.FromBase64String(PDFSigner(Convert.ToBase64String(pdf), TestStore.Signer.Thumbprint).Single());
            Assert.Equal(new[] { "525057556020_SelfAttested", "SignatureAgain" }, TestPdf.Signatures(signed).Select(s => s.Field));
        }

        [Fact]
        public void AnswersTheErrorCodes()
        {
            string pdf = Convert.ToBase64String(TestPdf.Make(1));
            // The NoKey thumbprint gives -1 on its own, but -2 inside
            // TestStore.With(TestStore.NoKey, ...). A value that is not even Base64, because of
            // its spaces and '!', gives -1.
            Assert.Equal("-1", PDFSigner(pdf, TestStore.NoKey.Thumbprint).Single());
            TestStore.With(TestStore.NoKey, () => Assert.Equal("-2", PDFSigner(pdf, TestStore.NoKey.Thumbprint).Single()));
            Assert.Equal("-1", PDFSigner("not a pdf!", TestStore.Signer.Thumbprint).Single());
        }
    }
}
