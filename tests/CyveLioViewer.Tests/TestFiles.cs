/*
 * Builds test media in memory. Jpeg renders a solid-colour bitmap with System.Drawing, then
 * splices a hand-built EXIF APP1 segment in after the SOI marker, so readers find Make, Model and
 * DateTimeOriginal at offsets laid out here. Mov assembles a small QuickTime file from
 * size-prefixed boxes: ftyp, then moov holding mvhd with the creation time and udta with the maker
 * box. TempDir gives each caller a fresh folder under the system temp path.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace CyveLioViewer.Tests
{
    /// <summary>
    /// Pictures and movies the tests make: a JPEG with an EXIF APP1 segment right after SOI (Make,
    /// Model, DateTimeOriginal; big endian unless asked) and a QuickTime movie with mvhd and the maker box.
    /// </summary>
    public static class TestFiles
    {
        public const string Maker = "DORDARIO COMPUTER CO.,LTD.";

        public static byte[] Jpeg(string make, string model, DateTime taken, int width = 40, int height = 30, bool littleEndian = false)
        {
            byte[] plain;
            using (var bmp = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                // Filling the bitmap with one colour sets every pixel before it is encoded.
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.CadetBlue);
                bmp.Save(ms, ImageFormat.Jpeg);
                plain = ms.ToArray();
            }
            // TIFF: header, IFD0 (Make, Model, ExifIFD pointer), Exif IFD (DateTimeOriginal), strings.
            var strings = new[] { make + "\0", model + "\0", taken.ToString("yyyy:MM:dd HH:mm:ss") + "\0" };
            // IFD0 follows the 8-byte header. The Exif IFD comes after IFD0's count, 3 entries of
            // 12 bytes and the next-IFD offset: 8+2+36+4 = 50. The string data starts after the
            // Exif IFD's single entry: 50+2+12+4 = 68.
            int ifd0 = 8, exif = ifd0 + 2 + 3 * 12 + 4, data = exif + 2 + 12 + 4;
            var tiff = new MemoryStream();
            // Writes the n low bytes of v, lowest first when little endian and highest first
            // otherwise; put(0x2A, 2) writes 00 2A in big endian.
            Action<int, int> put = (v, n) => { for (var i = 0; i < n; i++) tiff.WriteByte((byte)(v >> (8 * (littleEndian ? i : n - 1 - i)))); };
            // Byte-order mark, the TIFF number 42, then the offset of IFD0.
            tiff.Write(littleEndian ? new byte[] { 0x49, 0x49 } : new byte[] { 0x4D, 0x4D }, 0, 2); put(0x2A, 2); put(ifd0, 4);
            put(3, 2);
            // Type 2 is ASCII. The count is the string's length, and the value points into the
            // string data area.
            put(0x010F, 2); put(2, 2); put(strings[0].Length, 4); put(data, 4);
            put(0x0110, 2); put(2, 2); put(strings[1].Length, 4); put(data + strings[0].Length, 4);
            // Type 4 is LONG with count 1, so the value field holds the Exif IFD offset itself.
            put(0x8769, 2); put(4, 2); put(1, 4); put(exif, 4);
            // A next-IFD offset of zero ends the IFD chain.
            put(0, 4);
            put(1, 2);
            put(0x9003, 2); put(2, 2); put(strings[2].Length, 4); put(data + strings[0].Length + strings[1].Length, 4);
            put(0, 4);
            // The strings are written in the order their offsets were computed: Make, Model, then
            // the date.
            foreach (var s in strings) tiff.Write(Encoding.ASCII.GetBytes(s), 0, s.Length);
            // A six-byte identifier precedes the TIFF data inside the APP1 segment.
            var body = new byte[] { 0x45, 0x78, 0x69, 0x66, 0x00, 0x00 }.Concat(tiff.ToArray()).ToArray();
            // The JPEG segment length counts its own two bytes as well as the body.
            var len = body.Length + 2;
            // Skipping the encoder's first two bytes drops its SOI, so the result starts with
            // exactly one SOI followed by the APP1 segment.
            return new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, (byte)(len >> 8), (byte)len }.Concat(body).Concat(plain.Skip(2)).ToArray();
        }

        public static byte[] Mov(string model, DateTime created)
        {
            Func<string, byte[], byte[]> box = (type, content) =>
            {
                // The box size counts the 4-byte size and 4-byte type as well as the content. The
                // bytes are reversed to get big-endian order on a little-endian machine.
                var size = Enumerable.Reverse(BitConverter.GetBytes(content.Length + 8));
                return size.Concat(Encoding.ASCII.GetBytes(type)).Concat(content).ToArray();
            };
            // QuickTime counts creation time in seconds from the start of 1904, stored as an
            // unsigned 32-bit value.
            var secs = (uint)(created - new DateTime(1904, 1, 1)).TotalSeconds;
            // The mvhd content is four zero version and flag bytes, then the creation time, then
            // 92 zero bytes.
            var mvhd = box("mvhd", new byte[4].Concat(Enumerable.Reverse(BitConverter.GetBytes(secs))).Concat(new byte[92]).ToArray());
            // Maker box: size, then the maker bytes ExifReader compares, then the model from byte 32.
            var maker = new byte[] { 0x51, 0x56, 0x4D, 0x49, 0x43, 0x41, 0x53, 0x49, 0x4F, 0x20, 0x44, 0x49, 0x47, 0x49, 0x54, 0x41, 0x4C, 0x20, 0x43, 0x41, 0x4D, 0x45, 0x52, 0x41, 0x00 };
            // 44 bytes: the maker bytes are copied in from offset 4 and the model from offset 32.
            var makerbox = new byte[32 + 12];
            Array.Copy(maker, 0, makerbox, 4, maker.Length);
            Encoding.ASCII.GetBytes(model).CopyTo(makerbox, 32);
            // The size fits in the box's last size byte because the box is only 44 bytes long.
            makerbox[3] = (byte)makerbox.Length;
            var moov = box("moov", mvhd.Concat(box("udta", makerbox)).ToArray());
            var ftyp = new byte[] { 0x00, 0x00, 0x00, 0x14, 0x66, 0x74, 0x79, 0x70, 0x71, 0x74, 0x20, 0x20, 0x00, 0x00, 0x00, 0x00, 0x71, 0x74, 0x20, 0x20 };
            return ftyp.Concat(moov).ToArray();
        }

        public static string TempDir()
        {
            // The GUID in N format gives a unique folder name; the folders are not removed
            // afterwards.
            var dir = Path.Combine(Path.GetTempPath(), "cyvelio-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
