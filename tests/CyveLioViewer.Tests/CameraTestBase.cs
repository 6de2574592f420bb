/*
 * Shared setup for the camera tests. Each test instance points the app settings at a loopback
 * access point, the test database and a fresh picture folder, turns off the user settings that
 * change camera behaviour, and empties the picture table. Cameras started through StartCamera are
 * kept and disposed at the end together with the PumpingContext. NewLink makes links that record
 * every status notice into Notices, which tests read through LastNotice. Registered, Sql and Until
 * let tests check the database and wait for background work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CameraStandIn;
using DORDARIO.CyveLio.CyveLioViewer;
using DORDARIO.CyveLio.CyveLioViewer.CameraLink;
using Example;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyveLioViewer.Tests
{
    /// <summary>
    /// Settings pointed at this machine and the test database (emptied), camera stand-ins that the
    /// test starts, and the camera link run on a pumped context as the viewer runs it.
    /// </summary>
    public abstract class CameraTestBase : IDisposable
    {
        public const string ConnectionString = "Host=localhost;Database=cyvelio_test;Username=cyvelio;Password=cyvelio";
        /// <summary>
        /// Each test instance gets its own empty folder for downloaded files.
        /// </summary>
        protected readonly string PictureDir = TestFiles.TempDir();
        protected readonly PumpingContext Context = new PumpingContext();
        /// <summary>
        /// Notices are added from the link's callback and read by tests, so every access locks the
        /// list.
        /// </summary>
        protected readonly List<CameraHttpLink.CBInfo.CBStatus> Notices = new List<CameraHttpLink.CBInfo.CBStatus>();
        private readonly List<Camera> cameras = new List<Camera>();

        protected CameraTestBase()
        {
            // xUnit builds a new instance for each test, so these settings are reset before every
            // test.
            AppSettings.Default["CameraAccessPointAddress"] = "127.0.0.1";
            AppSettings.Default["ConnectionString"] = ConnectionString;
            AppSettings.Default["PictureDir"] = PictureDir;
            var us = UserSettings.Default;
            us.CameraUseStationMode = us.CameraUseWifiDetailSetting = us.CameraUseBonjour = us.CameraRemovePictureAfterDownload = false;
            us.CameraBonjourHostNameList = null;
            // Emptying the table makes Registered start with no rows and keeps earlier tests' rows
            // from affecting deduplication.
            Sql("TRUNCATE tbl_pictures_information");
        }

        public void Dispose()
        {
            foreach (var c in cameras) c.Dispose();
            Context.Dispose();
        }

        /// <summary>
        /// A card folder with the files under DCIM/, each file's time set to when it was taken.
        /// </summary>
        protected static string Card(params (string name, byte[] data, DateTime taken)[] files)
        {
            var dir = TestFiles.TempDir();
            // With no files, no DCIM folder is created, and an empty folder is returned.
            foreach (var f in files) AddFile(dir, f.name, f.data, f.taken);
            return dir;
        }

        protected static void AddFile(string card, string name, byte[] data, DateTime taken)
        {
            var path = Path.Combine(card, "DCIM", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            // Each file's last write time is set to the capture time passed in.
            File.SetLastWriteTime(path, taken);
        }

        /// <summary>
        /// The width is 40 plus the seed and the height 30, so different seeds give different image
        /// sizes and different bytes.
        /// </summary>
        protected static (string, byte[], DateTime) Jpg(string name, DateTime taken, int seed = 0) =>
            (name, TestFiles.Jpeg(TestFiles.Maker, "CV-100", taken, 40 + seed, 30), taken);

        protected Camera StartCamera(string address, string hostname, string card, List<string> display = null)
        {
            // Display lines are added under a lock; when no list is passed they are dropped.
            var camera = new Camera(IPAddress.Parse(address), hostname, card, "4321") { Display = s => { lock (cameras) display?.Add(s); } };
            camera.Start();
            cameras.Add(camera);
            return camera;
        }

        protected CameraHttpLink NewLink()
        {
            var link = new CameraHttpLink(Context);
            // The callback receives an object, which is cast to CBInfo so only its status is kept.
            link.NotifyCB = o => { lock (Notices) Notices.Add(((CameraHttpLink.CBInfo)o).status); };
            return link;
        }

        protected CameraHttpLink.CBInfo.CBStatus LastNotice()
        {
            // Last throws when no notice has been recorded yet.
            lock (Notices) return Notices.Last();
        }

        /// <summary>
        /// The camera path of each registered row, in order.
        /// </summary>
        protected static List<string> Registered()
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            using (var cmd = new NpgsqlCommand("SELECT col_file_original_name FROM tbl_pictures_information ORDER BY col_file_original_name", conn))
            {
                conn.Open();
                var ret = new List<string>();
                using (var r = cmd.ExecuteReader()) while (r.Read()) ret.Add(r.GetString(0));
                return ret;
            }
        }

        protected static void Sql(string sql, params (string name, object value)[] args)
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                foreach (var a in args) cmd.Parameters.AddWithValue(a.name, a.value);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Polls every 100 ms and throws TimeoutException once the given number of seconds, 30 by
        /// default, has passed.
        /// </summary>
        protected static async Task Until(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                await Task.Delay(100);
            }
        }
    }
}
