using System.Windows.Forms;

namespace Yougle_Video_Downloader
{
    /// <summary>
    /// The downloader's window: the queued downloads and the current progress.
    /// It is kept hidden, and refreshed from the monitor's threads.
    /// </summary>
    public class MainWindow : Form
    {
        ListBox Queue;
        Label Progress;

        public MainWindow()
        {
            Text = "Yougle Video Downloader";
            Progress = new Label();
            Progress.Dock = DockStyle.Bottom;
            Queue = new ListBox();
            Queue.Dock = DockStyle.Fill;
            Controls.Add(Queue);
            Controls.Add(Progress);
        }

        /// <summary>
        /// Lists the queued downloads
        /// </summary>
        public void RefreshYourself()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(RefreshYourself));
                return;
            }
            Queue.Items.Clear();
            foreach (Download D in Program.DMonitor.Downloads.ToArray())
            {
                Queue.Items.Add(D.To);
            }
        }

        /// <summary>
        /// Shows the progress of the current download
        /// </summary>
        public void RefreshData()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(RefreshData));
                return;
            }
            Progress.Text = Program.DMonitor.Downloaded + " of " + Program.DMonitor.TotalSize + " bytes";
        }
    }
}
