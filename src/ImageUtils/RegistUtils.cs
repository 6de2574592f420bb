using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DORDARIO.CyveLio.CyveLioViewer.SimpleDBAccess;
using Npgsql;

namespace DORDARIO.CyveLio.CyveLioViewer.ImageUtils
{
    /// <summary>
    /// 画像の保存とデータベース登録
    /// </summary>
    public static class RegistUtils
    {
        /// <summary>
        /// SHA-256（小文字の16進文字列）
        /// </summary>
        public static string CalculateSHA256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// 同じ内容の画像の登録有無を確認する
        /// </summary>
        /// <returns>同じ内容の有効な登録の登録日（なければ、または読み出せなければ空）</returns>
        public static List<DateTime> CheckDuplication(byte[] data, string sha256)
        {
            var dbreader = new SimpleDBReader();
            dbreader.tablename = "tbl_pictures_information";
            dbreader.fields.Add("col_retrieve_date");
            dbreader.where.format = "col_sha256 = @col_sha256 AND col_file_size = @col_file_size AND col_delete_flag = 0";
            dbreader.where.args.Add("@col_sha256", sha256);
            dbreader.where.args.Add("@col_file_size", data.Length);
            var table = dbreader.DoRead();
            if (table == null) return new List<DateTime>();
            return table.Rows.Cast<DataRow>().Select(o => (DateTime)o[0]).ToList();
        }

        /// <summary>
        /// 画像を保存フォルダに新しい一意の名前で書き出す
        /// </summary>
        /// <param name="name">カメラでのファイル名（拡張子を引き継ぐ）</param>
        /// <returns>保存した名前（失敗時はnull）</returns>
        public static string SaveImage(byte[] data, ExifInfo exif, string name)
        {
            try
            {
                var dir = AppSettings.Default.PictureDir;
                Directory.CreateDirectory(dir);
                var physicalname = Guid.NewGuid().ToString("N") + Path.GetExtension(name).ToLower();
                using (var fs = new FileStream(Path.Combine(dir, physicalname), FileMode.CreateNew, FileAccess.Write))
                {
                    fs.Write(data, 0, data.Length);
                }
                return physicalname;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 画像情報をデータベースに登録する
        /// </summary>
        /// <param name="file">カメラでのパス（元のファイル名として登録）</param>
        /// <param name="manual">手動ダウンロードか</param>
        /// <returns>登録できたか</returns>
        public static bool RegisterDB(ExifInfo exif, byte[] data, string file, string physicalname, string sha256, bool manual)
        {
            const string sql = "INSERT INTO tbl_pictures_information (col_capture_date, col_file_original_name, col_file_physical_name, col_file_size, col_sha256, col_manual_flag, col_retrieve_date, col_delete_flag)"
                + " VALUES (@col_capture_date, @col_file_original_name, @col_file_physical_name, @col_file_size, @col_sha256, @col_manual_flag, @col_retrieve_date, 0)";
            try
            {
                using (var conn = new NpgsqlConnection(AppSettings.Default.ConnectionString))
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@col_capture_date", NpgsqlTypes.NpgsqlDbType.Timestamp, (object)exif?.DateTimeOriginal ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@col_file_original_name", file);
                    cmd.Parameters.AddWithValue("@col_file_physical_name", physicalname);
                    cmd.Parameters.AddWithValue("@col_file_size", data.Length);
                    cmd.Parameters.AddWithValue("@col_sha256", sha256);
                    cmd.Parameters.AddWithValue("@col_manual_flag", manual ? 1 : 0);
                    cmd.Parameters.AddWithValue("@col_retrieve_date", DateTime.Now);
                    conn.Open();
                    return cmd.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
