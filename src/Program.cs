/*
 * Prepares startup before the main window opens: it creates the data folder used by the per-module
 * log databases, has Cslite create the meter database, and loads channel names into Cinf, and only
 * then runs FMain.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ObveZa.app;

namespace ObveZa
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Directory.CreateDirectory("data");
            Cslite.Create_meterdata();
            Cinf.Lmeteruname = Cslite.GetMeterNameList();
            Application.Run(new FMain());
        }
    }
}
