using System;
using System.IO;
using System.Windows.Forms;

namespace MiroviaHost
{
    internal static class Program
    {
        /// <summary>MiroviaHost.exe [data folder] [cau-hinh.txt]; defaults: the user's local data folder and the file beside the exe.</summary>
        [STAThread]
        private static void Main(string[] args)
        {
            string dataRoot = args.Length > 0 ? Path.GetFullPath(args[0])
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiroviaHost", "Maxxforce");
            string configFile = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cau-hinh.txt");
            Application.EnableVisualStyles();
            Application.Run(new HostWindow(dataRoot, configFile));
        }
    }
}
