/*
 * Reads the camera model name from a JPEG or MOV file, returning it only when the file carries the
 * expected maker identification. For JPEG, it checks a fixed leading byte pattern, walks the first
 * directory's entries in big-endian order, and returns the Model string once a Make string equal
 * to MAKER has also been seen. For MOV, it walks top-level blocks and the children of moov until
 * it reaches udta, then reads the model from a fixed record there. Every read passes through the
 * shared BUF field. The result is the model, "" when the file is absent or does not match, and
 * null when any other exception occurs.
 */
using DORDARIO.CyveLio.CyveLioViewer;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DORDARIO.CyveLio.CyveLioViewer.ImageUtils
{
    public class ExifReader
    {
        private readonly byte[] HEADER = { 0xFF, 0xD8, 0xFF, 0xE1, 0x00, 0x00, 0x45, 0x78, 0x69, 0x66 , 0x00, 0x00, 0x4D, 0x4D, 0x00, 0x2A };
        private readonly byte[] HEADER_MOV = { 0x00, 0x00, 0x00, 0x14, 0x66, 0x74, 0x79, 0x70, 0x71, 0x74, 0x20, 0x20 };
        private readonly byte[] MAKER_MOV = { 0x51, 0x56, 0x4D, 0x49, 0x43, 0x41, 0x53, 0x49, 0x4F, 0x20, 0x44, 0x49, 0x47, 0x49, 0x54, 0x41, 0x4C, 0x20, 0x43, 0x41, 0x4D, 0x45, 0x52, 0x41, 0x00 };

        /// <summary>
        /// This scratch buffer is reused by every read method; 44 bytes covers the largest single
        /// read, in readmodel_mov. Because it is instance state, one ExifReader serves one call at
        /// a time.
        /// </summary>
        private byte[] BUF = new byte[44];

        private System.Text.Encoding enc = System.Text.Encoding.ASCII;

        internal const string MAKER = "DORDARIO COMPUTER CO.,LTD.";

        public string ReadModel(string filepath)
        {
			// The extension is upper-cased so that .jpg and .JPG both match. Any other extension,
			// including .jpeg, gives "".
			var ext = Path.GetExtension(filepath).ToUpper();
            switch (ext)
            {
                case ".JPG":
                    return this.readmodel_jpg(filepath);
                case ".MOV":
                    return this.readmodel_mov(filepath);

                default:
                    return "";
            }
        }
        private string readmodel_jpg(string filepath)
        {
            string make = null;
            string model = null;
            try
            {
                using (var fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var flen = fs.Length;

                    if (flen < 20) return "";

                    fs.Read(BUF, 0, 20);

                    // Positions 4 and 5 are cleared so that, whatever the file holds there, they
                    // match the zero bytes HEADER has at those positions.
                    BUF[4] = 0x00;
                    BUF[5] = 0x00;

                    for (var i = 0; i < HEADER.Length; i++)
                    {
                        if (BUF[i] != HEADER[i]) return "";
                    }

                    // BUF[16..19] is a big-endian offset counted from file byte 12. Adding 12
                    // makes it absolute, and adding 2 more moves past the two-byte entry count. An
                    // offset of 8 gives pos 22, the smallest value accepted.
                    long pos = (uint)((BUF[16] << 24) | (BUF[17] << 16) | (BUF[18] << 8) | (BUF[19])) + 12 + 2;

                    if (pos < 22 || pos >= flen) return "";

                    // The stream stands at byte 20 after the first read, so moving by pos - 22
                    // lands on the entry count. With pos 22 this is a move of zero.
                    fs.Seek(pos - 20 - 2, System.IO.SeekOrigin.Current);
                    fs.Read(BUF, 0, 2);
                    var count = (BUF[0] << 8) | (BUF[1]);

                    // Each entry is 12 bytes. pos is advanced before reading, so it equals the
                    // stream position after the read, which readstr relies on when it seeks away
                    // and back.
                    for (var i = 0; i < count; i++)
                    {
                        pos += 12;
                        if (pos >= flen) return "";

                        fs.Read(BUF, 0, 12);
                        // Only tags 0x010F and 0x0110 are wanted, so any entry whose first tag
                        // byte is not 0x01 is skipped.
                        if (BUF[0] != 0x01) continue;
                        switch (BUF[1])
                        {
                            case 0x0F:  //Make
                                make = this.readstr(fs, flen, pos);
                                // Make and Model may come in either order. The model is returned
                                // only once both are read, and a Make that is unreadable or
                                // differs from MAKER ends the search with "".
                                if (make != MAKER) return "";
                                if (model != null) return model;
                                break;
                            case 0x10:  //Model
                                model = this.readstr(fs, flen, pos);
                                if (model == null) return "";
                                if (make != null) return model;
                                break;
                        }
                    }
                    return "";
                }
            }
            catch (FileNotFoundException)
            {
                return "";
            }
            catch (Exception)
            {
                return null;
            }

        }
        private string readstr(FileStream fs, long flen, long pos)
        {
            // BUF holds the current entry. Bytes 2-3 are the value type, which must be 2 (ASCII),
            // and bytes 4-7 are the big-endian character count, including the terminating zero.
            if (BUF[2] != 0x00 || BUF[3] != 0x02) return null;
            var len = (BUF[4] << 24) | (BUF[5] << 16) | (BUF[6] << 8) | (BUF[7]);

            long ofs;
            byte[] wk;
            if (len > 4)
            {
                // Values longer than 4 bytes are stored elsewhere, and bytes 8-11 give their
                // offset from file byte 12. The stream moves from pos to the value and, after
                // reading, back by the same distance plus len, so the entry walk resumes where it
                // stopped.
                ofs = (uint)((BUF[8] << 24) | (BUF[9] << 16) | (BUF[10] << 8) | (BUF[11])) + 12;
                if (ofs + len >= flen) return null;

                wk = new byte[len];
                fs.Seek(ofs - pos, SeekOrigin.Current);
                fs.Read(wk, 0, len);
                fs.Seek(-(ofs - pos + len), SeekOrigin.Current);
                // The last byte must be the zero terminator, which is left out of the returned
                // string.
                if (wk[len - 1] != 0x00) return null;
                return enc.GetString(wk, 0, len - 1);
            }
            else if (len > 0)
            {
                // Up to 4 bytes are stored inline in bytes 8-11. For len 3, bytes 8 and 9 are the
                // text and byte 10 must be zero. A count of 0 gives null.
                if (BUF[8 + len - 1] != 0x00) return null;
                return enc.GetString(BUF, 8, len - 1);
            }
            return null;
        }
        private string readmodel_mov(string filepath)
        {
            try
            {
                using (var fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // left counts the bytes not yet read after the first 20. Each read or skip
                    // below subtracts from it first, so running short returns "".
                    var left = fs.Length - 20;
                    if (left < 0) return "";

                    fs.Read(BUF, 0, 20);
                    for (var i = 0; i < HEADER_MOV.Length; i++)
                    {
                        if (BUF[i] != HEADER_MOV[i]) return "";
                    }

                    for (; ; )
                    {
                        left -= 8;
                        if (left < 0) return "";
                        fs.Read(BUF, 0, 8);

                        // Each block starts with a big-endian total size and a four-character tag.
                        // Subtracting the 8-byte header leaves the body size, so a total below 8
                        // ends the search.
                        long len = (uint)((BUF[0] << 24) | (BUF[1] << 16) | (BUF[2] << 8) | (BUF[3])) - 8;
                        if (len < 0) return "";

                        uint tag = (uint)(BUF[4] << 24) | (uint)(BUF[5] << 16) | (uint)(BUF[6] << 8) | (BUF[7]);
                        // moov is entered by not skipping its body, so the next header read is its
                        // first child. udta stops the walk with the stream at the start of its
                        // body, and the body of any other block is skipped.
                        if (tag == 0x6D6F6F76) //'moov'
                          { }
                        else if (tag == 0x75647461) //'udta'
                            break;
                        else
                        {
                            left -= len;
                            if (left < 0) return "";
                            fs.Seek(len, SeekOrigin.Current);
                        }
                    }

                    // The udta body needs at least 44 bytes: a big-endian size of at least 44,
                    // then MAKER_MOV compared at bytes 4 through 28.
                    if (left < 44) return "";
                    fs.Read(BUF, 0, 44);
                    if ((uint)((BUF[0] << 24) | (BUF[1] << 16) | (BUF[2] << 8) | (BUF[3])) < 44) return "";
                    for (var i = 0; i < MAKER_MOV.Length; i++)
                    {
                        if (BUF[i + 4] != MAKER_MOV[i]) return "";
                    }

                    // The model is the text from byte 32 up to the first zero, so at most the 12
                    // bytes left in BUF.
                    return enc.GetString(BUF.Skip(32).TakeWhile(o => o != 0).ToArray());
                }
            }
            catch (FileNotFoundException)
            {
                return "";
            }
            catch (Exception)
            {
                return null;
            }

        }
    }
}
