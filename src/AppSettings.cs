using System.Configuration;
using System.IO;
using System.Security.Principal;

namespace DORDARIO.CyveLio.CyveLioViewer
{
    /// <summary>
    /// アプリケーション設定（アプリの .config の applicationSettings から読む）
    /// </summary>
    public sealed class AppSettings : ApplicationSettingsBase
    {
        private static AppSettings defaultInstance = (AppSettings)Synchronized(new AppSettings());

        public static AppSettings Default { get { return defaultInstance; } }

        /// <summary>
        /// 管理者権限で動作しているか
        /// </summary>
        public bool IsAdministrator
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>
        /// 一時ファイルのフォルダ（空ならユーザの一時フォルダの下）
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string TemporaryDir
        {
            get { return OrDefault((string)this["TemporaryDir"], Path.Combine(Path.GetTempPath(), "CyveLioViewer")); }
        }

        /// <summary>
        /// 画像の保存フォルダ（空ならユーザのローカルアプリデータの下）
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string PictureDir
        {
            get { return OrDefault((string)this["PictureDir"], Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CyveLioViewer", "Pictures")); }
        }

        /// <summary>
        /// アクセスポイントモードでのカメラのアドレス
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("192.168.0.1")]
        public string CameraAccessPointAddress
        {
            get { return (string)this["CameraAccessPointAddress"]; }
        }

        /// <summary>
        /// 画像情報データベース（PostgreSQL）の接続文字列
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("Host=localhost;Database=cyvelio;Username=cyvelio;Password=cyvelio")]
        public string ConnectionString
        {
            get { return (string)this["ConnectionString"]; }
        }

        private static string OrDefault(string value, string fallback)
        {
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }
}
