using System;
using System.Windows;

namespace DORDARIO.CyveLio.CyveLioViewer
{
    /// <summary>
    /// ビューアの起動
    /// </summary>
    public static class App
    {
        [STAThread]
        public static void Main()
        {
            new Application().Run(new MainWindow());
        }
    }
}
