// PDF signing (issue 3): Pdf as DocumentSigner calls it, on PDFs the tests write; every signature is checked
// without a viewer (SignedCms over its /ByteRange), the boxes through PDFsharp. The dialog test needs a display:
// .ci/run runs the tests under xvfb-run (DISPLAY set).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using PdfSharp.Pdf;
using PrivoRio;
using PrivoRio.Signatures;
using SelectionControls;
using Xunit;

namespace Security.Tests
{
    public class PdfFixture : IDisposable
    {
        public readonly TestCa Ca = new TestCa();
        public readonly X509Certificate2 Cert;

        public PdfFixture()
        {
            Cert = Ca.Issue("/CN=Nguyễn Văn Ký/street=LeLoi/title=GiamDoc/O=Test").WithKey;
        }

        public void Dispose() { Ca.Dispose(); }
    }

    public class PdfTests : IClassFixture<PdfFixture>
    {
        private readonly X509Certificate2 cert;

        public PdfTests(PdfFixture fixture) { cert = fixture.Cert; }

        // A plain PDF with the given number of A4 pages.
        internal static byte[] MakePdf(int pages)
        {
            StringBuilder sb = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            // sb.Length is a byte offset only because everything written is ASCII; the object
            // number is 1-based, taken after the Add.
            Action<string> obj = s => { offsets.Add(sb.Length); sb.Append(offsets.Count + " 0 obj\n" + s + "\nendobj\n"); };
            obj("<</Type/Catalog/Pages 2 0 R>>");
            // Pages take object numbers 3, 5, 7, … and their contents 4, 6, 8, …; for 2 pages,
            // Kids is [3 0 R 5 0 R].
            obj("<</Type/Pages/Count " + pages + "/Kids[" + string.Join(" ", Enumerable.Range(0, pages).Select(i => (3 + 2 * i) + " 0 R")) + "]>>");
            for (int i = 0; i < pages; i++)
            {
                string content = "BT /F1 24 Tf 72 700 Td (Page " + (i + 1) + ") Tj ET";
                obj("<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Contents " + (4 + 2 * i) + " 0 R/Resources<</Font<</F1<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>>>>>>>");
                // Length counts characters, equal to bytes because the content is ASCII.
                obj("<</Length " + content.Length + ">>\nstream\n" + content + "\nendstream");
            }
            int xref = sb.Length;
            // Size counts the free entry 0 too: 5 objects give "0 6".
            sb.Append("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
            // D10 keeps every xref entry at the fixed 20 bytes the format requires.
            offsets.ForEach(o => sb.Append(o.ToString("D10") + " 00000 n \n"));
            sb.Append("trailer\n<</Size " + (offsets.Count + 1) + "/Root 1 0 R>>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        private static string Png()
        {
            using (Bitmap bitmap = new Bitmap(120, 60))
            {
                using (Graphics g = Graphics.FromImage(bitmap)) { g.Clear(Color.Yellow); g.FillEllipse(Brushes.Green, 10, 5, 100, 50); }
                MemoryStream ms = new MemoryStream();
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // Each signature's CMS, checked over its byte range (which must end where the file ends for the last one).
        internal static List<SignedCms> Signatures(byte[] pdf)
        {
            // Latin-1 maps each byte to one character, so the text round-trips to the same bytes.
            string text = Encoding.GetEncoding(28591).GetString(pdf);
            List<SignedCms> result = new List<SignedCms>();
            foreach (Match m in Regex.Matches(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]\s*/Contents\s*<([0-9A-F]+)>"))
            {
                int[] r = Enumerable.Range(1, 4).Select(i => int.Parse(m.Groups[i].Value)).ToArray();
                // The signed bytes are the two ranges around the /Contents hex: [0 840 17226 1200]
                // takes bytes 0–839 and 17226–18425.
                byte[] content = pdf.Skip(r[0]).Take(r[1]).Concat(pdf.Skip(r[2]).Take(r[3])).ToArray();
                byte[] der = Enumerable.Range(0, m.Groups[5].Value.Length / 2).Select(i => Convert.ToByte(m.Groups[5].Value.Substring(2 * i, 2), 16)).ToArray();
                // The /Contents hex can run past the DER, so the outer length decides how much to
                // decode. Short form: 0x30 gives 48 + 2 = 50 bytes. Long form: 0x82 0x05 0x3A
                // gives 0x053A + 2 + 2 = 1342.
                int length = der[1] < 0x80 ? der[1] + 2 : der.Skip(2).Take(der[1] & 0x7F).Aggregate(0, (a, b) => a * 256 + b) + 2 + (der[1] & 0x7F);
                SignedCms cms = new SignedCms(new ContentInfo(content), true);
                cms.Decode(der.Take(length).ToArray());
                cms.CheckSignature(true);
                result.Add(cms);
            }
            // the last signature covers the whole file
            Assert.Equal(pdf.Length, Regex.Matches(text, @"/ByteRange\s*\[\s*0\s+\d+\s+(\d+)\s+(\d+)").Cast<Match>().Select(m => long.Parse(m.Groups[1].Value) + long.Parse(m.Groups[2].Value)).DefaultIfEmpty(pdf.Length).Max());
            return result;
        }

        // The signature widgets as (page, /Rect, appearance content), read by PDFsharp.
        private static List<Tuple<int, string, string>> Boxes(byte[] pdf, string password = null)
        {
            List<Tuple<int, string, string>> boxes = new List<Tuple<int, string, string>>();
            // Import mode with a password opens encrypted output; without the right one PDFsharp
            // throws.
            using (PdfDocument doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), password, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import, null))
            {
                for (int p = 0; p < doc.PageCount; p++)
                {
                    PdfArray annots = doc.Pages[p].Elements.GetArray("/Annots");
                    for (int i = 0; annots != null && i < annots.Elements.Count; i++)
                    {
                        PdfDictionary widget = annots.Elements.GetDictionary(i);
                        // MakePdf writes no annotations, so every /Annots entry is a widget the
                        // signer added, each with an /AP /N stream.
                        PdfDictionary ap = widget.Elements.GetDictionary("/AP").Elements.GetDictionary("/N");
                        boxes.Add(Tuple.Create(p + 1, widget.Elements.GetArray("/Rect").ToString(), Encoding.GetEncoding(28591).GetString(ap.Stream.UnfilteredValue)
                            + (ap.Elements.GetDictionary("/Resources")?.Elements.ContainsKey("/XObject") == true ? "[image]" : "")));
                    }
                }
            }
            return boxes;
        }

        private int Sign(byte[] pdf, PdfSigner signer, out byte[] output)
        {
            // Sign returns a status code; 0 means output holds the signed file.
            return new Pdf(pdf).Sign(out output, cert, signer);
        }

        [Fact]
        public void Sign_NoOptions_DefaultBoxOnPage1()
        {
            byte[] output;
            Assert.Equal(0, Sign(MakePdf(1), null, out output));

            SignedCms cms = Signatures(output).Single();
            Assert.Equal(cert.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
            Assert.Equal("2.16.840.1.101.3.4.2.1", cms.SignerInfos[0].DigestAlgorithm.Value); // SHA-256
            Assert.Equal(0, new Pdf(output).Verify());
            // Verify gives 0 for intact signatures, 2 for a file with none, and 1 once signed
            // bytes change.
            Assert.Equal(2, new Pdf(MakePdf(1)).Verify());
            byte[] changed = Encoding.GetEncoding(28591).GetBytes(Encoding.GetEncoding(28591).GetString(output).Replace("(Page 1)", "(Page 9)"));
            Assert.Equal(1, new Pdf(changed).Verify());
            Tuple<int, string, string> box = Boxes(output).Single();
            Assert.Equal(1, box.Item1);
            // With no options the box is 150 by 75 at the origin of page 1.
            Assert.Equal("[ 0 0 150 75 ]", box.Item2);
            Assert.Contains("Tj", box.Item3);
        }

        [Fact]
        public void Sign_WithOptions_PageRectangleTextColourImage_PageBeyond_Invisible()
        {
            byte[] pdf = MakePdf(3), output;
            PdfSigner signer = new PdfSigner { page = 2, llx = 300, lly = 100, urx = 550, ury = 200, Signer = "Người ký", Description = "Hợp đồng số 1", SigColorRGB = "255,0,0", SigTextSize = 11, ImageBase64 = Png(), SigningTime = "21:44:05 10/12/2026" };
            Assert.Equal(0, Sign(pdf, signer, out output));
            Signatures(output).Single();
            Tuple<int, string, string> box = Boxes(output).Single();
            Assert.Equal(2, box.Item1);
            Assert.Equal("[ 300 100 550 200 ]", box.Item2);
            // "255,0,0" becomes a fill of 255/255 = 1, 0, 0.
            Assert.Contains("1 0 0 rg", box.Item3);
            Assert.Contains("/F0 11 Tf", box.Item3);
            Assert.EndsWith("[image]", box.Item3);
            // the signing time in 24-hour form, as DejaVu Sans glyph ids (ASCII code less 29)
            Assert.Contains(string.Concat("21:44:05".Select(c => (c - 29).ToString("X4"))), box.Item3.Replace("\n", ""));

            // A page beyond the count (4 of 3) gives 7 and no output.
            Assert.Equal(7, Sign(pdf, new PdfSigner { page = 4 }, out output));
            Assert.Null(output);

            Assert.Equal(0, Sign(pdf, new PdfSigner { SigVisible = false }, out output));
            Signatures(output).Single();
            // An invisible signature still adds a widget, with a zero rectangle.
            Assert.Equal("[ 0 0 0 0 ]", Boxes(output).Single().Item2);
        }

        [Fact]
        public void Sign_Again_AndMultiplePages_KeepEverySignatureValid()
        {
            byte[] first, second, multi;
            Assert.Equal(0, Sign(MakePdf(3), null, out first));
            Assert.Equal(0, Sign(first, null, out second));
            // Signing again only appends, so the first signature's byte range stays intact and
            // valid.
            Assert.Equal(first, second.Take(first.Length).ToArray());
            Assert.Equal(2, Signatures(second).Count);
            Assert.Equal(0, new Pdf(second).Verify());
            // The second default box sits 120 further along x, same size: 120 to 270.
            Assert.Equal("[ 120 0 270 75 ]", Boxes(second)[1].Item2);

            Assert.Equal(0, new Pdf(MakePdf(3)).SignMultiplePages(out multi, cert, new PdfSigner { PagesArray = new[] { 1, 2, 3 } }));
            Assert.Equal(3, Signatures(multi).Count);
            Assert.Equal(new[] { 1, 2, 3 }, Boxes(multi).Select(b => b.Item1));

            // Multi-page signing without PagesArray gives 6.
            Assert.Equal(6, new Pdf(MakePdf(3)).SignMultiplePages(out multi, cert, new PdfSigner()));
        }

        [Fact]
        public void Sign_WithTsa_CarriesTheLocalTimeStamp()
        {
            var keys = new RsaKeyPairGenerator();
            keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
            var pair = keys.GenerateKeyPair();
            var certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.One);
            certGen.SetIssuerDN(new X509Name("CN=Test TSA"));
            certGen.SetSubjectDN(new X509Name("CN=Test TSA"));
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddDays(1));
            certGen.SetPublicKey(pair.Public);
            // BouncyCastle's token generator accepts only a certificate whose extended key usage
            // is timestamping alone, marked critical.
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
            Org.BouncyCastle.X509.X509Certificate tsaCert = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private));
            var tokens = new TimeStampTokenGenerator(pair.Private, tsaCert, TspAlgorithms.Sha256, "1.2.3.4");
            tokens.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { tsaCert })));
            var responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
            HttpListener listener = new HttpListener();
            string url = "http://127.0.0.1:" + TestCerts.FreePort() + "/tsa/";
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                // The listener serves one request only, then is closed in the finally below.
                HttpListenerContext context = listener.GetContext();
                MemoryStream request = new MemoryStream();
                context.Request.InputStream.CopyTo(request);
                // Serial 42 is what the token is checked for below.
                byte[] answer = responses.Generate(new TimeStampRequest(request.ToArray()), BigInteger.ValueOf(42), DateTime.UtcNow).GetEncoded();
                context.Response.ContentType = "application/timestamp-reply";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }) { IsBackground = true }.Start();

            byte[] output;
            try
            {
                Assert.Equal(0, Sign(MakePdf(1), new PdfSigner { TsaUrl = url }, out output));
            }
            finally
            {
                listener.Close();
            }
            SignerInfo signerInfo = Signatures(output).Single().SignerInfos[0];
            // The timestamp sits in an unsigned attribute, so adding it does not change what the
            // signer signed.
            AsnEncodedData attribute = signerInfo.UnsignedAttributes.Cast<CryptographicAttributeObject>().Single(a => a.Oid.Value == "1.2.840.113549.1.9.16.2.14").Values[0];
            TimeStampToken token = new TimeStampToken(new Org.BouncyCastle.Cms.CmsSignedData(attribute.RawData));
            token.Validate(tsaCert);
            Assert.Equal(42, token.TimeStampInfo.SerialNumber.IntValue);
            // The imprint must be the SHA-256 of this signature value, tying the token to this
            // signature.
            Assert.Equal(SHA256.Create().ComputeHash(signerInfo.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
        }

        // Runs Pdf.Sign with AdvancedCustom on a thread of its own; act gets the dialog once it is shown (on its thread).
        private int SignInDialog(byte[] pdf, PdfSigner signer, Action<PdfAdvancedOption> act, out byte[] output)
        {
            EventHandler idle = null;
            idle = (s, e) =>
            {
                // InvokeRequired false means the handler runs on the dialog's own thread, so its
                // controls can be touched directly. Unsubscribing first stops a later idle from
                // acting again.
                PdfAdvancedOption dialog = Application.OpenForms.OfType<PdfAdvancedOption>().FirstOrDefault(f => f.Visible && !f.InvokeRequired);
                if (dialog != null)
                {
                    Application.Idle -= idle;
                    act(dialog);
                }
            };
            Application.Idle += idle;
            int result = -1;
            byte[] signed = null;
            Thread thread = new Thread(() => result = new Pdf(pdf).Sign(out signed, cert, signer));
            // WinForms dialogs need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A dialog nobody closes fails the test after 60 s instead of hanging.
            Assert.True(thread.Join(60000));
            output = signed;
            return result;
        }

        private static T Field<T>(object form, string name)
        {
            // Private fields are read by name, so renaming a dialog field breaks these tests.
            return (T)form.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void AdvancedCustom_ApplySignsInTheChosenRectangle_ExitGives11_EncryptionNeedsThePassword()
        {
            string config = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Settings.APP_DATA_FOLDER + Settings.FILE_PDF_OPTION_CONFIG;
            // Deleting the saved options means the file read back below can only be the one this
            // Apply writes.
            File.Delete(config);
            byte[] pdf = MakePdf(2), output;
            float scaleRatio = 0;
            int height = 0;
            PdfSigner signer = new PdfSigner { AdvancedCustom = true, page = 2 };
            Assert.Equal(0, SignInDialog(pdf, signer, dialog =>
            {
                ResizableSelectionBox box = Field<ResizableSelectionBox>(dialog, "pbVisibleDigitalSign");
                box.SetSelection(new System.Drawing.Rectangle(40, 60, 120, 50));
                scaleRatio = Field<float>(dialog, "scaleRatio");
                height = box.Height;
                Field<Button>(dialog, "btnApply").PerformClick();
            }, out output));
            Signatures(output).Single();
            // The selection is in preview pixels, top-left origin; PDF y runs from the bottom.
            // With scaleRatio 0.5 and box height 421: llx = 40/0.5 = 80, and lly = (421 − 60 −
            // 50)/0.5 = 622.
            int llx = (int)(40 / scaleRatio), lly = (int)((int)(height - 60 - 50) / scaleRatio);
            // the position is the subject's title (T=), not its street (STREET=)
            Assert.Contains(string.Concat("GiamDoc".Select(c => (c - 29).ToString("X4"))), Boxes(output).Single().Item3.Replace("\n", ""));
            Assert.DoesNotContain(string.Concat("LeLoi".Select(c => (c - 29).ToString("X4"))), Boxes(output).Single().Item3.Replace("\n", ""));
            Assert.Equal(Tuple.Create(2, "[ " + llx + " " + lly + " " + (llx + (int)(120 / scaleRatio)) + " " + (lly + (int)(50 / scaleRatio)) + " ]"), Tuple.Create(Boxes(output).Single().Item1, Boxes(output).Single().Item2));
            PdfSigner saved = JsonConvert.DeserializeObject<PdfSigner>(File.ReadAllText(config));
            // The saved values are the raw selection in preview pixels: x, y, width, height and
            // page, held in llx, lly, urx, ury.
            Assert.Equal(new[] { 40, 60, 120, 50, 2 }, new[] { saved.llx, saved.lly, saved.urx, saved.ury, saved.page });

            // Closing the dialog with Exit gives 11 and no output.
            Assert.Equal(11, SignInDialog(pdf, new PdfSigner { AdvancedCustom = true }, dialog => Field<Button>(dialog, "btnExit").PerformClick(), out output));
            Assert.Null(output);

            Assert.Equal(0, SignInDialog(pdf, new PdfSigner { AdvancedCustom = true }, dialog =>
            {
                EventHandler idle = null;
                idle = (s, e) =>
                {
                    PdfEncryptForm form = Application.OpenForms.OfType<PdfEncryptForm>().FirstOrDefault(f => f.Visible && !f.InvokeRequired);
                    if (form != null)
                    {
                        Application.Idle -= idle;
                        // The password form must hold exactly one TextBox and one OK button, or
                        // Single throws.
                        form.Controls.OfType<TextBox>().Single().Text = "mật khẩu";
                        form.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                    }
                };
                Application.Idle += idle;
                Field<CheckBox>(dialog, "cbxIsEncryptFile").Checked = true;
                Field<Button>(dialog, "btnApply").PerformClick();
            }, out output));
            Signatures(output).Single();
            // Encrypted output opens only with the password typed into the form.
            Assert.ThrowsAny<Exception>(() => Boxes(output));
            Assert.ThrowsAny<Exception>(() => Boxes(output, "wrong"));
            Assert.Single(Boxes(output, "mật khẩu"));
        }

        [Fact]
        public void Sign_BadInput_Codes()
        {
            byte[] output;
            Assert.Equal(1, Sign(new byte[0], null, out output));
            Assert.Equal(2, new Pdf(MakePdf(1)).Sign(out output, (X509Certificate2)null, null));
            Assert.Equal(4, new Pdf(MakePdf(1)).Sign(out output, new X509Certificate2(cert.RawData), null));
            Assert.Equal(3, Sign(Encoding.ASCII.GetBytes("not a PDF at all"), null, out output));
        }
    }
}
