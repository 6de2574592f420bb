using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
            Assert.True(await new HttpClass("127.0.0.1").SetDateTimeAsync(new DateTime(2001, 1, 1)));
            Assert.True(camera.Clock < new DateTime(2002, 1, 1));

            Assert.True(await Context.Run(NewLink().SetCurrentTimeOnCamera));
            Assert.InRange((camera.Clock - DateTime.Now).TotalSeconds, -2, 2);
        }

        [Fact]
        public async Task Enumeration_ReportsTheAnnouncedCamera_NotAForeignPacket()
        {
            var found = new List<(string, IPAddress)>();
            var cec = new CameraEnumerationClass();
            cec.CBAction = (hn, ip) => { lock (found) found.Add((hn, ip)); };
            var run = cec.Start();
            await Task.Delay(300);

            // Another service's announcement (a printer) in the same layout and length.
            var foreign = new List<byte>() { 0x00, 0x00, 0x84, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00 };
            foreach (var label in new[] { "_printers", "_ipps", "local" }) { foreign.Add((byte)label.Length); foreign.AddRange(Encoding.ASCII.GetBytes(label)); }
            foreign.AddRange(new byte[] { 0x00, 0x00, 0x0C, 0x00, 0x01, 0x00, 0x00, 0x11, 0x94, 0x00, 0x0A, 0x07 });
            foreign.AddRange(Encoding.ASCII.GetBytes("printer"));
            foreign.AddRange(new byte[] { 0xC0, 0x0C });
            using (var uc = new UdpClient()) uc.Send(foreign.ToArray(), foreign.Count, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));

            StartCamera("127.0.0.2", "dordario-002", Card());
            await Until(() => { lock (found) return found.Count > 0; });
            cec.Stop();
            await run;
            Assert.All(found, f => Assert.Equal(("dordario-002", IPAddress.Parse("127.0.0.2")), f));
        }

        [Fact]
        public async Task HttpClass_PairsWithTheShownPin_AndCallsTheCamera()
        {
            var display = new List<string>();
            var camera = StartCamera("127.0.0.1", "dordario-001", Card(Jpg("A.JPG", DateTime.Today), Jpg("B.JPG", DateTime.Today, 1)), display);
            var hc = new HttpClass("127.0.0.1");
            var uuid = Guid.NewGuid().ToString();

            var seed = await hc.DispPinReqAsync("viewer");
            Assert.NotNull(seed);
            var pin = display.Last().Split(' ').Last();
            Assert.False(await hc.RegistReqAsync("viewer", seed, pin + "0", uuid));
            Assert.Equal("OperationFailed_AuthenticationFailed", hc.LastError);
            Assert.True(await hc.RegistReqAsync("viewer", seed, pin, uuid));
            Assert.Equal(new[] { "viewer" }, camera.RegisteredClients);

            Assert.Equal("DZ-S50", (await hc.GetCameraInfoAsync()).BodyModelName);
            Assert.True(await hc.SetCameraModeAsync(HttpClass.CameraMode.Rec));
            Assert.Equal("Rec", camera.Mode);
            Assert.Equal(2, await hc.GetFileNumberAsync());
            Assert.Contains("<result>OK</result>", await hc.GetStringAsync("http://127.0.0.1/dordario_dc.cgi?cmd=CheckConnection"));
            var info = await hc.GetFileInfoAsync("/DCIM/B.JPG");
            Assert.Equal(("/DCIM/B.JPG", 41, 30, DateTime.Today), (info.path, info.width, info.height, info.capture_date));

            Assert.Null(await hc.GetFileAsync("/DCIM/MISSING.JPG"));
            Assert.Equal("OperationFailed_FileNotFound", hc.LastError);
        }

        [Fact]
        public void Firewall_WithoutWindowsFirewall_ReportsNoRule()
        {
            Assert.False(WindowsFirewallClass.CheckFirewall());
            Assert.False(WindowsFirewallClass.OpenFirewall());
        }
    }
}
