/*
 * Exercises the lower camera layers directly. HttpClass requests go to a started camera, or to a
 * small TCP server from Serve that answers each connection with text built from the request head;
 * this lets a test script a digest challenge or a slow file body. The tests also cover
 * CameraEnumerationClass discovery on the multicast DNS group, setting the camera clock through
 * the link, and the firewall helper. Calls that need the viewer's thread run through Context.Run,
 * and competing work is posted with Context.Post.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DORDARIO.CyveLio.CyveLioViewer.CameraLink;
using DORDARIO.CyveLio.CyveLioViewer.CameraLink.XaCCMA;
using Xunit;

namespace CyveLioViewer.Tests
{
    public class CameraProtocolTests : CameraTestBase
    {
        [Fact]
        public async Task SetCurrentTimeOnCamera_SetsTheCameraClock()
        {
            var camera = StartCamera("127.0.0.1", "dordario-001", Card());
            // The clock is first set far in the past, so the later check can only pass if the link
            // changed it.
            Assert.True(await new HttpClass("127.0.0.1").SetDateTimeAsync(new DateTime(2001, 1, 1)));
            Assert.True(camera.Clock < new DateTime(2002, 1, 1));

            // The link sets the current time, which must then be within two seconds of this
            // machine's clock.
            Assert.True(await Context.Run(NewLink().SetCurrentTimeOnCamera));
            Assert.InRange((camera.Clock - DateTime.Now).TotalSeconds, -2, 2);
        }

        [Fact]
        public async Task Enumeration_ReportsTheAnnouncedCamera_NotAForeignPacket()
        {
            var found = new List<(string, IPAddress)>();
            var cec = new CameraEnumerationClass();
            // Reports can arrive on another thread, so the list is locked both when adding and
            // when reading.
            cec.CBAction = (hn, ip) => { lock (found) found.Add((hn, ip)); };
            var run = cec.Start();
            // Gives the listener time to start before any packet is sent.
            await Task.Delay(300);

            // Another service's announcement (a printer) in the same layout and length.
            var foreign = new List<byte>() { 0x00, 0x00, 0x84, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00 };
            // Each label is written as its length byte followed by its ASCII characters, the usual
            // DNS name encoding.
            foreach (var label in new[] { "_printers", "_ipps", "local" }) { foreign.Add((byte)label.Length); foreign.AddRange(Encoding.ASCII.GetBytes(label)); }
            foreign.AddRange(new byte[] { 0x00, 0x00, 0x0C, 0x00, 0x01, 0x00, 0x00, 0x11, 0x94, 0x00, 0x0A, 0x07 });
            foreign.AddRange(Encoding.ASCII.GetBytes("printer"));
            foreign.AddRange(new byte[] { 0xC0, 0x0C });
            // Sent to the multicast DNS group, where the listener receives it just like a camera's
            // announcement.
            using (var uc = new UdpClient()) uc.Send(foreign.ToArray(), foreign.Count, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));

            StartCamera("127.0.0.2", "dordario-002", Card());
            await Until(() => { lock (found) return found.Count > 0; });
            cec.Stop();
            await run;
            // Every report must be the started camera with its address; a report for the foreign
            // packet would fail here.
            Assert.All(found, f => Assert.Equal(("dordario-002", IPAddress.Parse("127.0.0.2")), f));
        }

        [Fact]
        public async Task HttpClass_PairsWithTheShownPin_AndCallsTheCamera()
        {
            var display = new List<string>();
            var camera = StartCamera("127.0.0.1", "dordario-001", Card(Jpg("A.JPG", DateTime.Today), Jpg("B.JPG", DateTime.Today, 1)), display);
            var hc = new HttpClass("127.0.0.1");
            var uuid = Guid.NewGuid().ToString();

            // Asking for a pin display makes the camera show a pin, which becomes the last word of
            // its last display line.
            var seed = await hc.DispPinReqAsync("viewer");
            Assert.NotNull(seed);
            var pin = display.Last().Split(' ').Last();
            // A pin with an extra digit must be refused, and LastError must name the
            // authentication failure.
            Assert.False(await hc.RegistReqAsync("viewer", seed, pin + "0", uuid));
            Assert.Equal("OperationFailed_AuthenticationFailed", hc.LastError);
            Assert.True(await hc.RegistReqAsync("viewer", seed, pin, uuid));
            // The camera records the client name given at registration.
            Assert.Equal(new[] { "viewer" }, camera.RegisteredClients);

            Assert.Equal("CV-100", (await hc.GetCameraInfoAsync()).BodyModelName);
            Assert.True(await hc.SetCameraModeAsync(HttpClass.CameraMode.Rec));
            Assert.Equal("Rec", camera.Mode);
            Assert.Equal(2, await hc.GetFileNumberAsync());
            // GetStringAsync returns the raw reply, so the XML result element can be checked
            // directly.
            Assert.Contains("<result>OK</result>", await hc.GetStringAsync("http://127.0.0.1/dordario_dc.cgi?cmd=CheckConnection"));
            var info = await hc.GetFileInfoAsync("/DCIM/B.JPG");
            // B.JPG was made with seed 1, so it is 41 pixels wide.
            Assert.Equal(("/DCIM/B.JPG", 41, 30, DateTime.Today), (info.path, info.width, info.height, info.capture_date));

            // A missing file gives null, and the reason is found in LastError.
            Assert.Null(await hc.GetFileAsync("/DCIM/MISSING.JPG"));
            Assert.Equal("OperationFailed_FileNotFound", hc.LastError);
        }

        [Fact]
        public async Task HttpClass_AnswersADigestChallenge()
        {
            // Lowercase hex MD5 of the ASCII text, the form digest authentication compares.
            Func<string, string> md5 = s => BitConverter.ToString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(s))).Replace("-", "").ToLower();
            var path = "/dordario_dc.cgi?cmd=CheckConnection";
            // The digest response with qop auth: MD5 of (user:realm:password) is joined with
            // nonce, nonce count, client nonce and qop to the MD5 of (method:path), and the whole
            // string is hashed again.
            var expected = md5(md5("user:camera:secret") + ":n0nce:00000001:c1:auth:" + md5("GET:" + path));
            var ok = "<ccma><output><result>OK</result><operation name=\"CheckConnection\" /></output></ccma>";
            // Only a request carrying exactly this response gets 200; any other request gets a 401
            // challenge. So a true result proves the client answered the challenge correctly.
            var port = Serve(head => head.Contains("response=\"" + expected + "\"")
                ? Reply("200 OK", "application/xml", ok, ok.Length)
                : "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Digest realm=\"camera\", nonce=\"n0nce\", qop=\"auth\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            // A fixed client nonce makes the expected response computable in the test.
            var hc = new HttpClass("127.0.0.1:" + port) { UseAuthentication = true, UserName = "user", Password = "secret", CNonce = "c1" };
            Assert.True(await hc.CheckConnectionAsync());
        }

        [Fact]
        public async Task HttpClass_CancelDuringAFileBody_IsACancel()
        {
            // The file's head and first bytes arrive while the viewer's thread is busy; the user
            // cancels then, before the body is read on.
            var hc = new HttpClass("127.0.0.1:" + Serve(head => { Thread.Sleep(300); return Reply("200 OK", "image/jpeg", "0123456789", 100000); }));
            var get = Context.Run(() => hc.GetFileAsync("/DCIM/A.JPG"));
            // The posted work keeps the context busy for a second and only then cancels.
            Context.Post(_ => { Thread.Sleep(1000); hc.Cancel(); }, null);
            // A cancel gives null with CanceledByUser, and it is not counted as a fatal error.
            Assert.Null(await get);
            Assert.Equal("CanceledByUser", hc.LastError);
            Assert.False(hc.IsFatalError);
        }

        /// <summary>
        /// The length is passed apart from the body so it can claim more bytes than are sent.
        /// </summary>
        private static string Reply(string status, string type, string body, int length) =>
            string.Format("HTTP/1.1 {0}\r\nContent-Type: {1}\r\nContent-Length: {2}\r\n\r\n{3}", status, type, length, body);

        /// <summary>
        /// A server on a free local port that writes answer(request head) on each connection and
        /// leaves it open.
        /// </summary>
        private static int Serve(Func<string, string> answer)
        {
            // Port 0 makes the system pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var stream = (await listener.AcceptTcpClientAsync()).GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var head = "";
                    // Reads header lines up to the blank line that ends them, or to the end of the
                    // stream; any request body is ignored.
                    for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine()) head += line + "\n";
                    var reply = Encoding.ASCII.GetBytes(answer(head));
                    stream.Write(reply, 0, reply.Length);
                }
            });
            // The port actually chosen is read back so the caller can address the server.
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void Firewall_WithoutWindowsFirewall_ReportsNoRule()
        {
            // Both calls are expected to return false in this environment.
            Assert.False(WindowsFirewallClass.CheckFirewall());
            Assert.False(WindowsFirewallClass.OpenFirewall());
        }
    }
}
