/*
 * Plain data for one queued transfer: source URL, destination path before an extension is added,
 * and a title.
 */
using System.Windows.Forms;

namespace Yougle_Video_Downloader
{
    public class Download
    {
        public string From;
        public string To;
        public string Title;
        public Download() { }
        public Download(string F, string T, string Tit)
        {
            From = F;
            To = T;
            Title = Tit;
        }
    }
}
