using System.Diagnostics;

namespace DORDARIO.CyveLio.CyveLioViewer.DebugLogClass
{
    /// <summary>
    /// デバッグログ
    /// </summary>
    public static class DebugLog
    {
        /// <summary>
        /// 行をデバッグログに書き出す
        /// </summary>
        public static void WriteLines(params string[] lines)
        {
            foreach (var line in lines) Trace.WriteLine(line);
        }
    }
}
