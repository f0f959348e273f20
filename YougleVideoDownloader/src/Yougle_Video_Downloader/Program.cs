using System;
using System.Windows.Forms;
using YougleVista;

namespace Yougle_Video_Downloader
{
    static class Program
    {
        public static MainWindow Wind;
        public static DLMonitor DMonitor;

        /// <summary>
        /// This is the exit function for the app
        /// </summary>
        private static void Exit()
        {
            Application.Exit();
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created.
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                ComsAgent.StartServer();
            }
            catch
            {
                //Getting a server already running means this app is already running, so exit
                if (DMonitor != null)
                {
                    DMonitor.Shutdown();
                }
                Application.Exit();
                return;
            }

            //Make a monitor
            DMonitor = new DLMonitor();

            Wind = new MainWindow();
            Wind.Visible = false;
            // Runs without a form, so hiding or closing MainWindow never ends the loop; only
            // Application.Exit does.
            Application.Run();
            
        }
    }
}
