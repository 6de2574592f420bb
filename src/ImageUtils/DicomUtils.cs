/*
 * Builds a DICOM file in memory around an existing JPEG still image, and decides whether a picture
 * record can be turned into one. CreateDicomData decodes the image only to learn its width and
 * height. It then fills a dataset with patient fields from the record, fixed or empty study and
 * series fields, and fresh UIDs, wraps the unchanged image bytes as encapsulated pixel data, and
 * returns the saved file bytes. CheckDicom rejects movies, and names or IDs containing \, ^ or =.
 * DICOM uses these characters to split values and name parts, and CreateDicomData inserts ^ and =
 * itself when it joins names.
 */
using DORDARIO.CyveLio.CyveLioViewer.Models;
using DORDARIO.CyveLio.CyveLioViewer.I18n;
using Dicom;
using Dicom.Imaging;
using Dicom.IO;
using Dicom.IO.Buffer;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace DORDARIO.CyveLio.CyveLioViewer.ImageUtils
{
    /// <summary>
	/// DICOMユーティリティクラス
	/// </summary>
	public class DicomUtils
    {
        /// <summary>
        /// DICOMデータ作成
        /// </summary>
        /// <param name="info">画像情報</param>
        /// <param name="data">静止画データ</param>
        /// <returns>DICOMデータ</returns>
        public static byte[] CreateDicomData(VPicturesInformation info, byte[] data)
        {
            // 静止画データサイズ取得
            int w;
            int h;
            // The image is decoded here only to read its size for Rows and Columns, and it is
            // disposed at once. The original bytes, not a re-encoding, go into the pixel data
            // below. Data that does not decode to an Image makes this step throw.
            using (var image = new ImageConverter().ConvertFrom(data) as Image)
            {
                w = image.Width;
                h = image.Height;
            }

            // メモリ内静止画データをDICOM形式で保存する方法の参考
            // https://github.com/fo-dicom/fo-dicom/issues/188

            // ファイルメタ情報
            var dataSet = new DicomDataset(DicomTransferSyntax.JPEGProcess1);
            // 患者情報
            // 患者名
            var name = (info.FamilyName + "^" + info.FirstName).TrimEnd('^');
            // Under ja-JP the value takes a three-group form separated by =: an empty first group,
            // the name in the second and the kana in the third. With FamilyName "A", FirstName ""
            // and kana "K" and "", "A^" trims to "A" and "K^" to "K", giving "=A=K". With no kana
            // the value "=A=" trims to "=A".
            if (TextResources.Culture.Name == "ja-JP")
            {
                var nameFuri = (info.FamilyNameKana + "^" + info.FirstNameKana).TrimEnd('^');
                name = ("=" + name + "=" + nameFuri).TrimEnd('=');
            }
            // UTF-8 matches the ISO_IR 192 character set declared further down in the dataset.
            dataSet.Add(DicomTag.PatientName, Encoding.UTF8, name);

            // 患者ID
            dataSet.Add(DicomTag.PatientID, Encoding.UTF8, info.PatientCode);

            // 患者生年月日
            dataSet.Add(DicomTag.PatientBirthDate, info.BirthDate?.ToString("yyyyMMdd") ?? "");

            // 患者性別
            dataSet.Add(DicomTag.PatientSex, info.GenderFlag == 0 ? "M" : info.GenderFlag == 1 ? "F" : "");

            // 検査情報
            // 検査日
            // このエントリは要求されていますが、値は空に設定することができます。
            dataSet.Add(DicomTag.StudyDate, "");

            // 検査時刻
            // このエントリは要求されていますが、値は空に設定することができます。
            dataSet.Add(DicomTag.StudyTime, "");

            // Accession Number
            // このエントリは要求されていますが、値は空に設定することができます。
            dataSet.Add(DicomTag.AccessionNumber, "");

            // 依頼医師名
            // このエントリは要求されていますが、値は空に設定することができます。
            dataSet.Add(DicomTag.ReferringPhysicianName, "");

            // Study Instance UID
            // <UID Root>.<システム生成最大34桁>

            dataSet.Add(DicomTag.StudyInstanceUID, DicomUIDGenerator.GenerateDerivedFromUUID());

            // Study ID
            // このエントリは要求されていますが、値は空に設定することができます。
            dataSet.Add(DicomTag.StudyID, "");

            // シリーズ情報
            // Modality
            // サンプルにならってXC(=External-camera Photography)の文字列にしています。
            dataSet.Add(DicomTag.Modality, "XC");

            // Series Instance UID
            // <UID Root>.<システム生成最大34桁>
            dataSet.Add(DicomTag.SeriesInstanceUID, DicomUIDGenerator.GenerateDerivedFromUUID());

            // Series Number
            // このエントリは要求されていますが、値は空に設定することができます。
            dataSet.Add(DicomTag.SeriesNumber, "");

            // ICU-SCU2機能
            // Manufacturer
            // このエントリは要求されていますが、値は空に設定することができます。
            dataSet.Add(DicomTag.Manufacturer, "");

            // Instance Number
            // このエントリは要求されていますが、値は空に設定することができます。
            dataSet.Add(DicomTag.InstanceNumber, "");

            // Patient Orientation
            // このエントリは要求されていますが、値は空に設定することができます。
            dataSet.Add(DicomTag.PatientOrientation, "");

            // 撮影タイミング共通
            // Content Date
            // 撮影日時
            dataSet.Add(DicomTag.ContentDate, info.CaptureDate?.ToString("yyyyMMdd") ?? "");

            // Content Time
            // 撮影日時
            dataSet.Add(DicomTag.ContentTime, info.CaptureDate?.ToString("HHmmss") ?? "");

            // クラシック形式の静止画データを表示する機能
            // Photometric Interpretation
            // ピクセルデータの色空間タイプは静止画JPEGストリームの色モデルと同じ色空間です サンプルにならってYBR_FULL_422の文字列にしています。
            dataSet.Add(DicomTag.PhotometricInterpretation, "YBR_FULL_422");

            // Rows
            // 静止画データの形状行数
            dataSet.Add(DicomTag.Rows, h.ToString());

            // Columns
            // 静止画データの形状列数
            dataSet.Add(DicomTag.Columns, w.ToString());

            // Bits Allocated
            // 8 bit精度になっています。
            dataSet.Add(DicomTag.BitsAllocated, "8");

            // Acquisition Context Sequence
            // 静止画イメージの取付位置  データセットから取得することができないので空にしています。
            dataSet.Add<DicomDataset>(DicomTag.AcquisitionContextSequence, null);

            // Image Type
            // 画像の種類
            // サンプルにならってDERIVED\\SECONDARYの文字列にしています。
            dataSet.Add(DicomTag.ImageType, "DERIVED\\SECONDARY");

            // Lossy Image Compression
            // 画像の種類
            // データはlossyになります。
            dataSet.Add(DicomTag.LossyImageCompression, "01");

            // Specific Character Set
            // サポート文字セット-日本語
            // サンプルにならってISO_IR 192の文字列にしています。
            dataSet.Add(DicomTag.SpecificCharacterSet, "ISO_IR 192");

            // SOP Class UID
            // VLPhotographicImageStorage(1.2.840.10008.5.1.4.1.1.77.1.4)を使用する
            dataSet.Add(DicomTag.SOPClassUID, DicomUID.VLPhotographicImageStorage);

            // SOP Instance UID
            dataSet.Add(DicomTag.SOPInstanceUID, DicomUIDGenerator.GenerateDerivedFromUUID());

            // イメージ情報
            var pixelData = DicomPixelData.Create(dataSet, true);
            // The pixel attributes describe three unsigned 8-bit samples per pixel, interleaved,
            // with high bit 7. This is consistent with the BitsAllocated value of 8 set above and
            // with a colour baseline JPEG stream.
            pixelData.BitsStored = 8;
            pixelData.SamplesPerPixel = 3;
            pixelData.HighBit = 7;
            pixelData.PixelRepresentation = PixelRepresentation.Unsigned;
            pixelData.PlanarConfiguration = PlanarConfiguration.Interleaved;

            // The pixel data is encapsulated. The first fragment is the empty basic offset table,
            // and the second is the whole JPEG stream padded to an even length, because DICOM
            // values must have even length. Only one frame is stored.
            var frag = new DicomOtherByteFragment(DicomTag.PixelData);
            frag.Fragments.Add(EmptyBuffer.Value);
            frag.Fragments.Add(EvenLengthBuffer.Create(new MemoryByteBuffer(data)));

            pixelData.AddFrame(new CompositeByteBuffer(frag));

            // The file is written to a memory stream and returned as a byte array, so nothing
            // touches disk. Its transfer syntax is the JPEGProcess1 one given when the dataset was
            // created.
            using (var f = new MemoryStream())
            {
                new DicomFile(dataSet).Save(f);
                return f.ToArray();
            }
        }

        /// <summary>
		/// DICOM登録可能なデータ正否情報取得
		/// </summary>
		/// <param name="info">画像情報</param>
		/// <returns></returns>
		public static bool CheckDicom(VPicturesInformation info)
        {
            // ※動画には適用不可
            if (info.IsMovie) return false;

            // DICOM内で使用できない文字列を使わない
            // → 動画を除く「患者ID」は「\」、「姓」「名」（日本語の場合「姓カナ」「名カナ」）は
            //    「=」「^」「\」の使用禁止
            Func<string, string, bool> containsNone = (string a, string b) =>
            {
                // Null or empty values pass, since they add no characters. Each character of b is
                // searched for in a, so with "\^=" a name such as "A^B" fails on the ^.
                if (string.IsNullOrEmpty(a)) return true;
                foreach (var c in b)
                {
                    if (a.Contains(c)) return false;
                }
                return true;
            };
            // The patient ID only bans the backslash, which DICOM treats as a separator between
            // multiple values. ^ and = are allowed here because they only split parts of person
            // names.
            if (!containsNone(info.PatientCode, @"\")) return false;
            var forbidden = @"\^=";
            if (!containsNone(info.FamilyName, forbidden)) return false;
            if (!containsNone(info.FirstName, forbidden)) return false;
            // Kana fields are checked only under ja-JP, the same condition under which
            // CreateDicomData writes them into the patient name.
            if (TextResources.Culture.Name == "ja-JP")
            {
                if (!containsNone(info.FamilyNameKana, forbidden)) return false;
                if (!containsNone(info.FirstNameKana, forbidden)) return false;
            }

            return true;
        }

    }
}
