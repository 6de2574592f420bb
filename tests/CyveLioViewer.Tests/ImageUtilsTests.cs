/*
 * Checks the metadata readers on files made by TestFiles. ExifReader.ReadModel reads files on disk
 * and gives an empty string for another maker's picture or a missing path. ExifUtils.GetExifInfo
 * reads byte arrays with the extension passed apart from them, and its JPEG test runs in both TIFF
 * byte orders.
 */
using System;
using System.IO;
using DORDARIO.CyveLio.CyveLioViewer.ImageUtils;
using Xunit;

namespace CyveLioViewer.Tests
{
    public class ExifReaderTests
    {
        [Fact]
        public void ReadModel_GivesTheModelOfJpgAndMov_EmptyForForeignMakerOrMissingFile()
        {
            var dir = TestFiles.TempDir();
            var jpg = Path.Combine(dir, "CIMG0001.JPG");
            var mov = Path.Combine(dir, "CIMG0002.MOV");
            var foreign = Path.Combine(dir, "OTHER.JPG");
            File.WriteAllBytes(jpg, TestFiles.Jpeg(TestFiles.Maker, "CV-100", new DateTime(2026, 1, 2, 3, 4, 5)));
            File.WriteAllBytes(mov, TestFiles.Mov("CV-100", new DateTime(2026, 1, 2)));
            File.WriteAllBytes(foreign, TestFiles.Jpeg("OTHER MAKER", "X1", new DateTime(2026, 1, 2)));

            var reader = new ExifReader();
            Assert.Equal("CV-100", reader.ReadModel(jpg));
            Assert.Equal("CV-100", reader.ReadModel(mov));
            // A picture whose Make is another maker yields an empty string rather than its model.
            Assert.Equal("", reader.ReadModel(foreign));
            // A path with no file behind it also yields an empty string instead of an exception.
            Assert.Equal("", reader.ReadModel(Path.Combine(dir, "MISSING.JPG")));
        }
    }

    public class ExifUtilsTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetExifInfo_ReadsJpegTagsAndSizeInEitherByteOrder(bool littleEndian)
        {
            var taken = new DateTime(2026, 5, 6, 7, 8, 9);
            var info = ExifUtils.GetExifInfo(TestFiles.Jpeg(TestFiles.Maker, "CV-100", taken, 64, 48, littleEndian), ".JPG");
            Assert.True(info.IsJpeg);
            Assert.True(info.IsDordario);
            Assert.Equal("CV-100", info.Model);
            Assert.Equal(taken, info.DateTimeOriginal);
            // The size is the pixel size the test JPEG was made with, 64 by 48.
            Assert.Equal(new System.Drawing.Size(64, 48), info.ImageSize);
            // The test JPEG carries no tag for this value, so it stays null.
            Assert.Null(info.DoctorID);
        }

        [Fact]
        public void GetExifInfo_ReadsTheMovieDate()
        {
            var taken = new DateTime(2026, 5, 6, 7, 8, 9);
            var mov = ExifUtils.GetExifInfo(TestFiles.Mov("CV-100", taken), ".MOV");
            // The extension decides the type flags here, so the same reader reports a movie and
            // not a JPEG.
            Assert.True(mov.IsMov);
            Assert.False(mov.IsJpeg);
            Assert.Equal(taken, mov.DateTimeOriginal);
        }
    }
}
