// Example: the caller of the camera link. The viewer's body, which calls CameraHttpLink, is not
// part of this code; this console program does that caller's part on a pumped single-threaded
// context and prints each notification. Settings come from Example.exe.config; the word `station`
// sets the user setting CameraUseStationMode in memory, as the viewer's settings screen would.
// Usage: Example.exe download | auto | settime [station]
using System;
using DORDARIO.CyveLio.CyveLioViewer;
using DORDARIO.CyveLio.CyveLioViewer.CameraLink;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var command = args.Length > 0 ? args[0] : "download";
            UserSettings.Default.CameraUseStationMode = args.Length > 1 && args[1] == "station";
            using (var context = new PumpingContext())
            {
                var link = new CameraHttpLink(context);
                link.NotifyCB = o =>
                {
                    var info = (CameraHttpLink.CBInfo)o;
                    Console.WriteLine(info.dl_total > 0 ? string.Format("{0} {1}/{2}", info.status, info.dl_progress, info.dl_total) : info.status.ToString());
                };
                switch (command)
                {
                    case "download":
                        Console.WriteLine("downloaded: {0}", context.Run(link.GetImagesFromCamera).Result);
                        return 0;
                    case "auto":
                        var auto = context.Run(link.GetImagesFromCameraAuto);
                        Console.WriteLine("automatic download; Enter ends it");
                        Console.ReadLine();
                        context.Post(_ => link.CancelGetImageFromCameraAuto(), null);
                        Console.WriteLine("result: {0}", auto.Result);
                        return 0;
                    case "settime":
                        Console.WriteLine("clock set: {0}", context.Run(link.SetCurrentTimeOnCamera).Result);
                        return 0;
                }
            }
            Console.WriteLine("usage: Example.exe download | auto | settime [station]");
            return 2;
        }
    }
}
