/*
 * Checks DicomUtils against dcmdump output rather than against its own reader. CreateDicomData
 * output is written to a temp file and dumped, and single tag values are pulled out with Value.
 * The culture set on TextResources decides how the patient name is built and whether kana fields
 * are checked, so every test sets it explicitly. All tests share the culture collection, whose
 * tests xUnit does not run in parallel.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using DORDARIO.CyveLio.CyveLioViewer.I18n;
using DORDARIO.CyveLio.CyveLioViewer.ImageUtils;
using DORDARIO.CyveLio.CyveLioViewer.Models;
using Xunit;

namespace CyveLioViewer.Tests
{
    [Collection("culture")]
    public class DicomUtilsTests
    {
        /// <summary>
        /// GenderFlag 1 is the value the tests expect to be written as F.
        /// </summary>
        private static VPicturesInformation Patient() => new VPicturesInformation()
        {
            FamilyName = "山田", FirstName = "太郎", FamilyNameKana = "ヤマダ", FirstNameKana = "タロウ",
            PatientCode = "P-0042", BirthDate = new DateTime(1980, 2, 3), GenderFlag = 1, CaptureDate = new DateTime(2026, 4, 5, 6, 7, 8)
        };

        /// <summary>
        /// The file dumped by dcmtk's dcmdump, a DICOM reader independent of this code; the pixel
        /// data fragments are written to files beside it.
        /// </summary>
        private static string Dump(byte[] dicom, out string dir)
        {
            dir = TestFiles.TempDir();
            var file = Path.Combine(dir, "x.dcm");
            File.WriteAllBytes(file, dicom);
            // +W writes the pixel data fragments into dir as files, which the first test reads.
            var psi = new ProcessStartInfo("dcmdump", "+U8 +W " + dir + " " + file) { RedirectStandardOutput = true, UseShellExecute = false };
            using (var p = Process.Start(psi))
            {
                // The output is read to the end before waiting, so a full output pipe cannot block
                // the process.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit means dcmdump could not read the data, which fails the test.
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// The value dcmdump shows for a tag: the text in brackets, or the number after the VR.
        /// </summary>
        private static string Value(string dump, string tag)
        {
            var line = dump.Split('\n').First(l => l.StartsWith(tag));
            // Matches the tag, one space, the two-letter VR, then either bracketed text or the
            // first word. A line "(0010,0020) LO [P-0042]" gives P-0042, and "(0028,0010) US 21"
            // gives 21.
            var m = System.Text.RegularExpressions.Regex.Match(line, @"^\S+ \S\S (?:\[(.*?)\]|(\S+))");
            return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        }

        [Fact]
        public void CreateDicomData_WritesPatientImageSizeAndJpeg()
        {
            TextResources.Culture = new CultureInfo("ja-JP");
            var jpeg = TestFiles.Jpeg(TestFiles.Maker, "CV-100", DateTime.Now, 33, 21);
            var dump = Dump(DicomUtils.CreateDicomData(Patient(), jpeg), out var dir);

            // In Japanese the leading "=" leaves the first name group empty, and the next two
            // groups hold the kanji and kana names with "^" between family and first name.
            Assert.Equal("=山田^太郎=ヤマダ^タロウ", Value(dump, "(0010,0010)"));
            Assert.Equal("P-0042", Value(dump, "(0010,0020)"));
            Assert.Equal("19800203", Value(dump, "(0010,0030)"));
            // GenderFlag 1 is written as F.
            Assert.Equal("F", Value(dump, "(0010,0040)"));
            // Rows take the height, 21, and columns the width, 33.
            Assert.Equal("21", Value(dump, "(0028,0010)"));
            Assert.Equal("33", Value(dump, "(0028,0011)"));
            Assert.Equal("=JPEGBaseline", Value(dump, "(0002,0010)"));
            // The instance UID must start with the 2.25 root, the arc for UUID-based identifiers.
            Assert.StartsWith("2.25.", Value(dump, "(0008,0018)"));
            // Fragment 0 is the empty offset table, fragment 1 the JPEG, padded to even length.
            Assert.Empty(File.ReadAllBytes(Path.Combine(dir, "x.dcm.0.raw")));
            var fragment = File.ReadAllBytes(Path.Combine(dir, "x.dcm.1.raw"));
            // A JPEG of odd length gets one zero byte appended, for example 1001 bytes become
            // 1002; an even length is left as it is.
            Assert.Equal(jpeg.Concat(new byte[jpeg.Length % 2]), fragment);
        }

        [Fact]
        public void CreateDicomData_PatientNameFollowsCulture()
        {
            var info = Patient();
            // Without kana, the name has only the empty group and the kanji group.
            info.FamilyNameKana = info.FirstNameKana = null;
            TextResources.Culture = new CultureInfo("ja-JP");
            var jpeg = TestFiles.Jpeg(TestFiles.Maker, "CV-100", DateTime.Now);
            Assert.Equal("=山田^太郎", Value(Dump(DicomUtils.CreateDicomData(info, jpeg), out _), "(0010,0010)"));

            TextResources.Culture = new CultureInfo("en-US");
            info = Patient();
            info.FirstName = null;
            // In English, with no first name, only the family name is written, without separator
            // characters.
            Assert.Equal("山田", Value(Dump(DicomUtils.CreateDicomData(info, jpeg), out _), "(0010,0010)"));
        }

        [Fact]
        public void CheckDicom_RejectsMoviesAndSeparators_KanaOnlyInJapanese()
        {
            TextResources.Culture = new CultureInfo("ja-JP");
            Assert.True(DicomUtils.CheckDicom(Patient()));
            var movie = Patient();
            movie.IsMovie = true;
            Assert.False(DicomUtils.CheckDicom(movie));
            var id = Patient();
            // The backslash, "^" and "=" are rejected in the code and name fields.
            id.PatientCode = @"P\1";
            Assert.False(DicomUtils.CheckDicom(id));
            var name = Patient();
            name.FirstName = "Ta^ro";
            Assert.False(DicomUtils.CheckDicom(name));
            var kana = Patient();
            kana.FamilyNameKana = "ヤ=マダ";
            Assert.False(DicomUtils.CheckDicom(kana));

            TextResources.Culture = new CultureInfo("en-US");
            // In English the kana fields are not checked, so the same record passes.
            Assert.True(DicomUtils.CheckDicom(kana));
        }
    }
}
