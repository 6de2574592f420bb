/*
 * Drives the camera link end to end against cameras that the base class starts on loopback
 * addresses, and checks the count each run returns, the status notices it raises, the rows in the
 * picture table and the files saved or left on the card. ManualDownloadTests calls
 * GetImagesFromCamera once per step: in access-point mode by default, and in station mode through
 * discovery or the Bonjour name list. It also covers removal from the card after a set number of
 * days and skipping content that is already stored. AutoDownloadTests starts
 * GetImagesFromCameraAuto, waits with Until for rows to appear, and ends the run by posting
 * CancelGetImageFromCameraAuto onto the pumped context the link runs on. Later steps in a test
 * rely on earlier ones, because the table and the card keep their state between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DORDARIO.CyveLio.CyveLioViewer;
using Xunit;
using CBStatus = DORDARIO.CyveLio.CyveLioViewer.CameraLink.CameraHttpLink.CBInfo.CBStatus;

namespace CyveLioViewer.Tests
{
    public class ManualDownloadTests : CameraTestBase
    {
        /// <summary>
        /// Pictures made with this same time still differ in content when their seeds differ,
        /// because Jpg turns the seed into a different width.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 3, 1, 10, 0, 0);

        [Fact]
        public async Task AccessPoint_RegistersPicturesAndMovie_SecondRunNoData_NoCameraConnectFailed()
        {
            // The third file is a movie built by TestFiles.Mov, so one run covers both pictures
            // and movies; the capture times are one minute apart.
            var card = Card(Jpg("CIMG0001.JPG", Day), Jpg("CIMG0002.JPG", Day.AddMinutes(1), 1), ("CIMG0003.MOV", TestFiles.Mov("CV-100", Day.AddMinutes(2)), Day.AddMinutes(2)));
            StartCamera("127.0.0.1", "dordario-001", card);
            var link = NewLink();

            // Context.Run executes the link method on the pumped context and hands back its
            // result, here the number of files downloaded.
            Assert.Equal(3, await Context.Run(link.GetImagesFromCamera));
            Assert.Equal(CBStatus.DONE, LastNotice());
            // Registered sorts by path, so this order is alphabetical and does not show the order
            // of download.
            Assert.Equal(new[] { "/DCIM/CIMG0001.JPG", "/DCIM/CIMG0002.JPG", "/DCIM/CIMG0003.MOV" }, Registered());
            var saved = Directory.GetFiles(PictureDir).Select(File.ReadAllBytes).ToList();
            Assert.Equal(3, saved.Count);
            // Each card file must match some saved file byte for byte; the names the viewer gives
            // files in PictureDir are not checked.
            foreach (var f in Directory.GetFiles(card, "*", SearchOption.AllDirectories))
                Assert.Contains(saved, s => s.SequenceEqual(File.ReadAllBytes(f)));

            // Every file is already registered, so the second run downloads nothing and ends with
            // NODATA instead of DONE.
            Assert.Equal(0, await Context.Run(link.GetImagesFromCamera));
            Assert.Equal(CBStatus.NODATA, LastNotice());
            // Only the notices after the first run's DONE are examined, which are the second
            // run's, and none of them may be DOWNLOADING.
            Assert.DoesNotContain(CBStatus.DOWNLOADING, Notices.Skip(Notices.LastIndexOf(CBStatus.DONE)));

            // The access point address now points at a loopback address where no camera listens,
            // so a fresh link fails to connect and returns 0.
            AppSettings.Default["CameraAccessPointAddress"] = "127.0.0.9";
            Assert.Equal(0, await Context.Run(NewLink().GetImagesFromCamera));
            Assert.Equal(CBStatus.CONNECTFAILED, LastNotice());
        }

        [Fact]
        public async Task Station_FindsTheCameraByDiscovery()
        {
            StartCamera("127.0.0.2", "dordario-002", Card(Jpg("CIMG0001.JPG", Day)));
            // Station mode without detail settings has to find this camera by discovery, because
            // its address differs from the configured access point address.
            UserSettings.Default.CameraUseStationMode = true;
            Assert.Equal(1, await Context.Run(NewLink().GetImagesFromCamera));
        }

        [Fact]
        public async Task Station_FindsTheCameraInTheBonjourNameList()
        {
            StartCamera("127.0.0.3", "dordario-003", Card(Jpg("CIMG0001.JPG", Day)));
            var us = UserSettings.Default;
            // The chained assignment sets all three flags true. The list starts with a name no
            // camera answers to, so the camera is found only if the link goes on to the second
            // entry.
            us.CameraUseStationMode = us.CameraUseWifiDetailSetting = us.CameraUseBonjour = true;
            us.CameraBonjourHostNameList = new List<string>() { "dordario-009", "dordario-003" };
            Assert.Equal(1, await Context.Run(NewLink().GetImagesFromCamera));
        }

        [Fact]
        public async Task DeletesFromTheCamera_AfterTheConfiguredDays()
        {
            var card = Card(Jpg("OLD.JPG", Day), Jpg("NEW.JPG", Day, 1));
            StartCamera("127.0.0.1", "dordario-001", card);
            var link = NewLink();
            // Checks the card folder directly, so deletions done through the camera can be seen.
            Func<string, bool> onCard = n => File.Exists(Path.Combine(card, "DCIM", n));

            // -1 (removal off): nothing is deleted.
            Assert.Equal(2, await Context.Run(link.GetImagesFromCamera));
            // Removal is still off from the constructor, so both files stay after being
            // downloaded.
            Assert.True(onCard("OLD.JPG") && onCard("NEW.JPG"));

            // 7 days: only what was registered before today minus 7 days.
            Sql("UPDATE tbl_pictures_information SET col_retrieve_date = @d WHERE col_file_original_name = @n", ("@d", DateTime.Now.AddDays(-8)), ("@n", "/DCIM/OLD.JPG"));
            Sql("UPDATE tbl_pictures_information SET col_retrieve_date = @d WHERE col_file_original_name = @n", ("@d", DateTime.Now.AddDays(-7)), ("@n", "/DCIM/NEW.JPG"));
            UserSettings.Default.CameraRemovePictureAfterDownload = true;
            UserSettings.Default.CameraRemovePictureAfterDownloadDays = 7;
            // Both files are already registered, so this run only removes files; its count is not
            // checked.
            await Context.Run(link.GetImagesFromCamera);
            Assert.False(onCard("OLD.JPG"));
            Assert.True(onCard("NEW.JPG"));

            // 0 days: every file, including one downloaded in the same run.
            AddFile(card, "NEXT.JPG", TestFiles.Jpeg(TestFiles.Maker, "CV-100", Day, 50, 30), Day);
            UserSettings.Default.CameraRemovePictureAfterDownloadDays = 0;
            // Only NEXT.JPG is new, and with 0 days it is deleted together with the older files,
            // which leaves the card folder without files.
            Assert.Equal(1, await Context.Run(link.GetImagesFromCamera));
            Assert.Empty(Directory.GetFiles(card, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task ContentAlreadyStored_IsNeitherSavedNorRegisteredAgain()
        {
            var picture = Jpg("CIMG0001.JPG", Day);
            var card = Card(picture);
            StartCamera("127.0.0.1", "dordario-001", card);
            var link = NewLink();
            Assert.Equal(1, await Context.Run(link.GetImagesFromCamera));

            // The same picture under another name misses the name lookup but matches by SHA-256.
            AddFile(card, "COPY.JPG", picture.Item2, Day);
            // The copy is found again by its hash, so nothing is downloaded and the run reports
            // NODATA.
            Assert.Equal(0, await Context.Run(link.GetImagesFromCamera));
            Assert.Equal(CBStatus.NODATA, LastNotice());
            Assert.Single(Registered());
            Assert.Single(Directory.GetFiles(PictureDir));
        }
    }

    public class AutoDownloadTests : CameraTestBase
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 1, 10, 0, 0);

        [Fact]
        public async Task AccessPoint_DownloadsAtConnectAndOnEachNewFile_CancelEnds()
        {
            var card = Card(Jpg("CIMG0001.JPG", Day));
            var display = new List<string>();
            var camera = StartCamera("127.0.0.1", "dordario-001", card, display);
            var link = NewLink();
            // The automatic run keeps going until it is cancelled, so its task is held here and
            // awaited only after the cancel.
            var run = Context.Run(link.GetImagesFromCameraAuto);
            // The file already on the card is downloaded when the connection is made.
            await Until(() => Registered().Count == 1);

            // Seed 41 and a time one hour later give this picture its own content, so it is
            // registered as a second row.
            AddFile(card, "CIMG0002.JPG", TestFiles.Jpeg(TestFiles.Maker, "CV-100", Day.AddHours(1), 41, 30), Day.AddHours(1));
            await Until(() => Registered().Count == 2);

            // The camera goes away and comes back: the link reconnects, and the first session's
            // UDP port is given up.
            var port = int.Parse(display.First(d => d.StartsWith("session opened")).Split(' ').Last());
            camera.Dispose();
            // A CLOSING notice shows the link has noticed that the camera went away.
            await Until(() => { lock (Notices) return Notices.Contains(CBStatus.CLOSING); });
            var display2 = new List<string>();
            StartCamera("127.0.0.1", "dordario-001", card, display2);
            // The new camera writes to display2 only once the link has reached it again.
            await Until(() => display2.Count > 0);
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // With address reuse off, Bind throws if the old session's port is still held, so
                // a successful bind shows the link released it.
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                s.Bind(new IPEndPoint(IPAddress.Any, port));
            }

            // The cancel is posted onto the context, as the viewer's own thread would call it, and
            // the run's task then finishes with CANCELED.
            Context.Post(_ => link.CancelGetImageFromCameraAuto(), null);
            Assert.Equal(CBStatus.CANCELED, await run);
            Assert.Equal(CBStatus.CANCELED, LastNotice());
        }

        [Fact]
        public async Task Station_DownloadsFromEveryDiscoveredOrListedCamera_CancelEnds()
        {
            // Different seeds keep A and B apart in content, so both are registered.
            var card2 = Card(Jpg("A.JPG", Day));
            var card3 = Card(Jpg("B.JPG", Day, 1));
            StartCamera("127.0.0.2", "dordario-002", card2);
            StartCamera("127.0.0.3", "dordario-003", card3);
            var us = UserSettings.Default;
            us.CameraUseStationMode = true;
            var link = NewLink();
            var run = Context.Run(link.GetImagesFromCameraAuto);
            // Both cameras are found by discovery and downloaded in the same automatic run.
            await Until(() => Registered().Count == 2);
            Assert.Equal(new[] { "/DCIM/A.JPG", "/DCIM/B.JPG" }, Registered());
            Context.Post(_ => link.CancelGetImageFromCameraAuto(), null);
            Assert.Equal(CBStatus.CANCELED, await run);

            // With detail settings the cameras come from the Bonjour name list instead.
            AddFile(card2, "C.JPG", TestFiles.Jpeg(TestFiles.Maker, "CV-100", Day, 42, 30), Day);
            AddFile(card3, "D.JPG", TestFiles.Jpeg(TestFiles.Maker, "CV-100", Day, 43, 30), Day);
            us.CameraUseWifiDetailSetting = us.CameraUseBonjour = true;
            us.CameraBonjourHostNameList = new List<string>() { "dordario-002", "dordario-003" };
            // A fresh link picks up the changed settings for the second run.
            link = NewLink();
            run = Context.Run(link.GetImagesFromCameraAuto);
            await Until(() => Registered().Count == 4);
            Context.Post(_ => link.CancelGetImageFromCameraAuto(), null);
            Assert.Equal(CBStatus.CANCELED, await run);

            // A cancel handled right after the listed cameras are added, before their tasks begin.
            us.CameraBonjourHostNameList = Enumerable.Range(100, 16).Select(i => "dordario-" + i).ToList();
            link = NewLink();
            run = Context.Run(link.GetImagesFromCameraAuto);
            // The one-second sleep keeps the context busy. The link's queued work and the cancel
            // posted half a second later both wait behind it and run in the order they were
            // queued.
            Context.Post(_ => Thread.Sleep(1000), null);
            await Task.Delay(500);
            Context.Post(_ => link.CancelGetImageFromCameraAuto(), null);
            // Until limits the wait to 30 seconds, so a run that never ends fails with a
            // TimeoutException instead of hanging the test.
            await Until(() => run.IsCompleted);
            Assert.Equal(CBStatus.CANCELED, await run);
        }
    }
}
