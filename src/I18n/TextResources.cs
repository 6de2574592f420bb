using System.Globalization;

namespace DORDARIO.CyveLio.CyveLioViewer.I18n
{
    /// <summary>
    /// 表示文字列のリソース
    /// </summary>
    public class TextResources
    {
        private static CultureInfo resourceCulture;

        /// <summary>
        /// UIのカルチャ（未設定ならスレッドのUIカルチャ）
        /// </summary>
        public static CultureInfo Culture
        {
            get { return resourceCulture ?? CultureInfo.CurrentUICulture; }
            set { resourceCulture = value; }
        }
    }
}
