/*
 * Tests the update check: reading a JSON release manifest, comparing its version with the running
 * release, turning failures into messages for users, and a real HTTPS round trip. The first class
 * feeds hand-built manifest strings to ReleaseCheck. The second starts a local TLS server on a
 * spare port with a freshly made self-signed certificate. For the two checks it trusts only that
 * certificate through the process-wide ServicePointManager callback, then unhooks the callback and
 * stops the listener.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

public class UpdateTests {
    /// <summary>
    /// Splices the version and URL into a schema-1 manifest without escaping, so neither value may
    /// contain a quote.
    /// </summary>
    static string Manifest(string version, string url = "https://downloads.invalid/citadel.zip") { return "{\"schema\":1,\"version\":\"" + version + "\",\"releaseNotes\":\"Notes\",\"downloadUrl\":\"" + url + "\"}"; }

    [Fact]
    public void ComparesManifestsWithTheRunningRelease() {
        Assert.True(ReleaseCheck.Newer(ReleaseCheck.Parse(Manifest("1.6"))));
        Assert.False(ReleaseCheck.Newer(ReleaseCheck.Parse(Manifest("1.5.2.0"))));
        // Parse rejects a plain-http download URL, a manifest with only a version, and a version
        // that is not numeric, all as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ReleaseCheck.Parse(Manifest("1.6", "http://downloads.invalid/x.zip")));
        Assert.Throws<InvalidDataException>(() => ReleaseCheck.Parse("{\"version\":\"2.0\"}"));
        Assert.Throws<InvalidDataException>(() => ReleaseCheck.Parse(Manifest("soon")));
    }

    [Fact]
    public void FailedChecksGetAMessageForUsers() {
        // Check reports this failed fetch as InvalidDataException, not as a raw network exception.
        var refused = Assert.Throws<InvalidDataException>(() => ReleaseCheck.Check("http://127.0.0.1:9/manifest.json"));
        // Friendly unwraps the AggregateException and passes the InvalidDataException's own
        // message through unchanged.
        Assert.Equal(refused.Message, ReleaseCheck.Friendly(new AggregateException(refused)));
        // A bare WebException gets the generic wording instead of its own text.
        Assert.StartsWith("Couldn’t check for updates", ReleaseCheck.Friendly(new WebException("refused")));
        // Under default preferences a null manifest counts as dismissed, while an offered release
        // does not.
        Assert.True(new UpdatePreferences().Dismissed(null));
        Assert.False(new UpdatePreferences().Dismissed(ReleaseCheck.Parse(Manifest("1.6"))));
    }
}

public class UpdateServerTests {
    [Fact]
    public void CheckOffersOnlyANewerReleaseFromTheManifest() {
        // A self-signed certificate for 127.0.0.1, made with openssl (in a PKCS#12 form Mono reads); only
        // this test's callback trusts it.
        string folder = TestInputs.Folder();
        // Runs openssl in the test folder and returns its exit code; stderr is drained before
        // waiting so a full pipe cannot stall the process.
        Func<string, int> openssl = args => { using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl", args) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardError = true })) { p.StandardError.ReadToEnd(); p.WaitForExit(); return p.ExitCode; } };
        Assert.Equal(0, openssl("req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout key.pem -out cert.pem"));
        // The export password t must match the one given when the pfx is loaded below.
        Assert.Equal(0, openssl("pkcs12 -export -inkey key.pem -in cert.pem -out server.pfx -passout pass:t -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1"));
        using (var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(Path.Combine(folder, "server.pfx"), "t")) {
            // Port 0 lets the system pick a free port, read back on the next line.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string[] versions = { "1.6.0", "1.5.2" };
            // Serves the two manifests, one connection each, then stops.
            var server = System.Threading.Tasks.Task.Run(() => {
                // One connection per version, in the same order as the two Check calls below.
                foreach (string version in versions) using (var client = listener.AcceptTcpClient()) using (var tls = new System.Net.Security.SslStream(client.GetStream())) {
                    tls.AuthenticateAsServer(certificate);
                    // Reads and drops the request headers up to the blank line that ends them.
                    var reader = new StreamReader(tls); while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    byte[] content = System.Text.Encoding.UTF8.GetBytes("{\"schema\":1,\"version\":\"" + version + "\",\"releaseNotes\":\"Faster\",\"downloadUrl\":\"https://downloads.invalid/c.zip\"}");
                    // An exact Content-Length and Connection: close let the client read the whole
                    // body and finish.
                    byte[] head = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                    tls.Write(head, 0, head.Length); tls.Write(content, 0, content.Length); tls.Flush();
                }
            });
            // Trust rests only on the presented certificate having the test certificate's hash.
            System.Net.Security.RemoteCertificateValidationCallback trust = (s, c, chain, errors) => c != null && c.GetCertHashString() == certificate.GetCertHashString();
            ServicePointManager.ServerCertificateValidationCallback += trust;
            try {
                // The first connection serves 1.6.0, which is newer and is returned; the second
                // serves 1.5.2, which is not, so Check gives null.
                Assert.Equal("1.6.0", ReleaseCheck.Check("https://127.0.0.1:" + port + "/manifest.json").version);
                Assert.Null(ReleaseCheck.Check("https://127.0.0.1:" + port + "/manifest.json"));
            } finally { ServicePointManager.ServerCertificateValidationCallback -= trust; listener.Stop(); }
            // The server task has to end within five seconds, which shows both connections were
            // served.
            Assert.True(server.Wait(5000));
        }
    }
}
