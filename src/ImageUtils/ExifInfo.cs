using System;
using System.Drawing;

namespace DORDARIO.CyveLio.CyveLioViewer.ImageUtils
{
    /// <summary>
    /// EXIF情報クラス
    /// </summary>
    public class ExifInfo
    {
        /// <summary>
        /// JPEG画像かどうか
        /// </summary>
        public bool IsJpeg { get; set; }

        /// <summary>
        /// MOV動画かどうか
        /// </summary>
        public bool IsMov { get; set; }

        /// <summary>
        /// メーカー
        /// </summary>
        public string Make { get; set; }

        /// <summary>
        /// モデル
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// 向き情報（ref:Exif 3.0 22.15 Orientation）
        /// </summary>
        public ushort? Orientation { get; set; }

        /// <summary>
        /// ソフトウェア
        /// </summary>
        public string Software { get; set; }

        /// <summary>
        /// 撮影日時
        /// </summary>
        public DateTime? DateTimeOriginal { get; set; }

        /// <summary>
        /// 焦点距離(実焦点）
        /// </summary>
        public rational FocalLength { get; set; }

        /// <summary>
        /// デジタルズーム倍率
        /// </summary>
        public rational DigitalZoomRatio { get; set; }

        /// <summary>
        /// 撮影距離（mm）
        /// </summary>
        public int? TargetDistance { get; set; }

        /// <summary>
        /// 撮影モード
        /// </summary>
        public ushort? CaptureMode { get; set; }

        /// <summary>
        /// ドライブモード
        /// </summary>
        public ushort? DriveMode { get; set; }

        /// <summary>
        /// 発光モード
        /// </summary>
        public ushort? LedLightMode { get; set; }

        /// <summary>
        /// ドクターID
        /// </summary>
        public string DoctorID { get; set; }

        /// <summary>
        /// 患者ID
        /// </summary>
        public string PatientID { get; set; }

        /// <summary>
        /// CMOSの水平方向の画素数
        /// </summary>
        public ushort? CmosPixelsH { get; set; }

        /// <summary>
        /// CMOSの垂直方向の画素数
        /// </summary>
        public ushort? CmosPixelsV { get; set; }

        /// <summary>
        /// CMOSの画素ピッチ
        /// </summary>
        public rational CmosPitch { get; set; }

        /// <summary>
        /// カバーガラス面からCMOSまでの距離
        /// </summary>
        public rational CoverGlassDistance { get; set; }

        /// <summary>
        /// 1画素の長さ（分子）
        /// </summary>
        public ulong? PixelLengthNumerator { get; set; }

        /// <summary>
        /// 1画素長さ算出用分母値（分母）
        /// </summary>
        public ulong? PixelLengthDenominator { get; set; }

        /// <summary>
        /// 1画素の長さ
        /// </summary>
        public decimal? PixelLength { get; set; }

        /// <summary>
        /// 記録時間100ms
        /// </summary>
        public TimeSpan? RecordTime { get; set; }

        /// <summary>
        /// 静止画/動画サイズ
        /// </summary>
        public Size ImageSize { get; set; }

        /// <summary>
        /// CASIOの製品で撮影？
        /// </summary>
        public bool IsDordario { get; set; }

        /// <summary>
        /// 有理数
        /// </summary>
        public class rational
        {
            /// <summary>
            /// 分子
            /// </summary>
            public uint numerator { get; set; }

            /// <summary>
            /// 分母
            /// </summary>
            public uint denominator { get; set; }
        }
    }

}
