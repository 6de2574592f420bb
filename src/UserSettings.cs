using System.Collections.Generic;
using System.Configuration;

namespace DORDARIO.CyveLio.CyveLioViewer
{
    /// <summary>
    /// ユーザ設定（カメラ接続）
    /// </summary>
    public sealed class UserSettings : ApplicationSettingsBase
    {
        private static UserSettings defaultInstance = (UserSettings)Synchronized(new UserSettings());

        public static UserSettings Default { get { return defaultInstance; } }

        /// <summary>
        /// ステーションモード（無線LANに接続したカメラ）を使うか
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool CameraUseStationMode
        {
            get { return (bool)this["CameraUseStationMode"]; }
            set { this["CameraUseStationMode"] = value; }
        }

        /// <summary>
        /// 無線の詳細設定を使うか
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool CameraUseWifiDetailSetting
        {
            get { return (bool)this["CameraUseWifiDetailSetting"]; }
            set { this["CameraUseWifiDetailSetting"] = value; }
        }

        /// <summary>
        /// bonjour名でカメラを探すか（詳細設定時）
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool CameraUseBonjour
        {
            get { return (bool)this["CameraUseBonjour"]; }
            set { this["CameraUseBonjour"] = value; }
        }

        /// <summary>
        /// カメラのホスト名（詳細設定時）
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CameraHostName
        {
            get { return (string)this["CameraHostName"]; }
            set { this["CameraHostName"] = value; }
        }

        /// <summary>
        /// カメラのbonjour名（詳細設定時）
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CameraBonjourHostName
        {
            get { return (string)this["CameraBonjourHostName"]; }
            set { this["CameraBonjourHostName"] = value; }
        }

        /// <summary>
        /// カメラのbonjour名の一覧（.localを除く、未設定ならnull）
        /// </summary>
        [UserScopedSetting]
        public List<string> CameraBonjourHostNameList
        {
            get { return (List<string>)this["CameraBonjourHostNameList"]; }
            set { this["CameraBonjourHostNameList"] = value; }
        }

        /// <summary>
        /// ダウンロード後にカメラの画像を削除するか
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool CameraRemovePictureAfterDownload
        {
            get { return (bool)this["CameraRemovePictureAfterDownload"]; }
            set { this["CameraRemovePictureAfterDownload"] = value; }
        }

        /// <summary>
        /// 削除までの日数（0：確認のたびに削除）
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int CameraRemovePictureAfterDownloadDays
        {
            get { return (int)this["CameraRemovePictureAfterDownloadDays"]; }
            set { this["CameraRemovePictureAfterDownloadDays"] = value; }
        }
    }
}
