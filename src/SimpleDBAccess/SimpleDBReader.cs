using System.Collections.Generic;
using System.Data;
using Npgsql;

namespace DORDARIO.CyveLio.CyveLioViewer.SimpleDBAccess
{
    /// <summary>
    /// 1テーブルからの簡易読み出し（SELECT fields FROM tablename WHERE where.format、where.argsはパラメータ）
    /// </summary>
    public class SimpleDBReader
    {
        public class WhereClause
        {
            /// <summary>
            /// 条件式（@名前でパラメータを参照する）
            /// </summary>
            public string format { get; set; } = null;

            /// <summary>
            /// パラメータ名と値
            /// </summary>
            public Dictionary<string, object> args { get; } = new Dictionary<string, object>();
        }

        public string tablename { get; set; } = null;

        public List<string> fields { get; } = new List<string>();

        public WhereClause where { get; } = new WhereClause();

        /// <summary>
        /// 読み出しを行う
        /// </summary>
        /// <returns>結果（データベースのエラー時はnull）</returns>
        public DataTable DoRead()
        {
            var sql = string.Format("SELECT {0} FROM {1}", fields.Count > 0 ? string.Join(", ", fields) : "*", tablename);
            if (!string.IsNullOrEmpty(where.format)) sql += " WHERE " + where.format;
            try
            {
                using (var conn = new NpgsqlConnection(AppSettings.Default.ConnectionString))
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    foreach (var arg in where.args) cmd.Parameters.AddWithValue(arg.Key, arg.Value);
                    conn.Open();
                    var table = new DataTable();
                    using (var reader = cmd.ExecuteReader()) table.Load(reader);
                    return table;
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
