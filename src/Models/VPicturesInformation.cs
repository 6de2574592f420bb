using System;

namespace DORDARIO.CyveLio.CyveLioViewer.Models
{
    /// <summary>
    /// 画像情報（患者情報付き）
    /// </summary>
    public class VPicturesInformation
    {
        public string FamilyName { get; set; }
        public string FirstName { get; set; }
        public string FamilyNameKana { get; set; }
        public string FirstNameKana { get; set; }
        public string PatientCode { get; set; }
        public DateTime? BirthDate { get; set; }
        /// <summary>
        /// 0：男性、1：女性、その他：不明
        /// </summary>
        public int? GenderFlag { get; set; }
        public DateTime? CaptureDate { get; set; }
        public bool IsMovie { get; set; }
    }
}
