using System;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace DORDARIO.CyveLio.CyveLioViewer.ImageUtils
{
    /// <summary>
    /// 画像・動画データからEXIF情報を得る
    /// </summary>
    public static class ExifUtils
    {
        /// <summary>
        /// EXIF情報を得る。JPEGは標準のEXIFタグと画像サイズ、MOVは動画の作成日時を読む。
        /// メーカー固有の項目は読まない（null のまま）。
        /// </summary>
        /// <param name="data">ファイルの内容</param>
        /// <param name="ext">拡張子（.jpg / .mov）</param>
        public static ExifInfo GetExifInfo(byte[] data, string ext)
        {
            var info = new ExifInfo();
            try
            {
                switch (ext.ToLower())
                {
                    case ".jpg":
                    case ".jpeg":
                        info.IsJpeg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
                        if (info.IsJpeg) ReadJpeg(data, info);
                        break;
                    case ".mov":
                        info.IsMov = true;
                        ReadMov(data, 0, data.Length, info);
                        break;
                }
            }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentException) { }
            info.IsDordario = info.Make == ExifReader.MAKER;
            return info;
        }

        /// <summary>
        /// JPEGのセグメントを辿り、APP1(Exif)とSOF(画像サイズ)を読む
        /// </summary>
        private static void ReadJpeg(byte[] d, ExifInfo info)
        {
            for (var pos = 2; pos + 4 <= d.Length && d[pos] == 0xFF; )
            {
                var marker = d[pos + 1];
                var len = d[pos + 2] << 8 | d[pos + 3];
                if (marker == 0xE1 && d[pos + 4] == 0x45 && d[pos + 5] == 0x78 && d[pos + 6] == 0x69 && d[pos + 7] == 0x66)
                    ReadTiff(new Tiff(d, pos + 10), info);
                // SOF0-SOF15 other than DHT(C4), JPG(C8) and DAC(CC) carry height and width.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    info.ImageSize = new Size(d[pos + 7] << 8 | d[pos + 8], d[pos + 5] << 8 | d[pos + 6]);
                    return;
                }
                if (marker == 0xDA) return;
                pos += 2 + len;
            }
        }

        private static void ReadTiff(Tiff t, ExifInfo info)
        {
            var ifd0 = t.U32(4);
            foreach (var e in t.Entries(ifd0))
            {
                switch (t.U16(e))
                {
                    case 0x010F: info.Make = t.Ascii(e); break;
                    case 0x0110: info.Model = t.Ascii(e); break;
                    case 0x0112: info.Orientation = t.U16(e + 8); break;
                    case 0x0131: info.Software = t.Ascii(e); break;
                    case 0x8769:
                        foreach (var x in t.Entries(t.U32(e + 8)))
                        {
                            switch (t.U16(x))
                            {
                                case 0x9003:
                                    DateTime dt;
                                    if (DateTime.TryParseExact(t.Ascii(x), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) info.DateTimeOriginal = dt;
                                    break;
                                case 0x920A: info.FocalLength = t.Rational(x); break;
                                case 0xA404: info.DigitalZoomRatio = t.Rational(x); break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// moov/mvhd の作成日時（1904年からの秒）を撮影日時とする
        /// </summary>
        private static void ReadMov(byte[] d, int pos, int end, ExifInfo info)
        {
            while (pos + 8 <= end)
            {
                var size = (int)BigEndian(d, pos, 4);
                if (size < 8) return;
                var type = Encoding.ASCII.GetString(d, pos + 4, 4);
                if (type == "moov") ReadMov(d, pos + 8, Math.Min(end, pos + size), info);
                if (type == "mvhd") info.DateTimeOriginal = new DateTime(1904, 1, 1).AddSeconds(d[pos + 8] == 1 ? BigEndian(d, pos + 12, 8) : BigEndian(d, pos + 12, 4));
                pos += size;
            }
        }

        private static long BigEndian(byte[] d, int pos, int n)
        {
            long v = 0;
            for (var i = 0; i < n; i++) v = v << 8 | d[pos + i];
            return v;
        }

        /// <summary>
        /// TIFF（EXIF本体）の読み出し。オフセットはTIFFヘッダからの値、II/MM両方のバイト順に対応。
        /// </summary>
        private class Tiff
        {
            private readonly byte[] d;
            private readonly int start;
            private readonly bool le;

            public Tiff(byte[] data, int start)
            {
                d = data;
                this.start = start;
                le = d[start] == 0x49;
            }

            public ushort U16(int ofs) => (ushort)(le ? d[start + ofs] | d[start + ofs + 1] << 8 : d[start + ofs] << 8 | d[start + ofs + 1]);

            public int U32(int ofs) => le ? U16(ofs) | U16(ofs + 2) << 16 : U16(ofs) << 16 | U16(ofs + 2);

            /// <summary>
            /// IFDの各エントリ（12バイト）の位置
            /// </summary>
            public int[] Entries(int ifd)
            {
                var n = U16(ifd);
                var ret = new int[n];
                for (var i = 0; i < n; i++) ret[i] = ifd + 2 + 12 * i;
                return ret;
            }

            public string Ascii(int e)
            {
                var n = U32(e + 4);
                var ofs = n > 4 ? U32(e + 8) : e + 8;
                return Encoding.ASCII.GetString(d, start + ofs, n).TrimEnd('\0');
            }

            public ExifInfo.rational Rational(int e)
            {
                var ofs = U32(e + 8);
                return new ExifInfo.rational() { numerator = (uint)U32(ofs), denominator = (uint)U32(ofs + 4) };
            }
        }
    }
}
