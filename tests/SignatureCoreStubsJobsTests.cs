// Jobs 3, 4 (the list window), 6 and 7 of issue 2, run through the stand-ins in stubs/ (PackageDigitalSignatureManager,
// X509Certificate2UI, the Pkcs11Interop 4.x facade). Windows need the DISPLAY that .ci/run gives (xvfb-run).
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using PrivoRio.Common;
using PrivoRio.Model;
using PrivoRio.Signatures;
using PrivoRio.Token;
using Xunit;

namespace Security.Tests
{
    public class OfficeStubTests : IDisposable
    {
        private readonly TestCa ca = new TestCa();

        public void Dispose() => ca.Dispose();

        /// <summary>
        /// Builds the smallest package the signer takes: a main document part with a related styles
        /// part. The package-level officeDocument relationship marks it as a Word document. The
        /// bytes are taken after the package is disposed, when its zip directory has been written.
        /// </summary>
        internal static byte[] MakeDocx(string text)
        {
            MemoryStream stream = new MemoryStream();
            using (Package package = Package.Open(stream, FileMode.Create))
            {
                PackagePart document = package.CreatePart(new Uri("/word/document.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
                using (StreamWriter writer = new StreamWriter(document.GetStream()))
                    writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>" + text + "</w:t></w:r></w:p></w:body></w:document>");
                PackagePart styles = package.CreatePart(new Uri("/word/styles.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml");
                using (StreamWriter writer = new StreamWriter(styles.GetStream()))
                    writer.Write("<w:styles xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"/>");
                document.CreateRelationship(styles.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles");
                package.CreateRelationship(document.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Rewrites one zip entry of a signed file without signing it again. Update mode needs a
        /// writable, seekable copy. leaveOpen keeps the stream readable after the archive writes
        /// itself out on dispose. A name that is not in the archive throws in
        /// GetEntry(...).Delete().
        /// </summary>
        private static byte[] ChangePart(byte[] docx, string entryName, string content)
        {
            MemoryStream stream = new MemoryStream();
            stream.Write(docx, 0, docx.Length);
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Update, true))
            {
                zip.GetEntry(entryName).Delete();
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entryName).Open())) writer.Write(content);
            }
            return stream.ToArray();
        }

        [Fact]
        public void Office_SignsDocx_VerifyAcceptsIt_AndRejectsAChangedPart()
        {
            X509Certificate2 cert = ca.Issue("/CN=Office Signer/UID=MST:0101234567").WithKey;
            Office office = new Office(MakeDocx("Xin chào"));

            Assert.Equal(0, office.Sign(out byte[] signed, cert));
            Assert.True(new Office().Verify(signed));

            // Changing either part must break the signature, so the styles part is covered as well
            // as the document body.
            Assert.False(new Office().Verify(ChangePart(signed, "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"/>")));
            Assert.False(new Office().Verify(ChangePart(signed, "word/styles.xml", "<x/>")));
        }

        [Fact]
        public void Office_ErrorPaths()
        {
            TestLeaf leaf = ca.Issue("/CN=Office Signer");
            byte[] docx = MakeDocx("a");

            // Empty input, no certificate, and a certificate without its private key each give
            // their own code.
            Assert.Equal(13, new Office(new byte[0]).Sign(out _, leaf.WithKey));
            Assert.Equal(2, new Office(docx).Sign(out _, (X509Certificate2)null));
            Assert.Equal(4, new Office(docx).Sign(out _, leaf.Cert));
            Assert.False(new Office().Verify(docx)); // not signed
        }
    }

    [Collection("CertStore")]
    public class CertificateWindowStubTests : IDisposable
    {
        private readonly TestCa ca = new TestCa();

        /// <summary>
        /// Empties the user store again so later tests in the collection start with no
        /// certificates.
        /// </summary>
        public void Dispose()
        {
            TestCerts.SetUserStore();
            ca.Dispose();
        }

        /// <summary>Waits (on another thread) for the open window with this title, then runs the action on its UI thread.</summary>
        internal static void WhenWindowOpens(string title, Action<Form> action)
        {
            // Polls every 100 ms for up to 300 rounds, about 30 s. If no window shows up, the
            // thread ends and the action never runs.
            new Thread(() =>
            {
                for (int i = 0; i < 300; i++)
                {
                    Thread.Sleep(100);
                    Form form = null;
                    // OpenForms can change while this thread enumerates it, so that exception only
                    // means trying again on the next round.
                    try { form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible); }
                    catch (InvalidOperationException) { }
                    if (form != null)
                    {
                        // Gives the window time to finish building its controls before acting on
                        // them.
                        Thread.Sleep(300);
                        // The controls belong to the window's UI thread, so the action is posted
                        // there instead of running on this thread.
                        form.BeginInvoke((Action)(() => action(form)));
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void CertificateList_OpensAndGivesThePickOrTheCancel()
        {
            X509Certificate2 first = ca.Issue("/CN=First Signer").WithKey;
            X509Certificate2 second = ca.Issue("/CN=Second Signer").WithKey;
            TestCerts.SetUserStore(first, second);

            // two certificates: the list opens, the user picks the second one
            int listed = 0;
            WhenWindowOpens("Certificate", form =>
            {
                ListView list = form.Controls.OfType<ListView>().Single();
                listed = list.Items.Count;
                // Clears a preselected first row so that only the second certificate is selected
                // when OK is clicked.
                list.Items[0].Selected = false;
                list.Items.Cast<ListViewItem>().Single(item => item.Text == "Second Signer").Selected = true;
                ((Button)form.AcceptButton).PerformClick();
            });
            // Blocks until the window closes, so listed has been set by the time it is checked.
            X509Certificate2 picked = new CertificateHandle().LoadCertificateFromWindowsStore(out int code, "en_us", false, false);
            Assert.Equal(2, listed);
            Assert.Equal(second.Thumbprint, picked.Thumbprint);
            Assert.Equal((int)ErrorCode.ERR_NUMBER_OK, code);

            // one certificate with ShowCertListDialog set: the Vietnamese list opens, the user cancels
            TestCerts.SetUserStore(first);
            // With only one certificate, the list opens only because ShowCertListDialog is set.
            // The window title follows the vi_vn language.
            WhenWindowOpens("Chứng thư số", form => ((Button)form.CancelButton).PerformClick());
            CertificateHandle handle = new CertificateHandle { ShowCertListDialog = true };
            Assert.Null(handle.LoadCertificateFromWindowsStore(out code, "vi_vn", false, false));
            Assert.Equal((int)ErrorCode.ERR_NUMBER_CANCEL, code);
        }

        [Fact]
        public void ShowCertificateViewer_OpensTheDetailsAndReturnsAtOnce()
        {
            TestLeaf leaf = ca.Issue("/CN=Viewer Cert/UID=MST:0109876543");
            string shown = null;
            ManualResetEvent closed = new ManualResetEvent(false);
            WhenWindowOpens("Certificate", form =>
            {
                shown = form.Controls.OfType<TextBox>().Single().Text;
                form.Close();
                closed.Set();
            });

            // The viewer must not block. The call returns within 5 s while the window is still
            // open, and the window is closed later on its UI thread.
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal((int)ErrorCode.ERR_NUMBER_OK, CertificateHandle.ShowCertificateViewer(leaf.Base64));
            Assert.True(watch.ElapsedMilliseconds < 5000);

            // Waits as long as WhenWindowOpens keeps polling.
            Assert.True(closed.WaitOne(30000));
            Assert.Contains("CN=Viewer Cert", shown);
            Assert.Contains(leaf.Cert.Thumbprint, shown);

            Assert.Equal((int)ErrorCode.ERR_NUMBER_TRANSACTION_FAILED, CertificateHandle.ShowCertificateViewer("not a certificate"));
        }
    }

    [Collection("CertStore")]
    public class Pkcs11TokenStubTests : IDisposable
    {
        private readonly TestCa ca = new TestCa();
        private readonly string dir = Path.Combine(Path.GetTempPath(), "softhsm-" + Guid.NewGuid().ToString("N"));
        private readonly string oldDirectory = Environment.CurrentDirectory;

        /// <summary>
        /// Restores the working folder, the SoftHSM config variable, the user store and the config
        /// file this test wrote, so other tests in the collection see none of them.
        /// </summary>
        public void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", null);
            TestCerts.SetUserStore();
            File.Delete(GeneralService.GetFileConfigLocal());
            ca.Dispose();
            // The token folder may already be gone. Failing to delete it must not fail the test.
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        private void Run(string program, string args)
        {
            Process process = Process.Start(new ProcessStartInfo(program, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string error = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, program + " " + args + ": " + error);
        }

        [Fact]
        public void SoftHsmToken_IsFound_ListsItsCertificates_AndFiltersTheStore()
        {
            // a SoftHSM token (own config and token folder) holding one certificate
            Directory.CreateDirectory(Path.Combine(dir, "tokens"));
            // A private config and token folder keep this token apart from any other SoftHSM
            // tokens on the machine.
            File.WriteAllText(Path.Combine(dir, "softhsm2.conf"), "directories.tokendir = " + Path.Combine(dir, "tokens") + "\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"));
            Run("softhsm2-util", "--init-token --free --label PrivoRio --pin 1234 --so-pin 5678");
            TestLeaf onToken = ca.Issue("/CN=Token Signer/UID=MST:0101234567");
            X509Certificate2 notOnToken = ca.Issue("/CN=Store Only").WithKey;
            File.WriteAllBytes(Path.Combine(dir, "cert.der"), onToken.Cert.RawData);
            // Only this certificate goes on the token. notOnToken stays in the store alone, so the
            // filter has something to drop.
            Run("pkcs11-tool", "--module /usr/lib/softhsm/libsofthsm2.so --login --pin 1234 --write-object cert.der --type cert --id 01 --label signer");
            TestCerts.SetUserStore(onToken.WithKey, notOnToken);

            // the driver "softhsm2" named in the code's own settings file, found as softhsm2.dll in the working folder
            Run("ln", "-s /usr/lib/softhsm/libsofthsm2.so softhsm2.dll");
            // The driver file is looked up in the working folder, so the current directory must be
            // dir before the token is searched.
            Environment.CurrentDirectory = dir;
            Directory.CreateDirectory(Path.GetDirectoryName(GeneralService.GetFileConfigLocal()));
            File.WriteAllText(GeneralService.GetFileConfigLocal(), "{\"dllList\":\"softhsm2\"}");

            Pkcs11CryptoToken token = new Pkcs11CryptoToken(null);
            Assert.Equal(1, token.CheckToken());
            Assert.Equal("softhsm2", token.curDllName);
            Assert.Equal(new[] { onToken.Cert.Thumbprint }, token.GetObjectCerts(token.curDllName, token.curSlotID).Select(c => c.Thumbprint));

            // With both flags set, only store certificates that are also on the token are offered,
            // which leaves exactly one.
            X509Certificate2 chosen = new CertificateHandle().LoadCertificateFromWindowsStore("en_us", true, true);
            Assert.Equal(onToken.Cert.Thumbprint, chosen.Thumbprint);

            // token removed: its store is gone
            Directory.Delete(Path.Combine(dir, "tokens"), true);
            Assert.NotEqual(1, new Pkcs11CryptoToken(null).CheckToken());
            Assert.Null(new CertificateHandle().LoadCertificateFromWindowsStore("en_us", true, true));
        }
    }
}
