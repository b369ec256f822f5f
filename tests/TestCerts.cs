// Test fixtures shared by the test files: a CA made with openssl, leaf certificates (optional AIA issuer/OCSP URLs,
// validity window), PFX that Mono reads, revocation, CRL, an openssl OCSP responder and a small HTTP file server
// on 127.0.0.1, and the user's certificate store (isolated per test process, see TestSetup).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognises this attribute by name, so declaring it here lets Init run as a
    /// module initializer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Security.Tests
{
    internal static class TestSetup
    {
        // Before any test touches it, point AppData (and with it Mono's certificate store, the logs and the PKCS#11
        // settings file) at a folder of this test process, so that runs never see or change the user's own store.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            foreach (string old in Directory.GetFileSystemEntries(Path.GetTempPath(), "security-tests-*"))
            {
                // left by test processes that have ended (with the files that code writing Windows paths made beside them)
                if (!Directory.Exists("/proc/" + old.Substring(old.LastIndexOf('-') + 1).Split('\\')[0]))
                    try { if (Directory.Exists(old)) Directory.Delete(old, true); else File.Delete(old); } catch (Exception) { }
            }
            // The folder is named by process id, so a later run can check /proc to tell whether
            // its owner still lives.
            string dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }
    }

    // Tests that change the user's certificate store run in this collection, one at a time.
    [CollectionDefinition("CertStore", DisableParallelization = true)]
    public class CertStoreCollection { }

    public class TestLeaf
    {
        public const string Password = "123456";
        public string CertPath;
        public byte[] Pfx;
        /// <summary>
        /// Each read loads a new certificate object from the file.
        /// </summary>
        public X509Certificate2 Cert => new X509Certificate2(CertPath);
        /// <summary>
        /// The key must be exportable so SetUserStore can call ExportParameters(true) on it.
        /// </summary>
        public X509Certificate2 WithKey => new X509Certificate2(Pfx, Password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        public string Base64 => Convert.ToBase64String(Cert.RawData);
    }

    public class TestCa : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "testca-" + Guid.NewGuid().ToString("N"));
        private int count;

        public TestCa(string commonName = "Test CA")
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "index.txt"), "");
            // The serial is 16 hex digits, and the first digit is never zero.
            File.WriteAllText(Path.Combine(Dir, "serial"), "1" + Guid.NewGuid().ToString("N").Substring(0, 15) + "\n"); // leaves of different CAs never share a serial
            File.WriteAllText(Path.Combine(Dir, "crlnumber"), "1000\n");
            // unique_subject = no lets the same subject be issued more than once. policy_any
            // requires only that commonName is present.
            File.WriteAllText(Path.Combine(Dir, "ca.cnf"), "[ca]\ndefault_ca = ca_default\n[ca_default]\ndir = .\ndatabase = index.txt\n"
                + "new_certs_dir = .\nserial = serial\ncrlnumber = crlnumber\ndefault_md = sha256\ndefault_crl_days = 30\n"
                + "policy = policy_any\nunique_subject = no\n[policy_any]\ncommonName = supplied\n");
            TestCerts.OpenSsl(Dir, "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj \"/CN=" + commonName + "\"");
        }

        public X509Certificate2 Cert => new X509Certificate2(Path.Combine(Dir, "ca.crt"));

        /// <summary>Puts the CA among the user's trusted roots (Mono's chain then trusts it).</summary>
        public void Trust()
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(Cert);
            store.Close();
        }

        /// <summary>subject as "/CN=.../UID=MST:..."; notBefore/notAfter default to yesterday / a year on.</summary>
        public TestLeaf Issue(string subject, string issuerUrl = null, string ocspUrl = null, DateTime? notBefore = null, DateTime? notAfter = null)
        {
            // The counter gives each leaf of this CA its own file names (leaf1, leaf2, ...).
            string name = "leaf" + (++count);
            string ext = "[leaf]\nbasicConstraints = CA:FALSE\nkeyUsage = digitalSignature, nonRepudiation, keyEncipherment\n";
            List<string> aia = new List<string>();
            if (issuerUrl != null) aia.Add("caIssuers;URI:" + issuerUrl);
            if (ocspUrl != null) aia.Add("OCSP;URI:" + ocspUrl);
            if (aia.Count > 0) ext += "authorityInfoAccess = " + string.Join(",", aia) + "\n";
            File.WriteAllText(Path.Combine(Dir, name + ".ext"), ext);
            // Key and request are made again until FullLengthKey accepts the key. The file names
            // stay the same, so each try overwrites the last.
            do TestCerts.OpenSsl(Dir, "req -new -newkey rsa:2048 -nodes -keyout " + name + ".key -out " + name + ".csr -subj \"" + subject + "\"");
            while (!FullLengthKey(Path.Combine(Dir, name + ".key")));
            TestCerts.OpenSsl(Dir, "ca -batch -notext -preserveDN -config ca.cnf -in " + name + ".csr -out " + name + ".crt -cert ca.crt -keyfile ca.key"
                + " -extfile " + name + ".ext -extensions leaf"
                + " -startdate " + (notBefore ?? DateTime.UtcNow.AddDays(-1)).ToUniversalTime().ToString("yyyyMMddHHmmss") + "Z"
                + " -enddate " + (notAfter ?? DateTime.UtcNow.AddDays(365)).ToUniversalTime().ToString("yyyyMMddHHmmss") + "Z");
            TestCerts.OpenSsl(Dir, "pkcs12 -export -in " + name + ".crt -inkey " + name + ".key -out " + name + ".pfx -passout pass:" + TestLeaf.Password
                + " -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            return new TestLeaf { CertPath = Path.Combine(Dir, name + ".crt"), Pfx = File.ReadAllBytes(Path.Combine(Dir, name + ".pfx")) };
        }

        // Mono's store loads no private key for a certificate whose key has a part shorter than its full length (a leading
        // zero byte, as in about one key in a hundred): such keys are made again
        private static bool FullLengthKey(string pemFile)
        {
            var key = (Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(File.ReadAllText(pemFile))).ReadObject();
            // This is the byte count without leading zero bytes. 2048 bits gives 256 bytes, while
            // 2040 bits gives 255.
            Func<Org.BouncyCastle.Math.BigInteger, int> bytes = b => (b.BitLength + 7) / 8;
            int half = bytes(key.Modulus) / 2;
            // For a 2048-bit modulus, half is 128. The private exponent must take 256 bytes, and
            // DP, DQ and QInv must each take 128 bytes. One byte less on any of them means a
            // leading zero was dropped.
            return bytes(key.Exponent) == 2 * half && bytes(key.DP) == half && bytes(key.DQ) == half && bytes(key.QInv) == half;
        }

        public void Revoke(TestLeaf leaf)
        {
            TestCerts.OpenSsl(Dir, "ca -config ca.cnf -cert ca.crt -keyfile ca.key -revoke \"" + leaf.CertPath + "\"");
        }

        /// <summary>The CA's CRL (DER) listing what was revoked so far.</summary>
        public byte[] Crl()
        {
            TestCerts.OpenSsl(Dir, "ca -gencrl -config ca.cnf -cert ca.crt -keyfile ca.key -out crl.pem");
            TestCerts.OpenSsl(Dir, "crl -in crl.pem -outform DER -out crl.der");
            return File.ReadAllBytes(Path.Combine(Dir, "crl.der"));
        }

        /// <summary>An openssl OCSP responder for this CA's index on the given port, signing as the CA or the given leaf; dispose to stop it.</summary>
        public IDisposable StartOcspResponder(int port, TestLeaf signer = null)
        {
            // The signer's key file has the same base name as its certificate (leafN.key beside
            // leafN.crt), as Issue writes them.
            string name = signer == null ? "ca" : Path.GetFileNameWithoutExtension(signer.CertPath);
            // -ignore_err keeps the responder serving after a request it cannot parse.
            Process process = Process.Start(new ProcessStartInfo("openssl", "ocsp -index index.txt -port " + port + " -rsigner " + name + ".crt -rkey " + name + ".key -CA ca.crt -ignore_err")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // a probe connection would hold up the single-threaded responder: wait for its own word instead
            while (!(process.StandardError.ReadLine() ?? "waiting").Contains("waiting")) { }
            // Waiting for exit lets the port be freed before the next test. Errors from a process
            // that has already ended are ignored.
            return new Stopper(() => { try { process.Kill(); process.WaitForExit(); } catch (Exception) { } });
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }

    /// <summary>Serves fixed files (path -> bytes) over HTTP on 127.0.0.1 until disposed.</summary>
    // A trusted CA whose certificate and CRL are served on 127.0.0.1, a good and a revoked leaf naming them (AIA issuer and OCSP URLs)
    public class RevocationSetup : IDisposable
    {
        public readonly TestCa Ca;
        public readonly TestHttpServer Http = new TestHttpServer();
        public readonly int OcspPort = TestCerts.FreePort();
        public readonly TestLeaf Good, Revoked;
        public readonly string OcspUrl;
        public readonly byte[] Crl;

        public RevocationSetup(string caName)
        {
            Ca = new TestCa(caName);
            Ca.Trust();
            OcspUrl = "http://127.0.0.1:" + OcspPort + "/";
            // The CA certificate is served before any leaf names its URL.
            Http.Files["ca.crt"] = Ca.Cert.RawData;
            Good = Ca.Issue("/CN=Good", Http.Url + "ca.crt", OcspUrl);
            Revoked = Ca.Issue("/CN=Revoked", Http.Url + "ca.crt", OcspUrl);
            // The leaf is revoked before the CRL is made, so the CRL lists it.
            Ca.Revoke(Revoked);
            Http.Files["ca.crl"] = Crl = Ca.Crl();
        }

        public void Dispose() { Http.Dispose(); Ca.Dispose(); }
    }

    public class TestHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        public TestHttpServer()
        {
            Url = "http://127.0.0.1:" + TestCerts.FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body;
                        // The request path "/ca.crt" looks up key "ca.crt". AbsolutePath leaves
                        // out any query string.
                        if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body))
                        {
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        else
                        {
                            // An unknown path gets a 404 with an empty body.
                            context.Response.StatusCode = 404;
                        }
                        // Closing the response sends it. Without this the client waits.
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public static class TestCerts
    {
        public static string OpenSsl(string dir, string args)
        {
            Process process = Process.Start(new ProcessStartInfo("openssl", args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit throws, with the command and openssl's stderr in the message.
            if (process.ExitCode != 0) throw new Exception("openssl " + args + ": " + error);
            return output;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port is released before it is returned, so the caller can bind it.
            listener.Stop();
            return port;
        }

        /// <summary>Empties the user's My store (of this test process) and adds the given certificates with their keys.</summary>
        public static void SetUserStore(params X509Certificate2[] certs)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // The store is emptied first, so it holds only the certificates passed in.
            store.RemoveRange(new X509Certificate2Collection(store.Certificates));
            foreach (X509Certificate2 cert in certs)
            {
                if (cert.HasPrivateKey)
                {
                    // Mono's store keeps only the certificate: it finds the key in the key container named by the hex hash
                    // of the to-be-signed certificate (the signature's hash algorithm), when it loads the certificate; so the
                    // key is saved before the certificate is added
                    byte[] tbs = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData).GetTbsCertificate();
                    // FriendlyName such as "sha256RSA" becomes "SHA256". The tbs bytes are hashed
                    // with that same algorithm.
                    byte[] hash = HashAlgorithm.Create(cert.SignatureAlgorithm.FriendlyName.Replace("RSA", "").ToUpper()).ComputeHash(tbs);
                    // BitConverter gives "AB-CD-..."; dropping the dashes leaves upper-case hex,
                    // used as the container name.
                    RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = BitConverter.ToString(hash).Replace("-", "") });
                    key.ImportParameters(((RSA)cert.PrivateKey).ExportParameters(true));
                    // This keeps the key in its container once this object is gone, so the store
                    // can find it when it loads the certificate.
                    key.PersistKeyInCsp = true;
                }
                store.Add(cert);
            }
            store.Close();
        }
    }

    internal class Stopper : IDisposable
    {
        private readonly Action action;
        public Stopper(Action action) { this.action = action; }
        public void Dispose() { action(); }
    }
}
